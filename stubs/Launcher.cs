// Stand-in for the new FenviVel launcher that the update package carries: the real launcher is not
// ours to have. UpgradeWindow starts it once the update is done; it only says that it started and where.
class Launcher
{
    static void Main() { System.Console.WriteLine("Stand-in launcher started in " + System.Environment.CurrentDirectory); }
}

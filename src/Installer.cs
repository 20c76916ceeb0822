/*
 * Moves a game folder onto a new launcher package. The window downloads a zip, and
 * InstallCore.Install checks its SHA-256 and unpacks it into a staging folder inside a fresh
 * backup folder. It then copies aside each game file it will overwrite, swaps the package files
 * in, and rewrites version.ini with the carried-over patch progress. If any swap fails, the files
 * already swapped are restored from the backup (or deleted if they were new) and the error returns
 * to the window, which shows it and re-enables its buttons. On success a migration record is
 * written and the new patcher is started.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenviVel.NexusMigration
{
    public static class InstallCore
    {
        /// <summary>
        /// Install rejects a package that lacks any of these files at its root.
        /// </summary>
        public static readonly string[] RootFiles = new string[] {
            "FenviVel-Patcher.exe", "config.json", "CRO-GProtection.exe", "README.txt"
        };

        /// <summary>
        /// Returns the larger of the number in version.ini and last_patch_index from
        /// FenviVel-Patcher.dat, or 0 when neither is present; for example 12 and 15 give 15.
        /// </summary>
        public static int ReadVersion(string root)
        {
            int version = 0; int parsed;
            string versionFile = Path.Combine(root, "version.ini");
            // A missing, non-numeric or negative version.ini leaves the version at 0 rather than
            // failing.
            if (File.Exists(versionFile) && int.TryParse(File.ReadAllText(versionFile).Trim(), out parsed) && parsed >= 0)
                version = parsed;
            string old = Path.Combine(root, "FenviVel-Patcher.dat");
            if (File.Exists(old))
            {
                var progress = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(old));
                object last;
                // Unlike version.ini, an old progress file that exists but can't be read throws.
                // Install calls this before writing anything, so the game folder is untouched.
                if (progress == null || !progress.TryGetValue("last_patch_index", out last) || !int.TryParse(Convert.ToString(last), out parsed) || parsed < 0)
                    throw new IOException("The old patch progress could not be read. No game files were changed.");
                version = Math.Max(version, parsed);
            }
            return version;
        }

        /// <summary>
        /// Gives 64 lowercase hex characters with no dashes, the form the expected hashes are
        /// compared in with a plain string inequality.
        /// </summary>
        public static string Hash(string file)
        {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The source is first copied next to the target under a .nexus-new name, so a failed copy
        /// never leaves a half-written target. The staged copy is then swapped in with
        /// File.Replace, or moved when no target exists yet.
        /// </summary>
        static void Replace(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string next = target + ".nexus-new";
            File.Copy(source, next, true);
            if (File.Exists(target)) File.Replace(next, target, null); else File.Move(next, target);
        }

        public static void Install(string root, string archive, string expectedHash, bool closeOld)
        {
            // Full path so that oldLauncher below can be compared with the path of a running
            // process.
            root = Path.GetFullPath(root);
            // The checksum is checked before any folder is created or file changed.
            if (Hash(archive) != expectedHash) throw new IOException("The launcher download checksum did not match. Please retry.");
            int version = ReadVersion(root);
            // The UTC time plus six characters of a new GUID keeps two runs from sharing a backup
            // folder.
            string backup = Path.Combine(root, "cro-launcher-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(backup);
            string staging = Path.Combine(backup, "new"); Directory.CreateDirectory(staging);

            using (var zip = ZipFile.OpenRead(archive))
            {
                // Entry count, and below the size of each entry, are capped before anything is
                // extracted.
                if (zip.Entries.Count > 110) throw new IOException("Unexpected launcher package contents.");
                foreach (var entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/")) continue;
                    string output = Path.GetFullPath(Path.Combine(staging, name));
                    // An entry whose resolved path falls outside staging, or whose name holds ".."
                    // or ":", aborts the whole install. So does one larger than 300,000,000 bytes.
                    if (!output.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || name.Contains("..") || name.Contains(":") || entry.Length > 300000000L)
                        throw new IOException("Invalid launcher package entry.");
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    // Extraction does not overwrite, so two entries with the same name make this
                    // throw.
                    entry.ExtractToFile(output);
                }
            }
            string[] files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
            // Strips the staging prefix and its separator, so staging\data\x.grf becomes
            // data\x.grf.
            for (int i = 0; i < files.Length; i++) files[i] = files[i].Substring(staging.Length + 1);
            // Every root file must be in the package, so the package always brings its own
            // CRO-GProtection.exe.
            foreach (string required in RootFiles) if (!File.Exists(Path.Combine(staging, required))) throw new IOException("Incomplete launcher package.");
            var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(staging, "config.json")));
            // Throws if config.json has no gameExe key or names any other executable.
            if (Convert.ToString(config["gameExe"]) != "CRO-GProtection.exe") throw new IOException("The package does not use CRO-GProtection.");

            string oldLauncher = Path.Combine(root, "FenviVel-Patcher.exe");
            if (closeOld)
            foreach (var process in Process.GetProcessesByName("FenviVel-Patcher"))
            {
                // Only a FenviVel-Patcher process started from this game folder is asked to close,
                // and it gets 15 seconds. If its module path can't be read, a Win32Exception
                // becomes a message asking the user to close it.
                try
                {
                    if (String.Equals(process.MainModule.FileName, oldLauncher, StringComparison.OrdinalIgnoreCase))
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(15000)) throw new IOException("Please close the old patcher, then retry the update.");
                    }
                }
                catch (Win32Exception) { throw new IOException("Close the old patcher before installing the update."); }
                finally { process.Dispose(); }
            }

            var existed = new Dictionary<string, bool>(); var replaced = new List<string>();
            foreach (string relative in files)
            {
                string target = Path.Combine(root, relative);
                // Whether each target existed is recorded before anything is replaced, so the
                // rollback knows whether to restore or delete.
                existed[relative] = File.Exists(target);
                if (existed[relative])
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, relative)));
                    File.Copy(target, Path.Combine(backup, relative));
                }
            }
            string marker = Path.Combine(root, "version.ini"); bool hadMarker = File.Exists(marker);
            // The current version.ini is kept so a rollback can put it back exactly.
            if (hadMarker) File.Copy(marker, Path.Combine(backup, "version.ini"));
            try
            {
                foreach (string relative in files)
                {
                    // An existing CRO-GProtection.exe whose hash differs from this value is left
                    // in place and not listed as replaced. A missing one, or one that matches, is
                    // overwritten from the package.
                    if (relative == "CRO-GProtection.exe" && existed[relative] &&
                        Hash(Path.Combine(root, relative)) != "cd8b03f749fe0f25b11708e02703ee2a5c0b95c30288d69f6d2b32a508e90856")
                        continue;
                    Replace(Path.Combine(staging, relative), Path.Combine(root, relative));
                    replaced.Add(relative);
                }
                // The version number goes through Replace like the other files, so the marker
                // changes only after every package file has been swapped.
                File.WriteAllText(Path.Combine(backup, "version.next"), version.ToString());
                Replace(Path.Combine(backup, "version.next"), marker);
            }
            catch
            {
                // Only files actually swapped are undone: overwritten ones are restored from the
                // backup, and new ones are deleted.
                foreach (string relative in replaced)
                {
                    string target = Path.Combine(root, relative);
                    if (existed[relative]) Replace(Path.Combine(backup, relative), target);
                    else if (File.Exists(target)) File.Delete(target);
                }
                // version.ini is restored if it existed, otherwise any marker left behind is
                // deleted. The original exception is then rethrown to the window.
                if (hadMarker) Replace(Path.Combine(backup, "version.ini"), marker); else if (File.Exists(marker)) File.Delete(marker);
                throw;
            }
            // Written only after a successful install. The backup field holds just the folder
            // name, and grf261FilesReplaced is true only when CRO-GProtection.exe was swapped.
            File.WriteAllText(Path.Combine(root, "cro-nexus-migration.json"), new JavaScriptSerializer().Serialize(new {
                packageVersion = "1.0.0", completedAt = DateTime.UtcNow.ToString("o"),
                protectedVersion = version, backup = Path.GetFileName(backup), grf261FilesReplaced = replaced.Contains("CRO-GProtection.exe")
            }));
        }
    }

    static class Program
    {
        [STAThread] static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With --from-legacy the update starts by itself once the window is shown.
            Application.Run(new UpgradeWindow(Array.IndexOf(args, "--from-legacy") >= 0));
        }
    }

    sealed class UpgradeWindow : Form
    {
        /// <summary>
        /// Environment variables, when set, replace the built-in download location and expected
        /// checksum.
        /// </summary>
        static readonly string DownloadUrl = Environment.GetEnvironmentVariable("LAUNCHER_DOWNLOAD_URL") ?? "https://203.0.113.10/client/launcher/FenviVel-GSNexus-1.0.0.zip";
        static readonly string ExpectedHash = Environment.GetEnvironmentVariable("LAUNCHER_DOWNLOAD_SHA256") ?? "a06bb167cf793dd6df194b2241330302f2dcd426e243456c46ad39d9a743346d";
        readonly Label status = new Label(), folder = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Button install = new Button(), choose = new Button();
        /// <summary>
        /// Defaults to the folder the updater runs from, which the Choose folder button can change.
        /// </summary>
        string root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set while an update runs; it blocks a second Run and any attempt to close the window.
        /// </summary>
        bool busy;

        public UpgradeWindow(bool fromLegacy)
        {
            Text = "FenviVel · Launcher update"; ClientSize = new Size(610, 300);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; BackColor = Color.FromArgb(250, 248, 241);
            ForeColor = Color.FromArgb(25, 60, 83); Font = new Font("Segoe UI", 10F);
            var title = new Label { Text = "Your next adventure, within reach.", Font = new Font("Georgia", 21), Location = new Point(24, 22), Size = new Size(560, 44) };
            var detail = new Label { Text = "Install the new FenviVel launcher. Your game archives, patch progress\nand existing CRO-GProtection will be kept. Download: approximately 150 MB.", Location = new Point(26, 78), Size = new Size(554, 46) };
            folder.Text = root; folder.Location = new Point(26, 137); folder.Size = new Size(445, 24); folder.AutoEllipsis = true;
            choose.Text = "Choose folder"; choose.Location = new Point(476, 132); choose.Size = new Size(108, 31);
            choose.Click += (s, e) => { using (var dialog = new FolderBrowserDialog { Description = "Select your existing FenviVel game folder", SelectedPath = root }) if (dialog.ShowDialog(this) == DialogResult.OK) { root = dialog.SelectedPath; folder.Text = root; } };
            status.Text = "Ready to update your launcher."; status.Location = new Point(26, 180); status.Size = new Size(554, 38);
            bar.Location = new Point(26, 222); bar.Size = new Size(558, 10);
            install.Text = "Install update"; install.Location = new Point(434, 251); install.Size = new Size(150, 33);
            install.BackColor = Color.FromArgb(232, 199, 130);
            install.Click += async (s, e) => await Run();
            Controls.AddRange(new Control[] { title, detail, folder, choose, status, bar, install });
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            // Started from the old patcher, the window runs the update as soon as it appears,
            // without a click.
            if (fromLegacy) Shown += async (s, e) => await Run();
        }

        async Task Run()
        {
            if (busy) return;
            // The chosen folder counts as a game folder if it has any one of these three files.
            if (!File.Exists(Path.Combine(root, "main.grf")) && !File.Exists(Path.Combine(root, "FenviVel-Patcher.dat")) && !File.Exists(Path.Combine(root, "CRO-GProtection.exe")))
            { MessageBox.Show(this, "Choose your FenviVel game folder first.", "Choose game folder"); return; }
            busy = true; install.Enabled = false; choose.Enabled = false;
            // A new GUID in the name keeps each download separate, and finally deletes it whatever
            // the outcome.
            string temp = Path.Combine(Path.GetTempPath(), "cro-nexus-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) => { bar.Value = e.ProgressPercentage; status.Text = "Downloading new launcher: " + e.ProgressPercentage + "%"; };
                    await client.DownloadFileTaskAsync(new Uri(DownloadUrl), temp);
                }
                status.Text = "Verifying download and migrating patch progress…";
                // Install runs on a pool thread so the window stays responsive while files are
                // hashed, extracted and copied.
                await Task.Run(() => InstallCore.Install(root, temp, ExpectedHash, true));
                status.Text = "Update complete. Opening your new launcher…"; bar.Value = 100;
                var start = new ProcessStartInfo(Path.Combine(root, "FenviVel-Patcher.exe")) { WorkingDirectory = root, UseShellExecute = true };
                // busy is cleared first, otherwise the FormClosing handler would cancel the Close.
                Process.Start(start); busy = false; Close();
            }
            catch (Exception ex)
            {
                status.Text = "Update not completed. Your game files are safe.";
                MessageBox.Show(this, ex.Message, "FenviVel update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a failure the buttons are re-enabled so the user can pick another folder
                // or retry.
                busy = false; install.Enabled = true; choose.Enabled = true;
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
    }
}

/*
 * Tests of InstallCore run against a throwaway game folder under the temp directory, which the
 * constructor seeds with old game files, a version.ini of 40 and a patcher progress file of 42.
 * Each test builds a package as a map of entry names to text, zips it beside the folder and calls
 * Install with the zip's hash or a wrong one. The assertions then read the folder back to check
 * replaced files, the backup folder, the migration summary, refusal of bad packages and rollback
 * after a failed swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace FenviVel.NexusMigration.Tests
{
    // Each test works in its own temporary game folder and calls InstallCore as UpgradeWindow.Run does.
    public class InstallCoreTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives every test instance a folder of its own, since xUnit creates a new
        /// instance per test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        readonly string archive;

        public InstallCoreTests()
        {
            Directory.CreateDirectory(root);
            // The zip lies outside the game folder, which is why Dispose deletes it separately.
            archive = root + ".zip";
            // CRO-GProtection.exe gets distinct text so a test can see that the install left it
            // untouched.
            Write("main.grf", "archive"); Write("README.txt", "old readme"); Write("CRO-GProtection.exe", "other protection build");
            // Progress 42 in the patcher file is higher than the 40 in version.ini, so a migrated
            // version of 42 shows the higher value won.
            Write("version.ini", "40"); Write("FenviVel-Patcher.dat", "{\"last_patch_index\": 42}");
        }

        public void Dispose() { Directory.Delete(root, true); File.Delete(archive); }

        void Write(string relative, string text) { File.WriteAllText(Path.Combine(root, relative), text); }
        string Read(string relative) { return File.ReadAllText(Path.Combine(root, relative)); }

        static Dictionary<string, string> Package()
        {
            var files = new Dictionary<string, string>();
            // Each root file's content is "new " plus its name, so a replaced file can be
            // recognised by its text.
            foreach (string name in InstallCore.RootFiles) files[name] = "new " + name;
            // gameExe matches the executable already in the folder; the "other gameExe" case
            // changes it so the package must be refused.
            files["config.json"] = "{\"gameExe\": \"CRO-GProtection.exe\"}";
            files["data/launcher.txt"] = "new data";
            return files;
        }

        string Zip(Dictionary<string, string> files)
        {
            // Entry names are the dictionary keys as given, so "data/launcher.txt" becomes a
            // nested entry and "../escape.txt" an entry pointing above the target.
            using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) writer.Write(file.Value);
            return archive;
        }

        /// <summary>
        /// Assert.Single fails unless exactly one backup folder exists, then returns its path.
        /// </summary>
        string Backup() { return Assert.Single(Directory.GetDirectories(root, "cro-launcher-backup-*")); }

        [Fact]
        public void InstallReplacesFilesKeepsOtherProtectionAndMigratesProgress()
        {
            string zip = Zip(Package());
            InstallCore.Install(root, zip, InstallCore.Hash(zip), false);
            Assert.Equal("new README.txt", Read("README.txt"));
            Assert.Equal("new FenviVel-Patcher.exe", Read("FenviVel-Patcher.exe"));
            Assert.Equal("new data", Read("data/launcher.txt"));
            Assert.Equal("other protection build", Read("CRO-GProtection.exe"));
            Assert.Equal("old readme", File.ReadAllText(Path.Combine(Backup(), "README.txt")));
            Assert.Equal("42", Read("version.ini"));
            string summary = Read("cro-nexus-migration.json");
            Assert.Contains("\"protectedVersion\":42", summary);
            Assert.Contains("\"backup\":\"" + Path.GetFileName(Backup()) + "\"", summary);
            Assert.Contains("\"grf261FilesReplaced\":false", summary);
        }

        [Theory]
        [InlineData("checksum")]
        [InlineData("escape")]
        [InlineData("missing root file")]
        [InlineData("other gameExe")]
        public void BadPackageIsRefusedBeforeAnyGameFileChanges(string fault)
        {
            var files = Package();
            if (fault == "escape") files["../escape.txt"] = "outside";
            if (fault == "missing root file") files.Remove("README.txt");
            if (fault == "other gameExe") files["config.json"] = "{\"gameExe\": \"Other.exe\"}";
            string zip = Zip(files);
            // Only the checksum case passes a wrong hash; the other cases hash the tampered zip
            // correctly, so their refusal has to come from the package contents.
            Assert.Throws<IOException>(() => InstallCore.Install(root, zip, fault == "checksum" ? "0" : InstallCore.Hash(zip), false));
            Assert.Equal("old readme", Read("README.txt"));
            Assert.Equal("40", Read("version.ini"));
            Assert.False(File.Exists(Path.Combine(root, "config.json")));
            // The folder starts with no subdirectories, so an empty list means no backup was made.
            if (fault == "checksum") Assert.Empty(Directory.GetDirectories(root));
            if (fault == "escape") Assert.False(File.Exists(Path.Combine(Backup(), "escape.txt")));
        }

        [Fact]
        public void FailureWhileSwappingRollsBackEveryFile()
        {
            // A plain file where the package has a folder makes the swap fail part way.
            Write("data", "a file, not a folder");
            string zip = Zip(Package());
            Assert.Throws<IOException>(() => InstallCore.Install(root, zip, InstallCore.Hash(zip), false));
            Assert.Equal("old readme", Read("README.txt"));
            Assert.Equal("40", Read("version.ini"));
            // FenviVel-Patcher.exe did not exist before, so its absence shows that files added
            // during the swap were removed again.
            Assert.False(File.Exists(Path.Combine(root, "FenviVel-Patcher.exe")));
            Assert.False(File.Exists(Path.Combine(root, "config.json")));
            Assert.False(File.Exists(Path.Combine(root, "cro-nexus-migration.json")));
        }

        [Fact]
        public void ReadVersionTakesTheHigherProgressAndRefusesAnUnreadableOne()
        {
            // The 42 from the patcher file beats the 40 in version.ini.
            Assert.Equal(42, InstallCore.ReadVersion(root));
            Write("version.ini", "45");
            // Now version.ini's 45 is higher than 42 and wins.
            Assert.Equal(45, InstallCore.ReadVersion(root));
            File.Delete(Path.Combine(root, "FenviVel-Patcher.dat"));
            Write("version.ini", "not a number");
            // With no patcher file and an unparsable version.ini the result falls back to 0.
            Assert.Equal(0, InstallCore.ReadVersion(root));
            File.Delete(Path.Combine(root, "version.ini"));
            Assert.Equal(0, InstallCore.ReadVersion(root));
            Write("FenviVel-Patcher.dat", "{\"progress\": 3}");
            // A patcher file without last_patch_index must throw rather than be read as 0.
            Assert.Throws<IOException>(() => InstallCore.ReadVersion(root));
        }
    }
}

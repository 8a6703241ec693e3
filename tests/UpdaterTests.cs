/*
 * Exercises the built updater end to end: each test makes a throwaway install folder holding a
 * copy of the updater, optionally writes update.zip into its Updater folder, runs the updater as a
 * separate dotnet process, and then checks the files left behind and the text it printed.
 * NewInstall must run before WritePackage, since the package goes into the Updater folder it
 * creates. Tests cover a full update, a failure after extraction, a missing package in two
 * languages, an entry that leaves the folder, and a file that can't be moved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace QuickLink.Updater.Tests
{
    public class UpdaterTests
    {
        // A fresh install folder, inside a folder of its own so that an escape from it can be seen,
        // with the built updater in Updater/ and an old file and folder.
        static string NewInstall()
        {
            var install = Path.Combine(Directory.CreateTempSubdirectory().FullName, "install");
            Directory.CreateDirectory(Path.Combine(install, "Updater", "zh-CN"));
            // The zh-CN satellite resource is copied along with the dll so the Chinese messages
            // can be found at run time, and the runtimeconfig is what lets dotnet launch the dll.
            foreach (var file in new[] { "QuickLink.Updater.dll", "QuickLink.Updater.runtimeconfig.json", "zh-CN/QuickLink.Updater.resources.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(install, "Updater", file));
            Directory.CreateDirectory(Path.Combine(install, "OldFolder"));
            File.WriteAllText(Path.Combine(install, "old.txt"), "old");
            return install;
        }

        /// <summary>
        /// Create mode opens the zip as a new file, so this is called at most once per install; a
        /// null text leaves an entry with no data, and a name ending in a slash, as in NewFolder/,
        /// makes it a directory entry.
        /// </summary>
        static void WritePackage(string install, params (string Name, string Text)[] entries)
        {
            using (var zip = ZipFile.Open(Path.Combine(install, "Updater", "update.zip"), ZipArchiveMode.Create))
            {
                foreach (var (name, text) in entries)
                {
                    var entry = zip.CreateEntry(name);
                    // rwxr-xr-x, so that the extracted main program can run.
                    entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                    if (text != null)
                        using (var writer = new StreamWriter(entry.Open()))
                            writer.Write(text);
                }
            }
        }

        /// <summary>
        /// Runs the updater to completion under the given LANG and returns everything it wrote to
        /// standard output; the English default gives the messages the other tests match on.
        /// </summary>
        static string Run(string install, string lang = "en_US.UTF-8")
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(install, "Updater", "QuickLink.Updater.dll"))
            {
                // Redirected input makes Console.ReadKey throw instead of waiting for a key.
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["LANG"] = lang;
            // LC_ALL would take precedence over LANG in picking the culture, so it is removed to
            // let the lang argument decide.
            start.Environment.Remove("LC_ALL");
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe can't stall the child
                // while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void UpdateReplacesInstallAndStartsMainProgram()
        {
            var install = NewInstall();
            WritePackage(install,
                ("QuickLink.exe", "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n"),
                ("NewFolder/", null),
                ("Sub/new.txt", "new"),
                ("Updater/skipped.txt", "skipped"));

            // The output isn't checked here, only the files that result.
            Run(install);

            Assert.False(File.Exists(Path.Combine(install, "old.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, "OldFolder")));
            Assert.True(Directory.Exists(Path.Combine(install, "NewFolder")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Sub", "new.txt")));
            // Entries under Updater/ are expected to be skipped and the package deleted, leaving
            // the running updater's own folder as it was.
            Assert.False(File.Exists(Path.Combine(install, "Updater", "skipped.txt")));
            Assert.False(File.Exists(Path.Combine(install, "Updater", "update.zip")));
            Assert.False(Directory.Exists(Path.Combine(install, "Backup")));
            // The updater does not wait for the program it starts.
            var marker = Path.Combine(install, "started");
            // Polls for the marker every 100 ms, up to 50 times, about five seconds in all.
            for (var i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void FailureAfterUpdateKeepsPackage()
        {
            var install = NewInstall();
            // No main program in the package, so starting it fails once the backup is gone.
            WritePackage(install, ("new.txt", "new"));

            var output = Run(install);

            // The new file is still in place, so the failure comes after the old files were
            // replaced rather than causing a rollback.
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
            Assert.Contains("The update failed: ", output);
            // Messages end in a bare newline, and the prompt for a key must come last.
            Assert.EndsWith("Press any key to quit.\n", output);
        }

        [Theory]
        [InlineData("en_US.UTF-8", "No update package was found.\nPress any key to quit.\n")]
        // zh_TW rather than zh_CN, so that Main's mapping of any Chinese culture is what runs.
        [InlineData("zh_TW.UTF-8", "未找到更新包。\n按任意键退出。\n")]
        public void NoPackageSaysSoAndLeavesInstallAlone(string lang, string expected)
        {
            var install = NewInstall();

            // The whole output is compared exactly, so any extra line fails the test.
            Assert.Equal(expected, Run(install, lang));
            Assert.True(File.Exists(Path.Combine(install, "old.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, "Backup")));
        }

        [Fact]
        public void EntryLeavingInstallRollsBackAndSaysWhy()
        {
            var install = NewInstall();
            // ../outside.txt would land in the temporary folder that holds install, which is where
            // the escape check below looks.
            WritePackage(install, ("good.txt", "good"), ("../outside.txt", "outside"));

            var output = Run(install);

            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "old.txt")));
            Assert.True(Directory.Exists(Path.Combine(install, "OldFolder")));
            Assert.False(File.Exists(Path.Combine(install, "good.txt")));
            Assert.False(File.Exists(Path.Combine(install, "..", "outside.txt")));
            // The failure message names the offending entry as it is written in the package.
            Assert.Contains("The update failed: ../outside.txt\n", output);
            Assert.Contains("The installed files were restored.", output);
        }

        [Fact]
        public void LockedFileStopsBackupAndKeepsOriginals()
        {
            var install = NewInstall();
            WritePackage(install, ("new.txt", "new"));
            // An immutable file stands in for one that the main program still holds: it can't be
            // moved, and a copy of it is left in Backup.
            var locked = Path.Combine(install, "locked.txt");
            File.WriteAllText(locked, "locked");
            // chattr +i sets the Linux immutable flag, and the test waits for it to finish before
            // running the updater.
            Process.Start("chattr", new[] { "+i", locked }).WaitForExit();

            var output = Run(install);
            // The flag is cleared right after the run so the file can be deleted again later.
            Process.Start("chattr", new[] { "-i", locked }).WaitForExit();

            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "old.txt")));
            Assert.True(Directory.Exists(Path.Combine(install, "OldFolder")));
            Assert.Equal("locked", File.ReadAllText(locked));
            Assert.Contains("The update failed: ", output);
            Assert.EndsWith("Press any key to quit.\n", output);
        }
    }
}

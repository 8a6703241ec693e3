using QuickLink.Updater.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace QuickLink.Updater
{
    class Program
    {
        /// <summary>
        /// The updater runs from baseDir\Updater, so baseDir is the parent of its own directory,
        /// which is the application's install folder.
        /// </summary>
        static string baseDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        static string updateDir = Path.Combine(baseDir, "Updater");
        static string backupDir = Path.Combine(baseDir, "Backup");
        static string zipPath = Path.Combine(updateDir, "update.zip");
        static string mainExe = "QuickLink.exe";

        // How far DoWork got, which tells RollBack what it may undo.
        static bool backedUp;
        static bool updated;

        static void Main(string[] args)
        {
            // Any Chinese UI culture is mapped to zh-CN so that the zh-CN resource strings are
            // used.
            if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "zh")
            {
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("zh-CN");
            }

            if (!File.Exists(zipPath))
            {
                Console.WriteLine(Strings.no_data);
                Console.WriteLine(Strings.quit);
                Console.ReadKey();
                return;
            }

            Console.WriteLine(Strings.wait_main_program_quit);
            // This pause gives the main program time to exit so that its files are free to move.
            Thread.Sleep(1500);

            try
            {
                DoWork();
            }
            catch (Exception ex)
            {
                RollBack(ex.Message);
                Console.WriteLine(Strings.quit);
                Console.ReadKey();
                return;
            }
        }

        static bool PathContains(string source, string target)
        {
            // The trailing separators stop a sibling such as "UpdaterOld" from passing as inside
            // "Updater".
            return (source + Path.DirectorySeparatorChar).ToLower().StartsWith((target + Path.DirectorySeparatorChar).ToLower());
        }

        static bool IsUnderBaseDir(string fullPath)
        {
            // The trailing separator stops a sibling such as "App2" from passing as inside "App".
            var root = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseDir
                : baseDir + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        static void DoWork()
        {
            // 备份
            if (Directory.Exists(backupDir))
                Directory.Delete(backupDir, true);

            Directory.CreateDirectory(backupDir);

            Console.WriteLine(Strings.backup_orgin_data);

            // Everything except Updater and Backup is moved rather than copied, so baseDir holds
            // only those two folders before extraction begins.
            foreach (var path in Directory.GetFileSystemEntries(baseDir))
            {
                if (PathContains(path, updateDir) || PathContains(path, backupDir))
                    continue;

                var name = Path.GetFileName(path);
                var dest = Path.Combine(backupDir, name);

                if (Directory.Exists(path))
                    Directory.Move(path, dest);
                else if (File.Exists(path))
                    File.Move(path, dest);
            }

            // Every original is in backupDir now, so what baseDir gains from here is the package's.
            backedUp = true;
            Console.WriteLine(Strings.unzip_update_file);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    // GetFullPath resolves ".." segments before the check. An entry that lands
                    // outside baseDir throws, and the exception leads to RollBack.
                    var destPath = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));

                    if (!IsUnderBaseDir(destPath))
                        throw new InvalidDataException(entry.FullName);

                    var destDir = Path.GetDirectoryName(destPath);

                    // Entries aimed at Updater or Backup are skipped so the package cannot
                    // overwrite the running updater or the saved backup.
                    if (PathContains(destDir, updateDir) || PathContains(destDir, backupDir))
                        continue;

                    if (!Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // Folder entries have an empty Name, so only the folder is created for them.
                    if (entry.Name == "")
                        continue;

                    entry.ExtractToFile(destPath, true);
                }
            }

            Console.WriteLine(Strings.update_success);
            updated = true;

            // The backup is removed only after every entry has been extracted. An earlier failure
            // leaves it in place for RollBack; a later one finds nothing to restore from.
            Directory.Delete(backupDir, true);
            File.Delete(zipPath);
            
            Console.WriteLine(Strings.start_main_program);
            Process.Start(Path.Combine(baseDir, mainExe));
        }

        static void RollBack(string message)
        {
            Console.WriteLine(Strings.updat_failure + message);

            // The package is in place and the backup is being deleted, so the install stays as it is.
            if (updated)
                return;

            foreach (var path in Directory.GetFileSystemEntries(baseDir))
            {
                // Until the backup is complete, what is left in baseDir is original and stays.
                if (!backedUp || PathContains(path, updateDir) || PathContains(path, backupDir))
                    continue;

                // Errors are ignored so that one locked file does not stop the restore from
                // running.
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }
            }

            // This moves the saved originals back into the now-cleared baseDir.
            foreach (var path in Directory.GetFileSystemEntries(backupDir))
            {
                var name = Path.GetFileName(path);
                var dest = Path.Combine(baseDir, name);

                // As above, an item that can't move back, as its new copy could not be deleted,
                // stays in backupDir and doesn't stop the rest.
                try
                {
                    if (Directory.Exists(path))
                        Directory.Move(path, dest);
                    else if (File.Exists(path))
                        File.Move(path, dest);
                }
                catch { }
            }

            // Anything left in backupDir was not restored.
            if (Directory.GetFileSystemEntries(backupDir).Length == 0)
                Console.WriteLine(Strings.rollback_success);
        }
    }
}

/*
 * Replaces files of an installed application with those in a zip package once the application has
 * exited, then starts it again. Main reads its switches with Arg, waits on the given process,
 * extracts the package to a new temp folder and copies each extracted file into the application
 * folder through CopyFileWithBackupRetry. Before overwriting a file, that method saves it to the
 * backup folder and records the pair in Applied. Any exception from the waiting, extraction or
 * copying ends in RestoreBackups, which uses Applied to undo the run. Either way the given exe is
 * relaunched, and the exit code is 0 on success and 1 after a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace ZenriRa
{
    internal static class Program
    {
        /// <summary>
        /// Null until Main sets it from --log or the temp-folder default; Log writes nothing while
        /// it is blank.
        /// </summary>
        private static string LogFile;
        // Each file the patch has begun to replace, with its backup (null for a file it added).
        private static readonly List<string[]> Applied = new List<string[]>();

        private static int Main(string[] args)
        {
            // Read before the try so the catch block can still relaunch the exe when later parsing
            // or checks throw.
            string exe = Arg(args, "--exe");
            // Applied is static, so it is cleared here to make a restore cover only files touched
            // in this call to Main.
            Applied.Clear();

            try
            {
                string pid = Arg(args, "--pid");
                // A missing --app-dir or --package leaves an empty string, which fails the
                // existence checks below. The run then ends in the catch block with nothing
                // applied, and the exe is still relaunched.
                string appDir = (Arg(args, "--app-dir") ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string package = Arg(args, "--package") ?? "";
                exe = exe ?? "";
                // The default backup folder has a fixed name, so backups from an earlier run with
                // the same relative paths are overwritten by this one.
                string backupDir = Arg(args, "--backup-dir") ?? Path.Combine(Path.GetTempPath(), "CymeZoSmartUpdateBackup");
                LogFile = Arg(args, "--log") ?? Path.Combine(Path.GetTempPath(), "ZenriRa.log");

                Log("Smart updater started.");
                Log("AppDir: " + appDir);
                Log("Package: " + package);
                Log("Exe: " + exe);

                if (!Directory.Exists(appDir)) throw new DirectoryNotFoundException("Application folder was not found: " + appDir);
                if (!File.Exists(package)) throw new FileNotFoundException("Update package was not found.", package);

                // Waiting comes before any file is touched. If the wait times out or is skipped,
                // the copy still goes ahead and relies on CopyWithRetry to outlast locked files.
                WaitForApplicationToExit(pid);

                // The "N" format gives 32 hex digits without hyphens, so each run extracts into a
                // folder of its own.
                string extractDir = Path.Combine(Path.GetTempPath(), "CymeZoSmartPatch_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(extractDir);
                Directory.CreateDirectory(backupDir);

                Log("Extracting package.");
                using (ZipArchive archive = ZipFile.OpenRead(package))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Backslashes and leading slashes are normalised first, so an entry
                        // "\bin\a.dll" becomes "bin/a.dll". Names ending in "/" are directory
                        // entries and are skipped.
                        string name = (entry.FullName ?? "").Replace('\\', '/').TrimStart('/');
                        if (string.IsNullOrWhiteSpace(name) || name.EndsWith("/", StringComparison.Ordinal)) continue;
                        if (!SafeRelativePath(name)) continue;

                        string outPath = Path.GetFullPath(Path.Combine(extractDir, name.Replace('/', Path.DirectorySeparatorChar)));
                        string parent = Path.GetFullPath(extractDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // A second check after full-path resolution. The separator appended to the
                        // root stops a sibling folder whose name merely starts with the same text
                        // from passing.
                        if (!outPath.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) continue;

                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        // Overwrite is on, so when two entries map to the same path the later one
                        // in the archive wins.
                        entry.ExtractToFile(outPath, true);
                    }
                }

                Log("Applying patch.");
                // The files on disk are walked rather than the archive entries, and each relative
                // path is rebuilt and checked again before it reaches the application folder.
                foreach (string file in Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories))
                {
                    string rel = MakeRelativePath(extractDir, file).Replace('\\', '/');
                    if (!SafeRelativePath(rel)) continue;
                    // Only a path at the package root is matched here, ignoring case:
                    // "ZenriRa.exe" is skipped but "tools/ZenriRa.exe" is still copied.
                    if (rel.StartsWith("ZenriRa.", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("Skipped running updater file: " + rel);
                        continue;
                    }
                    CopyFileWithBackupRetry(file, appDir, rel, backupDir);
                }

                // A failure to delete the extraction folder is ignored and does not change the
                // result.
                try { Directory.Delete(extractDir, true); } catch { }

                Log("Smart update completed.");
                Thread.Sleep(300);
                TryLaunch(exe);
                return 0;
            }
            catch (Exception ex)
            {
                Log("Smart update failed: " + ex);
                // Old files are put back before the relaunch below, so the application starts on
                // the files it had before this run.
                RestoreBackups();
                Thread.Sleep(300);
                TryLaunch(exe);
                return 1;
            }
        }

        /// <summary>
        /// The first argument equal to name, ignoring case, gives the argument after it. A match in
        /// last place has no value, and the search goes on. For ["--PID", "42"], name "--pid"
        /// yields "42". Returns null when no match has a value.
        /// </summary>
        private static string Arg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];
            return null;
        }

        /// <summary>
        /// A missing, non-numeric, zero or negative pid means no wait. GetProcessById throws when
        /// the process has already exited, which is logged and treated as done. Otherwise the wait
        /// lasts at most 30 seconds.
        /// </summary>
        private static void WaitForApplicationToExit(string pidText)
        {
            int pid;
            if (!int.TryParse(pidText, out pid) || pid <= 0) return;

            try
            {
                Process p = Process.GetProcessById(pid);
                Log("Waiting for app process " + pid + " to exit.");
                if (!p.WaitForExit(30000)) Log("Timed out waiting; continuing.");
            }
            catch (Exception ex)
            {
                Log("Wait process skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Rejects blank paths, rooted paths, any colon (such as a drive prefix "C:x"), ".."
        /// segments and empty segments. So "a//b" and "a/" fail, while "a/./b" passes.
        /// </summary>
        private static bool SafeRelativePath(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return false;
            rel = rel.Replace('\\', '/');
            if (rel.StartsWith("/", StringComparison.Ordinal)) return false;
            if (rel.Contains(":")) return false;
            foreach (string part in rel.Split('/'))
                if (part == ".." || part == "") return false;
            return true;
        }

        private static string MakeRelativePath(string root, string path)
        {
            // The trailing separator makes the root a folder URI. Without it, MakeRelativeUri
            // would resolve against the parent folder and prefix the result with the root's own
            // name.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var rootUri = new Uri(rootFull);
            var fileUri = new Uri(Path.GetFullPath(path));
            // Unescaping turns URI escapes such as "%20" back into the file name's characters. For
            // example, root "C:\t\P" and file "C:\t\P\my app\a.dll" give "my app\a.dll".
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static void CopyFileWithBackupRetry(string sourceFile, string appDir, string rel, string backupDir)
        {
            string dest = Path.GetFullPath(Path.Combine(appDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            string rootFull = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A destination outside the application folder is dropped without logging and without
            // an entry in Applied.
            if (!dest.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return;

            string destDir = Path.GetDirectoryName(dest);
            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

            if (File.Exists(dest))
            {
                // The backup keeps the same relative path under the backup folder; for example,
                // "bin/a.dll" goes to "bin\a.dll" inside backupDir.
                string backup = Path.Combine(backupDir, rel.Replace('/', Path.DirectorySeparatorChar));
                string backupDirPath = Path.GetDirectoryName(backup);
                if (!Directory.Exists(backupDirPath)) Directory.CreateDirectory(backupDirPath);
                CopyWithRetry(dest, backup, true);
                // Recorded before the new file is copied in, so a failure of the copy that follows
                // is still undone by RestoreBackups. If the backup copy itself throws, nothing is
                // recorded and the destination has not been written.
                Applied.Add(new[] { dest, backup });
            }
            else Applied.Add(new[] { dest, null });

            CopyWithRetry(sourceFile, dest, true);
            Log("Updated: " + rel);
        }

        private static void RestoreBackups()
        {
            // Works newest first. Each entry is handled on its own, so one failed restore is
            // logged and the rest still run.
            for (int i = Applied.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (Applied[i][1] != null) CopyWithRetry(Applied[i][1], Applied[i][0], true);
                    else File.Delete(Applied[i][0]);
                    Log("Restored: " + Applied[i][0]);
                }
                catch (Exception ex) { Log("Restore failed: " + Applied[i][0] + ": " + ex.Message); }
            }
        }

        private static void CopyWithRetry(string src, string dst, bool overwrite)
        {
            Exception last = null;
            // Up to 20 attempts 300 ms apart, about 6 seconds in all, before the last exception is
            // rethrown to the caller.
            for (int i = 0; i < 20; i++)
            {
                try { File.Copy(src, dst, overwrite); return; }
                catch (Exception ex) { last = ex; Thread.Sleep(300); }
            }
            if (last != null) throw last;
        }

        private static void TryLaunch(string exe)
        {
            try
            {
                // Nothing starts for a blank or missing exe. The working folder is set to the
                // exe's own folder, and any start error is only logged.
                if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                {
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                }
            }
            catch (Exception ex) { Log("Relaunch failed: " + ex.Message); }
        }

        private static void Log(string message)
        {
            try
            {
                // Each line is a UTC round-trip timestamp, two spaces and the message. Every
                // error, such as a locked file, is swallowed so logging can never break the update
                // or the restore.
                string line = DateTimeOffset.UtcNow.ToString("o") + "  " + message + Environment.NewLine;
                if (!string.IsNullOrWhiteSpace(LogFile))
                {
                    string parent = Path.GetDirectoryName(LogFile);
                    if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                    File.AppendAllText(LogFile, line);
                }
            }
            catch { }
        }
    }
}

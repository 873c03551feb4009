/*
 * Runs an updater by calling the non-public static Main of ZenriRa.Program through reflection,
 * then checks the exit code and the app and backup folders. Patch zips are built on disk, and each
 * run gets its own temp folder. Other checks round-trip a licence file and confirm that protected
 * bytes come back only with the same entropy. Parallel execution is off for the whole assembly, so
 * these tests never overlap with others.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using FenroRen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroRen.Tests
{
    public class UpdaterAndDeviceTests
    {
        private static int RunUpdater(params string[] args)
        {
            // Invoke passes args as Main's single string[] parameter, and the boxed return value
            // is unboxed as the exit code.
            MethodInfo main = Assembly.Load("ZenriRa").GetType("ZenriRa.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Each entry name becomes a zip path as given, including folder parts or "..", and its
        /// text becomes the content; the archive is finished when the using block disposes it.
        /// </summary>
        private static void WriteZip(string zip, params (string name, string text)[] entries)
        {
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var (name, text) in entries)
                    using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
            }
        }

        [Fact]
        public void UpdaterAppliesZipBacksUpOldFileAndSkipsItselfAndUnsafePaths()
        {
            string dir = PackageFiles.TempDir(), app = Path.Combine(dir, "app"), backup = Path.Combine(dir, "backup"), zip = Path.Combine(dir, "patch.zip");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "a.txt"), "old");
            // The patch holds a replacement, a new file in a subfolder, a file named like the
            // updater itself and a path that climbs above the app folder.
            WriteZip(zip, ("a.txt", "new"), ("ui/b.txt", "b"), ("ZenriRa.exe", "x"), ("../escape.txt", "x"));

            int code = RunUpdater("--app-dir", app, "--package", zip, "--backup-dir", backup, "--log", Path.Combine(dir, "log.txt"));

            Assert.Equal(0, code);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(app, "ui", "b.txt")));
            // The replaced file's previous content must be copied into the backup folder.
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "a.txt")));
            Assert.False(File.Exists(Path.Combine(app, "ZenriRa.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
        }

        [Fact]
        public void UpdaterFailsWithExitCodeOneAndPutsBackWhatItHadReplaced()
        {
            string dir = PackageFiles.TempDir(), app = Path.Combine(dir, "app"), zip = Path.Combine(dir, "patch.zip");
            // A package path that does not exist must also give exit code 1.
            Assert.Equal(1, RunUpdater("--app-dir", dir, "--package", Path.Combine(dir, "missing.zip"), "--log", Path.Combine(dir, "log.txt")));

            // "sub" is a file in the app and a folder in the patch, so applying fails after the top-level files.
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "a.txt"), "old");
            File.WriteAllText(Path.Combine(app, "sub"), "old");
            WriteZip(zip, ("a.txt", "new"), ("n.txt", "new"), ("sub/c.txt", "new"));

            Assert.Equal(1, RunUpdater("--app-dir", app, "--package", zip, "--backup-dir", Path.Combine(dir, "backup"), "--log", Path.Combine(dir, "log.txt")));
            // After the failure, a.txt has its old content back and the newly added n.txt is gone.
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.False(File.Exists(Path.Combine(app, "n.txt")));
        }

        [Fact]
        public void LicenceFileRoundTripsAndOtherEntropyDoesNotUnprotect()
        {
            string path = Path.Combine(PackageFiles.TempDir(), "licence.json");
            DeviceSecurity.WriteLicenceJson(path, "{\"targetId\":\"T1\"}");
            Assert.True(DeviceSecurity.IsProtectedLicenceFile(path));
            Assert.DoesNotContain("\"targetId\"", File.ReadAllText(path));
            // The stored file is not readable JSON, yet reading returns the exact original string.
            Assert.Equal("{\"targetId\":\"T1\"}", DeviceSecurity.ReadLicenceJson(path));

            MethodInfo protect = typeof(DeviceSecurity).GetMethod("ProtectMachine", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo unprotect = typeof(DeviceSecurity).GetMethod("UnprotectMachine", BindingFlags.NonPublic | BindingFlags.Static);
            byte[] blob = (byte[])protect.Invoke(null, new object[] { Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes("entropy-a") });
            Assert.Equal("secret", Encoding.UTF8.GetString((byte[])unprotect.Invoke(null, new object[] { blob, Encoding.UTF8.GetBytes("entropy-a") })));
            // Reflection wraps the thrown exception in another type, so ThrowsAny is used instead
            // of an exact exception type.
            Assert.ThrowsAny<Exception>(() => unprotect.Invoke(null, new object[] { blob, Encoding.UTF8.GetBytes("entropy-b") }));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FenroRen.Tests
{
    /// <summary>
    /// Writes real package files: a .ppbook is a zip of manifest.json and payload.zip (the pages),
    /// whose SHA-256 is the manifest's payloadSha256; a .ppgames is a zip of manifest.json and the
    /// game folders, each entryExe (relative to its folder) being a copy of ZenriRa.exe, a real
    /// program that ends at once when started without arguments.
    /// </summary>
    internal static class PackageFiles
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "fenroren-pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string NewId(string prefix) { return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12); }

        public static string MakeBook(string dir, string bookId, string title, string entitlementId, Dictionary<string, string> pages)
        {
            byte[] payload;
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (KeyValuePair<string, string> page in pages) Write(zip, page.Key, Encoding.UTF8.GetBytes(page.Value));
                payload = ms.ToArray();
            }
            string file = Path.Combine(dir, bookId + ".ppbook");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                Write(zip, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(new { bookId, bookTitle = title, entitlementId, payloadSha256 = AppPaths.Sha256(payload) }));
                Write(zip, "payload.zip", payload);
            }
            return file;
        }

        public static string MakeGames(string dir, string bookId, params (string id, string title, string folder, string entryExe)[] games)
        {
            byte[] program = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenriRa.exe"));
            string file = Path.Combine(dir, bookId + ".ppgames");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                Write(zip, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(new { bookId, bookTitle = bookId, games = games.Select(g => new { g.id, g.title, g.folder, g.entryExe }).ToArray() }));
                foreach (var g in games) Write(zip, g.folder + "/" + g.entryExe, program);
            }
            return file;
        }

        /// <summary>Serialises a PackageService result the way the bridge does, to read its fields.</summary>
        public static JsonElement Json(object result) { return JsonSerializer.SerializeToElement(result); }

        private static void Write(ZipArchive zip, string name, byte[] data)
        {
            using (Stream s = zip.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        }
    }
}

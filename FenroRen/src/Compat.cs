/*
 * Collects file, HTTP, path, timing and command-line helpers used across the program. Zip
 * extraction keeps every entry inside the destination folder and overwrites existing files.
 * Relative paths are built through Uri, byte arrays are compared without stopping at the first
 * difference, and the Stopwatch timestamp is turned into milliseconds. Command-line arguments are
 * quoted and joined, and a string extension adds Contains with a StringComparison, which the
 * bridge uses for its status check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenroRen
{
    public static class Compat
    {
        public static void ExtractZipOverwrite(string zipPath, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Each entry is resolved to an absolute path before the check, so names with
                    // ".." segments are judged where they really land; for example "../x.txt"
                    // points outside and is skipped.
                    string target = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
                    string destFull = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // The prefix ends with a separator, so a sibling folder whose name starts with
                    // the destination name does not pass.
                    if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry with an empty Name ends in a separator and stands for a folder, so
                    // only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destinationDirectory);
                    // The existing file is deleted first, because ExtractToFile without the
                    // overwrite flag throws when the target exists.
                    if (File.Exists(target)) File.Delete(target);
                    entry.ExtractToFile(target);
                }
            }
        }

        public static async Task<HttpResponseMessage> PostJsonAsync(HttpClient http, string url, object body)
        {
            // Uses default serializer options, so property names keep their declared case; the
            // caller owns and must dispose the returned response.
            StringContent content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            return await http.PostAsync(url, content);
        }

        public static string GetRelativePath(string basePath, string fullPath)
        {
            if (string.IsNullOrEmpty(basePath)) return fullPath ?? string.Empty;
            if (string.IsNullOrEmpty(fullPath)) return string.Empty;
            // The base gets a trailing separator so Uri treats it as a folder. For example, base
            // C:\a and full C:\a\b\c.txt give "b\c.txt".
            Uri baseUri = new Uri(AppendDirectorySeparatorChar(Path.GetFullPath(basePath)));
            Uri fullUri = new Uri(Path.GetFullPath(fullPath));
            // Unescaping turns Uri escapes such as %20 back into spaces before forward slashes
            // become the platform separator.
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static string AppendDirectorySeparatorChar(string path)
        {
            // Only the primary separator is checked, so a path ending in '/' gets a second
            // separator appended.
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        public static async Task<string> GetStringAsync(HttpClient http, string url, CancellationToken cancellationToken)
        {
            // The token cancels only the request and headers; the body read below does not take
            // it.
            using (HttpResponseMessage resp = await http.GetAsync(url, cancellationToken))
            {
                // Non-success status codes throw HttpRequestException instead of returning the
                // error body.
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync();
            }
        }

        public static void MoveFileOverwrite(string sourceFileName, string destFileName)
        {
            // File.Move in this form throws if the destination exists, so the old file is deleted
            // first.
            if (File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }

        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null) return false;
            // Unequal lengths make diff non-zero at once; for example [1,2] against [1,2,3] gives
            // 2 XOR 3 = 1 and returns false after comparing both bytes.
            int diff = left.Length ^ right.Length;
            int len = Math.Min(left.Length, right.Length);
            // Every byte pair up to the shorter length is combined without an early exit, so the
            // loop time does not depend on where the first difference lies.
            for (int i = 0; i < len; i++) diff |= left[i] ^ right[i];
            return diff == 0;
        }

        public static void ZeroMemory(byte[] data)
        {
            if (data == null) return;
            Array.Clear(data, 0, data.Length);
        }

        public static long TickCount64()
        {
            // Timestamp ticks are scaled to milliseconds; with a frequency of 10,000,000 and a
            // timestamp of 25,000,000 the result is 2500.
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        public static string JoinCommandLineArguments(IEnumerable<string> args)
        {
            // Each argument is quoted on its own and joined with single spaces; a null sequence
            // throws.
            return string.Join(" ", args.Select(QuoteCommandLineArgument));
        }

        /// <summary>
        /// Only arguments with whitespace or quotes are wrapped in quotes. Inside those quotes only
        /// backslashes before a quote or before the closing quote are doubled.
        /// </summary>
        private static string QuoteCommandLineArgument(string arg)
        {
            if (arg == null) return "\"\"";
            if (arg.Length == 0) return "\"\"";
            bool needsQuotes = arg.Any(char.IsWhiteSpace) || arg.IndexOf('"') >= 0;
            if (!needsQuotes) return arg;
            // For example, C:\my dir\ gets quotes because of the space, and its trailing backslash
            // is doubled to give "C:\my dir\\". An argument of a "b" becomes "a \"b\"".
            return "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", "$1$1\\\""), @"(\\+)$", "$1$1") + "\"";
        }
    }

    public static class StringCompatExtensions
    {
        public static bool Contains(this string source, string value, StringComparison comparison)
        {
            // A null source or value gives false rather than throwing.
            if (source == null || value == null) return false;
            return source.IndexOf(value, comparison) >= 0;
        }
    }
}

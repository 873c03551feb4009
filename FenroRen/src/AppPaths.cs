/*
 * Resolves the per-user folders under the roaming ApplicationData folder and creates each one
 * every time its property is read, so callers can write into the returned path at once. It also
 * offers a lowercase hex SHA-256 helper, a file-name sanitizer and access to the device id.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FenroRen
{
    public static class AppPaths
    {
        /// <summary>
        /// Not passed through Ensure, but Directory.CreateDirectory also creates missing parent
        /// folders, so reading any subfolder property creates this folder as well.
        /// </summary>
        public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenroRen");
        public static string Books => Ensure(Path.Combine(AppData, "Books"));
        public static string Games => Ensure(Path.Combine(AppData, "GamePackages"));
        public static string Runtime => Ensure(Path.Combine(AppData, "Runtime"));
        public static string Licences => Ensure(Path.Combine(AppData, "Licences"));
        public static string RevokedLicences => Ensure(Path.Combine(AppData, "RevokedLicences"));
        public static string OnlineVerificationRequired => Ensure(Path.Combine(AppData, "OnlineVerificationRequired"));
        public static string RemovedBookVerificationGate => Ensure(Path.Combine(AppData, "RemovedBookVerificationGate"));
        public static string Covers => Ensure(Path.Combine(AppData, "Covers"));
        public static string OfflineAudio => Ensure(Path.Combine(AppData, "OfflineAudio"));
        public static string OfflineVideos => Ensure(Path.Combine(AppData, "OfflineVideos"));
        public static string OfflineVideoRuntime => Ensure(Path.Combine(AppData, "OfflineVideoRuntime"));
        public static string OnlineDownloads => Ensure(Path.Combine(AppData, "OnlineDownloads"));
        public static string GameRuntime => Ensure(Path.Combine(AppData, "GameRuntime"));
        public static string Updates => Ensure(Path.Combine(AppData, "Updates"));
        public static string Logs => Ensure(Path.Combine(AppData, "logs"));
        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so calling this on every
        /// property read costs only a file-system check.
        /// </summary>
        public static string Ensure(string p) { Directory.CreateDirectory(p); return p; }

        public static string Sha256(byte[] data)
        {
            // The hex text is lower-cased so stored hashes compare equal whatever letter case the
            // hex helper returns.
            return CryptoCompat.Hex(CryptoCompat.Sha256(data)).ToLowerInvariant();
        }

        public static string SafeName(string s)
        {
            // Each character that is invalid in a file name becomes '_'. For example, "a/b:c"
            // gives "a_b_c" on Windows. A null input throws on the first Replace.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // The empty or whitespace check runs before trimming, so "   " gives "item", while " x
            // " gives "x".
            return string.IsNullOrWhiteSpace(s) ? "item" : s.Trim();
        }

        public static string DeviceId() { return DeviceSecurity.DeviceId; }
    }
}

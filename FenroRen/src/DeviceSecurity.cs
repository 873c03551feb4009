/*
 * Gives this installation a device ID and ties activation data to this machine. A binding record
 * holds the ID, a hash of machine values and a random install ID, and is encrypted with
 * machine-scope DPAPI into a shared file and a per-user file. EnsureLoaded runs lazily under a
 * lock, reads or creates that record, and raises the clone flag when the record is unreadable or
 * its hash differs. Licence JSON is encrypted with entropy derived from the device ID. The clone
 * flag blocks licence reads and writes until one of the two rebind methods rebuilds the binding.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace FenroRen
{
    /// <summary>
    /// Machine activation binding and anti-copy protection.
    /// </summary>
    internal static class DeviceSecurity
    {
        /// <summary>
        /// Tags at the start of the decrypted binding text. ParseBinding reads both layouts, but
        /// WriteBindingRecord only ever writes the v3 one.
        /// </summary>
        private const string BindingMagic = "PPBIND2";
        private const string BindingMagicV3 = "PPBIND3";
        /// <summary>
        /// Prefix that marks a licence file written by ProtectLicenceJson. Files without it are
        /// read back as plain text.
        /// </summary>
        private const string LicenceMagic = "PPLIC2:";
        /// <summary>
        /// These fields are filled by EnsureLoaded and guarded by Sync.
        /// </summary>
        private static bool _loaded;
        private static bool _cloneDetected;
        private static readonly object Sync = new object();
        private static string _deviceId = "";
        private static string _hardwareFingerprint = "";

        /// <summary>
        /// LOCAL_MACHINE lets any account on this machine decrypt the data, but not another
        /// machine. UI_FORBIDDEN stops DPAPI from showing a prompt.
        /// </summary>
        private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string? szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DATA_BLOB pDataOut);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int nFileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static bool CloneDetected
        {
            get
            {
                EnsureLoaded();
                return _cloneDetected;
            }
        }

        public static string DeviceId
        {
            get
            {
                EnsureLoaded();
                return _deviceId;
            }
        }

        private static string BindingPath
        {
            get { return Path.Combine(AppPaths.AppData, ".device_binding.dat"); }
        }

        private static string SharedBindingPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "FenroRen",
                    ".device_binding.dat");
            }
        }

        public static string ProtectLicenceJson(string json)
        {
            EnsureLoaded();
            if (_cloneDetected)
                throw new SecurityException("This activation data was copied from another device.");

            // A null argument is protected as an empty string.
            var raw = Encoding.UTF8.GetBytes(json ?? "");
            var protectedBytes = ProtectMachine(raw, Entropy());
            return LicenceMagic + Convert.ToBase64String(protectedBytes);
        }

        public static string ReadLicenceJson(string path)
        {
            EnsureLoaded();
            if (_cloneDetected)
                throw new SecurityException("This activation belongs to another device.");

            var text = File.ReadAllText(path, Encoding.UTF8);
            // Text without the prefix is returned unchanged, so plain JSON licence files still
            // read.
            if (!text.StartsWith(LicenceMagic, StringComparison.Ordinal))
                return text;

            var b64 = text.Substring(LicenceMagic.Length);
            // A malformed base64 body or a DPAPI failure throws to the caller. Because the entropy
            // includes _deviceId, a file protected under another device ID fails here.
            var cipher = Convert.FromBase64String(b64);
            var raw = UnprotectMachine(cipher, Entropy());
            return Encoding.UTF8.GetString(raw);
        }

        public static void WriteLicenceJson(string path, string json)
        {
            // Falls back to AppPaths.Licences only when the path has no directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.Licences);
            File.WriteAllText(path, ProtectLicenceJson(json), Encoding.UTF8);
        }

        public static bool IsProtectedLicenceFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var text = File.ReadAllText(path, Encoding.UTF8);
                return text.StartsWith(LicenceMagic, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Does anything only while a clone is flagged. It moves each licence JSON aside, removes
        /// the trusted-time file and the per-user binding, then reloads so that a binding for this
        /// machine is written.
        /// </summary>
        public static void RecoverCopiedDataForReactivation()
        {
            lock (Sync)
            {
                EnsureLoaded();
                if (!_cloneDetected) return;

                try
                {
                    if (Directory.Exists(AppPaths.Licences))
                    {
                        var invalidDir = Path.Combine(AppPaths.AppData, "Licences_Copied_Invalid");
                        Directory.CreateDirectory(invalidDir);

                        // Only top-level *.json files are handled. A file whose .invalid name
                        // already exists fails the move and is deleted instead.
                        foreach (var file in Directory.GetFiles(AppPaths.Licences, "*.json"))
                        {
                            var dest = Path.Combine(invalidDir, Path.GetFileName(file) + ".invalid");
                            try { File.Move(file, dest); }
                            catch
                            {
                                try { File.Delete(file); } catch { }
                            }
                        }
                    }

                    try { File.Delete(Path.Combine(AppPaths.AppData, ".trusted_time.dat")); } catch { }
                    try { if (File.Exists(BindingPath)) File.Delete(BindingPath); } catch { }

                    // Clearing _loaded forces EnsureLoaded to rebuild everything. Sync is a
                    // Monitor lock, so the nested lock inside EnsureLoaded re-enters on the same
                    // thread.
                    _loaded = false;
                    _cloneDetected = false;
                    EnsureLoaded();
                }
                catch
                {
                    // Keep clone flag if the stale activation could not be removed.
                }
            }
        }

        /// <summary>
        /// Recreates only the local device binding after a new license file has been
        /// accepted by the server and verified signature. This is the clean path for
        /// one-device recovery: do not delete an unrelated local account folder and do
        /// not ask the user to manually delete files.
        /// </summary>
        public static void RebindAfterSuccessfulActivation()
        {
            lock (Sync)
            {
                try { if (File.Exists(BindingPath)) File.Delete(BindingPath); } catch { }
                _loaded = false;
                _cloneDetected = false;
                EnsureLoaded();
                // The flag is still set if no binding could be written, or if a readable binding
                // with a different hardware hash remains.
                if (_cloneDetected)
                    throw new SecurityException("The device binding could not be renewed.");
            }
        }

        /// <summary>
        /// Decisions are made in this order. A reset marker makes any existing binding be ignored.
        /// A readable binding supplies the device ID and is checked against this machine's hash. A
        /// binding file that exists but cannot be read counts as copied. With no binding at all, an
        /// install that already has licences or books keeps the legacy ID, and otherwise a random
        /// install ID yields a new ID. Any exception marks a clone, and _loaded is set either way,
        /// so this runs once per reset.
        /// </summary>
        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_loaded) return;
                Directory.CreateDirectory(AppPaths.AppData);

                // These are defaults for this run. _deviceId may be replaced below by the stored
                // ID or a newly built one.
                _deviceId = BuildLegacyCompatibleDeviceId();
                _hardwareFingerprint = BuildHardwareFingerprint();

                try
                {
                    bool resetRequested = DeviceIdResetRequested();
                    bool bindingFileExists = !resetRequested && BindingFileExists();
                    var existing = resetRequested ? null : ReadBindingRecord();

                    if (existing != null)
                    {
                        if (!string.IsNullOrEmpty(existing.DeviceId))
                            _deviceId = existing.DeviceId;

                        // The stored hash is compared with this run's. Any difference, such as a
                        // renamed machine or a changed system volume, flags a clone.
                        if (!FixedEquals(existing.HardwareFingerprint, _hardwareFingerprint))
                            _cloneDetected = true;

                        // Upgrade an old v2 binding to v3 while preserving its original ID.
                        WriteBindingRecord(_deviceId, existing.HardwareFingerprint, existing.InstallId, existing.IdSource);
                    }
                    else if (bindingFileExists)
                    {
                        // A file that exists but that ReadBindingRecord could not decrypt or
                        // parse, for example one encrypted by another machine's DPAPI key, counts
                        // as a copy.
                        _cloneDetected = true;
                    }
                    else
                    {
                        bool existingInstall = !resetRequested && LooksLikeExistingInstall();
                        if (existingInstall)
                        {
                            // Preserve the legacy ID only for an existing installation.
                            var legacyInstallId = Hex(RandomBytes(32));
                            // _deviceId is still the legacy value built above. The random install
                            // ID is stored in the record but plays no part in the ID.
                            WriteBindingRecord(_deviceId, _hardwareFingerprint, legacyInstallId, "legacy-adopted");
                        }
                        else
                        {
                            var installId = Hex(RandomBytes(32));
                            _deviceId = BuildUniqueDeviceId(installId);
                            WriteBindingRecord(_deviceId, _hardwareFingerprint, installId, "v3");

                            if (resetRequested)
                            {
                                // Keep any previous dated state beside, not on top of, the new identity.
                                ArchivePreviousIdentityState();
                            }
                            // The markers are removed only after the new binding is written. If
                            // writing throws, they stay, and the next load tries again.
                            ClearDeviceIdResetRequest();
                        }
                    }
                }
                catch
                {
                    _cloneDetected = true;
                }

                _loaded = true;
            }
        }

        /// <summary>
        /// Licences protected under the old device ID no longer decrypt, so a non-empty Licences
        /// folder is moved to a sibling stamped in UTC yyyyMMdd-HHmmss form and then recreated
        /// empty. The signing-key file is renamed with the same stamp. Each step fails silently on
        /// its own.
        /// </summary>
        private static void ArchivePreviousIdentityState()
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            try
            {
                var licences = AppPaths.Licences;
                if (Directory.Exists(licences) && Directory.GetFileSystemEntries(licences).Length > 0)
                {
                    var parent = Path.GetDirectoryName(licences);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.Move(licences, Path.Combine(parent, "Licences_previous_identity_" + stamp));
                        Directory.CreateDirectory(licences);
                    }
                }
            }
            catch { }
            try
            {
                var key = Path.Combine(AppPaths.AppData, ".device_signing_key.dat");
                if (File.Exists(key))
                    File.Move(key, key + ".previous_identity_" + stamp);
            }
            catch { }
        }

        private static string ResetMarkerPathUser { get { return Path.Combine(AppPaths.AppData, ".reset_device_id"); } }
        private static string ResetMarkerPathShared
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "FenroRen", ".reset_device_id");
            }
        }

        /// <summary>
        /// Either marker file, shared or per-user, requests a reset. Paths that cannot be checked
        /// count as absent.
        /// </summary>
        private static bool DeviceIdResetRequested()
        {
            foreach (var p in new[] { ResetMarkerPathShared, ResetMarkerPathUser })
            {
                try { if (File.Exists(p)) return true; } catch { }
            }
            return false;
        }

        private static void ClearDeviceIdResetRequest()
        {
            foreach (var p in new[] { ResetMarkerPathShared, ResetMarkerPathUser })
            {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        /// <summary>
        /// Fresh v3 installations receive a random device ID.
        /// Existing installations keep the old deterministic ID so that the server
        /// and local encrypted licence records remain compatible after upgrade.
        /// </summary>
        private static bool LooksLikeExistingInstall()
        {
            // Any non-empty Licences or Books folder counts as an existing install. Access errors
            // are skipped.
            foreach (var dir in new[] { AppPaths.Licences, AppPaths.Books })
            {
                try
                {
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0)
                        return true;
                }
                catch { }
            }
            return false;
        }

        private static bool BindingFileExists()
        {
            try { if (File.Exists(SharedBindingPath)) return true; } catch { }
            try { if (File.Exists(BindingPath)) return true; } catch { }
            return false;
        }

        /// <summary>
        /// Returns null for any decryption or format failure, including wrong entropy or data from
        /// another machine's DPAPI key.
        /// </summary>
        private static BindingRecord? ParseBinding(byte[] protectedBytes)
        {
            try
            {
                var raw = UnprotectMachine(protectedBytes, BindingEntropy());
                var text = Encoding.UTF8.GetString(raw);
                var parts = text.Split('|');
                // The v3 layout accepts extra trailing fields, while the v2 layout must have
                // exactly four.
                if (parts.Length >= 5 && parts[0] == BindingMagicV3)
                {
                    return new BindingRecord
                    {
                        DeviceId = parts[1],
                        HardwareFingerprint = parts[2],
                        InstallId = parts[3],
                        IdSource = parts[4]
                    };
                }
                if (parts.Length == 4 && parts[0] == BindingMagic)
                {
                    return new BindingRecord
                    {
                        DeviceId = parts[1],
                        HardwareFingerprint = parts[2],
                        InstallId = parts[3],
                        IdSource = "legacy"
                    };
                }
            }
            catch { }
            return null;
        }

        private static BindingRecord? ReadBindingRecord()
        {
            // The shared copy is tried first. The per-user copy is used only when the shared one
            // is missing or cannot be parsed.
            foreach (var path in new[] { SharedBindingPath, BindingPath })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var record = ParseBinding(File.ReadAllBytes(path));
                    if (record != null) return record;
                }
                catch { }
            }
            return null;
        }

        private static void WriteBindingRecord(string deviceId, string hwFingerprint, string installId, string idSource)
        {
            var payload = Encoding.UTF8.GetBytes(BindingMagicV3 + "|" + deviceId + "|" + hwFingerprint + "|" + installId + "|" + idSource);
            var encrypted = ProtectMachine(payload, BindingEntropy());
            // The same ciphertext goes to both locations. One successful write is enough; it
            // throws only when both fail, and EnsureLoaded turns that exception into a clone flag.
            bool written = false;

            try
            {
                var sharedDir = Path.GetDirectoryName(SharedBindingPath);
                if (!string.IsNullOrEmpty(sharedDir))
                    Directory.CreateDirectory(sharedDir);
                File.WriteAllBytes(SharedBindingPath, encrypted);
                written = true;
            }
            catch { }

            try
            {
                File.WriteAllBytes(BindingPath, encrypted);
                written = true;
            }
            catch { }

            if (!written)
                throw new IOException("The device binding could not be written.");
        }

        /// <summary>
        /// Mixes machine values with the random install ID, so two installs on one machine get
        /// different IDs. The output is PP- plus the first 16 hex digits of the SHA-256 in four
        /// groups. For example, a hash starting 0123456789ABCDEF gives PP-0123-4567-89AB-CDEF.
        /// </summary>
        private static string BuildUniqueDeviceId(string installId)
        {
            var seed = ReadMachineGuid() + "|" + ReadSystemVolumeSerial() + "|" + Environment.MachineName
                       + "|" + Environment.UserDomainName + "|" + installId + "|CymeZo-Device-v3";
            var hash = Hex(Sha256(Encoding.UTF8.GetBytes(seed))).ToUpperInvariant();
            return "PP-" + hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-"
                 + hash.Substring(8, 4) + "-" + hash.Substring(12, 4);
        }

        /// <summary>
        /// Depends only on the machine name and domain name, so every install under those names
        /// gets the same ID, and the ID changes if the machine is renamed.
        /// </summary>
        private static string BuildLegacyCompatibleDeviceId()
        {
            var seed = Environment.MachineName + "|" + Environment.UserDomainName + "|CymeZo-WebView2";
            var hash = Hex(Sha256(Encoding.UTF8.GetBytes(seed))).ToUpperInvariant();
            return "PP-" + hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-"
                 + hash.Substring(8, 4) + "-" + hash.Substring(12, 4);
        }

        /// <summary>
        /// A full 64-hex-digit SHA-256. Unlike the device ID, it omits the domain name and the
        /// install ID, so it stays the same across reinstalls on one machine.
        /// </summary>
        private static string BuildHardwareFingerprint()
        {
            var seed = ReadMachineGuid() + "|" + ReadSystemVolumeSerial() + "|" + Environment.MachineName + "|CymeZo-Hardware-v2";
            return Hex(Sha256(Encoding.UTF8.GetBytes(seed))).ToUpperInvariant();
        }

        private static string ReadMachineGuid()
        {
            // The 64-bit view is tried first so that a 32-bit process still reads the native key.
            // If no value is found, the fixed fallback string is returned and then enters every
            // hash built from it.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                    var guid = key?.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim();
                }
                catch { }
            }
            return "NO-MACHINE-GUID";
        }

        private static string ReadSystemVolumeSerial()
        {
            try
            {
                // Uses the volume that holds the system directory. Its serial is written as eight
                // uppercase hex digits, so 0x1A2B3C4D becomes 1A2B3C4D.
                var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
                if (GetVolumeInformation(root, null, 0, out var serial,
                    out _, out _, null, 0))
                    return serial.ToString("X8");
            }
            catch { }
            return "NO-VOLUME-SERIAL";
        }

        /// <summary>
        /// Depends on _deviceId, so EnsureLoaded must have set the final ID before any licence is
        /// protected or read.
        /// </summary>
        private static byte[] Entropy()
        {
            return Sha256(Encoding.UTF8.GetBytes("CymeZo-Licence-v2|" + _deviceId));
        }

        /// <summary>
        /// Fixed, so a binding can be decrypted before the device ID is known.
        /// </summary>
        private static byte[] BindingEntropy()
        {
            return Sha256(Encoding.UTF8.GetBytes("CymeZo-Device-Binding-v2"));
        }

        /// <summary>
        /// ORs together the XOR of every byte pair, so the loop's running time does not depend on
        /// where the first difference is. A length mismatch returns early, and null compares equal
        /// to the empty string.
        /// </summary>
        private static bool FixedEquals(string? a, string? b)
        {
            var bytesA = Encoding.UTF8.GetBytes(a ?? "");
            var bytesB = Encoding.UTF8.GetBytes(b ?? "");
            if (bytesA.Length != bytesB.Length) return false;
            int diff = 0;
            for (int i = 0; i < bytesA.Length; i++) diff |= bytesA[i] ^ bytesB[i];
            return diff == 0;
        }

        private static byte[] Sha256(byte[] data)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(data);
        }

        private static byte[] RandomBytes(int count)
        {
            var data = new byte[count];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(data);
            return data;
        }

        private static string Hex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (var item in data) sb.Append(item.ToString("X2"));
            return sb.ToString();
        }

        private static byte[] ProtectMachine(byte[] data, byte[] entropy)
        {
            return Dpapi(data, entropy, true);
        }

        private static byte[] UnprotectMachine(byte[] data, byte[] entropy)
        {
            return Dpapi(data, entropy, false);
        }

        /// <summary>
        /// Input and entropy are copied into unmanaged memory and freed with FreeHGlobal in the
        /// finally. The output buffer comes from DPAPI and is released with LocalFree after it is
        /// copied. Unprotect passes no machine flag, since the scope is read from the ciphertext.
        /// </summary>
        private static byte[] Dpapi(byte[] data, byte[] entropy, bool protect)
        {
            var input = ToBlob(data);
            var entropyBlob = ToBlob(entropy);
            DATA_BLOB output = default;

            try
            {
                bool ok = protect
                    ? CryptProtectData(ref input, "CymeZo", ref entropyBlob, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN, out output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, out output);

                // GetLastWin32Error returns a meaningful code because both imports set
                // SetLastError.
                if (!ok)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                var result = new byte[output.cbData];
                try { Marshal.Copy(output.pbData, result, 0, result.Length); }
                finally
                {
                    if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
                }
                return result;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (entropyBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entropyBlob.pbData);
            }
        }

        /// <summary>
        /// Null or empty data gives a zero-length blob with a null pointer, which the cleanup in
        /// Dpapi skips.
        /// </summary>
        private static DATA_BLOB ToBlob(byte[] data)
        {
            var blob = new DATA_BLOB
            {
                cbData = data?.Length ?? 0,
                pbData = IntPtr.Zero
            };
            if (blob.cbData > 0)
            {
                blob.pbData = Marshal.AllocHGlobal(blob.cbData);
                Marshal.Copy(data!, 0, blob.pbData, blob.cbData);
            }
            return blob;
        }

        /// <summary>
        /// Holds the decrypted binding fields. The values written for IdSource are legacy-adopted
        /// or v3, and legacy marks a parsed v2 record.
        /// </summary>
        private sealed class BindingRecord
        {
            public string DeviceId = "";
            public string HardwareFingerprint = "";
            public string InstallId = "";
            public string IdSource = "legacy";
        }
    }
}

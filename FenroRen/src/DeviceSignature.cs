/*
 * Keeps one per-machine RSA-2048 key and uses it to sign license-check requests. The first use of
 * KeyId, PublicKeyPem or a signing method runs EnsureLoaded under a lock. That call reads the key
 * from a DPAPI-protected file under AppPaths.AppData, or generates and stores a new key when the
 * file is missing or unreadable, then caches the provider, public key PEM and key id in static
 * fields for the rest of the process. Signing joins a canonical newline-separated payload with a
 * timestamp and random nonce, signs it with SHA-256, and returns base64url fields that
 * BuildLicenseCheckQuery turns into query parameters. The public key is DER-encoded by hand as a
 * SubjectPublicKeyInfo.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenroRen
{
    /// <summary>
    /// Holds the string values that travel with a signed license check; each defaults to an empty
    /// string.
    /// </summary>
    internal sealed class SignedLicenseCheck
    {
        public string TimestampMs { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Signature { get; set; } = "";
        public string DeviceKeyId { get; set; } = "";
    }

    internal static class DeviceKeyManager
    {
        /// <summary>
        /// A key file whose text does not start with this prefix is treated as unreadable and
        /// replaced.
        /// </summary>
        private const string KeyMagic = "PP-SIGNKEY-WIN7-v1:";
        /// <summary>
        /// Serialises EnsureLoaded so that only one thread reads or creates the key file.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays null until EnsureLoaded succeeds and is assigned last, so a non-null value means
        /// the key id and PEM fields are filled too.
        /// </summary>
        private static RSACryptoServiceProvider _rsa;
        private static string _keyId = "";
        private static string _publicKeyPem = "";

        private static string KeyPath
        {
            get { return Path.Combine(AppPaths.AppData, ".device_signing_key_win7.dat"); }
        }

        public static string DeviceSecurityVersion { get { return "phase2a-rsa-sha256-win7"; } }

        /// <summary>
        /// Reading this property can create the key file on first access.
        /// </summary>
        public static string KeyId
        {
            get
            {
                EnsureLoaded();
                return _keyId;
            }
        }

        public static string PublicKeyPem
        {
            get
            {
                EnsureLoaded();
                return _publicKeyPem;
            }
        }

        /// <summary>
        /// The payload covers the four ids, the timestamp and the nonce, so a verifier has to
        /// rebuild it from the same values with CanonicalLicenseCheckPayload's exact trimming and
        /// upper-casing. The timestamp is UTC Unix milliseconds written as decimal text.
        /// </summary>
        public static SignedLicenseCheck CreateLicenseCheckSignature(string deviceId, string bookId, string targetId, string sourceBookId)
        {
            EnsureLoaded();

            string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string nonce = CreateNonce();
            string payload = CanonicalLicenseCheckPayload(deviceId, bookId, targetId, sourceBookId, ts, nonce);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            // MapNameToOID turns "SHA256" into the OID string that this provider's SignData
            // accepts as the hash choice, which gives a PKCS#1 v1.5 signature over a SHA-256 hash.
            byte[] signature = _rsa.SignData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"));

            return new SignedLicenseCheck
            {
                TimestampMs = ts,
                Nonce = nonce,
                Signature = Base64Url(signature),
                DeviceKeyId = _keyId
            };
        }

        public static string BuildLicenseCheckQuery(string deviceId, string bookId, string targetId, string sourceBookId)
        {
            SignedLicenseCheck signed = CreateLicenseCheckSignature(deviceId, bookId, targetId, sourceBookId);
            // The result starts with '&', so it is meant to be appended to a URL that already has
            // a query string; each value is percent-escaped.
            return "&ts=" + Uri.EscapeDataString(signed.TimestampMs) +
                   "&nonce=" + Uri.EscapeDataString(signed.Nonce) +
                   "&signature=" + Uri.EscapeDataString(signed.Signature) +
                   "&deviceKeyId=" + Uri.EscapeDataString(signed.DeviceKeyId);
        }

        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                // Returns early once a key is cached, though the lock is still taken on every
                // call.
                if (_rsa != null) return;
                Directory.CreateDirectory(AppPaths.AppData);

                string xml = null;
                if (File.Exists(KeyPath))
                {
                    try
                    {
                        string text = File.ReadAllText(KeyPath, Encoding.UTF8).Trim();
                        if (!text.StartsWith(KeyMagic, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("Device signing key file has an unexpected format.");
                        }
                        byte[] protectedBytes = Convert.FromBase64String(text.Substring(KeyMagic.Length));
                        // The entropy is derived from AppPaths.DeviceId(), so a file copied from
                        // elsewhere, or read after that id changes, fails to decrypt and lands in
                        // the catch below.
                        byte[] xmlBytes = UnprotectMachine(protectedBytes, Entropy());
                        xml = Encoding.UTF8.GetString(xmlBytes);
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, such as a bad prefix, bad base64 or a DPAPI error,
                        // moves the old file aside with a UTC time suffix and falls through to
                        // generating a new key, which changes the key id. Errors from the rename
                        // or from logging are swallowed so they cannot block key creation.
                        xml = null;
                        try
                        {
                            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                            File.Move(KeyPath, KeyPath + ".unreadable_" + stamp);
                        }
                        catch { }
                        try { RuntimeSafety.LogException("DeviceSigningKeyUnreadable", ex); } catch { }
                    }
                }

                if (xml == null)
                {
                    // Because PersistKeyInCsp is false the provider container is not kept, so the
                    // exported private XML is the only copy of the new key.
                    using (RSACryptoServiceProvider csp = CreateRsaProvider())
                    {
                        xml = csp.ToXmlString(true);
                    }
                    byte[] protectedBytes = ProtectMachine(Encoding.UTF8.GetBytes(xml), Entropy());
                    // The file is written before anything is cached; if the write throws, _rsa
                    // stays null and the next call tries again.
                    File.WriteAllText(KeyPath, KeyMagic + Convert.ToBase64String(protectedBytes), Encoding.UTF8);
                }

                // Both the read path and the newly generated path load the key by importing XML
                // into a fresh provider, so they end in the same state.
                RSACryptoServiceProvider loaded = CreateRsaProvider();
                loaded.FromXmlString(xml);
                RSAParameters publicParams = loaded.ExportParameters(false);
                byte[] spki = ExportSubjectPublicKeyInfo(publicParams);
                _publicKeyPem = Pem("PUBLIC KEY", spki);
                // The key id is the first 16 hex characters (8 bytes) of the SHA-256 hash of the
                // DER public key.
                _keyId = Hex(Sha256(spki)).Substring(0, 16).ToUpperInvariant();
                _rsa = loaded;
            }
        }

        private static RSACryptoServiceProvider CreateRsaProvider()
        {
            var cspParams = new CspParameters();
            cspParams.ProviderType = 24; // PROV_RSA_AES: includes SHA-256 RSA signature support on Windows 7.
            cspParams.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            // The machine key store and NoPrompt keep the provider away from a user-profile
            // container and stop it from showing UI.
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.NoPrompt;
            return new RSACryptoServiceProvider(2048, cspParams)
            {
                PersistKeyInCsp = false
            };
        }

        private static string CanonicalLicenseCheckPayload(string deviceId, string bookId, string targetId, string sourceBookId, string ts, string nonce)
        {
            // The leading tag line, the field order, and the trimming and upper-casing are all
            // part of the signed format, and changing any of them breaks verification. A null
            // value becomes an empty line; for example, a null sourceBookId leaves the fifth line
            // empty.
            return string.Join("\n", new[]
            {
                "CymeZo-License-Check-v1",
                (deviceId ?? "").Trim().ToUpperInvariant(),
                (bookId ?? "").Trim().ToUpperInvariant(),
                (targetId ?? "").Trim().ToUpperInvariant(),
                (sourceBookId ?? "").Trim().ToUpperInvariant(),
                (ts ?? "").Trim(),
                (nonce ?? "").Trim()
            });
        }

        private static string CreateNonce()
        {
            // Eighteen bytes is a multiple of three, so the base64 form is exactly 24 characters
            // with no padding.
            byte[] buf = new byte[18];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return Base64Url(buf);
        }

        private static string Base64Url(byte[] data)
        {
            // Switches to the URL-safe alphabet by mapping '+' to '-' and '/' to '_' and dropping
            // the '=' padding.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Pem(string label, byte[] der)
        {
            string b64 = Convert.ToBase64String(der);
            StringBuilder sb = new StringBuilder();
            sb.Append("-----BEGIN ").Append(label).AppendLine("-----");
            // Base64 text is wrapped at 64 characters per line, and the last line may be shorter.
            for (int i = 0; i < b64.Length; i += 64)
            {
                sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
            }
            sb.Append("-----END ").Append(label).AppendLine("-----");
            return sb.ToString();
        }

        private static byte[] ExportSubjectPublicKeyInfo(RSAParameters p)
        {
            // Builds SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING { SEQUENCE { modulus, exponent
            // } } }, where the OID identifies the RSA algorithm.
            byte[] rsaPublic = DerSequence(DerInteger(p.Modulus), DerInteger(p.Exponent));
            byte[] algorithmIdentifier = DerSequence(DerOid("1.2.840.113549.1.1.1"), DerNull());
            byte[] bitString = DerBitString(rsaPublic);
            return DerSequence(algorithmIdentifier, bitString);
        }

        private static byte[] DerSequence(params byte[][] items)
        {
            // The content length is totalled first because DER writes the length before the
            // content.
            int total = 0;
            foreach (var item in items) total += item.Length;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x30);
                WriteDerLength(ms, total);
                foreach (var item in items) ms.Write(item, 0, item.Length);
                return ms.ToArray();
            }
        }

        private static byte[] DerInteger(byte[] value)
        {
            if (value == null || value.Length == 0) value = new byte[] { 0 };
            int offset = 0;
            while (offset < value.Length - 1 && value[offset] == 0) offset++;
            int len = value.Length - offset;
            bool needLeadingZero = (value[offset] & 0x80) != 0;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x02);
                WriteDerLength(ms, len + (needLeadingZero ? 1 : 0));
                if (needLeadingZero) ms.WriteByte(0x00);
                ms.Write(value, offset, len);
                return ms.ToArray();
            }
        }

        private static byte[] DerBitString(byte[] value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x03);
                WriteDerLength(ms, value.Length + 1);
                // This first content byte is the count of unused bits in the last byte, which is
                // zero because the content is whole bytes.
                ms.WriteByte(0x00);
                ms.Write(value, 0, value.Length);
                return ms.ToArray();
            }
        }

        private static byte[] DerNull()
        {
            return new byte[] { 0x05, 0x00 };
        }

        private static byte[] DerOid(string oid)
        {
            string[] parts = oid.Split('.');
            if (parts.Length < 2) throw new ArgumentException("Invalid OID", "oid");
            using (MemoryStream ms = new MemoryStream())
            {
                // The first two arcs share one byte as 40 × first + second, so "1.2" gives 42
                // (0x2A).
                ms.WriteByte((byte)(int.Parse(parts[0], CultureInfo.InvariantCulture) * 40 + int.Parse(parts[1], CultureInfo.InvariantCulture)));
                for (int i = 2; i < parts.Length; i++)
                {
                    ulong val = ulong.Parse(parts[i], CultureInfo.InvariantCulture);
                    byte[] tmp = new byte[10];
                    int pos = tmp.Length;
                    // Each later arc is written base-128 with the most significant group first,
                    // and every byte except the last has its high bit set; for example, 840
                    // becomes 0x86 0x48.
                    tmp[--pos] = (byte)(val & 0x7F);
                    val >>= 7;
                    while (val > 0)
                    {
                        tmp[--pos] = (byte)((val & 0x7F) | 0x80);
                        val >>= 7;
                    }
                    ms.Write(tmp, pos, tmp.Length - pos);
                }
                byte[] oidBytes = ms.ToArray();
                using (MemoryStream outer = new MemoryStream())
                {
                    outer.WriteByte(0x06);
                    WriteDerLength(outer, oidBytes.Length);
                    outer.Write(oidBytes, 0, oidBytes.Length);
                    return outer.ToArray();
                }
            }
        }

        private static void WriteDerLength(Stream s, int length)
        {
            // Lengths below 128 take one byte; longer ones use 0x80 | byteCount followed by
            // big-endian bytes, so 270 becomes 82 01 0E.
            if (length < 128)
            {
                s.WriteByte((byte)length);
                return;
            }

            byte[] raw = new byte[4];
            int count = 0;
            int value = length;
            while (value > 0)
            {
                raw[3 - count] = (byte)(value & 0xff);
                value >>= 8;
                count++;
            }
            s.WriteByte((byte)(0x80 | count));
            s.Write(raw, 4 - count, count);
        }

        private static byte[] Entropy()
        {
            // Mixing the device id into the DPAPI entropy ties the protected key file to that id.
            return Sha256(Encoding.UTF8.GetBytes("CymeZo-Device-Signing-Key-Win7-v1|" + AppPaths.DeviceId()));
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        private static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            // Writes upper-case hex, two characters per byte.
            foreach (var b in data) sb.Append(b.ToString("X2"));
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

        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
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

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        private static byte[] Dpapi(byte[] data, byte[] entropy, bool protect)
        {
            DATA_BLOB input = ToBlob(data);
            DATA_BLOB eblob = ToBlob(entropy);
            DATA_BLOB output = new DATA_BLOB();
            try
            {
                // Protection uses machine scope rather than the current user's, and both calls
                // forbid UI so they fail instead of prompting.
                bool ok = protect
                    ? CryptProtectData(ref input, "CymeZo Win7 Device Signing Key", ref eblob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN, out output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref eblob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out output);
                // The Win32 error code becomes the exception, which EnsureLoaded catches when
                // reading.
                if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, result.Length);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer, so it is released with LocalFree, while the
                // input blobs came from AllocHGlobal and are released with FreeHGlobal.
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (eblob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(eblob.pbData);
            }
        }

        private static DATA_BLOB ToBlob(byte[] data)
        {
            DATA_BLOB blob = new DATA_BLOB();
            // Null or empty data gives a zero-length blob with a null pointer, so nothing is
            // allocated and nothing is freed later.
            blob.cbData = data == null ? 0 : data.Length;
            blob.pbData = IntPtr.Zero;
            if (blob.cbData > 0)
            {
                blob.pbData = Marshal.AllocHGlobal(blob.cbData);
                Marshal.Copy(data, 0, blob.pbData, blob.cbData);
            }
            return blob;
        }
    }
}

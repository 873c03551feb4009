using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace FenroRen.Tests
{
    /// <summary>
    /// Writes PPVPACK2 files in the salted layout ProtectedVideoPack2Reader reads first:
    /// "PPVPACK2", salt 16, nonce 12, tag 16, manifest length 4 (BE), AES-GCM manifest (AAD
    /// "PPVPACK2:manifest"), then per video nonce 12, tag 16, length 4 (BE) and the AES-GCM MP4
    /// (AAD "PPVPACK2:video:&lt;index&gt;"). The key is PBKDF2-HMAC-SHA256 of the reader's password
    /// over the salt, 120000 rounds, 32 bytes.
    /// </summary>
    internal static class VideoPackFiles
    {
        private const string Password = "OFFLINE_VIDEO_PACK2_PASSWORD_PLACEHOLDER";

        public static string Write(string file, string packId, params (string Id, string Rel, byte[] Bytes)[] entries)
        {
            var rng = RandomNumberGenerator.Create();
            byte[] salt = new byte[16];
            // The reader skips NUL, tab, LF, CR and space after the magic, so the salt may not start with one.
            do rng.GetBytes(salt); while (Array.IndexOf(new byte[] { 0, 9, 10, 13, 32 }, salt[0]) >= 0);
            var kdf = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            kdf.Init(Encoding.UTF8.GetBytes(Password), salt, 120000);
            byte[] key = ((KeyParameter)kdf.GenerateDerivedMacParameters(256)).GetKey();

            var manifest = new
            {
                format = "PPVPACK2",
                packId,
                videos = entries.Select(e => new { vimeoId = e.Id, entry = e.Rel, fileName = Path.GetFileName(e.Rel), sha256 = AppPaths.Sha256(e.Bytes) }).ToArray()
            };
            using (var fs = File.Create(file))
            {
                fs.Write(Encoding.ASCII.GetBytes("PPVPACK2"), 0, 8);
                fs.Write(salt, 0, salt.Length);
                WriteSealed(fs, rng, key, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest)), "PPVPACK2:manifest");
                for (int i = 0; i < entries.Length; i++) WriteSealed(fs, rng, key, entries[i].Bytes, "PPVPACK2:video:" + i);
            }
            return file;
        }

        /// <summary>
        /// Writes nonce, tag, big-endian cipher length and cipher text.
        /// </summary>
        private static void WriteSealed(Stream s, RandomNumberGenerator rng, byte[] key, byte[] plain, string aad)
        {
            byte[] nonce = new byte[12];
            rng.GetBytes(nonce);
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, Encoding.ASCII.GetBytes(aad)));
            byte[] output = new byte[gcm.GetOutputSize(plain.Length)];
            int len = gcm.ProcessBytes(plain, 0, plain.Length, output, 0);
            len += gcm.DoFinal(output, len);
            int cipherLength = len - 16;
            s.Write(nonce, 0, 12);
            s.Write(output, cipherLength, 16);
            s.Write(new[] { (byte)(cipherLength >> 24), (byte)(cipherLength >> 16), (byte)(cipherLength >> 8), (byte)cipherLength }, 0, 4);
            s.Write(output, 0, cipherLength);
        }
    }
}

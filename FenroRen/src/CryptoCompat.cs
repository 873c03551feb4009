/*
 * Provides static helpers for SHA-256 hashing, upper-case hex formatting, RSA-OAEP-SHA256
 * decryption with a PEM private key, and AES-GCM decryption, using BouncyCastle for the last two.
 * The methods are independent and keep no shared state, so they can be called in any order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace FenroRen
{
    /// <summary>
    /// Compatibility layer for .NET Framework 4.8, which lacks RSA.Encrypt(OaepSHA256),
    /// RSA.DecryptValue, and the AesGcm class. Uses BouncyCastle (bundled DLL).
    /// </summary>
    public static class CryptoCompat
    {
        public static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        public static string Hex(byte[] data)
        {
            // BitConverter produces text like "0A-FF", and removing the dashes leaves upper-case
            // hex such as "0AFF".
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static string Hex(byte[] data, int offset, int count)
        {
            // The requested range is copied out first, so an offset plus count that runs past the
            // end of the array throws from BlockCopy before any formatting happens.
            var slice = new byte[count];
            Buffer.BlockCopy(data, offset, slice, 0, count);
            return Hex(slice);
        }

        public static byte[] RsaDecryptOaepSha256(byte[] encrypted, string privateKeyPem)
        {
            using (var reader = new StringReader(privateKeyPem))
            {
                var pemReader = new PemReader(reader);
                // A PEM block can decode to a full key pair or to a lone key parameter, and both
                // are accepted; anything else, including null from empty input, reaches the throw
                // below.
                var obj = pemReader.ReadObject();
                AsymmetricKeyParameter privateKey;
                if (obj is AsymmetricCipherKeyPair pair)
                    privateKey = pair.Private;
                else if (obj is AsymmetricKeyParameter key)
                    privateKey = key;
                else
                    throw new InvalidOperationException("Unsupported RSA private key format.");

                var engine = new OaepEncoding(new RsaEngine(), new Sha256Digest());
                // Passing false initialises the engine for decryption, and ProcessBlock throws if
                // the OAEP padding check fails.
                engine.Init(false, privateKey);
                return engine.ProcessBlock(encrypted, 0, encrypted.Length);
            }
        }

        public static byte[] AesGcmDecrypt(byte[] key, byte[] iv, byte[] cipherText, byte[] tag)
        {
            // Null AAD is turned into an empty array by the other overload.
            return AesGcmDecrypt(key, iv, cipherText, tag, null);
        }

        public static byte[] AesGcmDecrypt(byte[] key, byte[] iv, byte[] cipherText, byte[] tag, byte[] aad)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            // The MAC size in bits is taken from the tag supplied, so a 16-byte tag gives 128.
            var parameters = new AeadParameters(new KeyParameter(key), tag.Length * 8, iv, aad ?? new byte[0]);
            gcm.Init(false, parameters);

            // BouncyCastle's GCM expects the tag after the ciphertext when decrypting, so the two
            // are joined before processing.
            var combined = cipherText.Concat(tag).ToArray();
            var output = new byte[gcm.GetOutputSize(combined.Length)];
            var len = gcm.ProcessBytes(combined, 0, combined.Length, output, 0);
            // DoFinal checks the tag and throws on a mismatch, so no plaintext is returned for
            // tampered input.
            len += gcm.DoFinal(output, len);

            // GetOutputSize can report more room than was written, so the buffer is trimmed to the
            // actual length when needed.
            if (len == output.Length)
                return output;

            var result = new byte[len];
            Buffer.BlockCopy(output, 0, result, 0, len);
            return result;
        }
    }
}

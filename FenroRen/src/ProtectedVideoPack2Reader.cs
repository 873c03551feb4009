/*
 * Reads encrypted video packs that start with an eight-byte ASCII magic. It decrypts a JSON
 * manifest once per file and pack id, then decrypts single MP4 entries on demand. Load is the
 * shared entry point: it checks the magic and returns a cached context while the file's path,
 * length and write time are unchanged. Otherwise it tries the salted stream layout, then a JSON
 * public header, then raw binary layouts, and falls back to ParseEntries when the chosen loader
 * produced no entries. The public methods all go through Load and turn any exception into false or
 * an empty result. TryReadVideoBytes uses each entry's offset, length, nonce, tag, optional hash
 * and associated data to seek, decrypt and verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenroRen
{
    internal static class ProtectedVideoPack2Reader
    {
        // Native reader for PPVPACK2. Keeps source videos in the encrypted pack
        // and decrypts a selected MP4 at play time.
        // Salt-based layout:
        //   header  = "PPVPACK2"
        //   salt    = 16 bytes
        //   nonce   = 12 bytes
        //   tag     = 16 bytes
        //   length  = 4 bytes (BE)
        //   gcm     = manifest encrypted with PBKDF2-HMAC-SHA256 derived key
        //   data    = per video: nonce 12, tag 16, length 4 (BE), AES-GCM encrypted MP4
        // Public-header and binary layouts are tried as fallbacks.
        private const string MagicText = "PPVPACK2";
        /// <summary>
        /// Besides identifying the file, Magic.Length (8) is the offset where every layout's own
        /// fields begin.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes(MagicText);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// CacheLock guards only Cache; loading runs outside the lock, so two threads can build a
        /// context for the same key at once, and the later write replaces the earlier one.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keyed by "file|packId" and compared ignoring case, so paths differing only in letter
        /// case share one context; entries are reused only while their FileStamp still matches.
        /// </summary>
        private static readonly Dictionary<string, Pack2Context> Cache = new Dictionary<string, Pack2Context>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One encrypted video: Offset is the absolute byte position of its ciphertext in the pack
        /// file, CipherLength the ciphertext size without nonce or tag, and Rel the normalized
        /// relative path used for lookups.
        /// </summary>
        private sealed class Pack2Entry
        {
            public string Id = "";
            public string Rel = "";
            public long Offset;
            public int CipherLength;
            public byte[] Nonce = Array.Empty<byte>();
            public byte[] Tag = Array.Empty<byte>();
            /// <summary>
            /// Expected hex digest of the decrypted MP4; when empty, TryReadVideoBytes skips the
            /// hash check.
            /// </summary>
            public string Sha256 = "";
            /// <summary>
            /// When non-empty, its ASCII bytes are passed as GCM associated data; only the salted
            /// layout sets it.
            /// </summary>
            public string Aad = "";
        }

        /// <summary>
        /// The decrypted state of one pack: Manifest stays open for the context's lifetime because
        /// ParseEntries and TryCountVideos read its RootElement later, and DefaultDataStart is the
        /// first byte after the manifest, used for entries without their own offset.
        /// </summary>
        private sealed class Pack2Context
        {
            public JsonDocument Manifest;
            public byte[] Key = Array.Empty<byte>();
            public long DefaultDataStart;
            public List<Pack2Entry> Entries = new List<Pack2Entry>();
            public string FileStamp = "";
        }

        /// <summary>
        /// Only the first eight bytes are compared; a blank path, missing file, short file or any
        /// I/O error gives false, and FileShare.ReadWrite lets the pack open while another process
        /// holds it for writing.
        /// </summary>
        public static bool IsPpVideoPack2(string file)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return false;
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length < Magic.Length) return false;
                    var header = new byte[Magic.Length];
                    if (fs.Read(header, 0, header.Length) != header.Length) return false;
                    for (int i = 0; i < Magic.Length; i++) if (header[i] != Magic[i]) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The count comes from parsed entries; when none parsed, it falls back to the length of
        /// the first array-valued manifest property, so items ParseEntries skipped still count.
        /// Returns true even when the count is 0, and false only when loading throws.
        /// </summary>
        public static bool TryCountVideos(string file, string packId, Func<string> readPrivateKeyPem, out int count)
        {
            count = 0;
            try
            {
                var ctx = Load(file, packId, readPrivateKeyPem);
                count = ctx.Entries.Count;
                if (count <= 0)
                {
                    var root = ctx.Manifest.RootElement;
                    // Same property names, in the same order, as ParseEntries and the salted
                    // loader use to find the video list.
                    foreach (var name in new[] { "videos", "items", "entries", "files" })
                    {
                        JsonElement list;
                        if (root.TryGetProperty(name, out list) && list.ValueKind == JsonValueKind.Array)
                        {
                            count = list.GetArrayLength();
                            break;
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static bool TryEntryExists(string file, string packId, string rel, Func<string> readPrivateKeyPem)
        {
            try
            {
                var norm = NormalizePath(rel);
                if (string.IsNullOrWhiteSpace(norm)) return false;
                foreach (var e in Load(file, packId, readPrivateKeyPem).Entries)
                {
                    if (StringEqualsPath(e.Rel, norm)) return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps video ids (plain and "vimeo:"-prefixed) to virtual-host URLs
        /// of the pack entries.
        /// </summary>
        public static IEnumerable<KeyValuePair<string,string>> EnumerateMappings(string file, string packId, Func<string> readPrivateKeyPem)
        {
            // The list is filled eagerly inside the try, so a failing Load leaves it empty and
            // errors never surface to the caller.
            var result = new List<KeyValuePair<string,string>>();
            try
            {
                var ctx = Load(file, packId, readPrivateKeyPem);
                foreach (var e in ctx.Entries)
                {
                    // Each entry is registered under up to three ids. For Rel
                    // "clips/intro_123456789.mp4" with Id "123456789", these are the id, the digit
                    // run "123456789" again and the stem "intro_123456789". Duplicates are kept.
                    AddMapping(e.Id, e.Rel);
                    AddMapping(ExtractDigits(e.Rel), e.Rel);
                    AddMapping(Path.GetFileNameWithoutExtension(e.Rel), e.Rel);
                    // Keep the logical "videos/<file>" name too.
                    AddMapping(e.Id, "videos/" + Path.GetFileName(e.Rel));
                }
            }
            catch { }

            // Every id is added twice, bare and with a "vimeo:" prefix, both pointing to the same
            // URL. The URL is the fixed host, the escaped pack id, then each path segment escaped
            // separately so the slashes survive: pack "a b" and rel "videos/x y.mp4" give
            // ".../a%20b/videos/x%20y.mp4".
            void AddMapping(string id, string rel)
            {
                // Blank ids are dropped, for example when ExtractDigits finds no run of 6 to 12
                // digits.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(rel)) return;
                var url = "https://cymezo-offline-video.local/" + Uri.EscapeDataString(packId) + "/" + string.Join("/", NormalizePath(rel).Split('/').Select(Uri.EscapeDataString));
                result.Add(new KeyValuePair<string, string>(id.Trim(), url));
                result.Add(new KeyValuePair<string, string>("vimeo:" + id.Trim(), url));
            }

            return result;
        }

        /// <summary>
        /// Finds the entry, reads its whole ciphertext into memory, decrypts it with the context
        /// key and checks the SHA-256 digest when the manifest gives one. Any failure returns false
        /// with bytes reset to empty.
        /// </summary>
        public static bool TryReadVideoBytes(string file, string packId, string rel, Func<string> readPrivateKeyPem, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            try
            {
                var norm = NormalizePath(rel);
                if (string.IsNullOrWhiteSpace(norm)) return false;
                var ctx = Load(file, packId, readPrivateKeyPem);
                var entry = ctx.Entries.FirstOrDefault(e =>
                    StringEqualsPath(e.Rel, norm) ||
                    StringEqualsPath("videos/" + Path.GetFileName(e.Rel), norm));
                if (entry == null) return false;
                // An offset inside the eight magic bytes cannot hold video data, which also
                // excludes an offset left at 0.
                if (entry.CipherLength <= 0 || entry.Offset < Magic.Length) return false;

                var cipher = new byte[entry.CipherLength];
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The ciphertext must lie wholly inside the file as it is now on disk.
                    if (entry.Offset < 0 || entry.Offset + entry.CipherLength > fs.Length) return false;
                    fs.Position = entry.Offset;
                    ReadExactly(fs, cipher, 0, cipher.Length);
                }

                try
                {
                    // Entries with an Aad string are decrypted with its ASCII bytes as associated
                    // data; entries without one use none.
                    bytes = string.IsNullOrWhiteSpace(entry.Aad) ? AesGcmDecryptCompat(ctx.Key, entry.Nonce, cipher, entry.Tag) : AesGcmDecryptCompat(ctx.Key, entry.Nonce, cipher, entry.Tag, Encoding.ASCII.GetBytes(entry.Aad));
                }
                catch when (!string.IsNullOrWhiteSpace(entry.Aad))
                {
                    bytes = AesGcmDecryptCompat(ctx.Key, entry.Nonce, cipher, entry.Tag);
                }
                // Both sides are compared as lowercase hex; NormalizeHex drops non-hex characters,
                // so a manifest digest written in upper case or with separators still matches.
                if (!string.IsNullOrWhiteSpace(entry.Sha256) && !Hex(Sha256(bytes)).Equals(NormalizeHex(entry.Sha256), StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch
            {
                bytes = Array.Empty<byte>();
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the magic is absent or no layout loads; the stamp is
        /// taken before the cache lookup so a changed file is detected.
        /// </summary>
        private static Pack2Context Load(string file, string packId, Func<string> readPrivateKeyPem)
        {
            if (!IsPpVideoPack2(file)) throw new InvalidDataException("Not a PPVPACK2 file.");
            var stamp = FileStamp(file);
            var cacheKey = file + "|" + packId;
            lock (CacheLock)
            {
                Pack2Context cached;
                // A cached context is reused only when the stamp matches, so any change to the
                // file's length or write time forces a full reload.
                if (Cache.TryGetValue(cacheKey, out cached) && cached.FileStamp == stamp) return cached;
            }

            // The salted layout reads from the open stream without loading the whole pack. Only
            // when it returns null is the entire file read into memory for the two other loaders.
            Pack2Context ctx = TryLoadCymeZoSaltedBinaryLayout(file, packId);
            if (ctx == null)
            {
                var data = File.ReadAllBytes(file);
                ctx = TryLoadWithPublicHeader(data, packId, readPrivateKeyPem) ?? TryLoadBinaryLayout(data, packId, readPrivateKeyPem) ?? throw new InvalidDataException("Unsupported PPVPACK2 container layout.");
            }
            ctx.FileStamp = stamp;
            // The salted loader fills Entries itself; the others leave the list empty, so
            // ParseEntries then takes offsets, nonces and tags from the manifest.
            if (ctx.Entries == null || ctx.Entries.Count == 0) ParseEntries(ctx);
            lock (CacheLock)
            {
                // When more than four contexts are cached, the whole cache is cleared before
                // adding, so it never holds more than five.
                if (Cache.Count > 4) Cache.Clear();
                Cache[cacheKey] = ctx;
            }
            return ctx;
        }

        /// <summary>
        /// Salted layout: magic, up to 16 padding bytes, salt, nonce, tag, big-endian manifest
        /// length and the GCM manifest, then one record per video. Any mismatch, failed decryption
        /// or exception returns null so Load can try the next layout.
        /// </summary>
        private static Pack2Context TryLoadCymeZoSaltedBinaryLayout(string file, string packId)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fileLen = fs.Length;
                long p = Magic.Length;
                // Skips at most 16 LF, CR, space, tab or NUL bytes after the magic; with one "\n"
                // after the magic, the salt starts at offset 9.
                while (p < fileLen && p < Magic.Length + 16)
                {
                    fs.Position = p;
                    int ch = fs.ReadByte();
                    if (ch == 10 || ch == 13 || ch == 32 || ch == 9 || ch == 0) p++;
                    else break;
                }
                // Salt 16 + nonce 12 + tag 16 + length 4 = 48 bytes must remain before the
                // manifest.
                if (p + 16 + 12 + 16 + 4 > fileLen) return null;
                var salt = ReadAt(fs, p, 16); p += 16;
                var nonce = ReadAt(fs, p, 12); p += 12;
                var tag = ReadAt(fs, p, 16); p += 16;
                int mlen = ReadInt32BE(fs, p); p += 4;
                // The manifest must be 1 byte to 16 MiB long and fit in the file; a negative
                // length from a set high bit is rejected here as well.
                if (mlen <= 0 || mlen > 16 * 1024 * 1024 || p + mlen > fileLen) return null;
                var encrypted = ReadAt(fs, p, mlen); p += mlen;

                var key = PpVideoPack2SaltedKey(salt);
                // The manifest key comes from the salt, and the manifest is authenticated with a
                // fixed ASCII label as associated data; a wrong key or a different layout makes
                // decryption throw, which ends in the catch.
                var plain = AesGcmDecryptCompat(key, nonce, encrypted, tag, Encoding.ASCII.GetBytes("PPVPACK2:manifest"));
                // A cheap check that the plaintext is a JSON object before parsing.
                if (plain.Length == 0 || plain[0] != (byte)'{') return null;
                var doc = JsonDocument.Parse(plain);
                var ctx = new Pack2Context { Key = key, Manifest = doc, DefaultDataStart = p };
                var root = ctx.Manifest.RootElement;
                JsonElement list = default(JsonElement);
                // Picks the first of these properties that holds an array. After the loop, list
                // keeps the last value looked up, which may not be an array, hence the check that
                // follows.
                foreach (var name in new[] { "videos", "items", "entries", "files" })
                {
                    if (root.TryGetProperty(name, out list) && list.ValueKind == JsonValueKind.Array) break;
                }
                if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() <= 0) { doc.Dispose(); return null; }

                // Video records follow the manifest back to back in manifest array order, and the
                // cursor walks through them.
                long cursor = p;
                int index = 0;
                foreach (var v in list.EnumerateArray())
                {
                    // Non-object items consume an index but no record, so the associated-data
                    // index of the later videos stays equal to their array position.
                    if (v.ValueKind != JsonValueKind.Object) { index++; continue; }
                    // Each record needs a 32-byte prefix: nonce 12, tag 16, big-endian length 4.
                    if (cursor + 12 + 16 + 4 > fileLen) { doc.Dispose(); return null; }
                    var nonceVideo = ReadAt(fs, cursor, 12); cursor += 12;
                    var tagVideo = ReadAt(fs, cursor, 16); cursor += 16;
                    int cipherLen = ReadInt32BE(fs, cursor); cursor += 4;
                    if (cipherLen <= 0 || cursor + cipherLen > fileLen) { doc.Dispose(); return null; }
                    // Id, path and hash come from the manifest item, while offset, nonce and tag
                    // come from the binary record.
                    var entry = BuildSequentialEntry(v, index);
                    entry.Offset = cursor;
                    entry.CipherLength = cipherLen;
                    entry.Nonce = nonceVideo;
                    entry.Tag = tagVideo;
                    // Zero-based array position, so the first video uses "PPVPACK2:video:0".
                    entry.Aad = "PPVPACK2:video:" + index;
                    ctx.Entries.Add(entry);
                    cursor += cipherLen;
                    index++;
                }
                // A manifest whose list held no objects yields no entries and is treated as not
                // this layout.
                if (ctx.Entries.Count <= 0) { doc.Dispose(); return null; }
                return ctx;
            }
            catch { return null; }
            finally { try { if (fs != null) fs.Dispose(); } catch { } }
        }

        /// <summary>
        /// Derives path, file name and id from whichever fields exist. An item with only a Vimeo
        /// URL ending in 123456789 gets id "123456789", file name "123456789.mp4" and rel
        /// "videos/123456789.mp4".
        /// </summary>
        private static Pack2Entry BuildSequentialEntry(JsonElement v, int index)
        {
            string rel = NormalizePath(FirstJsonString(v, "entry", "file", "path", "src", "mp4", "fileName", "localFile", "name"));
            string fileName = BaseName(FirstJsonString(v, "fileName", "name", "localFile", "file", "entry", "path"));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = BaseName(rel);
            string id = FirstJsonString(v, "vimeoId", "videoId", "id", "vimeo", "sourceId");
            if (string.IsNullOrWhiteSpace(id)) id = ExtractVimeoId(FirstJsonString(v, "sourceUrl", "url", "href", "vimeoUrl"));
            if (string.IsNullOrWhiteSpace(id)) id = ExtractDigits(rel);
            // With neither a name nor an id, index 0 becomes "video_1.mp4".
            if (string.IsNullOrWhiteSpace(fileName)) fileName = SafeFileId(!string.IsNullOrWhiteSpace(id) ? id : "video_" + (index + 1)) + ".mp4";
            if (string.IsNullOrWhiteSpace(rel)) rel = "videos/" + fileName;
            // In that case the id falls back to the stem, here "video_1".
            if (string.IsNullOrWhiteSpace(id)) id = Path.GetFileNameWithoutExtension(fileName);
            string sha = FirstJsonString(v, "sha256", "checksum", "hash");
            // Hash fields are stored as given and normalized only at comparison time.
            return new Pack2Entry { Id = id ?? "", Rel = rel ?? "", Sha256 = sha ?? "" };
        }

        /// <summary>
        /// Range-checked against the stream length and throws EndOfStreamException otherwise, which
        /// the loader's catch turns into null.
        /// </summary>
        private static byte[] ReadAt(Stream s, long offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > s.Length) throw new EndOfStreamException();
            var b = new byte[count];
            s.Position = offset;
            ReadExactly(s, b, 0, b.Length);
            return b;
        }

        /// <summary>
        /// Big-endian: bytes 00 00 01 00 give 256. OR-ing the four results is negative if any
        /// ReadByte returned -1 at end of stream.
        /// </summary>
        private static int ReadInt32BE(Stream s, long offset)
        {
            s.Position = offset;
            int a = s.ReadByte(), b = s.ReadByte(), c = s.ReadByte(), d = s.ReadByte();
            if ((a | b | c | d) < 0) throw new EndOfStreamException();
            return (a << 24) | (b << 16) | (c << 8) | d;
        }

        /// <summary>
        /// Derives a 32-byte AES-256 key by PBKDF2-HMAC-SHA256 from a fixed UTF-8 password string
        /// and the pack's 16-byte salt, using 120000 iterations; a null salt is treated as empty.
        /// </summary>
        private static byte[] PpVideoPack2SaltedKey(byte[] salt)
        {
            return Pbkdf2HmacSha256(Encoding.UTF8.GetBytes("OFFLINE_VIDEO_PACK2_PASSWORD_PLACEHOLDER"), salt ?? Array.Empty<byte>(), 120000, 32);
        }

        /// <summary>
        /// Each 32-byte block is U1 xor U2 xor ... xor Uc, where U1 is the HMAC of salt plus the
        /// big-endian block counter and each later U is the HMAC of the previous one. Blocks are
        /// joined and cut to dkLen: 32 needs one block, 40 needs two (64 bytes, cut to 40).
        /// </summary>
        private static byte[] Pbkdf2HmacSha256(byte[] password, byte[] salt, int iterations, int dkLen)
        {
            using (var hmac = new HMACSHA256(password))
            {
                const int hLen = 32;
                int blocks = (int)Math.Ceiling(dkLen / (double)hLen);
                using (var ms = new MemoryStream())
                {
                    for (int i = 1; i <= blocks; i++)
                    {
                        var block = new byte[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i };
                        var input = new byte[salt.Length + block.Length];
                        Buffer.BlockCopy(salt, 0, input, 0, salt.Length);
                        Buffer.BlockCopy(block, 0, input, salt.Length, block.Length);
                        // Resets HMAC state before each hash so every U is computed on its own
                        // input.
                        hmac.Initialize();
                        var u = hmac.ComputeHash(input);
                        var t = (byte[])u.Clone();
                        for (int n = 1; n < iterations; n++)
                        {
                            hmac.Initialize();
                            u = hmac.ComputeHash(u);
                            for (int z = 0; z < t.Length; z++) t[z] ^= u[z];
                        }
                        ms.Write(t, 0, t.Length);
                    }
                    var derived = ms.ToArray();
                    if (derived.Length == dkLen) return derived;
                    var outBytes = new byte[dkLen];
                    Buffer.BlockCopy(derived, 0, outBytes, 0, dkLen);
                    return outBytes;
                }
            }
        }

        /// <summary>
        /// Public-header layout: magic, a 4-byte length and a JSON header of at most 1 MiB. The key
        /// comes from the header, and the manifest is plain in the header, inline ciphertext, or
        /// ciphertext at an offset in the file.
        /// </summary>
        private static Pack2Context TryLoadWithPublicHeader(byte[] data, string packId, Func<string> readPrivateKeyPem)
        {
            try
            {
                int p = Magic.Length;
                if (data.Length < p + 4) return null;
                int hlen = ReadInt32LE(data, p);
                if (hlen <= 0 || hlen > 1024 * 1024 || p + 4 + hlen > data.Length) return null;
                var headerRaw = Slice(data, p + 4, hlen);
                if (headerRaw.Length == 0 || headerRaw[0] != (byte)'{') return null;
                using (var headerDoc = JsonDocument.Parse(headerRaw))
                {
                    var h = headerDoc.RootElement;
                    // The key is resolved even for a plaintext manifest because the videos still
                    // need it.
                    var key = ReadWrappedKeyOrCandidateKey(h, packId, readPrivateKeyPem);
                    // A plaintext manifest in the public header needs no manifest decryption.
                    if (TryGetPlainManifest(h, out var plainManifest))
                    {
                        // In this case video data is assumed to start right after the header;
                        // ParseEntries can still override it with offsets in the manifest root.
                        return new Pack2Context { Key = key, Manifest = JsonDocument.Parse(plainManifest), DefaultDataStart = Magic.Length + 4 + hlen };
                    }
                    var manifestNonce = ReadBytesFromJson(h, "manifestNonce", "manifestIv", "manifestIV", "nonce", "iv");
                    var manifestTag = ReadBytesFromJson(h, "manifestTag", "manifestAuthTag", "authTag", "tag");
                    long defaultDataStart = Magic.Length + 4 + hlen;
                    var manifestCipher = ReadBytesFromJson(h, "manifestCipher", "manifestCiphertext", "encryptedManifest", "manifestData");
                    byte[] encryptedManifest;
                    if (manifestCipher.Length > 0)
                        encryptedManifest = manifestCipher;
                    else
                    {
                        long manifestOffset = ReadLongFromJson(h, "manifestOffset", "manifestCipherOffset", "encryptedManifestOffset");
                        int manifestLength = (int)ReadLongFromJson(h, "manifestLength", "manifestCipherLength", "encryptedManifestLength");
                        // A missing or zero offset means the encrypted manifest sits right after
                        // the header.
                        if (manifestOffset <= 0) manifestOffset = defaultDataStart;
                        if (manifestLength <= 0 || manifestOffset + manifestLength > data.Length) return null;
                        encryptedManifest = Slice(data, manifestOffset, manifestLength);
                        // Video data then starts no earlier than the end of the manifest.
                        defaultDataStart = Math.Max(defaultDataStart, manifestOffset + manifestLength);
                    }
                    if (manifestNonce.Length == 0 || manifestTag.Length == 0 || encryptedManifest.Length == 0) return null;
                    // This layout authenticates the manifest without associated data.
                    var plain = AesGcmDecryptCompat(key, manifestNonce, encryptedManifest, manifestTag);
                    var manifest = JsonDocument.Parse(plain);
                    // An explicit data offset in the header overrides the computed default.
                    long dataStart = ReadLongFromJson(h, "dataOffset", "blobsOffset", "videosOffset", "payloadOffset", "contentOffset");
                    if (dataStart <= 0) dataStart = defaultDataStart;
                    return new Pack2Context { Key = key, Manifest = manifest, DefaultDataStart = dataStart };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// For paddings of 0, 1 and 4 bytes after the magic, it collects up to three readings of
        /// the manifest record and tries every candidate key on each. The first result that starts
        /// with '{' and parses as JSON wins.
        /// </summary>
        private static Pack2Context TryLoadBinaryLayout(byte[] data, string packId, Func<string> readPrivateKeyPem)
        {
            // Fallback for header variants that use length-prefixed fields after the
            // 8-byte magic, tried at a few padding offsets with candidate keys.
            foreach (var pad in new[] { 0, 1, 4 })
            {
                int p = Magic.Length + pad;
                if (p >= data.Length) continue;
                // Item1 nonce, Item2 tag, Item3 ciphertext, Item4 the offset after the record,
                // which becomes DefaultDataStart.
                var candidates = new List<Tuple<byte[], byte[], byte[], long>>(); // nonce,tag,cipher,dataStart
                // length + nonce + tag + cipher variant
                try
                {
                    int q = p;
                    int cipherLen = ReadInt32LE(data, q); q += 4;
                    if (cipherLen > 0 && q + 12 + 16 + cipherLen <= data.Length)
                    {
                        var nonce = Slice(data, q, 12); q += 12;
                        var tag = Slice(data, q, 16); q += 16;
                        var cipher = Slice(data, q, cipherLen); q += cipherLen;
                        candidates.Add(Tuple.Create(nonce, tag, cipher, (long)q));
                    }
                }
                catch { }
                // nonce + tag + length + cipher variant
                try
                {
                    int q = p;
                    var nonce = Slice(data, q, 12); q += 12;
                    var tag = Slice(data, q, 16); q += 16;
                    int len = ReadInt32LE(data, q); q += 4;
                    if (len > 0 && q + len <= data.Length)
                    {
                        var cipher = Slice(data, q, len); q += len;
                        candidates.Add(Tuple.Create(nonce, tag, cipher, (long)q));
                    }
                }
                catch { }
                // three length prefixes followed by nonce, tag and cipher
                try
                {
                    int q = p;
                    int nonceLen = ReadInt32LE(data, q); q += 4;
                    int tagLen = ReadInt32LE(data, q); q += 4;
                    int cipherLen = ReadInt32LE(data, q); q += 4;
                    // Nonce lengths of 1 to 32 and tag lengths of 12 to 32 bytes are accepted,
                    // which keeps random bytes from passing as lengths.
                    if (nonceLen > 0 && nonceLen <= 32 && tagLen >= 12 && tagLen <= 32 && cipherLen > 0 && q + nonceLen + tagLen + cipherLen <= data.Length)
                    {
                        var nonce = Slice(data, q, nonceLen); q += nonceLen;
                        var tag = Slice(data, q, tagLen); q += tagLen;
                        var cipher = Slice(data, q, cipherLen); q += cipherLen;
                        candidates.Add(Tuple.Create(nonce, tag, cipher, (long)q));
                    }
                }
                catch { }

                foreach (var c in candidates)
                {
                    // With no header, the salt name still appears, with an empty salt after the
                    // last bar.
                    foreach (var key in BuildKeyCandidates(packId, null, readPrivateKeyPem))
                    {
                        try
                        {
                            var plain = AesGcmDecryptCompat(key, c.Item1, c.Item3, c.Item2);
                            // Text that is not a JSON object means the wrong key or layout, so the
                            // next key is tried.
                            if (plain.Length == 0 || plain[0] != (byte)'{') continue;
                            var doc = JsonDocument.Parse(plain);
                            return new Pack2Context { Key = key, Manifest = doc, DefaultDataStart = c.Item4 };
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds entries from manifest fields for layouts whose loader did not. Entries without an
        /// offset are placed one after another from the data start.
        /// </summary>
        private static void ParseEntries(Pack2Context ctx)
        {
            var root = ctx.Manifest.RootElement;
            JsonElement list = default(JsonElement);
            foreach (var name in new[] { "videos", "items", "entries", "files" })
            {
                if (root.TryGetProperty(name, out list) && list.ValueKind == JsonValueKind.Array) break;
            }
            if (list.ValueKind != JsonValueKind.Array) return;
            // A data offset in the manifest root overrides the context default.
            long dataStart = ReadLongFromJson(root, "dataOffset", "blobsOffset", "videosOffset", "payloadOffset", "contentOffset");
            if (dataStart <= 0) dataStart = ctx.DefaultDataStart;

            foreach (var v in list.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Object) continue;
                string rel = NormalizePath(FirstJsonString(v, "entry", "file", "path", "src", "mp4", "fileName", "localFile", "name"));
                // Items with no usable path are skipped here, unlike the salted loader, which
                // invents one.
                if (string.IsNullOrWhiteSpace(rel)) continue;
                string id = FirstJsonString(v, "vimeoId", "videoId", "id", "vimeo", "sourceId");
                if (string.IsNullOrWhiteSpace(id)) id = ExtractDigits(rel);
                var nonce = ReadBytesFromJson(v, "nonce", "iv", "videoNonce", "videoIv");
                var tag = ReadBytesFromJson(v, "tag", "authTag", "videoTag", "videoAuthTag");
                long off = ReadLongFromJson(v, "offset", "dataOffset", "blobOffset", "cipherOffset", "encryptedOffset");
                int len = (int)ReadLongFromJson(v, "cipherLength", "encryptedLength", "dataLength", "blobLength", "length", "size", "encryptedSize");
                if (off <= 0) off = dataStart;
                // Skipped items do not advance dataStart.
                if (len <= 0 || nonce.Length == 0 || tag.Length == 0) continue;
                string sha = FirstJsonString(v, "sha256", "checksum", "hash");
                // No Aad is set, so these entries decrypt without associated data.
                ctx.Entries.Add(new Pack2Entry { Id = id, Rel = rel, Offset = off, CipherLength = len, Nonce = nonce, Tag = tag, Sha256 = sha });
                dataStart = Math.Max(dataStart, off + len);
            }
        }

        /// <summary>
        /// Order of precedence: an RSA-OAEP-SHA256 wrapped key (the only path that calls
        /// readPrivateKeyPem), then a direct 32-byte key, then the first derived candidate.
        /// </summary>
        private static byte[] ReadWrappedKeyOrCandidateKey(JsonElement header, string packId, Func<string> readPrivateKeyPem)
        {
            var wrapped = ReadBytesFromJson(header, "wrappedKey", "wrappedContentKey", "encryptedKey", "rsaWrappedKey", "keyWrapped");
            if (wrapped.Length > 0)
            {
                return CryptoCompat.RsaDecryptOaepSha256(wrapped, readPrivateKeyPem());
            }
            var direct = ReadBytesFromJson(header, "contentKey", "key", "aesKey");
            if (direct.Length == 32) return direct;
            // The first candidate hashes only the prefix and pack id, so a header salt does not
            // change this key.
            return BuildKeyCandidates(packId, header, readPrivateKeyPem).First();
        }

        /// <summary>
        /// Each candidate is the SHA-256 of a UTF-8 name, giving a 32-byte key. They are yielded
        /// lazily in list order, blank or repeated names dropped, and readPrivateKeyPem is not used
        /// here.
        /// </summary>
        private static IEnumerable<byte[]> BuildKeyCandidates(string packId, JsonElement? header, Func<string> readPrivateKeyPem)
        {
            string salt = header.HasValue ? FirstJsonString(header.Value, "salt", "keySalt") : "";
            var names = new[] {
                "CymeZoProtectedVideo:v2|" + packId,
                "CymeZoProtectedVideo:v2|" + packId + "|" + salt,
                "CymeZoOfflineVideoPack:v2|" + packId,
                "CymeZoPPVPACK2|" + packId,
                "CymeZoProtectedVideo:v2",
                "CymeZoOfflineVideoPack:v2"
            }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal);
            foreach (var n in names) yield return Sha256(Encoding.UTF8.GetBytes(n));
        }

        private static byte[] AesGcmDecryptCompat(byte[] key, byte[] nonce, byte[] cipherText, byte[] tag)
        {
            return AesGcmDecryptCompat(key, nonce, cipherText, tag, null);
        }

        private static byte[] AesGcmDecryptCompat(byte[] key, byte[] nonce, byte[] cipherText, byte[] tag, byte[] aad)
        {
            // All decryption passes through here, with the tag given separately from the
            // ciphertext and null meaning no associated data.
            return CryptoCompat.AesGcmDecrypt(key, nonce, cipherText, tag, aad);
        }

        /// <summary>
        /// An object or array is taken as raw JSON text, a string starting with '{' as JSON text,
        /// and any other string as base64 or hex. Returns true only when bytes came out.
        /// </summary>
        private static bool TryGetPlainManifest(JsonElement header, out byte[] plain)
        {
            plain = Array.Empty<byte>();
            try
            {
                if (header.TryGetProperty("manifest", out var m))
                {
                    if (m.ValueKind == JsonValueKind.Object || m.ValueKind == JsonValueKind.Array) { plain = Encoding.UTF8.GetBytes(m.GetRawText()); return true; }
                    if (m.ValueKind == JsonValueKind.String)
                    {
                        var s = m.GetString() ?? "";
                        if (s.TrimStart().StartsWith("{")) plain = Encoding.UTF8.GetBytes(s);
                        else plain = FromBase64OrHex(s);
                        return plain.Length > 0;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns for the first property present that is a string, even if decoding gives empty
        /// bytes. Arrays keep only elements that fit a byte, and an array with none falls through
        /// to the next name.
        /// </summary>
        private static byte[] ReadBytesFromJson(JsonElement e, params string[] names)
        {
            foreach (var n in names)
            {
                JsonElement v;
                if (e.TryGetProperty(n, out v))
                {
                    try
                    {
                        if (v.ValueKind == JsonValueKind.String) return FromBase64OrHex(v.GetString() ?? "");
                        if (v.ValueKind == JsonValueKind.Array)
                        {
                            var list = new List<byte>();
                            foreach (var x in v.EnumerateArray())
                            {
                                byte b;
                                if (x.TryGetByte(out b)) list.Add(b);
                            }
                            if (list.Count > 0) return list.ToArray();
                        }
                    }
                    catch { }
                }
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Numbers come back as their raw text, so an id stored as 123456789 reads as "123456789";
        /// other kinds are skipped, and a non-object gives "".
        /// </summary>
        private static string FirstJsonString(JsonElement e, params string[] names)
        {
            if (e.ValueKind != JsonValueKind.Object) return "";
            foreach (var n in names)
            {
                JsonElement v;
                if (e.TryGetProperty(n, out v))
                {
                    if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                    if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Accepts integer numbers or numeric strings; a fractional number fails TryGetInt64 and
        /// the next name is tried. 0 means absent, and callers treat values of zero or below as
        /// missing.
        /// </summary>
        private static long ReadLongFromJson(JsonElement e, params string[] names)
        {
            foreach (var n in names)
            {
                JsonElement v;
                if (e.TryGetProperty(n, out v))
                {
                    try
                    {
                        long x;
                        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out x)) return x;
                        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out x)) return x;
                    }
                    catch { }
                }
            }
            return 0;
        }

        /// <summary>
        /// Base64 is tried first, so a string valid in both forms, such as "abcd", decodes as 3
        /// base64 bytes rather than 2 hex bytes.
        /// </summary>
        private static byte[] FromBase64OrHex(string s)
        {
            s = (s ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return Array.Empty<byte>();
            try { return Convert.FromBase64String(s); } catch { }
            try
            {
                // Non-hex characters such as separators are dropped before pairing digits.
                s = NormalizeHex(s);
                if (s.Length % 2 != 0) return Array.Empty<byte>();
                var outBytes = new byte[s.Length / 2];
                for (int i = 0; i < outBytes.Length; i++) outBytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                return outBytes;
            }
            catch { return Array.Empty<byte>(); }
        }

        /// <summary>
        /// Unescapes, turns backslashes into slashes, strips leading slashes and collapses doubled
        /// ones: "%2Fvideos\a.mp4" becomes "videos/a.mp4". Paths starting "../" or containing
        /// "/../" or ":/" give "", which callers treat as no match.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var x = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
            while (x.Contains("//")) x = x.Replace("//", "/");
            if (x.StartsWith("../", StringComparison.Ordinal) || x.Contains("/../") || x.Contains(":/")) return "";
            return x;
        }

        /// <summary>
        /// Both sides are normalized, so "/Videos\A.mp4" equals "videos/a.mp4".
        /// </summary>
        private static bool StringEqualsPath(string a, string b)
        {
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Greedy, so a 15-digit run returns its first 12 digits, and a 5-digit run gives "".
        /// </summary>
        private static string ExtractDigits(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var m = Regex.Match(s, "\\d{6,12}");
            return m.Success ? m.Value : "";
        }

        private static int ReadInt32LE(byte[] data, int offset)
        {
            if (offset + 4 > data.Length) throw new EndOfStreamException();
            return BitConverter.ToInt32(data, offset);
        }

        /// <summary>
        /// Offset is long for the callers' sake but is cast to int for the copy once the range
        /// check passes.
        /// </summary>
        private static byte[] Slice(byte[] data, long offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException();
            var b = new byte[count];
            Buffer.BlockCopy(data, (int)offset, b, 0, count);
            return b;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until the count is filled; a
        /// zero read throws.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buffer, offset, count);
                if (n <= 0) throw new EndOfStreamException();
                offset += n; count -= n;
            }
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        /// <summary>
        /// Lowercase with no separators: {0xAB, 0x01} gives "ab01", the same form NormalizeHex
        /// produces.
        /// </summary>
        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private static string NormalizeHex(string s)
        {
            return new string((s ?? "").Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the text after the last slash or backslash, or the whole string if there is
        /// none.
        /// </summary>
        private static string BaseName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var x = s.Replace('\\', '/');
            int i = x.LastIndexOf('/');
            return i >= 0 ? x.Substring(i + 1) : x;
        }

        /// <summary>
        /// Characters other than letters, digits, '-', '_' and '.' become '_', and outer
        /// underscores are trimmed: "a b/c" gives "a_b_c", while "///" leaves nothing and gives
        /// "file".
        /// </summary>
        private static string SafeFileId(string s)
        {
            var x = string.IsNullOrWhiteSpace(s) ? "file" : s.Trim();
            var chars = new StringBuilder(x.Length);
            foreach (var ch in x)
            {
                chars.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' ? ch : '_');
            }
            var t = chars.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(t) ? "file" : t;
        }

        /// <summary>
        /// Takes the 6 to 12 digit id that follows a Vimeo page or player video path, ignoring
        /// case; "vimeo.com/video/12345678" gives "12345678".
        /// </summary>
        internal static string ExtractVimeoId(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var m = Regex.Match(s, @"(?:vimeo\.com/(?:video/)?|player\.vimeo\.com/video/)(\d{6,12})", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Full path, length and last write ticks together; on error the raw path is returned, so
        /// the cache then cannot notice changes to the file.
        /// </summary>
        private static string FileStamp(string file)
        {
            try { var fi = new FileInfo(file); return fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks; }
            catch { return file ?? ""; }
        }
    }
}

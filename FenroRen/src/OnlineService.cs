/*
 * Connects the reader to its online back ends. It loads the book catalog from a configured base
 * URL, and it downloads books, game packs, offline video packs, extra-material zips and app
 * updates through one cancellable streaming downloader. It also talks to an activation server for
 * pairing, school codes, device entitlement sync and per-book licence checks. Public methods
 * return anonymous result objects with an ok flag instead of throwing, so a caller can serialize
 * them directly. Licence records live in PackageService; this class decides when to save, restrict
 * or remove them based on server answers, and it feeds server-supplied UTC times into TrustedTime
 * before any expiry decision.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenroRen
{
    /// <summary>
    /// One instance owns a single HttpClient, the table of running download tokens and the shared
    /// device-sync state. Its methods can therefore be called concurrently from UI actions and
    /// background tasks, with per-id downloads cancelling each other and device syncs coalescing.
    /// </summary>
    public sealed class OnlineService
    {
        /// <summary>
        /// Pairs a parsed server reply with the UTC time that GetServerJsonAsync resolved for it.
        /// Disposing releases the JsonDocument, so callers wrap it in using and must not keep
        /// RootElement values past that scope.
        /// </summary>
        private sealed class ServerJsonResponse : IDisposable
        {
            public JsonDocument Document { get; }
            public DateTimeOffset ServerUtc { get; }

            public ServerJsonResponse(JsonDocument document, DateTimeOffset serverUtc)
            {
                Document = document;
                ServerUtc = serverUtc;
            }

            public void Dispose() => Document.Dispose();
        }

        /// <summary>
        /// One entry of the per-book extra-materials record file, keyed by book id. Version is
        /// compared with the catalog's version to decide whether a re-download is offered.
        /// FileCount is the number of files SafeExtractExtras wrote, and Sha256 stores the
        /// catalog-supplied hash string as given.
        /// </summary>
        private sealed class ExtraMetaRecord
        {
            public string BookId { get; set; } = "";
            public string Version { get; set; } = "";
            public string TargetFolder { get; set; } = "";
            public string SavedAt { get; set; } = "";
            public int FileCount { get; set; }
            public string Sha256 { get; set; } = "";
        }

        private readonly string _root;
        private readonly PackageService _packages;
        /// <summary>
        /// Shared by every request in this class; the constructor sets a 10-minute timeout and
        /// no-cache headers. Where a method also passes a shorter CancellationTokenSource,
        /// whichever limit expires first ends the request.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Maps a download id to its token. Keys are the plain book id, "games:" or "extras:" plus
        /// the book id, the video pack id, or "windows-update". CancelDownload must be given the
        /// same prefixed form to find an entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _downloadTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Guards the three fields below. Only one device sync runs at a time for non-forced
        /// callers, and a successful result is reused for SyncDeviceSuccessCooldown after it
        /// completes.
        /// </summary>
        private readonly object _syncDeviceGate = new object();
        private Task<object?>? _syncDeviceInFlight;
        private object? _lastSyncDeviceSuccess;
        private DateTimeOffset _lastSyncDeviceSuccessUtc = DateTimeOffset.MinValue;
        private DateTimeOffset _lastSkippedNonMandatoryPerBookFallbackUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// Stored under the app-data folder and shared by all books; SaveExtraMeta rewrites the
        /// whole file on every save.
        /// </summary>
        private static string ExtraMetaFile => Path.Combine(AppPaths.AppData, "extra_materials_meta.json");

        /// <summary>
        /// A book counts as downloaded when &lt;bookId&gt;.ppbook exists in the books folder, using
        /// the raw id without SafeName. A blank id, or a path exception from illegal characters,
        /// yields false.
        /// </summary>
        private static bool IsBookDownloaded(string bookId)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(bookId) && File.Exists(Path.Combine(AppPaths.Books, bookId + ".ppbook"));
            }
            catch { return false; }
        }

        /// <summary>
        /// PackageService.Status returns an object whose shape is not declared here, so it is
        /// serialized and re-parsed. The book is active only when the result has a property spelled
        /// exactly "active" holding literal true. Any exception counts as inactive.
        /// </summary>
        private bool IsBookActive(string bookId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bookId)) return false;
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(_packages.Status(bookId), _json));
                return doc.RootElement.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a blank record and false when the id is blank, the file is missing or
        /// unreadable, or no entry exists. When an entry exists but its target folder was deleted
        /// or never set, meta is filled but the result is still false, so the materials are
        /// reported as not downloaded.
        /// </summary>
        private bool TryReadExtraMeta(string bookId, out ExtraMetaRecord meta)
        {
            meta = new ExtraMetaRecord();
            try
            {
                if (string.IsNullOrWhiteSpace(bookId) || !File.Exists(ExtraMetaFile)) return false;
                var all = JsonSerializer.Deserialize<Dictionary<string, ExtraMetaRecord>>(File.ReadAllText(ExtraMetaFile), _json) ?? new Dictionary<string, ExtraMetaRecord>();
                if (!all.TryGetValue(bookId, out var rec) || rec == null) return false;
                meta = rec;
                return !string.IsNullOrWhiteSpace(meta.TargetFolder) && Directory.Exists(meta.TargetFolder);
            }
            catch { return false; }
        }

        /// <summary>
        /// Read-modify-write of the whole dictionary. The entry for bookId is replaced, with null
        /// strings stored as empty and SavedAt in round-trip UTC format. Any failure is swallowed,
        /// so a download that already extracted its files still reports success even if this record
        /// is lost.
        /// </summary>
        private void SaveExtraMeta(string bookId, string version, string targetFolder, int fileCount, string sha256)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                var all = File.Exists(ExtraMetaFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, ExtraMetaRecord>>(File.ReadAllText(ExtraMetaFile), _json) ?? new Dictionary<string, ExtraMetaRecord>()
                    : new Dictionary<string, ExtraMetaRecord>();
                all[bookId] = new ExtraMetaRecord
                {
                    BookId = bookId,
                    Version = version ?? "",
                    TargetFolder = targetFolder ?? "",
                    SavedAt = DateTimeOffset.UtcNow.ToString("o"),
                    FileCount = fileCount,
                    Sha256 = sha256 ?? ""
                };
                File.WriteAllText(ExtraMetaFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Returns a default JsonElement with ValueKind Undefined when the item has no
        /// extraMaterials object. Callers test ValueKind instead of catching.
        /// </summary>
        private static JsonElement FindExtraMaterials(JsonElement item)
        {
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("extraMaterials", out var extra) && extra.ValueKind == JsonValueKind.Object)
                return extra;
            return default;
        }

        /// <summary>
        /// Enabled unless "enabled" is the JSON literal false; a string "false" does not disable
        /// it. A non-blank path is also required, since that path is what gets downloaded.
        /// </summary>
        private static bool ExtraEnabled(JsonElement extra)
        {
            if (extra.ValueKind != JsonValueKind.Object) return false;
            if (extra.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False) return false;
            return !string.IsNullOrWhiteSpace(Get(extra, "path"));
        }

        /// <summary>
        /// Accepts a JSON number that fits in int or a numeric string. For example 12 or "12" gives
        /// 12, while 12.5, "abc", an absent name or a non-object element give 0.
        /// </summary>
        private static int GetInt(JsonElement e, string name)
        {
            try
            {
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
                {
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
                    if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var n2)) return n2;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Extracts only whitelisted file types from the zip and returns how many files were
        /// written, not how many entries were read. Directory entries, rooted names,
        /// parent-traversal names, OS metadata files and other extensions are skipped silently
        /// without failing the whole extraction.
        /// </summary>
        private static int SafeExtractExtras(string zipPath, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            int count = 0;
            // A trailing separator is forced onto the root so the prefix test below cannot accept
            // a sibling folder. For example, with root "D:\Out\Book\", the path
            // "D:\Out\Book2\a.pdf" does not start with it.
            string root = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                string full = (entry.FullName ?? "").Replace('\\', '/').Trim();
                // Backslashes are turned into forward slashes first so one set of tests covers
                // both separators. Entries ending in "/" are folders; a leading "/" or a "../"
                // segment would escape the target.
                if (string.IsNullOrWhiteSpace(full) || full.EndsWith("/", StringComparison.Ordinal) || full.StartsWith("/", StringComparison.Ordinal) || full.Contains("../", StringComparison.Ordinal) || full.Contains("..\\", StringComparison.Ordinal)) continue;
                string name = Path.GetFileName(full);
                // Skips macOS resource forks and Finder or Explorer thumbnail files, which often
                // ride along in user-made zips.
                if (string.IsNullOrWhiteSpace(name) || full.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase) || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) || name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)) continue;
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (!AllowedExtraExt(ext)) continue;
                // The combined path is resolved and checked again. This catches names the string
                // tests miss, such as a drive-qualified name, which Path.Combine would treat as
                // rooted and which then fails the prefix check.
                string dest = Path.GetFullPath(Path.Combine(destinationDirectory, full));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // ExtractToFile without the overwrite flag throws if the file exists. Deleting
                // first lets a re-download replace files of the same name, while other files in
                // the folder are left in place.
                if (File.Exists(dest)) File.Delete(dest);
                entry.ExtractToFile(dest);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Case-insensitive whitelist of documents and images. For example ".PDF" passes, while
        /// ".zip", ".exe" and an empty extension are rejected.
        /// </summary>
        private static bool AllowedExtraExt(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".pdf": case ".doc": case ".xls": case ".ppt": case ".jpg": case ".txt":
                case ".png": case ".docx": case ".xlsx": case ".pptx": case ".jpeg":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hashes the file as a stream instead of loading it into memory, and returns 64 lowercase
        /// hex characters so it can be compared with catalog values after lowercasing.
        /// </summary>
        private static string Sha256File(string file)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(file);
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Best-effort cleanup: a blank path, a missing file or a locked file all end quietly.
        /// </summary>
        private static void TryDelete(string file)
        {
            try { if (!string.IsNullOrWhiteSpace(file) && File.Exists(file)) File.Delete(file); } catch { }
        }

        /// <summary>
        /// True only for the JSON literal true or a string that bool.TryParse accepts as true, such
        /// as "True". Everything else, including 1, is false.
        /// </summary>
        private static bool JsonTrue(JsonElement item, string name)
        {
            try
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var v)) return false;
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collapses the manifest's update type to one of two values. "smart", "patch",
        /// "smartpatch" and "smart-patch" in any case become "smartPatch", and anything else,
        /// including blank, becomes "setup".
        /// </summary>
        private static string CleanUpdateType(string value)
        {
            var clean = (value ?? "").Trim().ToLowerInvariant();
            if (clean == "smart" || clean == "patch" || clean == "smartpatch" || clean == "smart-patch") return "smartPatch";
            return "setup";
        }

        /// <summary>
        /// Either spelling marks a smart patch: an updateType that CleanUpdateType maps to
        /// "smartPatch", or a boolean smartPatch flag. The result object of CheckUpdateAsync
        /// carries both, so it can be passed straight back in.
        /// </summary>
        private static bool IsSmartPatchInfo(JsonElement info)
        {
            return CleanUpdateType(Get(info, "updateType")) == "smartPatch" || JsonTrue(info, "smartPatch");
        }

        /// <summary>
        /// Precedence order for smart-patch packages. The patch-specific names come first, then the
        /// generic download names, and the first non-blank value wins after trimming.
        /// </summary>
        private static string GetUpdatePackageUrl(JsonElement info)
        {
            return FirstNonEmpty(
                Get(info, "packageUrl"),
                Get(info, "patchUrl"),
                Get(info, "zipUrl"),
                Get(info, "downloadUrl"),
                Get(info, "setupUrl"),
                Get(info, "exeUrl"),
                Get(info, "url"));
        }

        /// <summary>
        /// Returns a lowercase, trimmed hash, or an empty string when the manifest names none. An
        /// empty result makes the download methods skip verification.
        /// </summary>
        private static string GetUpdateSha(JsonElement info)
        {
            return FirstNonEmpty(
                Get(info, "packageSha256"),
                Get(info, "patchSha256"),
                Get(info, "sha256")).Trim().ToLowerInvariant();
        }

        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        private static string UpdateDebugLogPath => Path.Combine(AppPaths.Logs, "update_debug.log");
        /// <summary>
        /// Eight seconds. A non-forced sync call arriving within this window after a successful
        /// sync gets the cached result without a network request.
        /// </summary>
        private static readonly TimeSpan SyncDeviceSuccessCooldown = TimeSpan.FromSeconds(8);

        private static void UpdateLog(string eventName, params string[] parts)
        {
        }

        /// <summary>
        /// Reads a property from the anonymous meta objects passed to DownloadFileAsync, for
        /// example kind = "update". A null meta, an absent property or a reflection failure all
        /// give an empty string.
        /// </summary>
        private static string MetaString(object meta, string name)
        {
            try
            {
                if (meta == null) return "";
                var prop = meta.GetType().GetProperty(name);
                if (prop == null) return "";
                return Convert.ToString(prop.GetValue(meta), CultureInfo.InvariantCulture) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The user agent and no-cache directives are set as client defaults, so every request from
        /// this instance carries them. The 10-minute timeout suits large book and video packs.
        /// </summary>
        public OnlineService(string root, PackageService packages)
        {
            _root = root;
            _packages = packages;
            _http.Timeout = TimeSpan.FromMinutes(10);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("FenroRen/2.8.375w");
            _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        }

        /// <summary>
        /// Reads the library config, fetches the catalog with a cache-busting query, stores a local
        /// copy, reconciles installed imports and returns the parsed catalog. Any failure returns
        /// ok = false with a user-safe message.
        /// </summary>
        public async Task<object> CatalogAsync()
        {
            try
            {
                var cfg = ReadConfig();
                string url = JoinUrl(cfg.BaseUrl, cfg.CatalogPath);
                // A 20-second limit for the catalog request, much shorter than the client's
                // 10-minute timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var json = await Compat.GetStringAsync(_http, CacheBust(url), cts.Token);
                using var doc = JsonDocument.Parse(json);
                // Clone is required because doc is disposed when the method returns, while the
                // returned object still holds this element.
                var catalog = doc.RootElement.Clone();
                TrySaveCatalogCacheAndReconcile(json, catalog, cfg.BaseUrl);
                // Fire-and-forget refresh of entitlements after the catalog loads. Because the
                // flag is false, it shares any in-flight sync or reuses a recent success, and its
                // result and exceptions are discarded.
                _ = Task.Run(async () =>
                {
                    try { await SyncDeviceEntitlementsFromServerAsync(false); } catch { }
                });
                return new { ok = true, baseUrl = cfg.BaseUrl, catalog = catalog };
            }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        private void TrySaveCatalogCacheAndReconcile(string json, JsonElement catalog, string baseUrl)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                // Overwrites the cached catalog with the raw text as received; write failures are
                // ignored so the online result is still returned.
                File.WriteAllText(Path.Combine(AppPaths.AppData, "online_catalog_cache.json"), json);
            }
            catch { }

            // Do not delete downloaded books here.
            try { _packages.ReconcileAllImportsWithCatalog(catalog, baseUrl); } catch { }
        }
        /// <summary>
        /// Downloads a .ppbook into the online-downloads folder, imports it through PackageService,
        /// records catalog metadata, refreshes entitlements and, when the imported book reports
        /// active, runs a non-mandatory activation check. The import result is returned whatever
        /// the later sync or verification does.
        /// </summary>
        public async Task<object> DownloadBookAsync(JsonElement item, Action<object>? progress = null)
        {
            string bookId = "";
            CancellationTokenSource? cts = null;
            try
            {
                string path = Get(item, "path");
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Book path is missing.");
                var cfg = ReadConfig();
                string url = JoinUrl(cfg.BaseUrl, path);
                bookId = Get(item, "bookId");
                // Falls back to the file stem of the catalog path; for example
                // "books/Math5-SB.ppbook" gives the id "Math5-SB".
                if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
                // Registers the token under the plain book id. Any earlier download with the same
                // id is cancelled and replaced.
                cts = BeginDownload(bookId);
                string temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppbook");
                await DownloadFileAsync(url, temp, progress, new { kind = "book", id = bookId, title = Get(item, "title") }, cts.Token);
                // Sent after the bytes are on disk and before the import, so the UI shows 100
                // percent while installation runs.
                progress?.Invoke(MergeProgress(new { kind = "book", id = bookId, title = Get(item, "title") }, 0, 0, 100, 0, "Installing book..."));
                var imported = _packages.ImportDownloadedBook(temp);
                TrySaveBookMeta(bookId, item, cfg.BaseUrl);
                try { await SyncDeviceEntitlementsFromServerAsync(false); } catch { }
                try
                {
                    var statusObj = _packages.Status(bookId);
                    // A text search on the serialized status. It relies on the default serializer
                    // writing "active":true with no space. Because VerifyActivationAsync is passed
                    // false, it stops after device sync instead of making per-book server checks.
                    var statusJson = JsonSerializer.Serialize(statusObj);
                    if (statusJson.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase))
                    {
                        // Silent verification only. No user prompt/alert is shown.
                        await VerifyActivationAsync(false);
                    }
                }
                catch { }
                return imported;
            }
            catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
            finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload(bookId, cts); }
        }

        public async Task<object> DownloadGamesAsync(JsonElement item, Action<object>? progress = null)
        {
            string bookId = "";
            CancellationTokenSource? cts = null;
            try
            {
                // Checks whether the catalog item may carry games, before any network access.
                if (!GameAttachmentAllowed(item)) return new { ok = false, error = "Games are available for the Student Book only." };
                string path = Get(item, "path");
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Games path is missing.");
                string url = JoinUrl(ReadConfig().BaseUrl, path);
                // Games attach to a book, so the linked book id is preferred, then the item's own
                // id, then the file stem of the path.
                bookId = Get(item, "linkedBookId");
                if (string.IsNullOrWhiteSpace(bookId)) bookId = Get(item, "bookId");
                if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
                // The "games:" prefix keeps this token separate from the book's own download, so
                // both can run at once without cancelling each other.
                cts = BeginDownload("games:" + bookId);
                string temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppgames");
                await DownloadFileAsync(url, temp, progress, new { kind = "games", id = bookId, title = Get(item, "title") }, cts.Token);
                return _packages.ImportGamesForBook(temp, bookId);
            }
            catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
            finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload("games:" + bookId, cts); }
        }

        public async Task<object> DownloadVideosAsync(JsonElement item, Action<object>? progress = null)
        {
            string downloadId = "";
            CancellationTokenSource? cts = null;
            try
            {
                // Looks up the first video-pack object under any of the accepted names. When there
                // is none, pack is Undefined and the path check below fails.
                var pack = FindPack(item);
                // The Student Book rule is checked before the missing-pack error, so a
                // workbook-like item reports the student-only message even when it has no pack at
                // all.
                if (!StudentOnlyAttachmentAllowed(item, pack)) return new { ok = false, error = "Offline videos are available for the Student Book only." };
                string path = Get(pack, "path");
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("No offline video pack is published for this book.");
                string url = JoinUrl(ReadConfig().BaseUrl, path);
                // The pack id names both the destination file and the cancellation key, with
                // fallbacks to the book id and then the path's file stem.
                string packId = Get(pack, "packId");
                if (string.IsNullOrWhiteSpace(packId)) packId = Get(item, "bookId");
                if (string.IsNullOrWhiteSpace(packId)) packId = Path.GetFileNameWithoutExtension(path);
                downloadId = packId;
                cts = BeginDownload(downloadId);
                // Unlike books, video packs are written straight to their final folder.
                // DownloadFileAsync still stages the data in a .download file and moves it into
                // place only after the transfer completes.
                string dest = Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId) + ".ppvpack");
                await DownloadFileAsync(url, dest, progress, new { kind = "videos", id = downloadId, title = Get(pack, "title") }, cts.Token);
                progress?.Invoke(MergeProgress(new { kind = "videos", id = downloadId, title = Get(pack, "title") }, 0, 0, 100, 0, "Importing offline videos..."));
                return _packages.RegisterDownloadedVideoPack(dest, packId);
            }
            catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
            finally { if (!string.IsNullOrWhiteSpace(downloadId)) EndDownload(downloadId, cts); }
        }

        /// <summary>
        /// Synchronous and offline: it answers from the catalog item and local files only. Any
        /// exception becomes "not available" rather than an error, so the UI can simply hide the
        /// option.
        /// </summary>
        public object ExtraMaterialsStatus(JsonElement item)
        {
            try
            {
                var extra = FindExtraMaterials(item);
                // The ladder runs in this order: attachment not allowed, extras disabled, book not
                // downloaded, book not active, then the version and folder check.
                if (!StudentOnlyAttachmentAllowed(item, extra)) return new { ok = true, available = false, downloaded = false };
                if (!ExtraEnabled(extra)) return new { ok = true, available = false };

                string bookId = Get(item, "bookId");
                if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(Get(item, "path"));
                // Both the book file and an active licence are required before the materials count
                // as offered. The bookMissing and bookLocked flags let the caller explain which
                // one is missing.
                if (!IsBookDownloaded(bookId)) return new { ok = true, downloaded = false, updateAvailable = false, bookMissing = true };
                if (!IsBookActive(bookId)) return new { ok = true, downloaded = false, updateAvailable = false, bookLocked = true };

                string remoteVersion = Get(extra, "version");
                int remoteCount = GetInt(extra, "fileCount");
                bool found = TryReadExtraMeta(bookId, out var meta);
                // A catalog version that differs from the saved one turns "downloaded" off, so the
                // UI offers a new download. For example, saved "1.0" against catalog "1.1" gives
                // false, and a blank catalog version accepts any saved record.
                if (found && !string.IsNullOrWhiteSpace(remoteVersion) && !string.Equals(meta.Version, remoteVersion, StringComparison.OrdinalIgnoreCase)) found = false;
                // fileCount prefers the saved count and falls back to the catalog count when the
                // saved one is zero or no record was found.
                return new
                {
                    ok = true,
                    available = true,
                    downloaded = found,
                    bookId,
                    version = remoteVersion,
                    fileCount = found ? (meta.FileCount > 0 ? meta.FileCount : remoteCount) : remoteCount,
                    targetFolder = found ? meta.TargetFolder : ""
                };
            }
            catch { return new { ok = true, available = false, downloaded = false }; }
        }

        /// <summary>
        /// Downloads a zip of extra materials, checks its hash when the catalog gives one, and
        /// extracts allowed files into a folder chosen by the user. It then records the result and
        /// deletes the zip. The book must be downloaded and active first.
        /// </summary>
        public async Task<object> DownloadExtraMaterialsAsync(JsonElement item, string? selectedFolder, Action<object>? progress = null)
        {
            string bookId = "";
            CancellationTokenSource? cts = null;
            try
            {
                var extra = FindExtraMaterials(item);
                if (!StudentOnlyAttachmentAllowed(item, extra)) return new { ok = false, error = "Extra Materials are available for the Student Book only." };
                if (!ExtraEnabled(extra)) return new { ok = false, error = "Extra Materials are not available for this book." };
                string path = Get(extra, "path");
                bookId = Get(item, "bookId");
                if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
                if (!IsBookDownloaded(bookId)) return new { ok = false, error = "Please download the book first." };
                if (!IsBookActive(bookId)) return new { ok = false, error = "Please activate the book first." };
                // A blank folder choice returns cancelled = true with no error text. These checks
                // come before any network access, so nothing is downloaded without a target.
                if (string.IsNullOrWhiteSpace(selectedFolder)) return new { ok = false, cancelled = true };
                string title = FirstNonEmpty(Get(item, "title"), Get(item, "bookTitle"), bookId);
                string url = JoinUrl(ReadConfig().BaseUrl, path);

                string temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppextras");
                cts = BeginDownload("extras:" + bookId);
                // Reported before the HTTP request starts, so the UI shows activity during
                // connection setup.
                progress?.Invoke(MergeProgress(new { kind = "extras", id = bookId, title = "Extra Materials" }, 0, 0, 0, 0, "Downloading Extra Materials..."));
                await DownloadFileAsync(url, temp, progress, new { kind = "extras", id = bookId, title = "Extra Materials" }, cts.Token);

                // The hash check runs only when the catalog supplies a sha256. A mismatch deletes
                // the zip and asks for a retry, so a truncated or altered file is never extracted.
                string expectedSha = Get(extra, "sha256").Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(expectedSha) && !string.Equals(Sha256File(temp).ToLowerInvariant(), expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(temp);
                    return new { ok = false, error = "Extra Materials download is incomplete. Please try again." };
                }

                // The layout is <selected folder>\<fixed subfolder>\<sanitized title>. If the
                // title sanitizes to nothing, the sanitized book id is used so the files do not
                // land directly in the shared subfolder.
                var extrasRoot = Path.Combine(selectedFolder, "CymeZo Extra Materials");
                var safeTitle = AppPaths.SafeName(title);
                if (string.IsNullOrWhiteSpace(safeTitle)) safeTitle = AppPaths.SafeName(bookId);
                var target = Path.Combine(extrasRoot, safeTitle);
                Directory.CreateDirectory(target);

                progress?.Invoke(MergeProgress(new { kind = "extras", id = bookId, title = "Extra Materials" }, 0, 0, 100, 0, "Extracting files..."));
                // Extraction writes into a folder that may already hold earlier files. Same-named
                // files are replaced, others remain, and the count covers only files written now.
                int count = SafeExtractExtras(temp, target);
                string version = Get(extra, "version");
                string sha = Get(extra, "sha256");
                SaveExtraMeta(bookId, version, target, count, sha);
                // The temporary zip is removed only on this success path; the extracted folder is
                // what the saved record points to.
                TryDelete(temp);

                return new { ok = true, targetFolder = target, fileCount = count, version, message = "Extra Materials saved successfully." };
            }
            catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
            catch (Exception) { return new { ok = false, error = "Extra Materials could not be downloaded. Please check your internet connection and try again." }; }
            finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload("extras:" + bookId, cts); }
        }

        public async Task<object> CheckUpdateAsync()
        {
            try
            {
                // Reads app_updates_config.json from the app root for the manifest URL, downloads
                // the manifest, and compares its integer versionCode with the hard-coded local
                // code 28375. It checks the channel and picks the package URL by update type. All
                // failures return hasUpdate = false with a message.
                UpdateLog("UPDATE_CHECK_BEGIN", "current=v2.8.375w", "code=" + 28375.ToString());
                var cfgPath = Path.Combine(_root, "app_updates_config.json");
                UpdateLog("UPDATE_CONFIG_PATH", cfgPath);
                if (!File.Exists(cfgPath))
                {
                    UpdateLog("UPDATE_CHECK_CONFIG_MISSING", cfgPath);
                    return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = 28375, error = "Update URL missing.", userMessage = "Update URL is not configured." };
                }
                var cfgJson = File.ReadAllText(cfgPath);
                using var cfgDoc = JsonDocument.Parse(cfgJson);
                // A present property holding JSON null gives a null url, which the blank check
                // below handles. A non-string value makes GetString throw, which ends in the
                // general catch.
                string url = cfgDoc.RootElement.TryGetProperty("windowsUpdateUrl", out var u) ? u.GetString() : "";
                UpdateLog("UPDATE_MANIFEST_URL", url ?? "");
                if (string.IsNullOrWhiteSpace(url))
                {
                    UpdateLog("UPDATE_CHECK_URL_MISSING");
                    return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = 28375, error = "Update URL missing.", userMessage = "Update URL is not configured." };
                }
                // A 25-second limit for fetching the manifest.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                var json = await Compat.GetStringAsync(_http, CacheBust(url), cts.Token);
                UpdateLog("UPDATE_MANIFEST_DOWNLOADED", "bytes=" + (json?.Length ?? 0).ToString());
                using var doc = JsonDocument.Parse(json);
                var info = doc.RootElement;

                int remoteCode = 0;
                // versionCode must be a JSON number that fits in int. A string such as "28400"
                // leaves remoteCode at 0, which is rejected below as an invalid manifest.
                if (info.TryGetProperty("versionCode", out var vc) && vc.TryGetInt32(out var parsedCode)) remoteCode = parsedCode;
                // Display label fallback: latestVersion, then versionName, then version, then the
                // numeric code as text. For example, a manifest with only versionCode 28400 shows
                // "28400".
                string latest = FirstNonEmpty(Get(info, "latestVersion"), Get(info, "versionName"), Get(info, "version"), remoteCode > 0 ? remoteCode.ToString() : "");
                string updateType = CleanUpdateType(Get(info, "updateType"));
                bool smartPatch = updateType == "smartPatch";
                // Setup installers prefer setupUrl and exeUrl before the generic names, while
                // smart patches use GetUpdatePackageUrl's patch-first order.
                string downloadUrl = smartPatch
                    ? GetUpdatePackageUrl(info)
                    : FirstNonEmpty(
                        Get(info, "setupUrl"),
                        Get(info, "exeUrl"),
                        Get(info, "downloadUrl"),
                        Get(info, "url"));
                string sha = GetUpdateSha(info);
                // A manifest without channel or target defaults to "windows-webview", which is in
                // the accepted list, so a missing channel passes the check.
                string channel = FirstNonEmpty(Get(info, "channel"), Get(info, "target"), "windows-webview");
                string notes = "";
                if (info.TryGetProperty("releaseNotes", out var releaseNotes))
                {
                    // An array of notes becomes one bullet per line; a single string is used as
                    // is.
                    notes = releaseNotes.ValueKind == JsonValueKind.Array
                        ? string.Join("\n", releaseNotes.EnumerateArray().Select(x => "• " + x.GetString()))
                        : releaseNotes.GetString() ?? "";
                }

                int localCode = 28375;
                // Without a positive remote code no comparison is possible, so the result is ok =
                // false even when other fields look valid.
                if (remoteCode <= 0) return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = localCode, latest = latest, latestCode = remoteCode, error = "Update file is invalid.", userMessage = "Update manifest is missing versionCode." };

                // The trimmed channel is compared case-insensitively against three accepted names;
                // any other value rejects the manifest.
                bool channelOk = string.Equals((channel ?? "").Trim(), "windows7", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals((channel ?? "").Trim(), "win7-webview", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals((channel ?? "").Trim(), "windows-webview", StringComparison.OrdinalIgnoreCase);
                if (!channelOk)
                    return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = localCode, latest = latest, latestCode = remoteCode, channel = channel, error = "Update channel mismatch.", userMessage = "This update is not for this Windows 7 Reader edition." };

                // Strictly greater. For example, remote 28375 against local 28375 gives no update,
                // while 28376 gives one.
                bool hasUpdate = remoteCode > localCode;
                UpdateLog("UPDATE_MANIFEST_PARSED", "latest=" + latest, "versionCode=" + remoteCode.ToString(), "channel=" + channel, "type=" + updateType, "available=" + hasUpdate.ToString(), "downloadUrl=" + (downloadUrl ?? ""), "sha=" + (sha ?? ""));
                // A newer version with no package URL is reported as not available, so the UI
                // never offers a download it cannot perform.
                if (hasUpdate && string.IsNullOrWhiteSpace(downloadUrl))
                {
                    UpdateLog("UPDATE_CHECK_PACKAGE_URL_MISSING", "latest=" + latest, "versionCode=" + remoteCode.ToString());
                    return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = localCode, latest = latest, latestCode = remoteCode, error = "Update file is missing.", userMessage = "A newer version was found, but the update package URL is missing." };
                }
                string userMessage = hasUpdate ? "Update available: " + latest : "Latest version • v2.8.375w";

                // patchUrl and patchSha256 are filled only for smart patches, while sha256 is
                // always passed through. forceUpdate is true only for the JSON literal true.
                return new
                {
                    ok = true,
                    hasUpdate = hasUpdate,
                    latest = latest,
                    latestCode = remoteCode,
                    channel = channel,
                    updateType = updateType,
                    smartPatch = smartPatch,
                    downloadUrl = downloadUrl,
                    patchUrl = smartPatch ? downloadUrl : "",
                    patchSha256 = smartPatch ? sha : "",
                    sha256 = sha,
                    releaseNotes = notes,
                    forceUpdate = info.TryGetProperty("forceUpdate", out var fu) && fu.ValueKind == JsonValueKind.True,
                    current = "v2.8.375w",
                    currentCode = localCode,
                    userMessage = userMessage
                };
            }
            catch (TaskCanceledException)
            {
                // Placed before the general catch because timeouts from the token source or from
                // HttpClient surface as TaskCanceledException.
                UpdateLog("UPDATE_CHECK_TIMEOUT");
                return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = 28375, error = "Update check timed out.", userMessage = "Update check timed out." };
            }
            catch (Exception ex)
            {
                UpdateLog("UPDATE_CHECK_ERROR", ex.GetType().Name, ex.Message);
                return new { ok = false, hasUpdate = false, current = "v2.8.375w", currentCode = 28375, error = "Update check failed.", userMessage = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") };
            }
        }

        /// <summary>
        /// Downloads the package described by info, which carries the same field names as
        /// CheckUpdateAsync's result. It saves the file in the updates folder under a name whose
        /// extension matches the update type, and verifies SHA-256 when a hash is given. The
        /// returned file path is what InstallDownloadedUpdate later expects.
        /// </summary>
        public async Task<object> DownloadUpdateAsync(JsonElement info, Action<object>? progress = null)
        {
            CancellationTokenSource? cts = null;
            try
            {
                bool smartPatch = IsSmartPatchInfo(info);
                // For setup installers, downloadUrl is tried first here, while CheckUpdateAsync
                // tries setupUrl first. Passing CheckUpdateAsync's result back in keeps the URL it
                // chose.
                string url = smartPatch
                    ? GetUpdatePackageUrl(info)
                    : FirstNonEmpty(
                        Get(info, "downloadUrl"),
                        Get(info, "setupUrl"),
                        Get(info, "exeUrl"),
                        Get(info, "url"));
                UpdateLog("UPDATE_DOWNLOAD_BEGIN", "smartPatch=" + smartPatch.ToString(), "url=" + (url ?? ""), "expectedSha=" + (GetUpdateSha(info) ?? ""));
                if (string.IsNullOrWhiteSpace(url))
                {
                    UpdateLog("UPDATE_DOWNLOAD_URL_MISSING", "smartPatch=" + smartPatch.ToString());
                    return new { ok = false, error = smartPatch ? "Update package URL is missing." : "Update download URL is missing." };
                }

                string fileName = smartPatch ? "CymeZo_Reader_SmartPatch.zip" : "CymeZo_Reader_Update.exe";
                try
                {
                    // Uses the last segment of the URL path, without the query. For example, a URL
                    // whose path ends in /files/Setup_2.exe?x=1 gives "Setup_2.exe". An unparsable
                    // URL keeps the default name.
                    var name = Path.GetFileName(new Uri(url).AbsolutePath);
                    if (!string.IsNullOrWhiteSpace(name)) fileName = name;
                }
                catch { }

                // The extension is forced to match the mode, because InstallDownloadedUpdate
                // treats any .zip as a smart patch and runs only .exe files as installers.
                if (smartPatch && !string.Equals(Path.GetExtension(fileName), ".zip", StringComparison.OrdinalIgnoreCase)) fileName = "CymeZo_Reader_SmartPatch.zip";
                if (!smartPatch && !string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase)) fileName = "CymeZo_Reader_Update.exe";

                // Must stay inside AppPaths.Updates; InstallDownloadedUpdate refuses any file
                // outside that folder.
                string file = Path.Combine(AppPaths.Updates, fileName);
                UpdateLog("UPDATE_DOWNLOAD_TARGET", "file=" + file, "fileName=" + fileName);
                // A single fixed key, so starting another update download cancels the one already
                // running.
                cts = BeginDownload("windows-update");
                await DownloadFileAsync(url, file, progress, new { kind = "update", id = "windows-update", title = smartPatch ? "CymeZo Smart Update" : "CymeZo Reader Update" }, cts.Token);
                UpdateLog("UPDATE_DOWNLOAD_COMPLETE", "file=" + file, "bytes=" + (File.Exists(file) ? new FileInfo(file).Length.ToString(CultureInfo.InvariantCulture) : "missing"));
                string expectedSha = GetUpdateSha(info);
                if (!string.IsNullOrWhiteSpace(expectedSha))
                {
                    // Hashes the whole file in memory and compares case-insensitively. On mismatch
                    // the file is deleted, so a failed verification never leaves an installable
                    // file behind.
                    string actualSha = CryptoCompat.Hex(CryptoCompat.Sha256(File.ReadAllBytes(file))).ToLowerInvariant();
                    UpdateLog("UPDATE_SHA256", "expected=" + expectedSha, "actual=" + actualSha);
                    if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateLog("UPDATE_SHA256_MISMATCH", "expected=" + expectedSha, "actual=" + actualSha);
                        TryDelete(file);
                        return new { ok = false, error = "Update file verification failed." };
                    }
                }
                // installerDownloadRequested and updateType tell the caller which install path
                // applies; nothing is launched here.
                return new { ok = true, file = file, installerDownloadRequested = true, smartPatch = smartPatch, updateType = smartPatch ? "smartPatch" : "setup" };
            }
            catch (OperationCanceledException) { UpdateLog("UPDATE_DOWNLOAD_CANCELED"); return new { ok = false, canceled = true, error = "Download canceled." }; }
            catch (Exception ex) { UpdateLog("UPDATE_DOWNLOAD_ERROR", ex.GetType().Name, ex.Message); return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
            finally { EndDownload("windows-update", cts); }
        }

        /// <summary>
        /// Launches a downloaded update. A setup .exe is started through the shell and the app
        /// keeps running. A smart patch is handed to the updater executable beside the app with
        /// elevation, after which this process exits. Every check failure returns ok = false
        /// without launching anything.
        /// </summary>
        public object InstallDownloadedUpdate(JsonElement info)
        {
            try
            {
                UpdateLog("UPDATE_INSTALL_BEGIN");
                string file = Get(info, "file");
                UpdateLog("UPDATE_INSTALL_FILE_ARG", file ?? "");
                if (string.IsNullOrWhiteSpace(file)) { UpdateLog("UPDATE_INSTALL_FILE_MISSING_ARG"); return new { ok = false, error = "Downloaded update file is missing." }; }

                // The path is resolved first so "..\" segments cannot pass the prefix test. For
                // example, "<updates>\..\x.exe" resolves outside the folder and is rejected.
                string full = Path.GetFullPath(file);
                // A trailing separator is appended so a sibling folder whose name merely starts
                // with the updates folder name does not match.
                string updates = Path.GetFullPath(AppPaths.Updates).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(updates, StringComparison.OrdinalIgnoreCase)) return new { ok = false, error = "Update path is invalid." };
                if (!File.Exists(full)) { UpdateLog("UPDATE_INSTALL_FILE_NOT_FOUND", full); return new { ok = false, error = "Downloaded update file was not found." }; }

                // A .zip extension alone selects smart-patch mode, even when info carries no type
                // fields.
                bool smartPatch = IsSmartPatchInfo(info) || string.Equals(Path.GetExtension(full), ".zip", StringComparison.OrdinalIgnoreCase);
                UpdateLog("UPDATE_INSTALL_MODE", "smartPatch=" + smartPatch.ToString(), "file=" + full, "bytes=" + new FileInfo(full).Length.ToString());
                if (!smartPatch)
                {
                    if (!string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase))
                        return new { ok = false, error = "Update installer path is invalid." };
                    // Started through the shell, so Windows handles the installer's own elevation
                    // request; the working directory is the updates folder.
                    Process.Start(new ProcessStartInfo(full) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(full) ?? AppPaths.Updates });
                    return new { ok = true, file = full, updateType = "setup" };
                }

                // The smart updater must already sit in the app root. Without it, the user is told
                // to run the full setup once.
                string updater = Path.Combine(_root, "ZenriRa.exe");
                if (!File.Exists(updater))
                {
                    UpdateLog("UPDATE_INSTALL_UPDATER_MISSING", updater);
                    return new { ok = false, error = "Smart updater is missing. Please install the full setup once, then try again." };
                }

                // Fixed executable names are tried first. Otherwise every other .exe in the app
                // folder is ranked with names containing "WIN7" first, then names containing
                // "Reader". For example, {"Tool.exe", "Reader.exe", "WIN7 Reader.exe"} picks "WIN7
                // Reader.exe". If nothing is found, exe keeps the second fixed path.
                string appDir = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string exe = Path.Combine(appDir, "CymeZo Reader WebView2 WIN7 Legacy.exe");
                if (!File.Exists(exe)) exe = Path.Combine(appDir, "CymeZo Reader WebView2.exe");
                if (!File.Exists(exe))
                {
                    var candidates = Directory.GetFiles(appDir, "*.exe")
                        .Where(x => !string.Equals(Path.GetFileName(x), "ZenriRa.exe", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(x => Path.GetFileName(x).IndexOf("WIN7", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ThenByDescending(x => Path.GetFileName(x).IndexOf("Reader", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToArray();
                    if (candidates.Length > 0) exe = candidates[0];
                }

                // Each run gets its own backup folder named from the UTC time to the second
                // (yyyyMMdd-HHmmss), so consecutive updates do not overwrite each other's backups.
                string backupDir = Path.Combine(AppPaths.Updates, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss"));
                string logFile = Path.Combine(AppPaths.Updates, "last_smart_update.log");

                string handoffLog = Path.Combine(AppPaths.Updates, "smart_update_handoff.log");
                // The "runas" verb asks Windows for administrator rights and needs UseShellExecute
                // = true. The updater receives this process id, the app folder, the package, the
                // main exe, the backup folder and a log path as named arguments.
                var psi = new ProcessStartInfo
                {
                    FileName = updater,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = appDir,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = Compat.JoinCommandLineArguments(new[]
                    {
                        "--pid", Process.GetCurrentProcess().Id.ToString(),
                        "--app-dir", appDir,
                        "--package", full,
                        "--exe", exe,
                        "--backup-dir", backupDir,
                        "--log", logFile
                    })
                };

                // The handoff log is best effort; a failure to write it does not stop the update.
                try
                {
                    Directory.CreateDirectory(AppPaths.Updates);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Starting SmartUpdater: " + updater + Environment.NewLine);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  AppDir: " + appDir + Environment.NewLine);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Package: " + full + Environment.NewLine);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Exe: " + exe + Environment.NewLine);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  UpdaterLog: " + logFile + Environment.NewLine);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Updater will request administrator permission when Windows requires it." + Environment.NewLine);
                    UpdateLog("UPDATE_INSTALL_HANDOFF", "updater=" + updater, "appDir=" + appDir, "package=" + full, "exe=" + exe, "backup=" + backupDir, "updaterLog=" + logFile, "handoffLog=" + handoffLog);
                }
                catch { }

                Process? updaterProcess = null;
                try
                {
                    // If the user declines the elevation prompt, Process.Start throws, the catch
                    // below returns an error, and the app keeps running unchanged.
                    updaterProcess = Process.Start(psi);
                    File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  SmartUpdater process started: " + (updaterProcess?.Id.ToString() ?? "unknown") + Environment.NewLine);
                    UpdateLog("UPDATE_INSTALL_UPDATER_STARTED", "pid=" + (updaterProcess?.Id.ToString() ?? "unknown"));
                }
                catch (Exception startEx)
                {
                    try { File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  SmartUpdater start failed: " + startEx + Environment.NewLine); } catch { }
                    UpdateLog("UPDATE_INSTALL_UPDATER_START_FAILED", startEx.GetType().Name, startEx.Message);
                    return new { ok = false, error = "Smart updater could not start. Please approve the Windows administrator prompt, or run CymeZo Reader as administrator once and try again." };
                }

                // Exit starts only after the updater process has launched, so a failed start never
                // closes the app.
                Application.Exit();

                // UI exit alone can leave WebView2/native handles alive for a few seconds.
                // Force termination shortly after the UI exit request so the updater exe is released.
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(500); } catch { }
                    try { Environment.Exit(0); } catch { }
                });

                // This result is returned while the delayed Environment.Exit is pending, so a
                // caller has about half a second to act on it.
                return new { ok = true, file = full, updateType = "smartPatch" };
            }
            catch (Exception ex) { UpdateLog("UPDATE_INSTALL_ERROR", ex.GetType().Name, ex.Message); return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        /// <summary>
        /// Reads online_activation_config.json from the app root. A missing file, missing keys or a
        /// parse error all give an empty server URL with a 5-second poll, and callers treat the
        /// empty URL as "not configured".
        /// </summary>
        private (string ServerUrl, int PollSeconds) ReadActivationConfig()
        {
            try
            {
                var cfgPath = Path.Combine(_root, "online_activation_config.json");
                if (!File.Exists(cfgPath)) return ("", 5);

                using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
                string url = doc.RootElement.TryGetProperty("pairingServerUrl", out var u) ? u.GetString() ?? "" : "";
                // A non-integer or absent pollIntervalSeconds gives 5. The value is then raised to
                // at least 3, so for example 1 becomes 3.
                int poll = doc.RootElement.TryGetProperty("pollIntervalSeconds", out var p) && p.TryGetInt32(out var n) ? n : 5;
                // The trailing slash is trimmed so JoinUrl produces a single separator.
                return (url.TrimEnd('/'), Math.Max(3, poll));
            }
            catch { return ("", 5); }
        }

        /// <summary>
        /// Posts JSON and returns the parsed reply, which the caller owns and must dispose. No
        /// cancellation token is taken, so only the client timeout bounds the call.
        /// </summary>
        private async Task<JsonDocument> PostJsonAsync(string url, object body)
        {
            using var res = await Compat.PostJsonAsync(_http, url, body);
            string text = await res.Content.ReadAsStringAsync();
            JsonDocument doc;
            // A non-JSON body becomes the exception message itself, for example a proxy's HTML
            // error page. An empty body gives a generic text.
            try { doc = JsonDocument.Parse(text); }
            catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

            // Any non-success status, or a body with ok: false, throws with the server's error
            // string when present. Callers therefore receive only successful documents.
            if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
            {
                string msg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "Server error." : "Server error.";
                throw new InvalidOperationException(msg);
            }
            return doc;
        }

        private async Task<JsonDocument> GetJsonAsync(string url)
        {
            return await GetJsonAsync(url, CancellationToken.None);
        }

        private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
        {
            using var res = await _http.GetAsync(url, cancellationToken);
            string text = await res.Content.ReadAsStringAsync();
            JsonDocument doc;
            try { doc = JsonDocument.Parse(text); }
            catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

            if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
            {
                string msg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "Server error." : "Server error.";
                throw new InvalidOperationException(msg);
            }
            return doc;
        }

        /// <summary>
        /// Depth-first search in document order for the first property whose name matches
        /// case-insensitively and whose value is a non-blank string, number or boolean. For
        /// example, in {"data":{"expiresAt":"A"},"expiresAt":"B"} the nested "A" is found first,
        /// because "data" comes earlier.
        /// </summary>
        private static bool TryFindStringRecursive(JsonElement element, string[] names, out string value)
        {
            value = "";
            try
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in element.EnumerateObject())
                    {
                        // A match holding an object, array, null or blank string is not accepted;
                        // the search then continues into that value and later siblings.
                        if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            if (prop.Value.ValueKind == JsonValueKind.String)
                            {
                                value = prop.Value.GetString() ?? "";
                                if (!string.IsNullOrWhiteSpace(value)) return true;
                            }
                            else if (prop.Value.ValueKind == JsonValueKind.Number || prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            {
                                value = prop.Value.ToString();
                                if (!string.IsNullOrWhiteSpace(value)) return true;
                            }
                        }

                        // The recursive call writes into value, so a failed descent resets it.
                        // That is why the method clears value again before returning false.
                        if (TryFindStringRecursive(prop.Value, names, out value)) return true;
                    }
                }
                else if (element.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in element.EnumerateArray())
                        if (TryFindStringRecursive(item, names, out value)) return true;
                }
            }
            catch { }
            value = "";
            return false;
        }

        /// <summary>
        /// Same traversal as TryFindStringRecursive, but a literal false also counts as found. So
        /// the first matching name decides, even when a later one says true.
        /// </summary>
        private static bool TryFindBoolRecursive(JsonElement element, string[] names, out bool value)
        {
            value = false;
            try
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in element.EnumerateObject())
                    {
                        if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // String forms such as "True" are accepted through bool.TryParse;
                            // numbers are not treated as booleans.
                            if (prop.Value.ValueKind == JsonValueKind.True) { value = true; return true; }
                            if (prop.Value.ValueKind == JsonValueKind.False) { value = false; return true; }
                            if (prop.Value.ValueKind == JsonValueKind.String && bool.TryParse(prop.Value.GetString(), out var b)) { value = b; return true; }
                        }

                        if (TryFindBoolRecursive(prop.Value, names, out value)) return true;
                    }
                }
                else if (element.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in element.EnumerateArray())
                        if (TryFindBoolRecursive(item, names, out value)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Takes the first date-like field anywhere in the reply. A string with no offset is parsed
        /// as local time by DateTimeOffset.TryParse before being turned into UTC, and an unparsable
        /// value gives null.
        /// </summary>
        private static DateTimeOffset? FindServerExpiry(JsonElement root)
        {
            if (TryFindStringRecursive(root,
                    new[] { "expiresAt", "expiry", "expires", "expires_at", "validUntil", "validTo", "endAt", "endDate" },
                    out string raw) && DateTimeOffset.TryParse(raw, out var expiresAt))
            {
                return expiresAt.ToUniversalTime();
            }
            return null;
        }

        /// <summary>
        /// "code" is among the names, so any nested property called code can match if it appears
        /// before the licence fields in document order.
        /// </summary>
        private static string FindServerLicenceCode(JsonElement root)
        {
            if (TryFindStringRecursive(root,
                    new[] { "licenceCode", "licenseCode", "licence", "license", "code" },
                    out string code))
            {
                return code ?? "";
            }
            return "";
        }

        /// <summary>
        /// Maps the first state-like field to "revoked", "expired", "none" or "active". Other
        /// values pass through in their normalized form, and an empty string means no state field
        /// was found.
        /// </summary>
        private static string NormalizeServerCurrentState(JsonElement root)
        {
            if (!TryFindStringRecursive(root, new[] { "currentState", "licenseState", "licenceState", "status", "state", "reason" }, out string raw))
                return string.Empty;

            // Lowercases and strips hyphens, underscores and spaces before matching. For example
            // "Not-Activated" becomes "notactivated" and then "none", and "No Active" becomes
            // "noactive" and then "none".
            string state = (raw ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            if (state == "revoked" || state == "revoke" || state == "cancelled" || state == "canceled") return "revoked";
            if (state == "expired" || state == "expire") return "expired";
            if (state == "none" || state == "missing" || state == "notfound" || state == "nolicense" || state == "nolicence" || state == "noactive" || state == "notactivated" || state == "nocurrentserveractivation" || state == "servermissing") return "none";
            if (state == "active" || state == "valid") return "active";
            return state;
        }

        private Task<ServerJsonResponse> GetServerJsonAsync(string url)
        {
            return GetServerJsonAsync(url, CancellationToken.None);
        }

        /// <summary>
        /// Like GetJsonAsync, but it adds cache busting and no-cache request headers, and it
        /// requires a server time. The document is disposed on every failure path, so the caller
        /// owns it only when a ServerJsonResponse is returned.
        /// </summary>
        private async Task<ServerJsonResponse> GetServerJsonAsync(string url, CancellationToken cancellationToken)
        {
            // Native calls are deliberately cache-busted and no-store so the server
            // is queried with a fresh query string every time.
            url = CacheBust(url);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            request.Headers.Pragma.ParseAdd("no-cache");

            // ResponseHeadersRead returns as soon as headers arrive; the body is then read in full
            // as text.
            using var res = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            string text = await res.Content.ReadAsStringAsync();
            JsonDocument doc;
            try { doc = JsonDocument.Parse(text); }
            catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

            if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
            {
                string msg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "Server error." : "Server error.";
                doc.Dispose();
                throw new InvalidOperationException(msg);
            }

            // Server time precedence: a parsable serverUtc string, then serverTimeMs as Unix
            // milliseconds, then the HTTP Date header. Using this reply's own time lets clock
            // checks compare against the moment the answer was produced.
            DateTimeOffset? serverUtc = null;
            var root = doc.RootElement;
            if (root.TryGetProperty("serverUtc", out var serverUtcElement) && serverUtcElement.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(serverUtcElement.GetString(), out var parsedServerUtc))
            {
                serverUtc = parsedServerUtc.ToUniversalTime();
            }
            else if (root.TryGetProperty("serverTimeMs", out var serverMsElement) && serverMsElement.TryGetInt64(out var serverMs))
            {
                serverUtc = DateTimeOffset.FromUnixTimeMilliseconds(serverMs).ToUniversalTime();
            }
            else if (res.Headers.Date.HasValue)
            {
                serverUtc = res.Headers.Date.Value.ToUniversalTime();
            }

            // With no usable server time the reply is rejected outright, so callers never fall
            // back to the local clock.
            if (!serverUtc.HasValue)
            {
                doc.Dispose();
                throw new InvalidOperationException("The activation server did not provide an authoritative UTC time.");
            }

            return new ServerJsonResponse(doc, serverUtc.Value);
        }

        /// <summary>
        /// Builds the ok result for background checks that stop after device sync, and records when
        /// that happened. perBookChecksSkipped is true only when there were targets to skip.
        /// </summary>
        private object NonMandatoryPerBookFallbackSkippedResult(int targetCount, string reason, bool serverAnswered)
        {
            _lastSkippedNonMandatoryPerBookFallbackUtc = DateTimeOffset.UtcNow;
            return new
            {
                ok = true,
                offline = false,
                serverAnswered = serverAnswered,
                perBookChecksSkipped = (targetCount > 0),
                checkedTargets = targetCount,
                fastDeviceSyncOnly = true,
                reason = reason,
                trustedUtc = TrustedTime.UtcNow.ToString("o"),
                userMessage = "Live/background refresh used device sync only. Per-book server license checks are skipped to keep Win7 book opening fast; local licence state is preserved until the next device sync or mandatory verification."
            };
        }

        /// <summary>
        /// Verifies licences in stages. A successful device sync with local targets decides from
        /// the synced local states alone. No targets means success. Otherwise a failed sync checks
        /// local states, requires server configuration, retries the sync, and, only when
        /// recordMandatoryCheck is true, queries the server per book.
        /// </summary>
        public async Task<object> VerifyActivationAsync(bool recordMandatoryCheck = true)
        {
            // First sync with the server. This records the device-vs-server clock difference
            // before any expiry decision is made.
            bool deviceSync = false;
            try
            {
                var deviceSyncResult = await SyncDeviceEntitlementsFromServerAsync(recordMandatoryCheck);
                // Reads the ok flag of the anonymous sync result by reflection; any exception from
                // the sync counts as failure.
                deviceSync = AnonymousBool(deviceSyncResult, "ok");
            }
            catch { deviceSync = false; }

            // Fetched after the sync, so it reflects any licences the sync just saved, restricted
            // or removed.
            var targets = _packages.ActivationVerificationTargets();
            if (deviceSync && targets.Count > 0)
            {
                var restrictedLicences = new List<object>();
                foreach (var localTarget in targets)
                {
                    // Only inactive targets are examined here; active ones count as available
                    // without further checks.
                    if (!localTarget.Active)
                    {
                        string reason = string.IsNullOrWhiteSpace(localTarget.Reason) ? "invalid" : localTarget.Reason;
                        bool terminalLocalRestriction = string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(reason, "needsOnlineVerification", StringComparison.OrdinalIgnoreCase);
                        // A reason outside the known terminal set, such as "invalid" or any
                        // unexpected value, stops verification at once with invalid = true for
                        // that title.
                        if (!terminalLocalRestriction)
                        {
                            bool missingOrInactiveDevice = string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase)
                                                          || string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                                                          || string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase)
                                                          || string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                                                          || string.Equals(reason, "needsOnlineVerification", StringComparison.OrdinalIgnoreCase);
                            return new
                            {
                                ok = false,
                                offline = false,
                                invalid = true,
                                blocked = missingOrInactiveDevice,
                                reason,
                                targetId = localTarget.TargetId,
                                bookTitle = localTarget.Title,
                                expiresAt = localTarget.ExpiresAt,
                                userMessage = missingOrInactiveDevice
                                    ? "Activation was not found on the server. Activate this book again from Online Activation."
                                    : "The saved activation is not valid. CymeZo Reader cannot be used on this device."
                            };
                        }

                        // Terminal reasons lock only their own title and are collected for the
                        // result; verification continues with the other targets.
                        restrictedLicences.Add(new
                        {
                            state = reason,
                            targetId = localTarget.TargetId,
                            bookTitle = localTarget.Title,
                            expiresAt = localTarget.ExpiresAt
                        });
                    }
                }

                // Available means not restricted. For example, 3 targets with 3 restricted gives 0
                // available and the activation-required result, while 3 with 1 restricted gives ok
                // with 2 available.
                int localAvailableCount = Math.Max(0, targets.Count - restrictedLicences.Count);
                if (targets.Count > 0 && localAvailableCount == 0 && restrictedLicences.Count > 0)
                {
                    return new
                    {
                        ok = false,
                        offline = false,
                        invalid = true,
                        activationRequired = true,
                        reason = "noCurrentServerActivation",
                        checkedTargets = targets.Count,
                        localAvailableTargets = localAvailableCount,
                        syncedLicences = 0,
                        syncedExpiryChanged = false,
                        restrictedCount = restrictedLicences.Count,
                        restrictedLicences = restrictedLicences,
                        trustedUtc = TrustedTime.UtcNow.ToString("o"),
                        message = "Device entitlements synced from server. No active server licence is available for the saved local licence.",
                        userMessage = "No current server activation is available for the saved local license. Activate this book again from Online Activation."
                    };
                }

                return new
                {
                    ok = true,
                    verified = true,
                    serverVerifiedFromDeviceSync = true,
                    checkedTargets = targets.Count,
                    localAvailableTargets = localAvailableCount,
                    syncedLicences = 0,
                    syncedExpiryChanged = false,
                    restrictedCount = restrictedLicences.Count,
                    restrictedLicences = restrictedLicences,
                    trustedUtc = TrustedTime.UtcNow.ToString("o"),
                    userMessage = restrictedLicences.Count > 0 ? "Device entitlements synced. Restricted titles remain locked; other active titles are available." : "Device entitlements synced successfully."
                };
            }

            // Reached when the first sync failed or there are no targets. With no targets, one
            // more sync is attempted, its result is ignored, and success is reported.
            if (targets.Count == 0)
            {
                try { await SyncDeviceEntitlementsFromServerAsync(recordMandatoryCheck); }
                catch { }
                return new
                {
                    ok = true,
                    verified = true,
                    offline = false,
                    checkedTargets = 0,
                    trustedUtc = TrustedTime.UtcNow.ToString("o"),
                    userMessage = "No activated license requires an online check yet."
                };
            }

            // The sync failed, so local state is checked first. Any non-terminal inactive reason
            // ends verification before the server is contacted again.
            foreach (var t in targets)
            {
                if (!t.Active)
                {
                    string reason = string.IsNullOrWhiteSpace(t.Reason) ? "invalid" : t.Reason;
                    if (!string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "needsOnlineVerification", StringComparison.OrdinalIgnoreCase))
                    {
                        bool blocked = string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase);
                        string message = "The saved activation is not valid. CymeZo Reader cannot be used on this device.";
                        return new
                        {
                            ok = false,
                            offline = false,
                            invalid = true,
                            blocked = blocked,
                            reason = reason,
                            targetId = t.TargetId,
                            bookTitle = t.Title,
                            expiresAt = t.ExpiresAt,
                            userMessage = message
                        };
                    }
                }
            }

            // Per-book checks need the activation server. Without a URL the result is invalid
            // rather than offline, so the UI does not ask the user to reconnect.
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl))
            {
                return new
                {
                    ok = false,
                    offline = false,
                    invalid = true,
                    reason = "serverNotConfigured",
                    userMessage = "The online activation server is not configured. Please contact CymeZo support."
                };
            }

            // Tracks whether the retried sync answered with ok, so the skipped-checks result can
            // report whether the server responded.
            bool deviceSyncAnswered = false;
            try
            {
                // The anonymous sync result is serialized and re-parsed to read ok; on success the
                // target list is refreshed, since the sync may have removed licences.
                var recoveryResult = JsonDocument.Parse(JsonSerializer.Serialize(await SyncDeviceEntitlementsFromServerAsync(recordMandatoryCheck)));
                try
                {
                    if (recoveryResult.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
                    {
                        deviceSyncAnswered = true;
                        targets = _packages.ActivationVerificationTargets();
                        if (targets.Count == 0)
                        {
                            return new
                            {
                                ok = true,
                                verified = true,
                                offline = false,
                                checkedTargets = 0,
                                trustedUtc = TrustedTime.UtcNow.ToString("o"),
                                userMessage = "No current server activation is available for the saved local license."
                            };
                        }
                    }
                }
                finally { recoveryResult.Dispose(); }
            }
            catch
            {
            }

            // Mandatory per-book checks are opt-in only.
            if (!recordMandatoryCheck)
            {
                // Background callers stop here with ok = true even when both syncs failed. Local
                // licence state is left unchanged and serverAnswered tells whether the retry
                // succeeded.
                return NonMandatoryPerBookFallbackSkippedResult(targets.Count, "liveDeviceSyncOnly", deviceSyncAnswered);
            }

            Exception? lastError = null;
            // A single pass. Any exception escaping the per-target loop is stored and ends in the
            // offline result after the loop.
            for (int attempt = 1; attempt <= 1; attempt++)
            {
                try
                {
                    int syncedLicences = 0;
                    bool syncedExpiryChanged = false;
                    var restrictedLicences = new List<object>();
                    foreach (var target in targets)
                    {
                        // Candidate ids are the target and book ids plus their suffix-stripped
                        // forms, trimmed and de-duplicated case-insensitively. For example
                        // TargetId "MATH5-SB" and BookId "MATH5-SB" give ["MATH5-SB", "MATH5"].
                        var candidateIds = new[] { target.TargetId, target.BookId, StripBookSuffix(target.TargetId), StripBookSuffix(target.BookId) }
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Select(x => x.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // When every id is blank, the raw TargetId is still tried once so the loop
                        // runs and the server can answer "none".
                        if (candidateIds.Count == 0) candidateIds.Add(target.TargetId);

                        Exception? targetLastError = null;
                        bool targetCheckedSuccessfully = false;
                        foreach (var candidateId in candidateIds)
                        {
                            try
                            {
                                // A short three-second limit per candidate request.
                                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                                // The device-key fragment from DeviceKeyManager is appended
                                // directly after the plain parameters, so it has to supply its own
                                // leading separator.
                                string url = JoinUrl(cfg.ServerUrl, "api/license/check")
                                    + "?deviceId=" + Uri.EscapeDataString(AppPaths.DeviceId())
                                    + "&bookId=" + Uri.EscapeDataString(candidateId)
                                    + "&targetId=" + Uri.EscapeDataString(target.TargetId)
                                    + "&sourceBookId=" + Uri.EscapeDataString(target.BookId)
                                    + DeviceKeyManager.BuildLicenseCheckQuery(AppPaths.DeviceId(), candidateId, target.TargetId, target.BookId);
                                using var serverResponse = await GetServerJsonAsync(url, timeout.Token);
                                var root = serverResponse.Document.RootElement;
                                // The server time is recorded first without the mandatory flag.
                                // The clock check below then compares against it, and the flagged
                                // record at 1196 happens only when the clock passes.
                                try { TrustedTime.RecordServerUtc(serverResponse.ServerUtc); } catch { }
                                // A wrong device clock fails the whole verification on the first
                                // target checked, before any licence is changed.
                                if (!TrustedTime.IsDeviceClockAccurate(serverResponse.ServerUtc, out var clockDifference))
                                {
                                    return new
                                    {
                                        ok = false,
                                        offline = false,
                                        invalid = true,
                                        reason = "clockIncorrect",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        clockOffsetSeconds = (long)clockDifference.TotalSeconds,
                                        userMessage = "The device date is incorrect. Set the correct date in Windows, then click Check Activation Now again."
                                    };
                                }
                                TrustedTime.RecordServerUtc(serverResponse.ServerUtc, recordMandatoryCheck);
                                // A blocked device ends verification immediately, with no licence
                                // changes for the remaining targets.
                                bool blocked = TryFindBoolRecursive(root, new[] { "blocked", "deviceBlocked", "isBlocked" }, out bool isBlocked) && isBlocked;
                                string currentState = NormalizeServerCurrentState(root);
                                // Revocation is taken from either the normalized state or an
                                // explicit revoked flag anywhere in the reply.
                                bool revoked = string.Equals(currentState, "revoked", StringComparison.OrdinalIgnoreCase) || (TryFindBoolRecursive(root, new[] { "revoked", "licenceRevoked", "licenseRevoked", "isRevoked" }, out bool isRevoked) && isRevoked);
                                if (blocked)
                                {
                                    return new
                                    {
                                        ok = false,
                                        offline = false,
                                        invalid = true,
                                        reason = "blocked",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        userMessage = "This device has been blocked by CymeZo. The program cannot be used on this device."
                                    };
                                }
                                if (revoked)
                                {
                                    // Counts a sync only when the removal actually changed stored
                                    // state; the title is restricted either way.
                                    if (_packages.RemoveLicenceForTarget(target, "revoked"))
                                    {
                                        syncedLicences++;
                                        syncedExpiryChanged = true;
                                    }

                                    restrictedLicences.Add(new
                                    {
                                        state = "revoked",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        expiresAt = target.ExpiresAt
                                    });
                                    targetCheckedSuccessfully = true;
                                    break;
                                }

                                // An expired state removes the local licence and locks this title
                                // only; the break moves on to the next target.
                                if (string.Equals(currentState, "expired", StringComparison.OrdinalIgnoreCase))
                                {
                                    _packages.RemoveLicenceForTarget(target, "expired");
                                    restrictedLicences.Add(new
                                    {
                                        state = "expired",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        expiresAt = target.ExpiresAt,
                                        message = "This book license has expired. Renew the license to continue."
                                    });
                                    targetCheckedSuccessfully = true;
                                    break;
                                }

                                if (string.Equals(currentState, "none", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Try the next title variant if available; only mark the book missing after every
                                    // possible variant has been checked.
                                    if (!string.Equals(candidateId, candidateIds.Last(), StringComparison.OrdinalIgnoreCase)) { targetLastError = null; continue; }
                                    // Reached only for the last candidate, so a "none" answer for
                                    // "MATH5-SB" still lets "MATH5" be tried before the title is
                                    // marked missing.
                                    _packages.RemoveLicenceForTarget(target, "serverMissing");
                                    restrictedLicences.Add(new
                                    {
                                        state = "serverMissing",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        expiresAt = target.ExpiresAt,
                                        message = "No active license was found for this device/book. Activate this book."
                                    });
                                    targetCheckedSuccessfully = true;
                                    break;
                                }

                                // Read before the activationFound test but used only for the sync
                                // below, when the server has a licence.
                                string code = FindServerLicenceCode(root);
                                var expiry = FindServerExpiry(root);
                                // activationFound: false is treated like state "none", with the
                                // same try-the-next-variant rule.
                                if (root.TryGetProperty("activationFound", out var activationFoundElement) && activationFoundElement.ValueKind == JsonValueKind.False)
                                {
                                    // Try the next title variant if available; only mark the book missing after every
                                    // possible variant has been checked.
                                    if (!string.Equals(candidateId, candidateIds.Last(), StringComparison.OrdinalIgnoreCase)) { targetLastError = null; continue; }
                                    targetCheckedSuccessfully = true;
                                    _packages.RemoveLicenceForTarget(target, "serverMissing");
                                    restrictedLicences.Add(new
                                    {
                                        state = "serverMissing",
                                        targetId = target.TargetId,
                                        bookTitle = target.Title,
                                        expiresAt = target.ExpiresAt,
                                        message = "No current activation was found on the server for this device and book."
                                    });
                                    break;
                                }

                                // From here the server acknowledged a licence, so the target
                                // counts as checked even if no expiry comes back and local state
                                // is kept.
                                targetCheckedSuccessfully = true;
                                if (expiry.HasValue)
                                {
                                    string syncedExpiry;
                                    // SyncLicenceFromServer receives the server's own UTC time and
                                    // reports the stored expiry string in syncedExpiry.
                                    if (_packages.SyncLicenceFromServer(target, code, expiry, serverResponse.ServerUtc, out syncedExpiry))
                                    {
                                        syncedLicences++;
                                        syncedExpiryChanged = true;
                                    }

                                    // Exact boundary recheck. A title that has just expired locks only that title.
                                    if (expiry.Value <= serverResponse.ServerUtc)
                                    {
                                        // Uses <=, so an expiry equal to the server time already
                                        // counts as expired. For example, expiry at 10:00:00
                                        // against server time 10:00:00 locks the title.
                                        restrictedLicences.Add(new
                                        {
                                            state = "expired",
                                            targetId = target.TargetId,
                                            bookTitle = target.Title,
                                            expiresAt = syncedExpiry
                                        });
                                    }
                                    break;
                                }

                                // No expiry came back. Try a matching variant before leaving the book on local state.
                                if (string.Equals(candidateId, candidateIds.Last(), StringComparison.OrdinalIgnoreCase)) break;
                                // The target is already marked as checked, so running out of
                                // candidates here leaves local state unchanged instead of marking
                                // the title missing.
                                continue;
                            }
                            catch (Exception exCandidate)
                            {
                                targetLastError = exCandidate;
                                // Network-like failures stop trying other variants for this
                                // target; other errors move on to the next candidate.
                                if (IsLikelyOfflineOrTimeoutError(exCandidate)) break;
                            }
                        }

                        // Entered only when every candidate failed with an exception. Success or a
                        // definite server answer skips this branch.
                        if (!targetCheckedSuccessfully && targetLastError != null)
                        {
                            // A non-network error is treated as a missing device activation when
                            // its message shows the server lacks the device key, or when the
                            // server answers its version endpoint. Otherwise the error is rethrown
                            // and the result becomes offline. Licences already removed for earlier
                            // targets stay removed in that case.
                            bool treatMissingDevice = !IsLikelyOfflineOrTimeoutError(targetLastError)
                                                      && (IsServerResetDeviceKeyMissingError(targetLastError) || await IsActivationServerReachableAsync(cfg.ServerUrl));
                            if (treatMissingDevice)
                            {
                                _packages.RemoveLicenceForTarget(target, "serverMissing");
                                restrictedLicences.Add(new
                                {
                                    state = "serverMissing",
                                    targetId = target.TargetId,
                                    bookTitle = target.Title,
                                    expiresAt = target.ExpiresAt,
                                    activationRequired = true,
                                    message = "Activation was not found on the server. Activate this book again from Online Activation."
                                });
                            }
                            else
                            {
                                throw targetLastError; // Preserve old wording for genuine offline/timeout failures.
                            }
                        }
                        else
                        {
                            targetLastError = null;
                        }
                    }

                    // Same availability rule as in the device-sync branch, now counting the
                    // restrictions found by per-book checks.
                    int localAvailableCount = Math.Max(0, targets.Count - restrictedLicences.Count);
                    if (targets.Count > 0 && localAvailableCount == 0 && restrictedLicences.Count > 0)
                    {
                        return new
                        {
                            ok = false,
                            offline = false,
                            invalid = true,
                            activationRequired = true,
                            reason = "noCurrentServerActivation",
                            checkedTargets = targets.Count,
                            localAvailableTargets = localAvailableCount,
                            syncedLicences = syncedLicences,
                            syncedExpiryChanged = syncedExpiryChanged,
                            restrictedCount = restrictedLicences.Count,
                            restrictedLicences = restrictedLicences,
                            trustedUtc = TrustedTime.UtcNow.ToString("o"),
                            userMessage = "No current server activation is available for the saved local license. Activate this book again from Online Activation."
                        };
                    }

                    return new
                    {
                        ok = true,
                        verified = true,
                        serverVerifiedFromDeviceSync = true,
                        checkedTargets = targets.Count,
                        localAvailableTargets = localAvailableCount,
                        syncedLicences = syncedLicences,
                        syncedExpiryChanged = syncedExpiryChanged,
                        restrictedCount = restrictedLicences.Count,
                        restrictedLicences = restrictedLicences,
                        trustedUtc = TrustedTime.UtcNow.ToString("o"),
                        userMessage = restrictedLicences.Count > 0
                            ? "Activation verified. Expired, revoked, or missing-server titles remain locked; other active titles are available."
                            : (syncedLicences > 0 ? "Activation verified and license information updated." : "Activation verified successfully.")
                    };
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (attempt < 1) await Task.Delay(300);
                }
            }

            // Reached only through the catch above; the stored exception message is returned as
            // error for diagnostics.
            return new
            {
                ok = false,
                offline = false,
                invalid = true,
                reason = "offline",
                userMessage = "Unable to verify your activation. Connect this device to the Internet, then click Check Activation Now.",
                error = lastError?.Message ?? "Activation server could not be reached."
            };
        }
        /// <summary>
        /// Matches known message fragments in lowercase, so wording changes on the server side
        /// would stop this detection.
        /// </summary>
        private static bool IsServerResetDeviceKeyMissingError(Exception ex)
        {
            string msg = (ex.Message ?? string.Empty).ToLowerInvariant();
            return msg.Contains("signed device key is required")
                || msg.Contains("missing_device_key")
                || msg.Contains("device key is required for this license check");
        }
        /// <summary>
        /// Classifies by exception type first, then by lowercase message fragments. For example
        /// "The operation has timed out." or "No connection could be made…" count as offline, while
        /// a server error text such as "Activation not found" does not.
        /// </summary>
        private static bool IsLikelyOfflineOrTimeoutError(Exception ex)
        {
            string msg = (ex.Message ?? string.Empty).ToLowerInvariant();

            if (ex is TaskCanceledException || ex is OperationCanceledException) return true;
            if (msg.Contains("timed out") || msg.Contains("timeout") || msg.Contains("operation was canceled")) return true;
            if (msg.Contains("actively refused") || msg.Contains("connection refused")) return true;
            if (msg.Contains("unable to connect") || msg.Contains("no connection") || msg.Contains("could not connect")) return true;
            if (msg.Contains("name resolution") || (msg.Contains("host") && msg.Contains("not found"))) return true;
            if (msg.Contains("server could not be reached") || msg.Contains("server unavailable")) return true;

            return false;
        }

        /// <summary>
        /// The server counts as reachable only when api/version answers with ok: true and a usable
        /// server time, because GetServerJsonAsync requires one. Any failure, including the
        /// 5-second timeout, returns false.
        /// </summary>
        private async Task<bool> IsActivationServerReachableAsync(string serverUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(serverUrl)) return false;

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var versionResponse = await GetServerJsonAsync(JoinUrl(serverUrl, "api/version"), timeout.Token);
                var root = versionResponse.Document.RootElement;

                return root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public wrapper that reads the configured server URL and returns false instead of
        /// throwing.
        /// </summary>
        public async Task<bool> IsActivationServerReachableForRecoveryAsync()
        {
            try
            {
                var cfg = ReadActivationConfig();
                return await IsActivationServerReachableAsync(cfg.ServerUrl);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The caller's timeout is clamped to 250–2500 ms. For example 100 becomes 250 and 5000
        /// becomes 2500.
        /// </summary>
        public async Task<bool> IsActivationServerReachableFastAsync(int timeoutMilliseconds)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return false;
                if (timeoutMilliseconds < 250) timeoutMilliseconds = 250;
                if (timeoutMilliseconds > 2500) timeoutMilliseconds = 2500;
                using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds));
                using var versionResponse = await GetServerJsonAsync(JoinUrl(cfg.ServerUrl, "api/version"), timeout.Token);
                var root = versionResponse.Document.RootElement;
                return root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        /// <summary>
        /// Asks api/time for the server's UTC time, trying serverUtc, then time, then serverTimeMs,
        /// then the reply-level time GetServerJsonAsync already resolved. A query timestamp keeps
        /// the answer uncached.
        /// </summary>
        private async Task<DateTimeOffset> GetAuthoritativeServerUtcAsync(string serverUrl, CancellationToken cancellationToken)
        {
            try
            {
                // GetServerJsonAsync adds its own t= parameter, so this URL ends up with two
                // cache-busting values.
                string url = serverUrl.TrimEnd('/') + "/api/time?cymezoTimeCheck=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                using var response = await GetServerJsonAsync(url, cancellationToken);
                var root = response.Document.RootElement;
                // A present but non-string serverUtc or time makes GetString throw, which sends
                // control to the fallback below.
                if (root.TryGetProperty("serverUtc", out var serverUtcElement) && DateTimeOffset.TryParse(serverUtcElement.GetString(), out var parsedServerUtc)) return parsedServerUtc.ToUniversalTime();
                if (root.TryGetProperty("time", out var timeElement) && DateTimeOffset.TryParse(timeElement.GetString(), out var parsedTime)) return parsedTime.ToUniversalTime();
                if (root.TryGetProperty("serverTimeMs", out var serverMsElement) && serverMsElement.TryGetInt64(out long serverMs)) return DateTimeOffset.FromUnixTimeMilliseconds(serverMs).ToUniversalTime();
                return response.ServerUtc.ToUniversalTime();
            }
            catch
            {
                // Backward-compatible fallback for older servers: HTTP Date is never a local clock fallback.
                string url = serverUrl.TrimEnd('/') + "/?cymezoTimeCheck=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.Headers.Date.HasValue) return response.Headers.Date.Value.ToUniversalTime();
                throw new InvalidOperationException("The activation server did not provide an authoritative UTC time.");
            }
        }

        /// <summary>
        /// Best effort: a blank URL or token does nothing, and any server error is ignored because
        /// the caller is already reporting the clock problem.
        /// </summary>
        private async Task TryCancelPairingSilentlyAsync(string serverUrl, string token)
        {
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token)) return;
            try
            {
                using var cancel = await PostJsonAsync(JoinUrl(serverUrl, "api/pair/cancel"), new { token, reason = "Device clock changed during activation" });
            }
            catch { }
        }

        /// <summary>
        /// Checks the device clock against the server before requesting a pairing token. It then
        /// posts the device id, target ids and device public key, and returns the token, the code
        /// to display and the poll interval.
        /// </summary>
        public async Task<object> StartPairingAsync(string bookId)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok = false, error = "Online pairing server URL is not configured." };

                // Verify the real server clock before every fresh activation.
                // If this device clock is not accurate, no pairing token is requested.
                using (var preflightTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    // An eight-second limit for the preflight time check; failure to get server
                    // time fails the whole call.
                    var serverUtc = await GetAuthoritativeServerUtcAsync(cfg.ServerUrl, preflightTimeout.Token);
                    try { TrustedTime.RecordServerUtc(serverUtc); } catch { }
                    // A wrong clock returns before any pairing request, so the server never issues
                    // a token to a device with a bad date.
                    if (!TrustedTime.IsDeviceClockAccurate(serverUtc, out var clockDifference))
                    {
                        return new { ok = false, error = "clockIncorrect", clockOffsetSeconds = (long)clockDifference.TotalSeconds, userMessage = "The device date is incorrect. Set the correct date in Windows, then try again." };
                    }

                    // Item1 is sent as bookId and Item2 as sourceBookId; the returned bookId is
                    // Item1, so status polling should use the same id.
                    var target = _packages.LicenceTargetForBook(bookId);
                    using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/start"), new
                    {
                        deviceId = AppPaths.DeviceId(),
                        bookId = target.Item1,
                        sourceBookId = target.Item2,
                        app = "win7-v2.8.375w",
                        publicKey = DeviceKeyManager.PublicKeyPem,
                        deviceKeyId = DeviceKeyManager.KeyId,
                        deviceSecurityVersion = DeviceKeyManager.DeviceSecurityVersion
                    });

                    var root = doc.RootElement;
                    // Missing fields get defaults: an empty token, "------" as the code, and 900
                    // seconds of validity.
                    return new
                    {
                        ok = true,
                        token = root.TryGetProperty("token", out var t) ? t.GetString() : "",
                        pairingCode = root.TryGetProperty("pairingCode", out var c) ? c.GetString() : "------",
                        expiresInSeconds = root.TryGetProperty("expiresInSeconds", out var expiresIn) && expiresIn.TryGetInt32(out var n) ? n : 900,
                        pollSeconds = cfg.PollSeconds,
                        pairingServerUrl = cfg.ServerUrl,
                        bookId = target.Item1
                    };
                }
            }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        /// <summary>
        /// Without a server URL or token there is nothing to cancel remotely, so success is
        /// returned without a request.
        /// </summary>
        public async Task<object> CancelPairingAsync(string token)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl) || string.IsNullOrWhiteSpace(token)) return new { ok = true, cleared = true };

                using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/cancel"), new { token, reason = "Canceled by reader" });
                return new { ok = true, status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "canceled" };
            }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        /// <summary>
        /// Serialized with default options, so the check depends on the save result exposing a
        /// property spelled exactly "active" set to true.
        /// </summary>
        private static bool IsActiveSaveResult(object save)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(save, (JsonSerializerOptions?)null));
                return doc.RootElement.TryGetProperty("active", out var activeElement) && activeElement.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        /// <summary>
        /// Polls the pairing status. Every poll re-checks the device clock, and a wrong clock
        /// cancels the pairing on the server and returns a terminal result. When the status is
        /// "activated", the licence is saved and must validate as active before the trusted time is
        /// advanced.
        /// </summary>
        public async Task<object> PairingStatusAsync(string bookId, string token)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok = false, error = "Online pairing server URL is not configured." };
                if (string.IsNullOrWhiteSpace(token)) return new { ok = false, error = "Pairing token is missing." };

                using var serverResponse = await GetServerJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/status") + "?token=" + Uri.EscapeDataString(token));
                var root = serverResponse.Document.RootElement;
                try { TrustedTime.RecordServerUtc(serverResponse.ServerUtc); } catch { }
                if (!TrustedTime.IsDeviceClockAccurate(serverResponse.ServerUtc, out var clockDifference))
                {
                    await TryCancelPairingSilentlyAsync(cfg.ServerUrl, token);
                    return new { ok = false, error = "clockIncorrect", status = "clockIncorrect", expired = true, terminal = true, userMessage = "The device date is incorrect. Set the correct date in Windows, then start activation again.", clockOffsetSeconds = (long)clockDifference.TotalSeconds };
                }
                // A missing status is reported as "pending"; every non-activated status is passed
                // through with ok = true so polling continues.
                string status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "pending" : "pending";

                if (string.Equals(status, "activated", StringComparison.OrdinalIgnoreCase))
                {
                    // Accepts either spelling of the licence code field; a blank code is still
                    // passed to the save, whose validation decides.
                    string licenceCode = root.TryGetProperty("licenceCode", out var lc) ? lc.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(licenceCode)) licenceCode = root.TryGetProperty("licenseCode", out var lc2) ? lc2.GetString() ?? "" : "";

                    DateTimeOffset? exp = null;
                    // An expiry without an offset is parsed as local time; an absent or unparsable
                    // value leaves exp null.
                    if (root.TryGetProperty("expiresAt", out var e) && DateTimeOffset.TryParse(e.GetString(), out var parsed)) exp = parsed;

                    var save = _packages.SaveOnlineLicenceForBook(bookId, licenceCode, exp);
                    string saveJson = JsonSerializer.Serialize(save);
                    // A save that does not come back active stops here, and the trusted clock is
                    // left untouched.
                    if (!IsActiveSaveResult(save))
                        return new { ok = false, status = "activated", error = "Received license but validation failed." };

                    // Only move the trusted clock forward after the licence is locally verified as active.
                    TrustedTime.RecordServerUtc(serverResponse.ServerUtc, true);
                    // The returned expiry is what the save stored, not the raw server value, so
                    // the UI shows the locally accepted date.
                    using var saveDoc = JsonDocument.Parse(saveJson);
                    string savedExpiry = saveDoc.RootElement.TryGetProperty("expiresAt", out var savedExpiryElement) ? savedExpiryElement.GetString() : "";
                    return new { ok = true, status = "activated", licenseCode = licenceCode, expiresAt = savedExpiry };
                }

                return new { ok = true, status = status };
            }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        /// <summary>
        /// Accepts either a bare JSON string holding the code or an object with named fields. Read
        /// errors leave blanks, and the core overload then reports the missing code.
        /// </summary>
        public async Task<object> ActivateSchoolCodeAsync(JsonElement args)
        {
            string code = "", bookId = "", targetId = "", entitlementId = "", subjectId = "", title = "";
            try
            {
                if (args.ValueKind == JsonValueKind.String) code = args.GetString() ?? "";
                else if (args.ValueKind == JsonValueKind.Object)
                {
                    code = JsonFirst(args, "code", "schoolCode");
                    bookId = JsonFirst(args, "bookId");
                    targetId = JsonFirst(args, "targetId");
                    entitlementId = JsonFirst(args, "entitlementId");
                    subjectId = JsonFirst(args, "subjectId");
                    title = JsonFirst(args, "title", "bookTitle");
                }
            }
            catch { }
            return await ActivateSchoolCodeAsync(code, bookId, targetId, entitlementId, subjectId, title);
        }

        /// <summary>
        /// Code-only form with no book context; the server decides which licences the code grants.
        /// </summary>
        public async Task<object> ActivateSchoolCodeAsync(string code)
        {
            return await ActivateSchoolCodeAsync(code, "", "", "", "", "");
        }

        /// <summary>
        /// Checks the device clock, resolves one licence target id from the supplied ids, and posts
        /// the code with the device identity. Each licence in the reply is saved as a school-code
        /// licence. The result is ok when at least one save validates as active.
        /// </summary>
        public async Task<object> ActivateSchoolCodeAsync(string code, string bookId, string targetId, string entitlementId, string subjectId, string title)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl))
                    return new { ok = false, error = "Online activation server URL is not configured." };

                string cleanCode = (code ?? "").Trim();
                if (string.IsNullOrWhiteSpace(cleanCode))
                    return new { ok = false, error = "School code is missing." };

                // The server time obtained here is recorded again with the flag at the end, so the
                // trusted clock moves only after the activation request has been processed.
                DateTimeOffset serverUtc;
                using (var preflightTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    serverUtc = await GetAuthoritativeServerUtcAsync(cfg.ServerUrl, preflightTimeout.Token);
                    try { TrustedTime.RecordServerUtc(serverUtc); } catch { }
                    if (!TrustedTime.IsDeviceClockAccurate(serverUtc, out var clockDifference))
                    {
                        return new { ok = false, error = "clockIncorrect", clockOffsetSeconds = (long)clockDifference.TotalSeconds, userMessage = "The device date is incorrect. Set the correct date in Windows, then try again." };
                    }
                }

                string cleanBookId = (bookId ?? "").Trim();
                string cleanTargetId = (targetId ?? "").Trim();
                string cleanEntitlementId = (entitlementId ?? "").Trim();
                string cleanSubjectId = (subjectId ?? "").Trim();
                // A package lookup happens only when a book id was given; otherwise both parts are
                // empty strings.
                var target = string.IsNullOrWhiteSpace(cleanBookId)
                    ? ("", "")
                    : _packages.LicenceTargetForBook(cleanBookId);
                // Precedence: the package's target, the entitlement id, the subject id, the
                // explicit target id, the suffix-stripped book id, then the raw book id. For
                // example, with only bookId "SCI4-WB" and no package target, the result is "SCI4".
                string licenceTargetId = FirstNonEmpty(target.Item1, cleanEntitlementId, cleanSubjectId, cleanTargetId, SyncStripBookSuffix(cleanBookId), cleanBookId);
                string licenceBookId = licenceTargetId;
                string licenceSubjectId = licenceTargetId;
                // Title precedence: the caller's title, then the second value from the package
                // lookup, then the target id.
                string resolvedTitle = FirstNonEmpty(title, target.Item2, licenceTargetId);
                if (string.IsNullOrWhiteSpace(cleanTargetId)) cleanTargetId = licenceTargetId;
                if (string.IsNullOrWhiteSpace(cleanEntitlementId)) cleanEntitlementId = licenceTargetId;
                if (string.IsNullOrWhiteSpace(cleanSubjectId)) cleanSubjectId = licenceTargetId;
                using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/school-code/activate"), new
                {
                    code = cleanCode,
                    deviceId = AppPaths.DeviceId(),
                    app = "win7-v2.8.375w",
                    platform = "win7",
                    bookId = cleanBookId,
                    targetId = licenceTargetId,
                    sourceBookId = licenceBookId,
                    subjectId = licenceSubjectId,
                    title = resolvedTitle,
                    publicKey = DeviceKeyManager.PublicKeyPem,
                    deviceKeyId = DeviceKeyManager.KeyId,
                    deviceSecurityVersion = DeviceKeyManager.DeviceSecurityVersion
                });

                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
                    return new { ok = false, error = root.TryGetProperty("error", out var err) ? err.GetString() : "School code activation failed." };

                int saved = 0, failed = 0;
                var savedDetails = new List<string>();
                string savedCode = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? cleanCode : cleanCode;

                // Each returned licence is saved separately, even when several share one title. A
                // missing or non-array licenses field gives zero saves and therefore ok = false.
                if (root.TryGetProperty("licenses", out var licenses) && licenses.ValueKind == JsonValueKind.Array)
                {
                    foreach (var lic in licenses.EnumerateArray())
                    {
                        // Takes the first present id among entitlementId, targetId, subjectId and
                        // bookId for this licence.
                        string licenceEntitlementId = JsonFirst(lic, "entitlementId", "targetId", "subjectId", "bookId");
                        string entitlementTitle = JsonFirst(lic, "title", "bookTitle");
                        string licCode = JsonFirst(lic, "licenseCode", "licenceCode");
                        DateTimeOffset? licExpiry = null;
                        string expiry = JsonFirst(lic, "expiresAt", "expiresAtIso");
                        if (!string.IsNullOrWhiteSpace(expiry) && DateTimeOffset.TryParse(expiry, out var parsedExp)) licExpiry = parsedExp;

                        // Save every returned entitlement, even when all are for the same book title.
                        var save = _packages.SaveSchoolCodeLicenceForEntitlement(licenceEntitlementId, entitlementTitle, licCode, licExpiry, savedCode);
                        string saveJson = JsonSerializer.Serialize(save);
                        // A case-sensitive text search on the serialized save result; failures
                        // record the id and the full save JSON for diagnosis.
                        if (saveJson.Contains("\"active\":true")) saved++;
                        else { failed++; savedDetails.Add(licenceEntitlementId + ": " + saveJson); }
                    }
                }

                // Apply the preflight server time before marking the code as restored.
                TrustedTime.RecordServerUtc(serverUtc, true);

                // ok = false with no error text means the server answered but no licence validated
                // locally; details lists why.
                return new
                {
                    ok = saved > 0,
                    savedLicenses = saved,
                    restoredLicenses = saved,
                    failedLicenses = failed,
                    details = savedDetails,
                    code = savedCode,
                    schoolName = root.TryGetProperty("schoolName", out var sn) ? sn.GetString() : ""
                };
            }
            catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") }; }
        }

        /// <summary>
        /// Trims, then removes one trailing edition suffix case-insensitively. For example
        /// "math5-wb" becomes "math5", and "MATH5-SB-SB" becomes "MATH5-SB". Blank input gives an
        /// empty string.
        /// </summary>
        private static string SyncStripBookSuffix(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean)) return string.Empty;
            return Regex.Replace(clean, @"-(SB|WB|TB|AB|PB|STUDENT|WORKBOOK|TEACHER|ANSWER|ANSWERS)$", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Decides whether a server entry refers to a title installed on this device. Server
        /// entries for other titles are ignored by device sync instead of creating or removing
        /// licences.
        /// </summary>
        private static bool SyncTargetInstalled(HashSet<string> installedTargets, string targetId, string bookId)
        {
            bool Has(string? v)
            {
                return !string.IsNullOrWhiteSpace(v) && installedTargets.Contains(v.Trim());
            }

            // The first two tests compare the raw and suffix-stripped ids with the set, using the
            // set's own comparer.
            if (Has(targetId) || Has(bookId)) return true;
            var strippedTarget = SyncStripBookSuffix(targetId);
            var strippedBook = SyncStripBookSuffix(bookId);
            if (Has(strippedTarget) || Has(strippedBook)) return true;
            // Last resort: each installed id is stripped and compared case-insensitively with the
            // raw and stripped inputs. For example installed "MATH5-SB" matches an incoming
            // "MATH5".
            foreach (var installed in installedTargets)
            {
                var strippedInstalled = SyncStripBookSuffix(installed);
                if (!string.IsNullOrWhiteSpace(targetId) && string.Equals(strippedInstalled, targetId, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrWhiteSpace(bookId) && string.Equals(strippedInstalled, bookId, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrWhiteSpace(strippedTarget) && string.Equals(strippedInstalled, strippedTarget, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrWhiteSpace(strippedBook) && string.Equals(strippedInstalled, strippedBook, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Pulls this device's licences from the server and applies them locally. Non-forced
        /// callers share one in-flight request and reuse a success for eight seconds. For example,
        /// calls at 0 s and 1 s share one request that succeeds at 2 s, a call at 9 s reuses it,
        /// and a call at 11 s sends a new request.
        /// </summary>
        public async Task<object> SyncDeviceEntitlementsFromServerAsync(bool recordTrustedTime = false)
        {
            // Without recordTrustedTime, a recent successful sync result is reused and concurrent
            // callers share one in-flight request. recordTrustedTime=true always queries the server.
            if (!recordTrustedTime)
            {
                Task<object?>? existing;
                lock (_syncDeviceGate)
                {
                    var now = DateTimeOffset.UtcNow;
                    // Only successes are cached, so a caller right after a failure triggers a
                    // fresh attempt.
                    if (_lastSyncDeviceSuccess != null && now - _lastSyncDeviceSuccessUtc <= SyncDeviceSuccessCooldown)
                        return _lastSyncDeviceSuccess;
                    existing = _syncDeviceInFlight;
                    if (existing == null)
                    {
                        // Created while the lock is held, so two callers cannot both see no
                        // in-flight task and start two requests.
                        existing = SyncDeviceEntitlementsFromServerSharedAsync();
                        _syncDeviceInFlight = existing;
                    }
                }
                return await existing;
            }

            // Forced calls bypass both the cache and the shared task, and do not update the cached
            // success.
            return await SyncDeviceEntitlementsFromServerCoreAsync(true);
        }

        /// <summary>
        /// Runs the non-forced sync and caches a successful result. The finally block clears the
        /// in-flight slot even on exceptions, which reach every awaiting caller.
        /// </summary>
        private async Task<object?> SyncDeviceEntitlementsFromServerSharedAsync()
        {
            try
            {
                var result = await SyncDeviceEntitlementsFromServerCoreAsync(false);
                if (AnonymousBool(result, "ok"))
                {
                    lock (_syncDeviceGate)
                    {
                        _lastSyncDeviceSuccess = result;
                        _lastSyncDeviceSuccessUtc = DateTimeOffset.UtcNow;
                    }
                }
                return result;
            }
            finally
            {
                lock (_syncDeviceGate) { _syncDeviceInFlight = null; }
            }
        }

        /// <summary>
        /// Posts the device identity to the sync endpoint and records the server time. It then
        /// saves each server licence for installed titles and applies restriction lists. Local
        /// licences the server did not mention are removed, and cached licences for uninstalled
        /// titles are pruned.
        /// </summary>
        private async Task<object?> SyncDeviceEntitlementsFromServerCoreAsync(bool recordTrustedTime = false)
        {
            try
            {
                var cfg = ReadActivationConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok = false, offline = true, error = "Activation server URL is not configured." };

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/license/sync-device"), new
                {
                    deviceId = AppPaths.DeviceId(),
                    app = "win7-v2.8.375w",
                    platform = "win7",
                    publicKey = DeviceKeyManager.PublicKeyPem,
                    deviceKeyId = DeviceKeyManager.KeyId,
                    deviceSecurityVersion = DeviceKeyManager.DeviceSecurityVersion
                });

                var root = doc.RootElement;
                // Server time is recorded only from a positive serverTimeMs; recordTrustedTime is
                // forwarded so that only forced syncs pass true.
                if (root.TryGetProperty("serverTimeMs", out var serverMs) && serverMs.ValueKind == JsonValueKind.Number && serverMs.TryGetInt64(out var ms) && ms > 0)
                    TrustedTime.RecordServerUtc(DateTimeOffset.FromUnixTimeMilliseconds(ms), recordTrustedTime);
                if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
                    return new { ok = false, error = JsonFirst(root, "error") };

                // saved counts licences that validated as active, save_failed those that did not
                // or lacked data, and pruned counts restrictions and removals. skipped_uninstalled
                // counts server licences for titles not on this device.
                int saved = 0, save_failed = 0, pruned = 0, skipped_uninstalled = 0;
                // Every installed id the server mentioned, as a licence or a restriction, goes
                // here. Local licences not in this set are removed as serverMissing below.
                var authoritativeTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Captured once before any changes, so saves during this sync do not change which
                // titles count as installed.
                var installedTargets = _packages.InstalledLicenceTargetIds();

                // Applies one restriction array from the reply. Entries for uninstalled titles are
                // skipped, and the rest are recorded as server-confirmed so the cleanup loop does
                // not also mark them missing.
                void ApplyServerRestrictions(string arrayName)
                {
                    if (!root.TryGetProperty(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
                        return;
                    foreach (var item in arr.EnumerateArray())
                    {
                        string restrictedTargetId = JsonFirst(item, "entitlementId", "targetId", "bookId");
                        string restrictedBookId = JsonFirst(item, "bookId", "targetId");

                        // Do not let a request for SB invalidate WB/TB/AB. This is the
                        // other half of the per-exact-title lock rule.
                        if (!SyncTargetInstalled(installedTargets, restrictedTargetId, restrictedBookId))
                            continue;

                        // Only an "expired" status or reason gives the expired state; any other
                        // value, for example "suspended", is applied as revoked.
                        string state = string.Equals(JsonFirst(item, "status", "reason"), "expired", StringComparison.OrdinalIgnoreCase) ? "expired" : "revoked";

                        if (!string.IsNullOrWhiteSpace(restrictedTargetId)) authoritativeTargets.Add(restrictedTargetId);
                        if (!string.IsNullOrWhiteSpace(restrictedBookId)) authoritativeTargets.Add(restrictedBookId);
                        if (_packages.ApplyServerRestrictionForTarget(restrictedTargetId, restrictedBookId, state))
                            pruned++;
                    }
                }

                // Restrictions and the removal of unconfirmed licences run only inside this
                // branch. A reply without a licenses array therefore changes no existing licence
                // except through the final uninstalled-target prune.
                if (root.TryGetProperty("licenses", out var licenses) && licenses.ValueKind == JsonValueKind.Array)
                {
                    foreach (var lic in licenses.EnumerateArray())
                    {
                        string source = JsonFirst(lic, "source", "licenseSource");
                        string schoolCode = JsonFirst(lic, "schoolCode", "schoolCodeDisplay");
                        string entitlementId = JsonFirst(lic, "entitlementId", "targetId", "bookId");
                        string syncBookId = JsonFirst(lic, "bookId", "targetId");
                        string syncTitle = JsonFirst(lic, "title", "bookTitle");
                        string licCode = JsonFirst(lic, "licenseCode", "licenceCode");

                        // Do not restore another exact title just because it belongs
                        // to the same book family, for example WB after SB is activated.
                        DateTimeOffset? licExpiry = null;
                        string expiry = JsonFirst(lic, "expiresAt", "expiresAtIso");
                        if (!string.IsNullOrWhiteSpace(expiry) && DateTimeOffset.TryParse(expiry, out var parsedExp)) licExpiry = parsedExp;

                        // Checked before anything is recorded, so licences for titles not
                        // installed here are neither saved nor confirmed.
                        if (!SyncTargetInstalled(installedTargets, entitlementId, syncBookId)) { skipped_uninstalled++; continue; }
                        if (!string.IsNullOrWhiteSpace(entitlementId)) authoritativeTargets.Add(entitlementId);
                        if (!string.IsNullOrWhiteSpace(syncBookId)) authoritativeTargets.Add(syncBookId);
                        // The ids were already added to the confirmed set above, so an installed
                        // entry with no code counts as failed but its local licence is not
                        // removed.
                        if (string.IsNullOrWhiteSpace(licCode) || string.IsNullOrWhiteSpace(entitlementId)) { save_failed++; continue; }

                        object save;
                        // A licence counts as school-code when its source says so or it carries a
                        // school code. The entitlement id is then the key, with the id doubling as
                        // title when none is given; online licences are saved by book id.
                        if (string.Equals(source, "schoolCode", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(schoolCode))
                        {
                            save = _packages.SaveSchoolCodeLicenceForEntitlement(entitlementId, string.IsNullOrWhiteSpace(syncTitle) ? entitlementId : syncTitle, licCode, licExpiry, schoolCode);
                        }
                        else
                        {
                            save = _packages.SaveOnlineLicenceForBook(syncBookId, licCode, licExpiry);
                        }

                        // Case-insensitive text search for an active save result.
                        if (JsonSerializer.Serialize(save).Contains("\"active\":true", StringComparison.OrdinalIgnoreCase))
                            saved++;
                        else
                            save_failed++;
                    }

                    // Runs after all licences are saved, so a title that appears both as licensed
                    // and as restricted ends up restricted.
                    ApplyServerRestrictions("restrictedLicenses");
                    ApplyServerRestrictions("revokedLicenses");

                    // Remove local licences that the server did not confirm.
                    foreach (var local in _packages.ActivationVerificationTargets())
                    {
                        // Only targets that hold a licence can be removed; unlicensed targets are
                        // left alone.
                        if (local == null || !local.HasLicence) continue;
                        string targetId = (local.TargetId ?? string.Empty).Trim();
                        string bookId = (local.BookId ?? string.Empty).Trim();
                        // Confirmation by either the target id or the book id keeps the licence.
                        bool serverConfirmed = (!string.IsNullOrWhiteSpace(targetId) && authoritativeTargets.Contains(targetId))
                                             || (!string.IsNullOrWhiteSpace(bookId) && authoritativeTargets.Contains(bookId));
                        if (serverConfirmed) continue;
                        if (_packages.RemoveLicenceForTarget(local, "serverMissing")) pruned++;
                    }
                }

                // Runs on every successful reply, including one without a licenses array.
                pruned += _packages.PruneLicenceCacheForUninstalledTargets();

                return new
                {
                    ok = true,
                    saved,
                    save_failed,
                    pruned,
                    installedSkipped = skipped_uninstalled,
                    synced = saved,
                    exactTargetSync = true
                };
            }
            catch (Exception ex)
            {
                // Any exception, including network errors and error replies from PostJsonAsync, is
                // reported as offline = true, so verification treats it as an unanswered sync.
                return new { ok = false, offline = true, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") };
            }
        }

        /// <summary>
        /// Null-safe counterpart of SyncStripBookSuffix that trims after the replacement. For
        /// example "Science-Workbook" becomes "Science".
        /// </summary>
        internal static string StripBookSuffix(string value)
        {
            return Regex.Replace(value ?? "", @"-(SB|WB|TB|AB|PB|STUDENT|WORKBOOK|TEACHER|ANSWER|ANSWERS)$", "", RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Only signals the token; the download itself observes cancellation, returns canceled =
        /// true and removes its entry in EndDownload.
        /// </summary>
        public object CancelDownload(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return new { ok = false, error = "Download ID is missing." };
            if (_downloadTokens.TryGetValue(id, out var cts))
            {
                try { cts.Cancel(); } catch { }
                return new { ok = true, canceled = true, id };
            }
            // An unknown id is not an error, because the download may already have finished and
            // removed its token.
            return new { ok = true, notFound = true, id };
        }

        private CancellationTokenSource BeginDownload(string id)
        {
            var cts = new CancellationTokenSource();
            // If a download with the same id is running, its token is cancelled and disposed and
            // the new one replaces it. The older download then ends as canceled.
            return _downloadTokens.AddOrUpdate(id, cts, (_, existing) =>
            {
                try { existing.Cancel(); existing.Dispose(); } catch { }
                return cts;
            });
        }

        /// <summary>
        /// Removes the entry only if it still holds this exact token, so a finished download cannot
        /// delete the token of a newer download with the same id.
        /// </summary>
        private void EndDownload(string id, CancellationTokenSource? cts)
        {
            if (cts == null) return;
            if (_downloadTokens.TryGetValue(id, out var existing) && ReferenceEquals(existing, cts))
                _downloadTokens.TryRemove(id, out _);
            try { cts.Dispose(); } catch { }
        }

        /// <summary>
        /// Loads r2_library_config.json from the app root and derives BaseUrl and CatalogPath from
        /// the legacy catalogUrl when needed. A missing file or an unresolvable base URL throws,
        /// and callers turn that into their error result.
        /// </summary>
        private OnlineConfig ReadConfig()
        {
            string path = Path.Combine(_root, "r2_library_config.json");
            if (!File.Exists(path)) throw new FileNotFoundException("r2_library_config.json was not found.");
            var config = JsonSerializer.Deserialize<OnlineConfig>(File.ReadAllText(path), _json) ?? new OnlineConfig();

            // Backward compatibility: old configs used catalogUrl as the full catalog JSON URL.
            // New configs use baseUrl + catalogPath so package paths stay relative and clean.
            if (string.IsNullOrWhiteSpace(config.BaseUrl) && !string.IsNullOrWhiteSpace(config.CatalogUrl))
            {
                var old = new Uri(config.CatalogUrl.Trim());
                var oldPath = old.AbsolutePath.TrimStart('/');
                // A legacy URL whose path ends in catalog/catalog.json is split at that suffix.
                // For example, a path of /lib/catalog/catalog.json gives a base ending in /lib and
                // the standard catalog path.
                if (oldPath.EndsWith("catalog/catalog.json", StringComparison.OrdinalIgnoreCase))
                {
                    config.BaseUrl = config.CatalogUrl.Trim().Substring(0, config.CatalogUrl.Trim().Length - "catalog/catalog.json".Length).TrimEnd('/');
                    config.CatalogPath = "catalog/catalog.json";
                }
                else
                {
                    // Any other legacy URL keeps only scheme, host and port as the base, and uses
                    // its whole path as the catalog path.
                    config.BaseUrl = old.GetLeftPart(UriPartial.Authority);
                    config.CatalogPath = oldPath;
                }
            }

            if (string.IsNullOrWhiteSpace(config.BaseUrl))
                throw new InvalidOperationException("R2 baseUrl is not configured. Set r2_library_config.json with baseUrl and catalogPath.");

            // Configs that give only a base URL get the standard catalog path.
            if (string.IsNullOrWhiteSpace(config.CatalogPath)) config.CatalogPath = "catalog/catalog.json";
            return config;
        }

        /// <summary>
        /// Streams a URL to a .download file next to the target, reporting progress per buffer, and
        /// moves it over the target only after a full, uncancelled read. On cancel or error the
        /// partial file is deleted and the exception is rethrown.
        /// </summary>
        private async Task DownloadFileAsync(string url, string file, Action<object>? progress = null, object? meta = null, CancellationToken cancellationToken = default)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string tmp = file + ".download";

            try
            {
                // Only a false return from the range downloader falls back to the single stream
                // below. A cancellation, or an exception while parallel mode is selected,
                // propagates to the caller.
                if (ShouldUseParallelDownloader(meta))
                {
                    if (await TryParallelRangeDownloadAsync(url, file, progress, meta, cancellationToken))
                        return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch when (!ShouldUseParallelDownloader(meta)) { }

            // Clears a stale partial file left by an earlier interrupted run before writing a new
            // one.
            try { File.Delete(tmp); } catch { }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                bool isUpdateDownload = string.Equals(MetaString(meta, "kind"), "update", StringComparison.OrdinalIgnoreCase);
                if (isUpdateDownload) UpdateLog("UPDATE_HTTP_REQUEST", "url=" + url, "file=" + file);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (isUpdateDownload) UpdateLog("UPDATE_HTTP_RESPONSE", "status=" + ((int)resp.StatusCode).ToString(), "reason=" + resp.ReasonPhrase, "contentLength=" + (resp.Content.Headers.ContentLength?.ToString(CultureInfo.InvariantCulture) ?? "unknown"), "contentType=" + resp.Content.Headers.ContentType?.ToString());
                // Checked after the diagnostic branch so an HTTP error status still reaches the
                // update diagnostics before throwing.
                resp.EnsureSuccessStatusCode();
                // Zero means the server sent no length; percent then stays 0 until the final
                // report.
                long total = resp.Content.Headers.ContentLength ?? 0;
                var start = DateTimeOffset.UtcNow;
                long done = 0;
                progress?.Invoke(MergeProgress(meta, done, total, 0, 0, "Starting download..."));

                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[131072];
                    int read;
                    while ((read = await src.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, read, cancellationToken);
                        done += read;
                        // The elapsed time is floored at 0.25 s so the first reports do not show
                        // huge speeds. For example 1,000,000 bytes after 0.1 s reports 4,000,000
                        // bytes per second.
                        double seconds = Math.Max(0.25, (DateTimeOffset.UtcNow - start).TotalSeconds);
                        double speed = done / seconds;
                        // Rounded percent of a known length; for example 1,000,000 of 4,000,000
                        // bytes gives 25.
                        int percent = total > 0 ? (int)Math.Round(done * 100.0 / total) : 0;
                        progress?.Invoke(MergeProgress(meta, done, total, percent, speed, "Downloading..."));
                    }
                    await dst.FlushAsync(cancellationToken);
                }
                // A cancellation that arrives after the last read still stops the move, so a
                // cancelled download never replaces the target.
                cancellationToken.ThrowIfCancellationRequested();
                // Overwrites any existing target, so a repeated download replaces the older copy.
                Compat.MoveFileOverwrite(tmp, file);
                if (isUpdateDownload) UpdateLog("UPDATE_FILE_MOVED", "tmp=" + tmp, "file=" + file, "bytes=" + done.ToString());
                // When the length was unknown, total is reported as the bytes received so the
                // final bar shows complete.
                progress?.Invoke(MergeProgress(meta, done, total > 0 ? total : done, 100, 0, "Download complete. Finalizing..."));
            }
            catch (OperationCanceledException)
            {
                if (string.Equals(MetaString(meta, "kind"), "update", StringComparison.OrdinalIgnoreCase)) UpdateLog("UPDATE_HTTP_CANCELED", "url=" + url, "file=" + file);
                // Cancellation and errors both remove the partial file before rethrowing, so no
                // stale .download file is left for the next attempt.
                TryDelete(tmp); throw;
            }
            catch (Exception ex)
            {
                if (string.Equals(MetaString(meta, "kind"), "update", StringComparison.OrdinalIgnoreCase)) UpdateLog("UPDATE_HTTP_ERROR", ex.GetType().Name, ex.Message, "url=" + url, "file=" + file);
                TryDelete(tmp); throw;
            }
        }

        private static bool ShouldUseParallelDownloader(object? meta)
        {
            // Native parallel-range mode is disabled for all downloads.
            return false;
        }

        /// <summary>
        /// Splits a large download into fixed-size HTTP range requests. Each range goes to its own
        /// part file in a .parts folder, up to six at a time with retries, and the parts are joined
        /// in order into the .download file and moved over the target. False means fall back to a
        /// single stream; completed parts are kept across a cancel so a rerun can resume.
        /// </summary>
        private async Task<bool> TryParallelRangeDownloadAsync(string url, string file, Action<object>? progress, object? meta, CancellationToken cancellationToken)
        {
            // Native downloader that opens several HTTP range requests while writing into part files.
            string tmp = file + ".download";
            string partsDir = tmp + ".parts";
            long total = 0;

            // If this host ignores Range requests or the file is small, fall back to the single-stream path.
            try
            {
                using var probe = new HttpRequestMessage(HttpMethod.Get, url);
                // A one-byte probe. Only a 206 reply with a total length in Content-Range proves
                // the host supports ranges and gives the size.
                probe.Headers.Range = new RangeHeaderValue(0, 0);
                using var probeResp = await _http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (probeResp.StatusCode != HttpStatusCode.PartialContent || probeResp.Content.Headers.ContentRange?.Length == null)
                    return false;
                total = probeResp.Content.Headers.ContentRange.Length.Value;
                // Files of 8,388,608 bytes or fewer use the single-stream path instead.
                if (total <= 8388608) return false;
            }
            catch { return false; }

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            Directory.CreateDirectory(partsDir);
            try { File.Delete(tmp); } catch { }

            long chunkSize = 4194304;
            // Ceiling division. For example 10,000,000 bytes in chunks of 4,194,304 gives 3 parts,
            // the last one 1,611,392 bytes long.
            int partCount = (int)((total + chunkSize - 1) / chunkSize);
            var startTime = DateTimeOffset.UtcNow;
            long lastReportTicks = 0;
            long[] partDone = new long[partCount];

            // Resume complete part files if the same download is rerun after a cancel.
            for (int i = 0; i < partCount; i++)
            {
                // Part i covers bytes i*chunk through the smaller of the next chunk boundary and
                // the last byte. A part file whose length equals that span counts as done.
                long from = i * chunkSize;
                long to = Math.Min(total - 1, from + chunkSize - 1);
                long expected = to - from + 1;
                string partFile = Path.Combine(partsDir, i.ToString("D5") + ".part");
                if (File.Exists(partFile) && new FileInfo(partFile).Length == expected) partDone[i] = expected;
            }

            // Sums all part counters for each report. Unforced reports closer than 300 ms apart
            // are dropped to limit UI traffic, while forced ones always go through.
            Action<string, bool> report = (status, force) =>
            {
                long ticks = DateTimeOffset.UtcNow.UtcTicks;
                if (!force && ticks - lastReportTicks < TimeSpan.FromMilliseconds(300).Ticks) return;
                lastReportTicks = ticks;
                long downloaded = 0;
                for (int p = 0; p < partDone.Length; p++) downloaded += partDone[p];
                double seconds = Math.Max(0.25, (DateTimeOffset.UtcNow - startTime).TotalSeconds);
                double speed = downloaded / seconds;
                int percent = total > 0 ? (int)Math.Round(downloaded * 100.0 / total) : 0;
                progress?.Invoke(MergeProgress(meta, downloaded, total, percent, speed, status));
            };

            // Resumed bytes are reported up front, so the bar starts where the previous run
            // stopped instead of at zero.
            long already = 0; for (int p = 0; p < partDone.Length; p++) already += partDone[p];
            progress?.Invoke(MergeProgress(meta, already, total, total > 0 ? (int)Math.Round(already * 100.0 / total) : 0, 0, "Starting fast resumable download..."));

            // 6 workers: faster for large PPVPack files while still limiting memory and disk pressure.
            using var sem = new SemaphoreSlim(6);
            var tasks = Enumerable.Range(0, partCount).Select(async index =>
            {
                await sem.WaitAsync(cancellationToken);
                try
                {
                    long from = index * chunkSize;
                    long to = Math.Min(total - 1, from + chunkSize - 1);
                    long expected = to - from + 1;
                    string partFile = Path.Combine(partsDir, index.ToString("D5") + ".part");
                    // Rechecked inside the worker, so a part finished earlier is skipped without a
                    // request.
                    if (File.Exists(partFile) && new FileInfo(partFile).Length == expected) return;
                    string? lastError = null;
                    // Up to four attempts per part, waiting 750, 1500 and then 2250 ms between
                    // them; cancellation is never retried.
                    for (int attempt = 1; attempt <= 4; attempt++)
                    {
                        try
                        {
                            try { File.Delete(partFile); } catch { }
                            using var req = new HttpRequestMessage(HttpMethod.Get, url);
                            req.Headers.Range = new RangeHeaderValue(from, to);
                            using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                            // A 200 reply would send the whole file into one part, so anything but
                            // 206 is treated as a failed attempt.
                            if (response.StatusCode != HttpStatusCode.PartialContent)
                                throw new HttpRequestException("Expected partial content for " + Path.GetFileName(partFile) + " but got " + ((int)response.StatusCode).ToString());
                            using var src = await response.Content.ReadAsStreamAsync();
                            using var dst = new FileStream(partFile, FileMode.Create, FileAccess.Write, FileShare.None, 262144, true);
                            byte[] buffer = new byte[262144];
                            long local = 0;
                            int read;
                            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                await dst.WriteAsync(buffer, 0, read, cancellationToken);
                                local += read;
                                partDone[index] = local;
                                report("Fast downloading book...", false);
                            }
                            await dst.FlushAsync(cancellationToken);
                            // A stream that ends early fails this attempt, and the part file is
                            // deleted at the start of the next one.
                            if (partDone[index] != expected) throw new IOException("Incomplete chunk " + Path.GetFileName(partFile));
                            return;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            lastError = ex.Message;
                            if (attempt == 4) throw new IOException("Chunk download failed after 4 attempts: " + Path.GetFileName(partFile) + ". " + lastError, ex);
                            await Task.Delay(750 * attempt, cancellationToken);
                        }
                    }
                }
                finally { sem.Release(); }
            }).ToArray();

            try
            {
                // Waits for every part; the first exception from any worker surfaces here and goes
                // to the catches below.
                await Task.WhenAll(tasks);
                cancellationToken.ThrowIfCancellationRequested();

                report("Combining downloaded chunks...", true);
                // Parts are appended in index order; the zero-padded names keep the on-disk order
                // stable as well.
                using (var final = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 262144, true))
                {
                    byte[] buffer = new byte[262144];
                    for (int i = 0; i < partCount; i++)
                    {
                        string partFile = Path.Combine(partsDir, i.ToString("D5") + ".part");
                        using var src = new FileStream(partFile, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, true);
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            await final.WriteAsync(buffer, 0, read, cancellationToken);
                    }
                    await final.FlushAsync(cancellationToken);
                }
                // A final size check against the probed length catches a part that changed or went
                // missing between download and join.
                if (new FileInfo(tmp).Length != total)
                    throw new IOException("Combined file size mismatch.");
                Compat.MoveFileOverwrite(tmp, file);
                // The parts are deleted only after the move succeeds; a failure to delete them
                // does not fail the download.
                try { Directory.Delete(partsDir, true); } catch { }
                progress?.Invoke(MergeProgress(meta, total, total, 100, 0, "Download complete. Finalizing..."));
                return true;
            }
            catch (OperationCanceledException)
            {
                // Keep part files if downloading may resume; only remove the partially combined .download file.
                TryDelete(tmp);
                throw;
            }
            catch (Exception ex)
            {
                // If any bytes were kept, the error is rethrown so the parts survive for a retry.
                // If none were, false lets the caller fall back to a single stream.
                long keptBytes = 0;
                for (int p = 0; p < partDone.Length; p++) keptBytes += partDone[p];
                if (keptBytes > 0)
                {
                    int keptPercent = total > 0 ? (int)Math.Round(keptBytes * 100.0 / total) : 0;
                    progress?.Invoke(MergeProgress(meta, keptBytes, total, keptPercent, 0, "Fast download interrupted. Keeping downloaded chunks; retry the same download."));
                    TryDelete(tmp);
                    throw new IOException("Parallel video download failed after chunk retries; parts were kept to resume without progress rollback.", ex);
                }
                TryDelete(tmp);
                return false;
            }
        }

        /// <summary>
        /// Builds the progress payload as a dictionary. The meta object's properties (kind, id,
        /// title) are copied last, so a meta property with the same name as a progress field
        /// replaces it.
        /// </summary>
        private static object MergeProgress(object? meta, long downloaded, long total, int percent, double speed, string status)
        {
            var dict = new Dictionary<string, object?>();
            dict["downloadedBytes"] = downloaded;
            dict["totalBytes"] = total;
            dict["percent"] = percent;
            dict["speedBytesPerSecond"] = speed;
            dict["status"] = status;
            if (meta != null)
            {
                foreach (var p in meta.GetType().GetProperties()) dict[p.Name] = p.GetValue(meta);
            }
            return dict;
        }

        /// <summary>
        /// True only when the object has a public property of that name holding a boxed true. For
        /// example the sync result { ok = true } gives true, while a missing property, null or a
        /// non-bool value gives false.
        /// </summary>
        private static bool AnonymousBool(object? value, string propertyName)
        {
            if (value == null || string.IsNullOrWhiteSpace(propertyName)) return false;
            try
            {
                var prop = value.GetType().GetProperty(propertyName);
                if (prop == null) return false;
                var raw = prop.GetValue(value);
                return raw is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first listed property that is present as a string or number; numbers keep
        /// their raw JSON text. A present name holding null or a boolean is skipped, so for example
        /// {"entitlementId": null, "targetId": "X"} gives "X".
        /// </summary>
        private static string JsonFirst(JsonElement e, params string[] names)
        {
            try
            {
                if (e.ValueKind != JsonValueKind.Object) return "";
                foreach (var n in names)
                    if (e.TryGetProperty(n, out var v))
                    {
                        if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                        if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                    }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Joins with exactly one slash. For example "lib/" and "/books/a.ppbook" give
        /// "lib/books/a.ppbook".
        /// </summary>
        private static string JoinUrl(string b, string p) => b.TrimEnd('/') + "/" + p.TrimStart('/');
        /// <summary>
        /// Adds the current Unix milliseconds as t=, choosing "&amp;" when the URL already has a
        /// query.
        /// </summary>
        private static string CacheBust(string u) => u + (u.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Returns "" for a non-object element, an absent name or JSON null. A present number,
        /// boolean or object makes GetString throw, and the caller's try block turns that into its
        /// failure result.
        /// </summary>
        private static string Get(JsonElement e, string name)
        {
            return e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(name,out var v)?(v.GetString()??""):"";
        }

        /// <summary>
        /// Joins every id, title and type field of the item into one lowercase string so one
        /// pattern can classify the book.
        /// </summary>
        private static string AttachmentBookLabel(JsonElement item)
        {
            try
            {
                return string.Join(" ", new[] {
                    Get(item, "bookId"), Get(item, "id"), Get(item, "title"), Get(item, "bookTitle"),
                    Get(item, "bookType"), Get(item, "type"), Get(item, "role"),
                    Get(item, "targetBookId"), Get(item, "targetBookTitle"), Get(item, "targetBookType")
                }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
            }
            catch { return ""; }
        }

        private static bool IsWorkbookLikeAttachmentTarget(JsonElement item)
        {
            // Matches "wb" as a separate token bounded by start, end, whitespace, underscore or
            // hyphen, or the words workbook, answer, teacher, practice or activity anywhere. For
            // example "math5-wb" and "Activity Book" match, while "Math 5 SB" does not.
            return Regex.IsMatch(AttachmentBookLabel(item) ?? "", @"(^|[\s_\-])wb($|[\s_\-])|workbook|answer|teacher|practice|activity", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Anything not workbook-like counts as a Student Book, including an item with no label
        /// fields at all.
        /// </summary>
        private static bool IsStudentBookLikeAttachmentTarget(JsonElement item)
        {
            return !IsWorkbookLikeAttachmentTarget(item);
        }

        /// <summary>
        /// Keeps only letters and digits in lowercase, so differently punctuated ids compare equal;
        /// for example "Math-5 SB" becomes "math5sb".
        /// </summary>
        private static string NormalizeAttachmentId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var chars = value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
            return new string(chars);
        }

        /// <summary>
        /// Collects the single-string target fields and every string in the target arrays.
        /// Non-string values are ignored, and blank strings are kept for the caller to filter.
        /// </summary>
        private static List<string> AttachmentTargetValues(JsonElement pack)
        {
            var values = new List<string>();
            try
            {
                if (pack.ValueKind != JsonValueKind.Object) return values;
                foreach (var name in new[] { "bookId", "linkedBookId", "targetBookId" })
                    if (pack.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
                        values.Add(v.GetString() ?? "");
                foreach (var name in new[] { "bookIds", "linkedBookIds", "targetBookIds" })
                    if (pack.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var item in arr.EnumerateArray())
                            if (item.ValueKind == JsonValueKind.String)
                                values.Add(item.GetString() ?? "");
            }
            catch { }
            return values;
        }

        /// <summary>
        /// A pack binds explicitly only when at least one target value remains non-blank after
        /// normalizing.
        /// </summary>
        private static bool AttachmentHasExplicitTarget(JsonElement pack)
        {
            return AttachmentTargetValues(pack).Select(NormalizeAttachmentId).Any(x => !string.IsNullOrWhiteSpace(x));
        }

        /// <summary>
        /// True when any normalized target of the pack equals a normalized id or title of the item.
        /// An item with no id or title fields matches nothing.
        /// </summary>
        private static bool AttachmentTargetsItem(JsonElement pack, JsonElement item)
        {
            try
            {
                var itemIds = new HashSet<string>(new[] {
                    Get(item, "bookId"), Get(item, "id"), Get(item, "title"), Get(item, "bookTitle"),
                    Get(item, "targetBookId"), Get(item, "targetBookTitle")
                }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(NormalizeAttachmentId), StringComparer.OrdinalIgnoreCase);
                // Without any item identifiers there is nothing to match, so the explicit-target
                // test fails and the caller falls back to its own rule.
                if (itemIds.Count == 0) return false;
                return AttachmentTargetValues(pack)
                    .Select(NormalizeAttachmentId)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Any(itemIds.Contains);
            }
            catch { return false; }
        }

        private static bool StudentOnlyAttachmentAllowed(JsonElement item, JsonElement pack)
        {
            // Explicit target binding wins, so a Student Book article can
            // still point to a specific student pack. Without an explicit target,
            // Student Books still get their Games / Videos / Extra Materials
            // automatically, while the matching Workbook is blocked.
            if (pack.ValueKind == JsonValueKind.Object)
            {
                // For example a pack with bookIds ["Math5-WB"] is allowed for an item whose bookId
                // normalizes to "math5wb", even though that item is workbook-like.
                if (AttachmentTargetsItem(pack, item)) return true;
                // A pack bound to other titles is refused even for a Student Book, so a pack is
                // never offered to a book it was not bound to.
                if (AttachmentHasExplicitTarget(pack)) return false;
            }
            // Reached when the pack is not an object or names no targets, which leaves the
            // decision to the item's labels.
            return IsStudentBookLikeAttachmentTarget(item);
        }

        /// <summary>
        /// Same rules as JsonTrue: the literal true or a string that parses as true.
        /// </summary>
        private static bool JsonBool(JsonElement item, string name)
        {
            try
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var v)) return false;
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
            }
            catch { }
            return false;
        }

        private static bool GameAttachmentAllowed(JsonElement item)
        {
            // With explicitBookTarget set, the item is checked against its own target fields. It
            // passes when one of its target values normalizes equal to one of its own ids or
            // titles.
            if (JsonBool(item, "explicitBookTarget")) return AttachmentTargetsItem(item, item);
            return IsStudentBookLikeAttachmentTarget(item);
        }

        /// <summary>
        /// The first of the four accepted names that holds an object wins; otherwise the result is
        /// Undefined.
        /// </summary>
        private static JsonElement FindPack(JsonElement item)
        {
            if(item.ValueKind==JsonValueKind.Object)
                foreach(var name in new[]{"offlineVideoPack","videoPack","videosPack","offlineVideosPack"})
                    if(item.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Object)return v;
            return default;
        }

        /// <summary>
        /// Keeps display metadata for downloaded books in one shared file, replacing this book's
        /// entry and preserving the others. The cover is stored both as the raw catalog value and
        /// resolved against the base URL. Failures are ignored so a book import still succeeds.
        /// </summary>
        private void TrySaveBookMeta(string bookId, JsonElement item, string baseUrl)
        {
            try
            {
                var metaPath=Path.Combine(AppPaths.AppData,"online_book_meta.json");
                // Entries for other books are read back as generic JSON values and written out
                // again unchanged.
                Dictionary<string,object?> all=File.Exists(metaPath)?JsonSerializer.Deserialize<Dictionary<string,object?>>(File.ReadAllText(metaPath),_json)??new():new();
                // Takes the first non-blank cover field among five accepted names.
                string raw=FirstNonEmpty(Get(item,"coverUrl"),Get(item,"coverPath"),Get(item,"cover"),Get(item,"imageUrl"),Get(item,"imagePath"));
                string cover=ResolveUrl(baseUrl,raw);
                all[bookId]=new{bookId,entitlementId=Get(item,"entitlementId"),subjectTitle=Get(item,"subjectTitle"),subjectId=Get(item,"subjectId"),bookType=Get(item,"bookType"),coverUrl=cover,coverPath=raw};
                File.WriteAllText(metaPath,JsonSerializer.Serialize(all,new JsonSerializerOptions{WriteIndented=true}));
            }
            catch { }
        }

        /// <summary>
        /// Returns the first value with non-whitespace content, trimmed. For example ("", "  a ")
        /// gives "a", and all-blank input gives "".
        /// </summary>
        internal static string FirstNonEmpty(params string[] values)
        {
            foreach(var v in values)if(!string.IsNullOrWhiteSpace(v))return v.Trim();
            return "";
        }

        /// <summary>
        /// Replace is ordinal and case-sensitive, so a legacy host written with different casing
        /// passes through unchanged. Both the http and https forms of the legacy host are rewritten
        /// to https on the current host.
        /// </summary>
        private static string NormalizeCymeZoR2Url(string url)
        {
            if(string.IsNullOrWhiteSpace(url))return "";
            // Backward compatibility for older catalog data / generated paths.
            return url.Trim()
                .Replace("https://old-library.example","https://library.example")
                .Replace("http://old-library.example","https://library.example");
        }

        /// <summary>
        /// Turns a catalog path into a full URL. For example a base ending in /lib with raw
        /// "covers/a.jpg" gives that base plus /covers/a.jpg.
        /// </summary>
        internal static string ResolveUrl(string baseUrl,string raw)
        {
            if(string.IsNullOrWhiteSpace(raw))return "";
            raw=raw.Trim();
            // Absolute http or https URLs are kept, apart from the legacy host rewrite.
            if(raw.StartsWith("http://",StringComparison.OrdinalIgnoreCase)||raw.StartsWith("https://",StringComparison.OrdinalIgnoreCase))return NormalizeCymeZoR2Url(raw);
            // Without a base URL a relative value is returned as is, so the caller may receive a
            // path rather than a URL.
            if(string.IsNullOrWhiteSpace(baseUrl))return raw;
            return NormalizeCymeZoR2Url(JoinUrl(baseUrl,raw));
        }

    }
}

/*
 * Manages the local library of book packages, games packages and offline video packs, together
 * with per-target licence files, book runtime folders and offline audio. Imports validate a
 * package (its manifest, plus the payload hash for books), copy or move it into the app folders
 * and extract a cover. Listing combines each installed package's cached manifest with the catalog
 * meta file and the licence state of its target. Licence state is worked out again on every read,
 * from a restriction marker or from a device-bound licence row whose Ed25519-signed code is
 * verified each time. Opening a book extracts the verified payload into a fresh runtime folder,
 * which a background warm-up may have prepared earlier and which is handed out only once. WebView2
 * request handlers serve files from the book folder, downloaded audio and decrypted pack videos,
 * including byte ranges; static locks guard the licence files, meta file, manifest cache and
 * prepared-folder map, which all instances share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using static FenroRen.OnlineService;

namespace FenroRen
{
    /// <summary>
    /// Apart from the root passed to the constructor, all state is static, so every instance sees
    /// the same caches, prepared folders and locks.
    /// </summary>
    public sealed class PackageService
    {
        private readonly string _root;

        public PackageService(string root) { _root = root; }

        /// <summary>
        /// An installed book is exactly Books/&lt;bookId&gt;.ppbook with the raw id, as OnlineService reads it.
        /// </summary>
        private static string BookPackagePath(string bookId) { return Path.Combine(AppPaths.Books, bookId + ".ppbook"); }

        /// <summary>
        /// A .ppbook is a zip holding manifest.json (BookManifest) and payload.zip, the book's pages with
        /// index.html at its root, whose SHA-256 equals payloadSha256. Anything else throws InvalidDataException.
        /// </summary>
        private static BookManifest ReadBookPackage(string file, out byte[] payload)
        {
            // Errors raised by this method's own checks pass through unchanged; any other zip, IO,
            // JSON or access error is wrapped in one generic InvalidDataException, so callers only
            // ever catch that one type.
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    // Both entries are looked up by exact name at the archive root; a missing one
                    // throws before anything else is read.
                    ZipArchiveEntry m = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("The book package has no manifest.");
                    ZipArchiveEntry p = zip.GetEntry("payload.zip") ?? throw new InvalidDataException("The book package has no payload.");
                    BookManifest manifest;
                    // The whole manifest is read as text and deserialized into BookManifest;
                    // malformed JSON raises JsonException, which the outer catch wraps.
                    using (var r = new StreamReader(m.Open())) manifest = JsonSerializer.Deserialize<BookManifest>(r.ReadToEnd());
                    // A manifest without a non-blank bookId is refused, because the id decides the
                    // install path and the licence target.
                    if (manifest == null || string.IsNullOrWhiteSpace(manifest.BookId)) throw new InvalidDataException("The book package has no book id.");
                    // The payload is read fully into memory so it can be hashed and handed back;
                    // callers extract these same bytes, so what they extract is exactly what was
                    // hashed.
                    using (var ms = new MemoryStream()) { using (Stream s = p.Open()) s.CopyTo(ms); payload = ms.ToArray(); }
                    // The computed hash is compared case-insensitively with the trimmed manifest
                    // value; a missing payloadSha256 is compared as an empty string.
                    if (!string.Equals(AppPaths.Sha256(payload), (manifest.PayloadSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The book payload does not match its manifest.");
                    // File records the path the manifest was read from, the same as
                    // ReadManifestCached does for cached manifests.
                    manifest.File = file;
                    return manifest;
                }
            }
            catch (InvalidDataException ex) when (ex.TargetSite?.DeclaringType == typeof(PackageService)) { throw; }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { throw new InvalidDataException("The file is not a valid book package.", ex); }
        }

        /// <summary>
        /// Guards the licence rows and restriction markers, so a read never sees a store or a
        /// restriction half done.
        /// </summary>
        private static readonly object LicenceLock = new object();
        /// <summary>
        /// Held by ReconcileAllImportsWithCatalog across its read-modify-write of the meta file.
        /// </summary>
        private static readonly object MetaLock = new object();
        /// <summary>
        /// Guards ManifestCache only; it is released while a zip is read, so two threads may read
        /// the same manifest and the later one overwrites the cache entry.
        /// </summary>
        private static readonly object ManifestCacheLock = new object();
        /// <summary>
        /// Keyed by package path (case-insensitive); the value is the file's LastWriteTimeUtc, its
        /// length and the manifest, and an entry is reused only while both the time and the length
        /// still match.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, long, BookManifest>> ManifestCache = new Dictionary<string, Tuple<DateTime, long, BookManifest>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lines starting with "-----" are dropped, the rest are trimmed and joined, and the base64
        /// text is decoded and parsed by BouncyCastle's PublicKeyFactory; this runs once, at type
        /// initialization.
        /// </summary>
        private static readonly AsymmetricKeyParameter LicencePublicKey = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(
            EmbeddedPublicKeys.OnlineLicence.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => l.Trim()))));

        /// <summary>
        /// Catalog metadata per book id, written by OnlineService.TrySaveBookMeta and refreshed by
        /// ReconcileAllImportsWithCatalog (title, coverUrl, coverPath).
        /// </summary>
        private static string MetaFile => Path.Combine(AppPaths.AppData, "online_book_meta.json");

        /// <summary>
        /// Unlike BookPackagePath, the games path passes the id through SafeName.
        /// </summary>
        private static string GamesPackagePath(string bookId) { return Path.Combine(AppPaths.Games, AppPaths.SafeName(bookId) + ".ppgames"); }

        /// <summary>
        /// A target's licence row and its restriction marker share one file name in two folders, so
        /// either can be found from the target id alone.
        /// </summary>
        private static string LicenceFile(string targetId) { return Path.Combine(AppPaths.Licences, AppPaths.SafeName(targetId) + ".json"); }

        /// <summary>
        /// The restriction marker overrides any licence row in ReadLicenceState until StoreLicence
        /// deletes it.
        /// </summary>
        private static string RestrictionFile(string targetId) { return Path.Combine(AppPaths.RevokedLicences, AppPaths.SafeName(targetId) + ".json"); }

        /// <summary>
        /// What the library knows of one book: its manifest, filled in from online_book_meta.json.
        /// The licence target is the entitlement id, else the book id.
        /// </summary>
        private sealed class BookInfo
        {
            /// <summary>
            /// Every field starts as an empty string rather than null, so callers can compare and
            /// concatenate without null checks.
            /// </summary>
            public string BookId = "", Title = "", EntitlementId = "", SubjectTitle = "", SubjectId = "", BookType = "", CoverUrl = "";
            /// <summary>
            /// Example: EntitlementId "E1" gives TargetId "E1" for every book in that entitlement;
            /// with a blank EntitlementId the book's own id is the target, so its licence is per
            /// book.
            /// </summary>
            public string TargetId => string.IsNullOrWhiteSpace(EntitlementId) ? BookId : EntitlementId;
        }

        /// <summary>
        /// Built only by ReadLicenceState; HasLicence reports only whether a licence row file
        /// exists, not whether it is valid.
        /// </summary>
        private sealed class LicenceState
        {
            public bool HasLicence;
            public string Reason = "", ExpiresAt = "";
            /// <summary>
            /// Active means no reason was recorded; ExpiresAt is a round-trip ("o") timestamp, or
            /// empty when no expiry is known.
            /// </summary>
            public bool Active => Reason == "";
        }

        // ---- library ----

        public List<object> ListBooks()
        {
            // One anonymous object per installed package file, in the order Directory.GetFiles
            // returns them.
            var list = new List<object>();
            // InstalledBooks reads the meta file once and the cached manifest of each book.
            foreach (BookInfo b in InstalledBooks())
            {
                // A local cover extracted at install time is preferred and turned into a file URI;
                // otherwise the http(s) cover URL from the catalog or the manifest is used.
                string cover = CoverFile(b.BookId);
                // The property names are read back by name: WarmPrepareLikelyBooksBackground finds
                // bookId on these objects through reflection.
                list.Add(new
                {
                    bookId = b.BookId,
                    title = b.Title,
                    entitlementId = b.EntitlementId,
                    targetId = b.TargetId,
                    subjectTitle = b.SubjectTitle,
                    subjectId = b.SubjectId,
                    bookType = b.BookType,
                    cover = cover != null ? new Uri(cover).AbsoluteUri : b.CoverUrl,
                    hasGames = File.Exists(GamesPackagePath(b.BookId)),
                    status = StatusFor(b)
                });
            }
            // Every item also carries its live licence status, which StatusFor works out again for
            // each book.
            return list;
        }

        /// <summary>
        /// Returns at once; on the thread pool it reads the listed books' manifests into the cache and
        /// extracts a cover that is still missing.
        /// </summary>
        public void WarmPrepareLikelyBooksBackground(List<object> books)
        {
            // bookId is read by reflection because the list holds anonymous objects from
            // ListBooks; items without a non-blank string bookId are dropped, and the ids are
            // copied before Task.Run so the caller's list is not read on the pool thread.
            List<string> ids = (books ?? new List<object>()).Select(b => b?.GetType().GetProperty("bookId")?.GetValue(b) as string).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            // Fire and forget: nothing waits on this task, and each id's failure is logged and
            // does not stop the others.
            Task.Run(() =>
            {
                foreach (string id in ids)
                {
                    try
                    {
                        // Only manifest.json is read here, through the cache; the payload hash is
                        // checked later, when the runtime folder is prepared.
                        BookManifest m = ReadManifestCached(BookPackagePath(id));
                        // The cover is extracted only when Covers has no file for this book yet.
                        if (m != null && CoverFile(id) == null) ExtractCover(BookPackagePath(id), m, id);
                        // A book that may open is likely to be opened next, so its runtime folder is prepared.
                        if (m == null || !ReadLicenceState(Describe(id, ReadMeta()).TargetId).Active) continue;
                        // The check runs under RuntimeLock, but the extraction below does not, so
                        // a slow extraction never blocks ExtractBook.
                        lock (RuntimeLock) if (PreparedRuntimeFolders.ContainsKey(id)) continue;
                        // PrepareBookRuntimeFolder verifies the payload hash and extracts to a
                        // new, uniquely named folder; on failure it throws and the catch logs it.
                        string folder = PrepareBookRuntimeFolder(id);
                        // If another thread stored a folder for this id meanwhile, that first
                        // folder is kept; setting folder to null marks that this one was handed
                        // over.
                        lock (RuntimeLock) if (!PreparedRuntimeFolders.ContainsKey(id)) { PreparedRuntimeFolders[id] = folder; folder = null; }
                        // A folder that lost the race is deleted in the background so it does not
                        // linger under Runtime.
                        if (folder != null) DeleteFolderBackground(folder);
                    }
                    catch (Exception ex) { RuntimeSafety.LogException("WarmPrepareLikelyBooks:" + id, ex); }
                }
            });
        }

        /// <summary>
        /// Every installed book is protected, so any installed package counts.
        /// </summary>
        public bool HasInstalledProtectedBooks() { return Directory.GetFiles(AppPaths.Books, "*.ppbook").Length > 0; }

        /// <summary>
        /// The raw JSON is logged exactly as given, with null logged as an empty string.
        /// </summary>
        public void CoverDiag(string rawJson) { RuntimeSafety.LogEvent("CoverDiag", rawJson ?? ""); }

        /// <summary>
        /// Refreshes the title and cover of installed books from the catalog's books[]; nothing is
        /// deleted, and a meta file that cannot be read is left as it is.
        /// </summary>
        public void ReconcileAllImportsWithCatalog(JsonElement catalog, string baseUrl)
        {
            // Anything other than an object with a books array changes nothing and writes no log
            // entry.
            if (catalog.ValueKind != JsonValueKind.Object || !catalog.TryGetProperty("books", out JsonElement books) || books.ValueKind != JsonValueKind.Array) return;
            // The lock covers reading, changing and writing the meta file, so two reconciles in
            // this process cannot overwrite each other's changes.
            lock (MetaLock)
            {
                Dictionary<string, Dictionary<string, string>> all = ReadMeta();
                // A null map means the meta file exists but could not be read; returning leaves
                // that file untouched rather than replacing it with catalog data alone.
                if (all == null) return;
                int changed = 0;
                foreach (JsonElement item in books.EnumerateArray())
                {
                    string bookId = Str(item, "bookId");
                    // Only books whose package is installed are refreshed; catalog entries for
                    // other books are ignored.
                    if (bookId == "" || !File.Exists(BookPackagePath(bookId))) continue;
                    // A book with no meta entry yet gets one seeded with its bookId.
                    if (!all.TryGetValue(bookId, out Dictionary<string, string> fields)) all[bookId] = fields = new Dictionary<string, string> { ["bookId"] = bookId };
                    // The first non-empty of five cover keys wins; for example an empty coverUrl
                    // and a coverPath of "img/a.png" give raw "img/a.png".
                    string raw = FirstNonEmpty(Str(item, "coverUrl"), Str(item, "coverPath"), Str(item, "cover"), Str(item, "imageUrl"), Str(item, "imagePath"));
                    // coverUrl stores raw resolved against baseUrl by ResolveUrl (imported with
                    // using static OnlineService), while coverPath keeps raw as it was.
                    foreach (var kv in new[] { ("title", Str(item, "title")), ("coverUrl", ResolveUrl(baseUrl, raw)), ("coverPath", raw) })
                    {
                        // Empty catalog values never overwrite stored ones, and values equal to
                        // the stored ones are not counted as changes.
                        if (kv.Item2 == "" || (fields.TryGetValue(kv.Item1, out string old) && old == kv.Item2)) continue;
                        fields[kv.Item1] = kv.Item2;
                        changed++;
                    }
                }
                // The file is rewritten only when at least one field changed, but the log entry is
                // written either way.
                if (changed > 0) File.WriteAllText(MetaFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                RuntimeSafety.LogEvent("ReconcileAllImportsWithCatalog", "changedFields=" + changed);
            }
        }

        // ---- import and removal ----

        public object ImportBook(string file) { return InstallBook(file, false); }

        /// <summary>
        /// Installs a book OnlineService downloaded to OnlineDownloads; the temporary file is moved into place.
        /// </summary>
        public object ImportDownloadedBook(string file) { return InstallBook(file, true); }

        private object InstallBook(string file, bool move)
        {
            BookManifest m;
            // The full check, including the payload hash, runs on the source file before anything
            // is copied; the payload bytes themselves are not needed here.
            try { m = ReadBookPackage(file, out _); }
            catch (InvalidDataException ex) { return Refuse("ImportBook", file, ex.Message); }
            // The trimmed id is used from here on, for both the path and the result.
            string bookId = m.BookId.Trim();
            // BookPackagePath uses the id as given, so an id that SafeName would alter is refused
            // rather than installed under a path that differs from the id.
            if (AppPaths.SafeName(bookId) != bookId) return Refuse("ImportBook", file, "The book id is not valid.");
            string dest = BookPackagePath(bookId);
            // Install copies, or moves for downloads; a source that already sits at the
            // destination path is left as it is.
            Install(file, dest, move);
            // The cover is taken from the installed copy, because a moved source no longer exists
            // at its old path.
            ExtractCover(dest, m, bookId);
            // A folder prepared from the previous package of this id is discarded, so the next
            // open extracts the new package.
            ClearPreparedBookRuntimeSession(bookId);
            RuntimeSafety.LogEvent("BookInstalled", "bookId=" + bookId + " downloaded=" + move);
            // The title falls back to the id when the manifest gives none; the entitlement id is
            // reported as an empty string when absent.
            return new { ok = true, bookId, title = FirstNonEmpty(m.BookTitle, bookId), entitlementId = m.EntitlementId ?? "" };
        }

        /// <summary>
        /// An empty bookId makes InstallGames take the book id from the games manifest.
        /// </summary>
        public object ImportGames(string file) { return InstallGames(file, "", false); }

        /// <summary>
        /// Installs downloaded games for bookId (the catalog's linked book), whatever the manifest names.
        /// </summary>
        public object ImportGamesForBook(string file, string bookId) { return InstallGames(file, bookId, true); }

        /// <summary>
        /// When bookId is given it wins over the id in the manifest; GamesPackagePath passes it
        /// through SafeName, so no separate id check is needed here.
        /// </summary>
        private object InstallGames(string file, string bookId, bool move)
        {
            GameManifest m;
            // ReadGamesPackage reports every unreadable package as InvalidDataException, which
            // turns into a refusal result rather than an exception.
            try { m = ReadGamesPackage(file); }
            catch (InvalidDataException ex) { return Refuse("ImportGames", file, ex.Message); }
            // Example: a catalog bookId "B1" and a manifest bookId "B2" install the package as
            // B1's games.
            bookId = FirstNonEmpty(bookId, m.BookId);
            if (bookId == "") return Refuse("ImportGames", file, "The games package has no book id.");
            Install(file, GamesPackagePath(bookId), move);
            // Games is never null after ReadGamesPackage, so the count is safe to read.
            RuntimeSafety.LogEvent("GamesInstalled", "bookId=" + bookId + " games=" + m.Games.Count);
            return new { ok = true, bookId, title = FirstNonEmpty(m.BookTitle, bookId), games = m.Games.Count };
        }

        /// <summary>
        /// A picked pack is installed under its file name, which is its packId.
        /// </summary>
        public object ImportVideoPack(string file)
        {
            // The pack id is the file name without its extension; for example "Book1.ppvpack"
            // gives packId "Book1", which then names the installed pack.
            string packId = Path.GetFileNameWithoutExtension(file ?? "").Trim();
            // The file must be in the protected pack format and its videos must be countable with
            // this packId, otherwise nothing is copied.
            if (!TryCountPackVideos(file, packId, out int videos)) return Refuse("ImportVideoPack", file, "The file is not a readable offline video pack.");
            // A picked file is copied, so the user's original stays where it was.
            Install(file, VideoPackPath(packId), false);
            RuntimeSafety.LogEvent("VideoPackInstalled", "packId=" + packId + " videos=" + videos);
            return new { ok = true, packId, title = packId, videos };
        }

        /// <summary>
        /// The pack was downloaded straight into OfflineVideos; one that cannot be read is deleted again.
        /// </summary>
        public object RegisterDownloadedVideoPack(string file, string packId)
        {
            // A null packId becomes an empty string, which TryCountPackVideos refuses.
            packId = (packId ?? "").Trim();
            if (!TryCountPackVideos(file, packId, out int videos))
            {
                // The downloaded file is deleted before refusing, so an unreadable pack does not
                // stay in the download location.
                DeleteFile(file);
                return Refuse("RegisterDownloadedVideoPack", file, "The downloaded file is not a readable offline video pack.");
            }
            // Moved into place; when the download already sits at VideoPackPath(packId), Install
            // leaves it there.
            Install(file, VideoPackPath(packId), true);
            RuntimeSafety.LogEvent("VideoPackInstalled", "packId=" + packId + " videos=" + videos + " downloaded=True");
            return new { ok = true, packId, title = packId, videos };
        }

        /// <summary>
        /// Deletes the book and what was installed for it. The licence goes too when asked, unless
        /// another installed book still uses the same target.
        /// </summary>
        public object RemoveBook(string bookId, bool removeLicence)
        {
            // A null id is trimmed to an empty string and reported as not installed.
            bookId = (bookId ?? "").Trim();
            if (bookId == "" || !File.Exists(BookPackagePath(bookId))) return new { ok = false, message = "The book is not installed." };
            // The target is worked out before the files are deleted, because Describe reads it
            // from the package manifest.
            string targetId = Describe(bookId, ReadMeta()).TargetId;
            // Deletes the package, its games, video pack, cover, game runtime and offline audio,
            // and drops any prepared runtime folder.
            DeleteBookFiles(bookId);
            // Short-circuit order: the row is deleted only when asked and when no remaining
            // installed book maps to the same target; the removed book is already gone, so it does
            // not count.
            bool licenceRemoved = removeLicence && !InstalledBooks().Any(b => SameId(b.TargetId, targetId)) && DeleteLicenceRow(targetId);
            RuntimeSafety.LogEvent("BookRemoved", "bookId=" + bookId + " licenceRemoved=" + licenceRemoved);
            // licenceRemoved is true only when a licence row file actually existed and was
            // deleted.
            return new { ok = true, bookId, removed = true, licenceRemoved };
        }

        /// <summary>
        /// Removes every installed book whose licence target is entitlementId.
        /// </summary>
        public object RemoveSubject(string entitlementId, bool removeLicence)
        {
            entitlementId = (entitlementId ?? "").Trim();
            // Books are matched on their TargetId with SameId (trimmed, case-insensitive); a blank
            // entitlement id matches nothing.
            List<string> ids = entitlementId == "" ? new List<string>() : InstalledBooks().Where(b => SameId(b.TargetId, entitlementId)).Select(b => b.BookId).ToList();
            if (ids.Count == 0) return new { ok = false, message = "No installed book belongs to this subject." };
            // Every matching book is removed, and the same cleanup as RemoveBook runs for each.
            foreach (string id in ids) DeleteBookFiles(id);
            // No other-book check is needed here, because every installed book with this target
            // was just removed.
            bool licenceRemoved = removeLicence && DeleteLicenceRow(entitlementId);
            RuntimeSafety.LogEvent("SubjectRemoved", "entitlementId=" + entitlementId + " books=" + string.Join(",", ids) + " licenceRemoved=" + licenceRemoved);
            return new { ok = true, entitlementId, removed = ids, licenceRemoved };
        }

        /// <summary>
        /// Shared by RemoveBook and RemoveSubject.
        /// </summary>
        private void DeleteBookFiles(string bookId)
        {
            // File.Delete is called directly on the package, unlike the helpers below, which first
            // check that a file exists.
            File.Delete(BookPackagePath(bookId));
            DeleteFile(GamesPackagePath(bookId));
            // The video pack removed is the one whose packId equals the book id, the same pack
            // BuildOfflineMediaMaps serves.
            DeleteFile(VideoPackPath(bookId));
            // CoverFile returns null when no cover exists, and DeleteFile treats null as nothing
            // to delete.
            DeleteFile(CoverFile(bookId));
            // The extracted games and downloaded audio live in per-book folders named by
            // SafeName(bookId).
            foreach (string dir in new[] { Path.Combine(AppPaths.GameRuntime, AppPaths.SafeName(bookId)), Path.Combine(AppPaths.OfflineAudio, AppPaths.SafeName(bookId)) })
            {
                // A folder that cannot be deleted, for example a game still running from it, is
                // logged and left, and the removal continues.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (Exception ex) { RuntimeSafety.LogException("RemoveBook:" + dir, ex); }
            }
            // The prepared runtime folder is removed last, after the package it came from is gone.
            ClearPreparedBookRuntimeSession(bookId);
        }

        // ---- games ----

        public object ListGamesForBook(string bookId)
        {
            // A null id is trimmed to an empty string and gives an empty list.
            bookId = (bookId ?? "").Trim();
            string file = GamesPackagePath(bookId);
            // No games package is not an error: an empty list comes back with ok true.
            if (bookId == "" || !File.Exists(file)) return new { ok = true, bookId, games = new List<object>() };
            // An unreadable package throws InvalidDataException to the caller here; this method
            // does not catch it.
            GameManifest m = ReadGamesPackage(file);
            // Null entries are skipped; id and gameId carry the same value, GameId before Id, and
            // the title falls back to that id.
            return new { ok = true, bookId, games = m.Games.Where(g => g != null).Select(g => (object)new { id = GameId(g), gameId = GameId(g), title = FirstNonEmpty(g.Title, GameId(g)) }).ToList() };
        }

        /// <summary>
        /// Extracts the game's folder to GameRuntime/&lt;book&gt;/&lt;game&gt; and starts its entryExe,
        /// which is relative to that folder.
        /// </summary>
        public object LaunchGame(string bookId, string gameId)
        {
            bookId = (bookId ?? "").Trim();
            gameId = (gameId ?? "").Trim();
            string file = GamesPackagePath(bookId);
            if (bookId == "" || !File.Exists(file)) return new { ok = false, message = "No games are installed for this book." };
            // The requested id may match either the item's Id or its GameId.
            GameItem game = ReadGamesPackage(file).Games.FirstOrDefault(g => g != null && (SameId(g.Id, gameId) || SameId(g.GameId, gameId)));
            if (game == null) return new { ok = false, message = "The game was not found." };
            // The full path ends with a separator, so the prefix checks cannot match a sibling
            // folder such as "quiz10" when dest is "quiz1".
            string dest = Path.GetFullPath(Path.Combine(AppPaths.GameRuntime, AppPaths.SafeName(bookId), AppPaths.SafeName(gameId))) + Path.DirectorySeparatorChar;
            // The folder name is normalized to forward slashes with no leading or trailing slash;
            // an empty folder extracts the whole archive.
            ExtractFolder(file, (game.Folder ?? "").Replace('\\', '/').Trim('/'), dest);
            // entryExe is taken relative to the extracted game folder, with a leading slash
            // removed.
            string exe = Path.GetFullPath(Path.Combine(dest, (game.EntryExe ?? "").Replace('\\', '/').TrimStart('/')));
            // A blank entryExe, a path that resolves outside dest (for example through "..") or a
            // missing file gives a not-found result and starts nothing.
            if (string.IsNullOrWhiteSpace(game.EntryExe) || !exe.StartsWith(dest, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) return new { ok = false, message = "The game's program was not found." };
            // Started through the shell, with the exe's own folder as working directory so its
            // relative file references resolve there.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            RuntimeSafety.LogEvent("GameLaunched", "bookId=" + bookId + " gameId=" + gameId);
            return new { ok = true, launched = true, gameId };
        }

        /// <summary>
        /// Files already extracted with the same size and time are kept, so a game still running
        /// from an earlier launch does not block the next one.
        /// </summary>
        private static void ExtractFolder(string file, string folder, string dest)
        {
            // Example: folder "games/quiz" gives prefix "games/quiz/", and entry
            // "games/quiz/data/a.bin" is written to dest + "data/a.bin".
            string prefix = folder == "" ? "" : folder + "/";
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Backslashes are normalized so archives written with either separator match
                    // the prefix.
                    string name = e.FullName.Replace('\\', '/');
                    // Directory entries have an empty Name and are skipped; directories are
                    // created from the file paths instead.
                    if (e.Name == "" || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // The part of the entry name after the prefix is combined with dest and made
                    // absolute.
                    string target = Path.GetFullPath(Path.Combine(dest, name.Substring(prefix.Length)));
                    // Entries that resolve outside dest, for example through "..", are skipped.
                    if (!target.StartsWith(dest, StringComparison.OrdinalIgnoreCase)) continue;
                    var info = new FileInfo(target);
                    // ExtractToFile stamps the file with the entry's time, so an unchanged file
                    // matches on length and local write time and is skipped without being opened.
                    if (info.Exists && info.Length == e.Length && info.LastWriteTime == e.LastWriteTime.DateTime) continue;
                    // Parent folders are created for nested entries before the write.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
            }
        }

        // ---- licences ----

        /// <summary>
        /// Local and fast: top-level active and reason ("" when active, else notActivated, expired,
        /// revoked, serverMissing, wrongDevice or invalid).
        /// </summary>
        public object Status(string bookId) { return StatusFor(Describe((bookId ?? "").Trim(), ReadMeta())); }

        /// <summary>
        /// Shared by Status and ListBooks; only the licence state of the book's target is read,
        /// never its package payload.
        /// </summary>
        private static object StatusFor(BookInfo b)
        {
            LicenceState st = ReadLicenceState(b.TargetId);
            return new { bookId = b.BookId, targetId = b.TargetId, active = st.Active, reason = st.Reason, expiresAt = st.ExpiresAt };
        }

        public List<ActivationVerificationTarget> ActivationVerificationTargets()
        {
            var list = new List<ActivationVerificationTarget>();
            // Books sharing a target are grouped case-insensitively, giving one verification entry
            // per target.
            foreach (IGrouping<string, BookInfo> g in InstalledBooks().GroupBy(b => b.TargetId, StringComparer.OrdinalIgnoreCase))
            {
                LicenceState st = ReadLicenceState(g.Key);
                // The first book of each group stands for the target's id and title.
                list.Add(new ActivationVerificationTarget { TargetId = g.Key, BookId = g.First().BookId, Title = g.First().Title, HasLicence = st.HasLicence, Active = st.Active, Reason = st.Reason, ExpiresAt = st.ExpiresAt });
            }
            return list;
        }

        public (string TargetId, string SourceBookId) LicenceTargetForBook(string bookId)
        {
            bookId = (bookId ?? "").Trim();
            // An empty id gives an empty target; SourceBookId is always the trimmed input.
            return (bookId == "" ? "" : Describe(bookId, ReadMeta()).TargetId, bookId);
        }

        public HashSet<string> InstalledLicenceTargetIds()
        {
            // The set compares case-insensitively, matching how targets are compared elsewhere.
            return new HashSet<string>(InstalledBooks().Select(b => b.TargetId), StringComparer.OrdinalIgnoreCase);
        }

        public object SaveOnlineLicenceForBook(string bookId, string licenceCode, DateTimeOffset? expiresAt)
        {
            (string targetId, string sourceBookId) = LicenceTargetForBook(bookId);
            // The title is taken from the book's Describe, with the catalog title preferred over
            // the manifest's.
            return SaveResult(StoreLicence(targetId, sourceBookId, Describe(sourceBookId, ReadMeta()).Title, licenceCode, expiresAt, "online", ""));
        }

        public object SaveSchoolCodeLicenceForEntitlement(string entitlementId, string title, string licenceCode, DateTimeOffset? expiresAt, string schoolCode)
        {
            // A null entitlement id becomes empty, which StoreLicence refuses as invalid.
            entitlementId = (entitlementId ?? "").Trim();
            // The row records the first installed book with this target; with none installed, the
            // entitlement id itself is stored as the book id.
            string bookId = InstalledBooks().Where(b => SameId(b.TargetId, entitlementId)).Select(b => b.BookId).FirstOrDefault() ?? entitlementId;
            // The title falls back to the entitlement id; source "schoolCode" and the school code
            // are recorded in the row.
            return SaveResult(StoreLicence(entitlementId, bookId, FirstNonEmpty(title, entitlementId), licenceCode, expiresAt, "schoolCode", schoolCode));
        }

        /// <summary>
        /// ok and active carry the same value, because StoreLicence accepts only codes that are not
        /// expired.
        /// </summary>
        private static object SaveResult((bool Ok, string Reason, string ExpiresAt) r)
        {
            return new { ok = r.Ok, active = r.Ok, reason = r.Reason, expiresAt = r.ExpiresAt };
        }

        /// <summary>
        /// A server answer with an expiry at or before the server's time restricts the target as
        /// expired; otherwise a code that verifies replaces the stored licence. True when anything changed.
        /// </summary>
        public bool SyncLicenceFromServer(ActivationVerificationTarget t, string licenceCode, DateTimeOffset? expiresAt, DateTimeOffset serverUtc, out string syncedExpiresAt)
        {
            // The out value starts as the caller's previous expiry, so it is unchanged on every
            // path that returns false early.
            syncedExpiresAt = t?.ExpiresAt ?? "";
            string targetId = (t?.TargetId ?? "").Trim();
            if (targetId == "") return false;
            // Example: an expiry one second before serverUtc restricts the target as expired, even
            // when a valid code came with it; the server's clock is used, not the local one.
            if (expiresAt.HasValue && expiresAt.Value <= serverUtc)
            {
                // The expiry is reported and recorded in the marker in round-trip format.
                syncedExpiresAt = expiresAt.Value.ToString("o");
                return Restrict(targetId, "expired", syncedExpiresAt);
            }
            // A blank code with no passed expiry changes nothing.
            if (string.IsNullOrWhiteSpace(licenceCode)) return false;
            // The state is read before storing, so a change can be detected afterwards.
            LicenceState before = ReadLicenceState(targetId);
            (bool ok, _, string expiry) = StoreLicence(targetId, t.BookId, t.Title, licenceCode, expiresAt, "online", "");
            // A refused code writes nothing, so the existing row and any restriction stay as they
            // were.
            if (!ok) return false;
            syncedExpiresAt = expiry;
            // Changed when the target was not active before, or when the stored expiry string
            // differs from the previous one.
            return !before.Active || before.ExpiresAt != expiry;
        }

        public bool RemoveLicenceForTarget(ActivationVerificationTarget t, string reason)
        {
            string targetId = (t?.TargetId ?? "").Trim();
            // A target that never held a licence has nothing to remove, so it stays notActivated.
            if (targetId == "" || (!File.Exists(LicenceFile(targetId)) && !TryReadRestriction(targetId, out _, out _))) return false;
            // The restriction reason defaults to "revoked" when none is given.
            return Restrict(targetId, FirstNonEmpty(reason, "revoked"), "");
        }

        public bool ApplyServerRestrictionForTarget(string targetId, string bookId, string state)
        {
            // An explicit targetId wins; otherwise the book's target is used, and both blank means
            // nothing is restricted.
            string id = FirstNonEmpty(targetId, LicenceTargetForBook(bookId).TargetId);
            // The state defaults to "revoked", and Restrict reports whether the row or the marker
            // changed.
            return id != "" && Restrict(id, FirstNonEmpty(state, "revoked"), "");
        }

        /// <summary>
        /// Deletes licence rows whose target is no longer installed; returns how many.
        /// </summary>
        public int PruneLicenceCacheForUninstalledTargets()
        {
            // Licence rows are named SafeName(target) + ".json", so installed targets are compared
            // by that file name.
            var installed = new HashSet<string>(InstalledBooks().Select(b => AppPaths.SafeName(b.TargetId) + ".json"), StringComparer.OrdinalIgnoreCase);
            int pruned = 0;
            // The lock keeps the scan from deleting a row in the middle of a StoreLicence write.
            lock (LicenceLock)
            {
                foreach (string file in Directory.GetFiles(AppPaths.Licences, "*.json"))
                    if (!installed.Contains(Path.GetFileName(file)) && DeleteFile(file)) pruned++;
            }
            // A log entry is written only when something was pruned.
            if (pruned > 0) RuntimeSafety.LogEvent("LicenceCachePruned", "count=" + pruned);
            return pruned;
        }

        /// <summary>
        /// Deletes only rows that can never be used: unprotected, unreadable, another device's, or
        /// whose code does not verify. Expired rows are kept so Status can say so.
        /// </summary>
        public void DeleteUnsafeLocalLicenceCache(string source)
        {
            // Unlike pruning, this checks each row's content and ignores whether its target is
            // installed.
            int deleted = 0;
            lock (LicenceLock)
            {
                foreach (string file in Directory.GetFiles(AppPaths.Licences, "*.json"))
                    if (!IsUsableLicenceRow(file) && DeleteFile(file)) deleted++;
            }
            // Logged every time, with the caller's source label and the count.
            RuntimeSafety.LogEvent("DeleteUnsafeLocalLicenceCache", "source=" + source + " deleted=" + deleted);
        }

        private static bool IsUsableLicenceRow(string file)
        {
            try
            {
                // A file DeviceSecurity does not report as protected is unusable before its
                // content is even read.
                if (!DeviceSecurity.IsProtectedLicenceFile(file)) return false;
                using (JsonDocument doc = JsonDocument.Parse(DeviceSecurity.ReadLicenceJson(file)))
                {
                    string targetId = Str(doc.RootElement, "targetId");
                    // The targetId stored inside the row must map back to this file's name, so a
                    // row copied under another target's name is rejected; the code must also
                    // verify for that target and this device, while expiry is not checked here.
                    return targetId != "" && string.Equals(AppPaths.SafeName(targetId) + ".json", Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)
                        && VerifyLicenceCode(Str(doc.RootElement, "licenceCode"), targetId, out _) == "";
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A restriction marker wins; then the stored row, which counts only while its code verifies
        /// for this device and target and neither its signed nor its stored expiry has passed by TrustedTime.
        /// </summary>
        private static LicenceState ReadLicenceState(string targetId)
        {
            // The default is notActivated, so a blank target returns with HasLicence false.
            var st = new LicenceState { Reason = "notActivated" };
            if (string.IsNullOrWhiteSpace(targetId)) return st;
            // Held for the whole read, so a concurrent StoreLicence or Restrict cannot be seen
            // half done.
            lock (LicenceLock)
            {
                string row = LicenceFile(targetId);
                // HasLicence reports only that the row file exists, even when a restriction or a
                // bad code makes the state inactive.
                st.HasLicence = File.Exists(row);
                // A restriction marker is checked first and wins even when a row also exists; its
                // stored reason and expiry are reported as they are.
                if (TryReadRestriction(targetId, out string restricted, out string restrictedExpiry))
                {
                    st.Reason = restricted;
                    st.ExpiresAt = restrictedExpiry;
                    return st;
                }
                if (!st.HasLicence) return st;
                string code, stored;
                try
                {
                    // ReadLicenceJson raising SecurityException is reported as wrongDevice; any
                    // other read or parse error is logged and reported as invalid.
                    using (JsonDocument doc = JsonDocument.Parse(DeviceSecurity.ReadLicenceJson(row)))
                    {
                        code = Str(doc.RootElement, "licenceCode");
                        stored = Str(doc.RootElement, "expiresAt");
                    }
                }
                catch (System.Security.SecurityException) { st.Reason = "wrongDevice"; return st; }
                catch (Exception ex) { RuntimeSafety.LogException("ReadLicence:" + targetId, ex); st.Reason = "invalid"; return st; }
                // The code is verified again on every read, so a row edited on disk cannot become
                // active; a non-empty reason returns with ExpiresAt left empty.
                st.Reason = VerifyLicenceCode(code, targetId, out DateTimeOffset expiry);
                if (st.Reason != "") return st;
                // The stored expiry can only shorten the signed one: a signed expiry 30 days away
                // with a stored one 10 days away gives 10 days, while a later or unparseable
                // stored value is ignored.
                if (DateTimeOffset.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset s) && s < expiry) expiry = s;
                // ExpiresAt is set even when the licence has expired, so Status can show when it
                // ended.
                st.ExpiresAt = expiry.ToString("o");
                // Expiry is judged by TrustedTime.UtcNow, with an expiry exactly at that moment
                // counting as expired.
                if (expiry <= TrustedTime.UtcNow) st.Reason = "expired";
                return st;
            }
        }

        /// <summary>
        /// Saves a licence only when its code verifies and is not expired; a refused code saves
        /// nothing. A given expiresAt may only shorten the signed expiry. Clears any restriction.
        /// </summary>
        private static (bool Ok, string Reason, string ExpiresAt) StoreLicence(string targetId, string bookId, string title, string code, DateTimeOffset? expiresAt, string source, string schoolCode)
        {
            targetId = (targetId ?? "").Trim();
            DateTimeOffset expiry = DateTimeOffset.MinValue;
            // A blank target is refused as invalid without verifying; otherwise the verified
            // signed expiry is written into expiry.
            string reason = targetId == "" ? "invalid" : VerifyLicenceCode(code, targetId, out expiry);
            // A given expiresAt only shortens the signed expiry; a later one is ignored.
            if (reason == "" && expiresAt.HasValue && expiresAt.Value < expiry) expiry = expiresAt.Value;
            // A code already expired by TrustedTime is refused, so nothing expired is ever
            // written.
            if (reason == "" && expiry <= TrustedTime.UtcNow) reason = "expired";
            if (reason == "")
            {
                // code.Trim() is reached only after verification, which rejects a null code; the
                // row records the device id, source and save time along with the effective expiry.
                string json = JsonSerializer.Serialize(new { targetId, bookId = bookId ?? "", title = title ?? "", licenceCode = code.Trim(), expiresAt = expiry.ToString("o"), source, schoolCode = schoolCode ?? "", deviceId = DeviceSecurity.DeviceId, savedAt = DateTimeOffset.UtcNow.ToString("o") });
                lock (LicenceLock)
                {
                    try
                    {
                        // When DeviceSecurity reports a clone it is rebound first, and only then
                        // is the row written.
                        if (DeviceSecurity.CloneDetected) DeviceSecurity.RebindAfterSuccessfulActivation();
                        // Written through DeviceSecurity, the same path ReadLicenceState and
                        // IsUsableLicenceRow read back.
                        DeviceSecurity.WriteLicenceJson(LicenceFile(targetId), json);
                        // The marker is cleared only after the row is written; if the write
                        // throws, the marker stays and the target remains restricted.
                        DeleteFile(RestrictionFile(targetId));
                    }
                    catch (System.Security.SecurityException) { reason = "wrongDevice"; }
                    catch (Exception ex) { RuntimeSafety.LogException("StoreLicence:" + targetId, ex); reason = "invalid"; }
                }
            }
            // Every attempt is logged as saved or refused, with its reason.
            RuntimeSafety.LogEvent(reason == "" ? "LicenceSaved" : "LicenceRefused", "targetId=" + targetId + " source=" + source + " reason=" + reason);
            // On success the effective expiry that was stored is returned, which may be earlier
            // than the signed one.
            return reason == "" ? (true, "", expiry.ToString("o")) : (false, reason, "");
        }

        /// <summary>
        /// A licence code is base64url(UTF-8 JSON {"deviceId","targetId","expiresAt"}) + "." +
        /// base64url(Ed25519 signature over those bytes by EmbeddedPublicKeys.OnlineLicence). Returns ""
        /// when it is signed and for this device and target (the caller checks expiry), else
        /// "wrongDevice" or "invalid".
        /// </summary>
        private static string VerifyLicenceCode(string code, string targetId, out DateTimeOffset expiresAt)
        {
            // The out value is MinValue on every failure path.
            expiresAt = DateTimeOffset.MinValue;
            try
            {
                // The code must have exactly one dot; "abc.def" splits into two parts, while
                // "a.b.c" or a code without a dot is invalid.
                string[] parts = (code ?? "").Trim().Split('.');
                if (parts.Length != 2) return "invalid";
                // Malformed base64 raises FormatException, which is caught below and reported as
                // invalid.
                byte[] payload = Base64UrlDecode(parts[0]), signature = Base64UrlDecode(parts[1]);
                var signer = new Ed25519Signer();
                // false puts the signer into verification mode with the embedded public key.
                signer.Init(false, LicencePublicKey);
                signer.BlockUpdate(payload, 0, payload.Length);
                // The signature is checked before the payload is parsed, so unsigned JSON is never
                // read.
                if (!signer.VerifySignature(signature)) return "invalid";
                using (JsonDocument doc = JsonDocument.Parse(payload))
                {
                    JsonElement root = doc.RootElement;
                    // An expiry without an offset is taken as UTC; a missing or unparseable expiry
                    // is invalid, and this check runs before the device and target checks.
                    if (!DateTimeOffset.TryParse(Str(root, "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiresAt)) return "invalid";
                    // The device id must match exactly (ordinal); a mismatch is reported as
                    // wrongDevice rather than invalid.
                    if (!string.Equals(Str(root, "deviceId"), DeviceSecurity.DeviceId, StringComparison.Ordinal)) return "wrongDevice";
                    // The target compares trimmed and case-insensitive; SameId never matches a
                    // blank payload target.
                    return SameId(Str(root, "targetId"), targetId) ? "" : "invalid";
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException) { return "invalid"; }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            // base64url characters are mapped back to standard base64.
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored: a length of 6 gets (4 - 2) % 4 = 2 "=" signs, and a length of 8
            // gets none.
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        /// <summary>
        /// Deletes the stored licence and persists the reason, so Status keeps reporting it until a
        /// later licence is accepted. True when anything changed.
        /// </summary>
        private static bool Restrict(string targetId, string reason, string expiresAt)
        {
            bool changed;
            lock (LicenceLock)
            {
                // Deleting the row counts as a change only if a row existed.
                changed = DeleteFile(LicenceFile(targetId));
                // The marker is rewritten only when it is missing or its reason differs; the same
                // reason with a new expiry keeps the old marker.
                if (!TryReadRestriction(targetId, out string old, out _) || old != reason)
                {
                    // The marker records the reason, an optional expiry and the TrustedTime moment
                    // it was written.
                    File.WriteAllText(RestrictionFile(targetId), JsonSerializer.Serialize(new { targetId, reason, expiresAt = expiresAt ?? "", at = TrustedTime.UtcNow.ToString("o") }));
                    changed = true;
                }
            }
            RuntimeSafety.LogEvent("LicenceRestricted", "targetId=" + targetId + " reason=" + reason + " changed=" + changed);
            // False when there was no row and the marker already held this reason.
            return changed;
        }

        private static bool TryReadRestriction(string targetId, out string reason, out string expiresAt)
        {
            // Both out values are empty when no marker exists.
            reason = expiresAt = "";
            try
            {
                string file = RestrictionFile(targetId);
                // Returns false only when there is no marker file at all.
                if (!File.Exists(file)) return false;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    // A marker with no reason counts as "revoked".
                    reason = FirstNonEmpty(Str(doc.RootElement, "reason"), "revoked");
                    expiresAt = Str(doc.RootElement, "expiresAt");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException) { reason = "revoked"; }
            // A marker that exists but cannot be read or parsed still restricts the target, as
            // "revoked".
            return true;
        }

        private static bool DeleteLicenceRow(string targetId)
        {
            // A blank target deletes nothing and reports false.
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            // Only the licence row is deleted; a restriction marker for the target stays.
            lock (LicenceLock) return DeleteFile(LicenceFile(targetId));
        }

        // ---- shared helpers ----

        private static List<BookInfo> InstalledBooks()
        {
            // The meta file is read once for all books; null (unreadable) is handled by Describe.
            Dictionary<string, Dictionary<string, string>> meta = ReadMeta();
            // Book ids come from the package file names, not from the manifests inside them.
            return Directory.GetFiles(AppPaths.Books, "*.ppbook").Select(f => Describe(Path.GetFileNameWithoutExtension(f), meta)).ToList();
        }

        /// <summary>
        /// The manifest's own fields come first; the catalog's title and cover, when present, win.
        /// </summary>
        private static BookInfo Describe(string bookId, Dictionary<string, Dictionary<string, string>> meta)
        {
            // The manifest is read only for a non-blank id that SafeName leaves unchanged; any
            // other id gets an empty manifest, so only meta values and the id itself are used.
            BookManifest m = (bookId == "" || AppPaths.SafeName(bookId) != bookId ? null : ReadManifestCached(BookPackagePath(bookId))) ?? new BookManifest();
            Dictionary<string, string> fields = null;
            // An unreadable meta file (null) is treated like a book with no meta entry.
            if (meta == null || !meta.TryGetValue(bookId, out fields) || fields == null) fields = new Dictionary<string, string>();
            string Meta(string key) { return fields.TryGetValue(key, out string v) ? v : ""; }
            // The catalog title wins, while ids and types come from the manifest first; the cover
            // URL is the meta coverUrl, else the first http(s) value among the manifest's cover
            // fields, so a relative cover path is never used here.
            return new BookInfo
            {
                BookId = bookId,
                Title = FirstNonEmpty(Meta("title"), m.BookTitle, bookId),
                EntitlementId = FirstNonEmpty(m.EntitlementId, Meta("entitlementId")),
                SubjectTitle = FirstNonEmpty(m.SubjectTitle, Meta("subjectTitle")),
                SubjectId = FirstNonEmpty(m.SubjectId, Meta("subjectId")),
                BookType = FirstNonEmpty(m.BookType, Meta("bookType")),
                CoverUrl = FirstNonEmpty(Meta("coverUrl"), FirstNonEmpty(new[] { m.CoverUrl, m.CoverPath, m.Cover, m.ImageUrl, m.ImagePath }.Where(IsHttp).ToArray()))
            };
        }

        /// <summary>
        /// Null when the meta file exists but cannot be read, so nobody overwrites it.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadMeta()
        {
            // Book ids are matched case-insensitively, like package file names.
            var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file gives an empty map, which callers may write; only a file that
                // exists but cannot be read gives null.
                if (!File.Exists(MetaFile)) return all;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(MetaFile)))
                {
                    foreach (JsonProperty book in doc.RootElement.EnumerateObject())
                    {
                        // Book entries whose value is not an object are skipped.
                        if (book.Value.ValueKind != JsonValueKind.Object) continue;
                        var fields = new Dictionary<string, string>();
                        // Only string fields are kept; numbers, arrays and nulls are dropped.
                        foreach (JsonProperty f in book.Value.EnumerateObject()) if (f.Value.ValueKind == JsonValueKind.String) fields[f.Name] = f.Value.GetString();
                        all[book.Name] = fields;
                    }
                }
                return all;
            }
            catch (Exception ex) { RuntimeSafety.LogException("ReadBookMeta", ex); return null; }
        }

        /// <summary>
        /// Reads only manifest.json of a package (the payload hash is checked when the book is
        /// installed and opened), cached until the file changes. Null when unreadable.
        /// </summary>
        private static BookManifest ReadManifestCached(string file)
        {
            // FileInfo is read before the cache lookup so the time and length can be compared with
            // the cached entry.
            var info = new FileInfo(file);
            if (!info.Exists) return null;
            lock (ManifestCacheLock)
            {
                // A hit needs both the same LastWriteTimeUtc and the same length; a replaced
                // package changes at least one of them and is read again.
                if (ManifestCache.TryGetValue(file, out Tuple<DateTime, long, BookManifest> hit) && hit.Item1 == info.LastWriteTimeUtc && hit.Item2 == info.Length) return hit.Item3;
            }
            BookManifest m = null;
            try
            {
                // Only manifest.json is read; the payload and its hash are not checked here.
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    ZipArchiveEntry e = zip.GetEntry("manifest.json");
                    // A package without manifest.json leaves m null.
                    if (e != null) using (var r = new StreamReader(e.Open())) m = JsonSerializer.Deserialize<BookManifest>(r.ReadToEnd());
                }
            }
            catch (Exception ex) { RuntimeSafety.LogException("ReadManifest:" + file, ex); }
            // Failures are not cached, so an unreadable package is tried again on the next call.
            if (m == null) return null;
            m.File = file;
            // The cached instance is returned to every caller until the file changes.
            lock (ManifestCacheLock) ManifestCache[file] = Tuple.Create(info.LastWriteTimeUtc, info.Length, m);
            return m;
        }

        private static GameManifest ReadGamesPackage(string file)
        {
            // The same wrapping as ReadBookPackage: this method's own InvalidDataException passes
            // through and any other read failure becomes a generic one.
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    ZipArchiveEntry e = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("The games package has no manifest.");
                    GameManifest m;
                    using (var r = new StreamReader(e.Open())) m = JsonSerializer.Deserialize<GameManifest>(r.ReadToEnd());
                    // A manifest.json holding JSON null is treated as a missing manifest.
                    if (m == null) throw new InvalidDataException("The games package has no manifest.");
                    // Games is never null afterwards, so callers can count and enumerate it
                    // directly.
                    m.Games = m.Games ?? new List<GameItem>();
                    return m;
                }
            }
            catch (InvalidDataException ex) when (ex.TargetSite?.DeclaringType == typeof(PackageService)) { throw; }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { throw new InvalidDataException("The file is not a valid games package.", ex); }
        }

        private static bool TryCountPackVideos(string file, string packId, out int count)
        {
            count = 0;
            // A blank packId is refused first; the format check runs before the videos are
            // counted, and count stays 0 on any failure.
            return packId != "" && ProtectedVideoPack2Reader.IsPpVideoPack2(file) && ProtectedVideoPack2Reader.TryCountVideos(file, packId, () => "", out count);
        }

        /// <summary>
        /// The cover named by the manifest is copied from the package (or its payload) to
        /// Covers/&lt;book&gt;&lt;ext&gt;; a URL cover is left as a URL.
        /// </summary>
        private static void ExtractCover(string file, BookManifest m, string bookId)
        {
            // The first non-blank, non-http value among the five manifest fields is used,
            // normalized to forward slashes with no leading slash; http(s) covers stay URLs and
            // are not extracted.
            string name = FirstNonEmpty(new[] { m.CoverPath, m.Cover, m.ImagePath, m.CoverUrl, m.ImageUrl }.Where(c => !string.IsNullOrWhiteSpace(c) && !IsHttp(c)).ToArray()).Replace('\\', '/').TrimStart('/');
            if (name == "") return;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(file))
                {
                    // The name is looked up in the package itself first.
                    ZipArchiveEntry cover = zip.GetEntry(name);
                    if (cover != null) { SaveCover(bookId, name, cover); return; }
                    // Otherwise the same name is looked up inside payload.zip; this path does not
                    // check the payload hash.
                    ZipArchiveEntry payload = zip.GetEntry("payload.zip");
                    if (payload == null) return;
                    // The payload is copied into memory and opened as a nested archive.
                    using (var ms = new MemoryStream())
                    {
                        using (Stream s = payload.Open()) s.CopyTo(ms);
                        using (var inner = new ZipArchive(ms, ZipArchiveMode.Read))
                        {
                            cover = inner.GetEntry(name);
                            // A name found in neither archive leaves the book without a local
                            // cover.
                            if (cover != null) SaveCover(bookId, name, cover);
                        }
                    }
                }
            }
            catch (Exception ex) { RuntimeSafety.LogException("ExtractCover:" + bookId, ex); }
        }

        private static void SaveCover(string bookId, string name, ZipArchiveEntry entry)
        {
            // The old cover is deleted first because its extension may differ; otherwise an old
            // "b1.jpg" could still be found by CoverFile after a new "b1.png" is written.
            DeleteFile(CoverFile(bookId));
            // The file is named SafeName(bookId) plus the extension of the cover's entry name.
            entry.ExtractToFile(Path.Combine(AppPaths.Covers, AppPaths.SafeName(bookId) + Path.GetExtension(name)), true);
        }

        private static string CoverFile(string bookId)
        {
            string safe = AppPaths.SafeName(bookId);
            // The first file in Covers whose name without extension equals SafeName(bookId) is
            // returned, or null when none exists.
            return Directory.GetFiles(AppPaths.Covers).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), safe, StringComparison.OrdinalIgnoreCase));
        }

        private static void Install(string file, string dest, bool move)
        {
            // Source and destination compare as full paths, case-insensitively; a file that is
            // already in place is neither copied nor moved.
            if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)) return;
            // Downloads are moved with overwrite; picked files are copied with overwrite, leaving
            // the source in place.
            if (move) Compat.MoveFileOverwrite(file, dest);
            else File.Copy(file, dest, true);
        }

        private static object Refuse(string what, string file, string message)
        {
            // Logged as the operation name plus "Refused", with the file and the message.
            RuntimeSafety.LogEvent(what + "Refused", file + " | " + message);
            return new { ok = false, message };
        }

        private static bool DeleteFile(string file)
        {
            // A null, empty or missing path returns false; the return value tells callers whether
            // something was actually deleted.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }

        /// <summary>
        /// GameId is preferred over Id, so list ids and launch ids agree.
        /// </summary>
        private static string GameId(GameItem g) { return FirstNonEmpty(g.GameId, g.Id); }

        /// <summary>
        /// A blank first id never matches, not even another blank; otherwise " E1 " and "e1" are
        /// the same id.
        /// </summary>
        private static bool SameId(string a, string b) { return !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Only absolute http and https URLs count; relative paths and other schemes do not.
        /// </summary>
        private static bool IsHttp(string s) { return s != null && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)); }

        private static string Str(JsonElement e, string name)
        {
            // A non-object element, a missing property or a non-string value gives ""; strings are
            // trimmed.
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
        }

        // Book runtime folders, offline audio and offline video. Books are served from a plain folder
        // under AppPaths.Runtime, so there is no virtual runtime.
        public sealed class OfflineMediaMaps
        {
            /// <summary>
            /// Keys are page URLs, compared case-insensitively; values are the local URLs that
            /// serve the media.
            /// </summary>
            public Dictionary<string, string> AudioMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys are the mappings EnumerateMappings yields for the book's pack.
            /// </summary>
            public Dictionary<string, string> VideoMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// True when at least one audio or video mapping exists.
            /// </summary>
            public bool HasAny => AudioMap.Count > 0 || VideoMap.Count > 0;
        }

        private const string OfflineAudioHost = "https://cymezo-offline-audio.local/";
        /// <summary>
        /// Pack videos are served under this prefix as &lt;packId&gt;/&lt;rel&gt;, which
        /// TryReadOfflineVideo parses.
        /// </summary>
        private const string OfflineVideoHost = "https://cymezo-offline-video.local/";
        private static readonly Regex AudioUrlPattern = new Regex(@"https?://[^\s""'<>()\\]+?\.(mp3|m4a|wav|ogg)(?:\?[^\s""'<>()\\]*)?(?![\w/.])", RegexOptions.IgnoreCase);
        /// <summary>
        /// "bytes=100-199" gives groups "100" and "199", "bytes=-500" leaves group 1 empty (a
        /// suffix range), and "bytes=100-" leaves group 2 empty (open-ended).
        /// </summary>
        private static readonly Regex RangePattern = new Regex(@"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only entries with these extensions are read as text and searched for audio URLs.
        /// </summary>
        private static readonly string[] ScannedPageExtensions = { ".html", ".htm", ".js", ".json", ".css", ".txt" };

        /// <summary>
        /// Runtime folders prepared for a book but not yet handed to a window. A folder handed out
        /// by ExtractBook belongs to its window and is removed when the window closes.
        /// </summary>
        private static readonly Dictionary<string, string> PreparedRuntimeFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards PreparedRuntimeFolders only; folders are extracted and deleted outside it.
        /// </summary>
        private static readonly object RuntimeLock = new object();

        /// <summary>
        /// Returns a folder holding the book's pages with index.html at its root. The installed
        /// package's payload hash is checked first; a mismatch throws InvalidDataException.
        /// </summary>
        public string ExtractBook(string bookId)
        {
            lock (RuntimeLock)
            {
                // A prepared folder is removed from the map when taken, so only one window can
                // ever receive it.
                if (PreparedRuntimeFolders.TryGetValue(bookId, out string prepared))
                {
                    PreparedRuntimeFolders.Remove(bookId);
                    // It is reused only while its index.html still exists; otherwise a fresh
                    // folder is extracted below.
                    if (File.Exists(Path.Combine(prepared, "index.html"))) return prepared;
                }
            }
            // The fresh extraction runs outside the lock and includes the payload hash check.
            return PrepareBookRuntimeFolder(bookId);
        }

        /// <summary>
        /// Extracts the verified payload into a new folder under AppPaths.Runtime.
        /// </summary>
        private static string PrepareBookRuntimeFolder(string bookId)
        {
            // Throws InvalidDataException when the package is missing its parts or its payload
            // hash does not match; the payload is the verified bytes.
            ReadBookPackage(BookPackagePath(bookId), out byte[] payload);
            // Each call gets a new SafeName_guid folder, so two windows of the same book never
            // share one.
            string folder = Path.Combine(AppPaths.Runtime, AppPaths.SafeName(bookId) + "_" + Guid.NewGuid().ToString("N"));
            // The payload goes to a temporary zip beside the folder, because the extraction helper
            // works from a file.
            string zip = folder + ".zip";
            try
            {
                // The verified bytes are written as they were read, so the extraction matches the
                // hash check.
                File.WriteAllBytes(zip, payload);
                Compat.ExtractZipOverwrite(zip, folder);
            }
            finally
            {
                // The temporary zip is deleted whether or not extraction succeeded; a failed
                // delete is ignored.
                try { File.Delete(zip); } catch { }
            }
            // A payload without index.html at its root is refused, and its folder is scheduled for
            // deletion before the throw.
            if (!File.Exists(Path.Combine(folder, "index.html")))
            {
                DeleteFolderBackground(folder);
                throw new InvalidDataException("The book has no index.html.");
            }
            return folder;
        }

        /// <summary>
        /// Books are always served from a plain folder, so no folder is ever virtual.
        /// </summary>
        public bool IsVirtualBookRuntime(string folder) { return false; }

        /// <summary>
        /// The book opens from the file URI of index.html in its runtime folder.
        /// </summary>
        public string VirtualBookIndexUrl(string folder) { return new Uri(Path.Combine(folder, "index.html")).AbsoluteUri; }

        /// <summary>
        /// Nothing runs for a plain folder, so there is nothing to stop.
        /// </summary>
        public void StopVirtualBookRuntimeBackground(string folder) { }

        public void CleanupBookRuntimeFolderBackground(string folder)
        {
            lock (RuntimeLock)
            {
                // Every map entry that points at this folder is dropped first, so it cannot be
                // handed to another window after deletion starts.
                foreach (string key in PreparedRuntimeFolders.Where(kv => string.Equals(kv.Value, folder, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList()) PreparedRuntimeFolders.Remove(key);
            }
            // The delete runs in the background and touches only folders under Runtime.
            DeleteFolderBackground(folder);
        }

        public void ClearPreparedBookRuntimeSession(string bookId)
        {
            string prepared;
            lock (RuntimeLock)
            {
                // Nothing happens when no folder is prepared; a null id is looked up as an empty
                // string.
                if (!PreparedRuntimeFolders.TryGetValue(bookId ?? "", out prepared)) return;
                PreparedRuntimeFolders.Remove(bookId);
            }
            // The folder is deleted outside the lock, with retries in the background.
            DeleteFolderBackground(prepared);
        }

        /// <summary>
        /// Deletes what earlier sessions left under AppPaths.Runtime. Anything created after the
        /// call is left alone, so a book opened meanwhile keeps its folder.
        /// </summary>
        public void CleanupRuntimeSessionsBackground()
        {
            // The start time is taken before Task.Run, so anything created after this call, such
            // as a book opened meanwhile, is newer and survives.
            DateTime started = DateTime.UtcNow;
            Task.Run(() =>
            {
                try
                {
                    foreach (string dir in Directory.GetDirectories(AppPaths.Runtime))
                    {
                        // Each entry's failure is ignored, so one locked folder does not stop the
                        // rest of the sweep.
                        try { if (Directory.GetCreationTimeUtc(dir) < started) Directory.Delete(dir, true); } catch { }
                    }
                    foreach (string file in Directory.GetFiles(AppPaths.Runtime))
                    {
                        // Loose files such as temporary payload zips are swept by the same
                        // creation-time rule.
                        try { if (File.GetCreationTimeUtc(file) < started) File.Delete(file); } catch { }
                    }
                }
                catch (Exception ex) { RuntimeSafety.LogException("CleanupRuntimeSessions", ex); }
            });
        }

        /// <summary>
        /// Only folders under AppPaths.Runtime are deleted. The book's web view may still hold
        /// files for a moment after its window closed, so the delete is retried a few times.
        /// </summary>
        private static void DeleteFolderBackground(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            // A trailing separator is added so a sibling such as "Runtime2" does not pass the
            // prefix check for "Runtime".
            string runtime = Path.GetFullPath(AppPaths.Runtime).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Paths outside Runtime are ignored without any deletion.
            if (!Path.GetFullPath(folder).StartsWith(runtime, StringComparison.OrdinalIgnoreCase)) return;
            Task.Run(async () =>
            {
                // Up to 5 attempts, waiting 1 second after each failure and stopping once the
                // folder is gone.
                for (int attempt = 0; attempt < 5 && Directory.Exists(folder); attempt++)
                {
                    try { Directory.Delete(folder, true); }
                    catch { await Task.Delay(1000); }
                }
            });
        }

        /// <summary>
        /// Answers an XHR from a book page for a file inside the book's folder; anything else gets
        /// null and passes through.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateInteractiveWebResourceResponse(CoreWebView2Environment env, string folder, string uri, CoreWebView2WebResourceContext ctx)
        {
            // Only XHR requests for absolute file URIs are answered; every other request gets null
            // and is handled normally.
            if (ctx != CoreWebView2WebResourceContext.XmlHttpRequest || string.IsNullOrWhiteSpace(folder) || !Uri.TryCreate(uri ?? "", UriKind.Absolute, out Uri u) || !u.IsFile) return null;
            // The root gets a trailing separator, so files in a sibling folder sharing its name as
            // a prefix are not served.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(u.LocalPath);
            // A path outside the book folder or a missing file gives null.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            // The whole file is read into memory and served with 200, a type from its extension,
            // wildcard CORS and no-store.
            return env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK", "Content-Type: " + MimeType(path) + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store");
        }

        private static string MimeType(string path)
        {
            // The extension is lower-cased; any type not listed is served as
            // application/octet-stream.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".txt": return "text/plain; charset=utf-8";
                case ".xml": return "application/xml";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".mp3": return "audio/mpeg";
                case ".m4a": return "audio/mp4";
                case ".wav": return "audio/wav";
                case ".ogg": return "audio/ogg";
                case ".mp4": return "video/mp4";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// A null id is treated as empty; the folder path is returned through AppPaths.Ensure.
        /// </summary>
        private static string AudioFolder(string bookId) { return AppPaths.Ensure(Path.Combine(AppPaths.OfflineAudio, AppPaths.SafeName(bookId ?? ""))); }

        private static string AudioManifestPath(string bookId) { return Path.Combine(AudioFolder(bookId), "audio_manifest.json"); }

        private static AudioManifest ReadAudioManifest(string bookId)
        {
            string file = AudioManifestPath(bookId);
            // A missing file or a JSON null gives an empty manifest; malformed JSON throws to the
            // caller.
            return File.Exists(file) ? JsonSerializer.Deserialize<AudioManifest>(File.ReadAllText(file)) ?? new AudioManifest() : new AudioManifest();
        }

        private static void SaveAudioManifest(string bookId, AudioManifest manifest)
        {
            // The whole manifest is rewritten each time, indented.
            File.WriteAllText(AudioManifestPath(bookId), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }

        public object AudioStatus(string bookId)
        {
            AudioManifest m = ReadAudioManifest(bookId);
            // Downloaded counts the flags stored in the manifest, without checking that the files
            // exist.
            return new { ok = true, bookId, scanned = m.Scanned, count = m.Items.Count, downloaded = m.Items.Count(i => i.Downloaded) };
        }

        /// <summary>
        /// Finds the absolute audio URLs in the book's verified pages and writes its manifest.
        /// Items already downloaded in an earlier scan keep their file and flag.
        /// </summary>
        public object AudioScan(string bookId)
        {
            // Throws when the package is invalid, so audio is only scanned from verified pages.
            ReadBookPackage(BookPackagePath(bookId), out byte[] payload);
            // The previous manifest is read so downloaded items can be carried over.
            AudioManifest old = ReadAudioManifest(bookId);
            var manifest = new AudioManifest { Scanned = true };
            // File names chosen so far, compared case-insensitively, used to resolve name clashes.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
            {
                // Only text-like entries, chosen by extension, are read.
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => ScannedPageExtensions.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
                {
                    string text;
                    using (var r = new StreamReader(entry.Open())) text = r.ReadToEnd();
                    // Each match is a full audio URL including any query string.
                    foreach (Match m in AudioUrlPattern.Matches(text))
                    {
                        // A URL already found in this scan is skipped; the comparison is exact and
                        // case-sensitive.
                        if (manifest.Items.Any(i => i.OriginalUrl == m.Value)) continue;
                        // An older item is reused only when it was downloaded and its file still
                        // exists; otherwise a new item is made.
                        AudioItem item = old.Items.FirstOrDefault(i => i.OriginalUrl == m.Value && i.Downloaded && File.Exists(Path.Combine(AudioFolder(bookId), i.FileName ?? "")));
                        if (item == null)
                        {
                            // The name is the URL's last path segment, unescaped and passed
                            // through SafeName; for example ".../My%20Song.mp3" becomes
                            // SafeName("My Song.mp3").
                            string name = AppPaths.SafeName(Uri.UnescapeDataString(Path.GetFileName(new Uri(m.Value).AbsolutePath)));
                            // The matched extension is appended in lower case if the cleaned name
                            // no longer ends with it.
                            if (!name.EndsWith("." + m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) name += "." + m.Groups[1].Value.ToLowerInvariant();
                            item = new AudioItem { OriginalUrl = m.Value, ResolvedUrl = m.Value, FileName = name, Downloaded = false };
                        }
                        // On a clash the name is prefixed with the item count plus one; for
                        // example a third item "a.mp3" that clashes becomes "3_a.mp3".
                        if (!names.Add(item.FileName))
                        {
                            item.FileName = (manifest.Items.Count + 1) + "_" + item.FileName;
                            // A renamed item points at a file that does not exist yet, so it must
                            // be downloaded again.
                            item.Downloaded = false;
                            names.Add(item.FileName);
                        }
                        manifest.Items.Add(item);
                    }
                }
            }
            // The new manifest replaces the old one entirely, so URLs no longer found in the pages
            // are dropped.
            SaveAudioManifest(bookId, manifest);
            return new { ok = true, bookId, scanned = true, count = manifest.Items.Count, downloaded = manifest.Items.Count(i => i.Downloaded), items = manifest.Items };
        }

        /// <summary>
        /// Downloads every scanned item not yet downloaded into OfflineAudio/&lt;book&gt;/ and reports
        /// each finished item through progress. A failed item is counted and the rest go on.
        /// </summary>
        public async Task<object> AudioDownloadAsync(string bookId, Action<object> progress)
        {
            // Works from the manifest AudioScan wrote; a book never scanned has no items and
            // downloads nothing.
            AudioManifest manifest = ReadAudioManifest(bookId);
            string folder = AudioFolder(bookId);
            // Only items not yet flagged as downloaded are fetched.
            List<AudioItem> pending = manifest.Items.Where(i => !i.Downloaded).ToList();
            int downloaded = 0, failed = 0;
            // One client is used for all items of this call and disposed at the end.
            using (var http = new HttpClient())
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    AudioItem item = pending[i];
                    string dest = Path.Combine(folder, item.FileName);
                    try
                    {
                        // ResolvedUrl is preferred; reading only the headers first lets the body
                        // stream to disk without being buffered.
                        using (HttpResponseMessage resp = await http.GetAsync(item.ResolvedUrl ?? item.OriginalUrl, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // A non-success status throws, and the item is counted as failed.
                            resp.EnsureSuccessStatusCode();
                            using (Stream s = await resp.Content.ReadAsStreamAsync())
                            using (FileStream fs = File.Create(dest + ".part")) await s.CopyToAsync(fs);
                        }
                        // The file is moved to its final name only after a complete download, so a
                        // partial file never has the name the maps look for.
                        Compat.MoveFileOverwrite(dest + ".part", dest);
                        item.Downloaded = true;
                        downloaded++;
                    }
                    catch (Exception ex)
                    {
                        // A failure is counted, the partial file is deleted, and the loop goes on
                        // with the next item.
                        failed++;
                        try { File.Delete(dest + ".part"); } catch { }
                        RuntimeSafety.LogEvent("AudioDownloadFailed", "bookId=" + bookId + " | file=" + item.FileName + " | " + ex.Message);
                    }
                    // Progress is reported after every item, success or failure; for example item
                    // 2 of 4 gives percent 50.
                    progress?.Invoke(new { bookId, index = i + 1, total = pending.Count, fileName = item.FileName, percent = (i + 1) * 100.0 / pending.Count });
                }
            }
            // The manifest is saved once, after the loop, with the new downloaded flags.
            SaveAudioManifest(bookId, manifest);
            // ok is true only when no item failed; an empty pending list gives ok true with total
            // 0.
            return new { ok = failed == 0, bookId, downloaded, failed, total = pending.Count };
        }

        public void AudioDiag(string bookId, string message)
        {
            // The message is logged exactly as given, tagged with the book id.
            RuntimeSafety.LogEvent("AudioDiag", "bookId=" + bookId + " | " + message);
        }

        public void LogAudioRuntimeDebugEvent(string bookId, string ev, string src, string currentUrl, string extra, OfflineMediaMaps maps)
        {
            // Each event is logged with the local URL the source currently maps to (empty when
            // unmatched) and the number of audio entries.
            RuntimeSafety.LogEvent("AudioRuntimeDebug", "bookId=" + bookId + " | event=" + ev + " | src=" + src + " | currentUrl=" + currentUrl + " | extra=" + extra
                + " | local=" + MatchOfflineAudioUrl(maps, src) + " | audioEntries=" + (maps == null ? 0 : maps.AudioMap.Count));
        }

        /// <summary>
        /// Maps the original and resolved URL of each downloaded audio item to its local URL. Never
        /// throws; a book without downloaded audio gives empty maps.
        /// </summary>
        public OfflineMediaMaps BuildOfflineAudioOnlyMaps(string bookId)
        {
            // Empty maps are returned on any failure, so callers always get an object.
            var maps = new OfflineMediaMaps();
            try
            {
                string folder = AudioFolder(bookId);
                // Only items flagged as downloaded whose file still exists are mapped.
                foreach (AudioItem item in ReadAudioManifest(bookId).Items.Where(i => i.Downloaded && File.Exists(Path.Combine(folder, i.FileName ?? ""))))
                {
                    // The local URL mirrors the OfflineAudio folder layout, SafeName(book)/file,
                    // so the response handler resolves it back to that file.
                    string local = OfflineAudioHost + Uri.EscapeDataString(AppPaths.SafeName(bookId)) + "/" + Uri.EscapeDataString(item.FileName);
                    if (!string.IsNullOrWhiteSpace(item.OriginalUrl)) maps.AudioMap[item.OriginalUrl] = local;
                    // The original and the resolved URL both map to the same local URL.
                    if (!string.IsNullOrWhiteSpace(item.ResolvedUrl)) maps.AudioMap[item.ResolvedUrl] = local;
                }
            }
            catch (Exception ex) { RuntimeSafety.LogException("BuildOfflineAudioOnlyMaps", ex); }
            return maps;
        }

        /// <summary>
        /// Adds the videos of the book's own pack, OfflineVideos/&lt;book&gt;.ppvpack with the book id as packId.
        /// </summary>
        public OfflineMediaMaps BuildOfflineMediaMaps(string bookId)
        {
            // Starts from the audio maps, so both kinds of media share one object.
            OfflineMediaMaps maps = BuildOfflineAudioOnlyMaps(bookId);
            string pack = VideoPackPath(bookId);
            // A book without its own pack gets audio mappings only.
            if (!File.Exists(pack)) return maps;
            foreach (KeyValuePair<string, string> kv in ProtectedVideoPack2Reader.EnumerateMappings(pack, bookId, () => ""))
            {
                // When a key repeats, the first mapping wins.
                if (!maps.VideoMap.ContainsKey(kv.Key)) maps.VideoMap[kv.Key] = kv.Value;
            }
            return maps;
        }

        private static string VideoPackPath(string packId) { return Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId ?? "") + ".ppvpack"); }

        public string MatchOfflineAudioUrl(OfflineMediaMaps maps, string url)
        {
            // Null maps, no audio entries or a blank URL give "".
            if (maps == null || maps.AudioMap.Count == 0 || string.IsNullOrWhiteSpace(url)) return "";
            int hash = url.IndexOf('#');
            return maps.AudioMap.TryGetValue(url.Trim(), out string local) || (hash > 0 && maps.AudioMap.TryGetValue(url.Substring(0, hash), out local)) ? local : "";
        }

        /// <summary>
        /// Vimeo page and player URLs are reduced to the numeric id, a key EnumerateMappings produces.
        /// </summary>
        public string MatchOfflineVideoUrl(OfflineMediaMaps maps, string url)
        {
            if (maps == null || maps.VideoMap.Count == 0 || string.IsNullOrWhiteSpace(url)) return "";
            // An exact, trimmed key match is tried first.
            if (maps.VideoMap.TryGetValue(url.Trim(), out string local)) return local;
            string id = ProtectedVideoPack2Reader.ExtractVimeoId(url);
            // Otherwise the id ProtectedVideoPack2Reader.ExtractVimeoId extracts is looked up; an
            // empty id gives "".
            return id != "" && maps.VideoMap.TryGetValue(id, out local) ? local : "";
        }

        /// <summary>
        /// Serves a downloaded audio file (its local URL or a matched original) or a decrypted pack
        /// video (its cymezo-offline-video.local URL). A "bytes=a-b" range gives 206 with
        /// Content-Range; anything not served gives null.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateOfflineMediaWebResourceResponse(CoreWebView2Environment env, OfflineMediaMaps maps, string uri, CoreWebView2WebResourceContext ctx, string rangeHeader)
        {
            // A blank URI is never served.
            if (string.IsNullOrWhiteSpace(uri)) return null;
            byte[] data;
            string type;
            // A URI already under the audio prefix is served directly; any other URI is first
            // looked up in the audio map.
            string audio = uri.StartsWith(OfflineAudioHost, StringComparison.OrdinalIgnoreCase) ? uri : MatchOfflineAudioUrl(maps, uri);
            if (!string.IsNullOrEmpty(audio))
            {
                string rel = Uri.UnescapeDataString(new Uri(audio).AbsolutePath.TrimStart('/'));
                string root = Path.GetFullPath(AppPaths.OfflineAudio).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string path = Path.GetFullPath(Path.Combine(root, rel));
                // The resolved path must stay under OfflineAudio and exist; otherwise null.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
                // The whole file is read into memory so ranges can be sliced from the array.
                data = File.ReadAllBytes(path);
                type = MimeType(path);
            }
            else if (!uri.StartsWith(OfflineVideoHost, StringComparison.OrdinalIgnoreCase) || !TryReadOfflineVideo(uri, out data, out type)) return null;
            // The default range is the whole file.
            long start = 0, end = data.Length - 1;
            Match m = RangePattern.Match(rangeHeader ?? "");
            // With no header, a header the pattern rejects, or "bytes=-", the whole file is served
            // with 200.
            if (!m.Success || (m.Groups[1].Length == 0 && m.Groups[2].Length == 0))
                return env.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: " + type + "\r\nAccept-Ranges: bytes\r\nContent-Length: " + data.Length);
            // Suffix range: "bytes=-500" on 2000 bytes gives start 1500 and end 1999, and a suffix
            // larger than the file starts at 0.
            if (m.Groups[1].Length == 0) start = Math.Max(0, data.Length - long.Parse(m.Groups[2].Value));
            else
            {
                // "bytes=100-199" gives 100 to 199; the end is clamped to the last byte, and
                // "bytes=100-" runs to the end.
                start = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Length > 0) end = Math.Min(end, long.Parse(m.Groups[2].Value));
            }
            if (start > end) return env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 416, "Range Not Satisfiable", "Content-Range: bytes */" + data.Length);
            // For 100 to 199 of 2000 bytes the answer is 206 with Content-Length 100 and "bytes
            // 100-199/2000"; the slice wraps the same array without copying it.
            return env.CreateWebResourceResponse(new MemoryStream(data, (int)start, (int)(end - start + 1)), 206, "Partial Content",
                "Content-Type: " + type + "\r\nAccept-Ranges: bytes\r\nContent-Range: bytes " + start + "-" + end + "/" + data.Length + "\r\nContent-Length: " + (end - start + 1));
        }

        /// <summary>
        /// Decrypts the video a https://cymezo-offline-video.local/&lt;packId&gt;/&lt;rel&gt; URL names, from
        /// OfflineVideos/&lt;packId&gt;.ppvpack.
        /// </summary>
        private static bool TryReadOfflineVideo(string videoUrl, out byte[] data, out string type)
        {
            // The type defaults to video/mp4, and data stays null on failure.
            data = null;
            type = "video/mp4";
            // The host must equal the offline video host exactly; other URLs are not read.
            if (!Uri.TryCreate(videoUrl ?? "", UriKind.Absolute, out Uri u) || !string.Equals(u.Host, "cymezo-offline-video.local", StringComparison.OrdinalIgnoreCase)) return false;
            string path = u.AbsolutePath.TrimStart('/');
            // The first path segment is the packId and the rest is the video's path inside the
            // pack; for example ".../b1/videos/x.mp4" gives "b1" and "videos/x.mp4".
            int slash = path.IndexOf('/');
            // No slash, or a leading empty segment, means there is no pack id or no path, so
            // nothing is read.
            if (slash <= 0) return false;
            string packId = Uri.UnescapeDataString(path.Substring(0, slash));
            string rel = Uri.UnescapeDataString(path.Substring(slash + 1));
            string pack = VideoPackPath(packId);
            // The pack file must exist under its id and the reader must return the video bytes.
            if (!File.Exists(pack) || !ProtectedVideoPack2Reader.TryReadVideoBytes(pack, packId, rel, () => "", out data)) return false;
            // An extension MimeType does not know is served as video/mp4.
            type = MimeType(rel) == "application/octet-stream" ? "video/mp4" : MimeType(rel);
            return true;
        }

        /// <summary>
        /// The item's pack is found under offlineVideoPack, videoPack, videosPack or
        /// offlineVideosPack; its packId defaults to the book id as for the download.
        /// </summary>
        public object OfflineVideoStatusForOnlineBook(JsonElement item)
        {
            string bookId = Str(item, "bookId");
            string packId = "", packPath = "";
            // The first of these keys holding an object supplies the pack's id and path.
            foreach (string name in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" })
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out JsonElement pack) && pack.ValueKind == JsonValueKind.Object)
                {
                    packId = Str(pack, "packId");
                    packPath = Str(pack, "path");
                    break;
                }
            }
            // The pack id defaults to the book id, the same id a downloaded book pack is installed
            // under.
            if (string.IsNullOrWhiteSpace(packId)) packId = bookId;
            // The pack path's file name is used only when both the pack id and the book id are
            // blank.
            if (string.IsNullOrWhiteSpace(packId) && !string.IsNullOrWhiteSpace(packPath)) packId = Path.GetFileNameWithoutExtension(packPath);
            string file = VideoPackPath(packId);
            int count = 0;
            // Counted as downloaded only when the file exists and its videos can be counted.
            bool downloaded = File.Exists(file) && ProtectedVideoPack2Reader.TryCountVideos(file, packId, () => "", out count);
            return new { ok = true, packId, downloaded, videoCount = count };
        }

        /// <summary>
        /// Decrypts the video into AppPaths.OfflineVideoRuntime and writes a player page beside it,
        /// so the page and its video load from disk with no host mapping. Returns the page's
        /// file:/// URL, or "" when the video cannot be read.
        /// </summary>
        public string PrepareOfflineVideoRuntimePlayerPage(string videoUrl)
        {
            try
            {
                // The whole video is decrypted into memory; an unreadable URL gives "".
                if (!TryReadOfflineVideo(videoUrl, out byte[] data, out _)) return "";
                // A fresh name per call keeps several players from overwriting each other's files.
                string name = Guid.NewGuid().ToString("N");
                string video = name + ".mp4";
                // The video and its page sit in the same folder, so the page can refer to the
                // video by name alone.
                File.WriteAllBytes(Path.Combine(AppPaths.OfflineVideoRuntime, video), data);
                string page = Path.Combine(AppPaths.OfflineVideoRuntime, name + ".html");
                // The page's button and double-click post a fullscreen toggle message to the host,
                // and only when chrome.webview exists.
                File.WriteAllText(page, "<!doctype html><html><head><meta charset=\"utf-8\"><title>Video</title>"
                    + "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}video{width:100%;height:100%}button{position:fixed;top:8px;right:8px}</style></head>"
                    + "<body><video controls autoplay src=\"" + video + "\"></video><button id=\"fs\">Full screen</button><script>"
                    + "function toggle(e){if(e)e.preventDefault();if(window.chrome&&chrome.webview)chrome.webview.postMessage({type:\"cymezo-video-fullscreen-toggle\"});}"
                    + "document.getElementById(\"fs\").onclick=toggle;document.querySelector(\"video\").ondblclick=toggle;</script></body></html>", Encoding.UTF8);
                // The page is opened through its file URI.
                return new Uri(page).AbsoluteUri;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as "", the same result as an unreadable
                // video.
                RuntimeSafety.LogException("PrepareOfflineVideoRuntimePlayerPage", ex);
                return "";
            }
        }

        public string BuildVideoPlayerHtml(string videoUrl)
        {
            // A fallback page; the URL is HTML-encoded before it is shown.
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Video</title></head>"
                + "<body style=\"background:#000;color:#ddd;font-family:sans-serif;padding:24px\"><p>The offline video could not be prepared for playback.</p>"
                + "<p style=\"color:#888;word-break:break-all\">" + WebUtility.HtmlEncode(videoUrl ?? "") + "</p></body></html>";
        }

        /// <summary>
        /// Files still open in a player window are left for the next clear.
        /// </summary>
        public void ClearOfflineVideoRuntimeCache()
        {
            // Only files directly in the folder are deleted.
            foreach (string file in Directory.GetFiles(AppPaths.OfflineVideoRuntime))
            {
                // A file that cannot be deleted, for example one still in use, is skipped
                // silently.
                try { File.Delete(file); } catch { }
            }
        }
    }
}

/*
 * Runs the reader's OnlineService and NoticeService against a StandInServer on a loopback port.
 * The server's data folder holds a book catalog, a notices list, an update descriptor with a patch
 * file, a games package and a video pack. StandInFixture builds that folder, starts the server and
 * writes config files under a private root so the services' URLs lead to it. It is shared by every
 * test in OnlineTests. The tests download the book, its games and videos, check for an update,
 * list and dismiss notices, and expect pairing, school codes and a bad update to be refused
 * without leaving licence or update files behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using FenroRenServer;
using Xunit;

namespace FenroRen.Tests
{
    /// <summary>
    /// The stand-in server on a free loopback port, with a data folder of real packages, and the
    /// reader's services joined as MainForm joins them, reading settings that point at that port.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Created once per fixture and used by every test in the class, so several tests download
        /// and install the same book.
        /// </summary>
        public readonly string BookId = PackageFiles.NewId("SB");
        public readonly string Root = PackageFiles.TempDir();
        public readonly PackageService Packages;
        public readonly OnlineService Online;
        public readonly NoticeService Notices;
        private readonly StandInServer _server;

        public StandInFixture()
        {
            string data = PackageFiles.TempDir();
            // The server serves this folder: catalog holds the packages and catalog.json, updates
            // holds the patch and the version descriptor.
            Directory.CreateDirectory(Path.Combine(data, "catalog"));
            Directory.CreateDirectory(Path.Combine(data, "updates"));
            PackageFiles.MakeBook(Path.Combine(data, "catalog"), BookId, "Student Book", "", new Dictionary<string, string> { ["index.html"] = "<html>book</html>" });
            // The catalog entry's path is relative to the folder the server serves, matching where
            // the book package was written.
            File.WriteAllText(Path.Combine(data, "catalog", "catalog.json"), JsonSerializer.Serialize(new { books = new[] { new { bookId = BookId, title = "Student Book", path = "catalog/" + BookId + ".ppbook" } } }));
            File.WriteAllText(Path.Combine(data, "notices.json"), "{\"notices\":[{\"id\":\"n1\",\"title\":\"One\"},{\"id\":\"n2\",\"title\":\"Two\"}]}");
            // The patch file's text can never match the digest the update test supplies, so the
            // download must fail its check.
            File.WriteAllText(Path.Combine(data, "updates", "patch.zip"), "not the expected bytes");
            // The descriptor advertises v2.8.376w with updateType smart, one step past the
            // v2.8.375w that init reports.
            File.WriteAllText(Path.Combine(data, "updates", "windows.json"), "{\"versionCode\":28376,\"latestVersion\":\"v2.8.376w\",\"updateType\":\"smart\",\"packageUrl\":\"http://127.0.0.1/unused.zip\"}");
            PackageFiles.MakeGames(Path.Combine(data, "catalog"), BookId, ("g1", "Game", "g1", "g1.exe"));
            VideoPackFiles.Write(Path.Combine(data, "catalog", BookId + ".ppvpack"), BookId, ("123456789", "videos/v.mp4", new byte[] { 1, 2, 3 }));

            // Binds to port 0 so the system picks a free port, then releases it for the server to
            // use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StandInServer(port, data);
            _server.Start();
            string url = "http://127.0.0.1:" + port;
            // Library and update URLs go through the /library prefix, while pairing uses the bare
            // server address. UpdateUrl below uses the same prefix for the file in data/updates.
            File.WriteAllText(Path.Combine(Root, "r2_library_config.json"), "{\"baseUrl\":\"" + url + "/library\"}");
            File.WriteAllText(Path.Combine(Root, "online_activation_config.json"), "{\"pairingServerUrl\":\"" + url + "\"}");
            File.WriteAllText(Path.Combine(Root, "app_updates_config.json"), "{\"windowsUpdateUrl\":\"" + url + "/library/updates/windows.json\"}");
            Packages = new PackageService(Root);
            // OnlineService gets the same PackageService, so downloaded packages install through
            // it.
            Online = new OnlineService(Root, Packages);
            Notices = new NoticeService(Root);
            UpdateUrl = url + "/library/updates/patch.zip";
        }

        public readonly string UpdateUrl;

        /// <summary>
        /// Stops the server after all tests in the class have run.
        /// </summary>
        public void Dispose() { _server.Dispose(); }
    }

    /// <summary>
    /// xUnit creates one StandInFixture for the whole class and passes it to each test instance, so
    /// the server and root are shared.
    /// </summary>
    public class OnlineTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _f;

        public OnlineTests(StandInFixture f) { _f = f; }

        private static JsonElement Json(object o) { return PackageFiles.Json(o); }

        [Fact]
        public async Task CatalogIsFetchedAndDownloadedBookIsListed()
        {
            JsonElement catalog = Json(await _f.Online.CatalogAsync());
            Assert.True(catalog.GetProperty("ok").GetBoolean());
            JsonElement item = catalog.GetProperty("catalog").GetProperty("books")[0];

            var progress = new List<object>();
            // progress.Add is passed as the callback; the test only requires that at least one
            // report arrives.
            JsonElement result = Json(await _f.Online.DownloadBookAsync(item, progress.Add));

            Assert.True(result.GetProperty("ok").GetBoolean());
            Assert.NotEmpty(progress);
            // The listing goes through the bridge, which reads the shared AppPaths, so the
            // downloaded book must have been installed there.
            JsonElement listed = ReaderHost.Call("listBooks").GetProperty("result");
            Assert.Contains(listed.EnumerateArray(), b => b.GetProperty("bookId").GetString() == _f.BookId);
        }

        [Fact]
        public async Task GamesAndVideoPackDownloadsInstallForTheBook()
        {
            var games = JsonSerializer.SerializeToElement(new { path = "catalog/" + _f.BookId + ".ppgames", linkedBookId = _f.BookId, title = "Student Book games" });
            var book = JsonSerializer.SerializeToElement(new { bookId = _f.BookId, title = "Student Book", offlineVideoPack = new { path = "catalog/" + _f.BookId + ".ppvpack", packId = _f.BookId } });

            // The games download starts while the book's own download is running; neither cancels the other.
            Task<object> gamesDuringBook = null;
            // On the first progress report the games download starts; later reports see
            // gamesDuringBook already set and start nothing more. This makes the two downloads
            // overlap.
            JsonElement bookResult = Json(await _f.Online.DownloadBookAsync(Json(new { bookId = _f.BookId, path = "catalog/" + _f.BookId + ".ppbook" }), p => gamesDuringBook = gamesDuringBook ?? _f.Online.DownloadGamesAsync(games)));
            Assert.True(bookResult.GetProperty("ok").GetBoolean());
            // Awaiting the games task after the book finishes shows that it completed and
            // installed one game.
            Assert.Equal(1, Json(await gamesDuringBook).GetProperty("games").GetInt32());
            Assert.Equal(1, Json(await _f.Online.DownloadVideosAsync(book)).GetProperty("videos").GetInt32());
            // After the pack download, status for the book object finds the pack by its packId.
            Assert.True(Json(_f.Packages.OfflineVideoStatusForOnlineBook(book)).GetProperty("downloaded").GetBoolean());
        }

        [Fact]
        public async Task CheckUpdateSeesTheNewerVersion()
        {
            JsonElement update = Json(await _f.Online.CheckUpdateAsync());
            Assert.True(update.GetProperty("hasUpdate").GetBoolean());
            // smartPatch follows from updateType smart in the served descriptor.
            Assert.True(update.GetProperty("smartPatch").GetBoolean());
        }

        [Fact]
        public async Task NoticesAreListedAndADismissedNoticeStaysHidden()
        {
            // Fetches the notice list again on every call, so the second call shows the effect of
            // Dismiss.
            Func<Task<string[]>> ids = async () => Json(await _f.Notices.ListAsync()).GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()).ToArray();
            Assert.Equal(new[] { "n1", "n2" }, await ids());
            _f.Notices.Dismiss("n1");
            // The server still lists n1; the second fetch must leave it out because it was
            // dismissed.
            Assert.Equal(new[] { "n2" }, await ids());
        }

        [Fact]
        public async Task PairingAndSchoolCodeAreRefusedAndSaveNoLicence()
        {
            // Counts licence files so that any file added by either refused request would show up.
            int before = Directory.GetFiles(AppPaths.Licences).Length;
            JsonElement pairing = Json(await _f.Online.StartPairingAsync(_f.BookId));
            JsonElement school = Json(await _f.Online.ActivateSchoolCodeAsync("SCHOOL-1", _f.BookId, "", "", "", ""));

            Assert.False(pairing.GetProperty("ok").GetBoolean());
            Assert.False(school.GetProperty("ok").GetBoolean());
            Assert.Equal(before, Directory.GetFiles(AppPaths.Licences).Length);
            Assert.False(Json(_f.Packages.Status(_f.BookId)).GetProperty("active").GetBoolean());
        }

        [Fact]
        public async Task UpdateWithWrongSha256IsRefusedAndItsFileDeleted()
        {
            // Sixty-four zero digits have the length of a SHA-256 hex digest but do not match the
            // served patch bytes.
            var info = JsonSerializer.SerializeToElement(new { updateType = "smart", packageUrl = _f.UpdateUrl, sha256 = new string('0', 64) });
            JsonElement result = Json(await _f.Online.DownloadUpdateAsync(info));

            Assert.False(result.GetProperty("ok").GetBoolean());
            // A download that fails its hash check must not leave its file in AppPaths.Updates.
            Assert.False(File.Exists(Path.Combine(AppPaths.Updates, "patch.zip")));
        }
    }
}

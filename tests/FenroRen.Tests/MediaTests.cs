/*
 * Tests the book runtime and offline media paths of PackageService. Books are unpacked into
 * runtime folders and served to a WebView2 page. Audio URLs are found in a book's pages and
 * downloaded over HTTP, then mapped from their online URLs to local ones. Video packs are matched
 * by their numeric video ids, served in full or by byte range, and played through a generated
 * player page. Book packages are copied straight into AppPaths.Books, and offline audio folders
 * and video packs are written by hand. Responses are built against a real CoreWebView2Environment,
 * so their status codes, headers and content streams can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FenroRen;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace FenroRen.Tests
{
    /// <summary>
    /// Book runtime, offline audio and offline video through PackageService. Each test uses
    /// its own book id, since all tests share the real AppPaths.
    /// </summary>
    public class MediaTests
    {
        /// <summary>
        /// Copies the package into the install folder, overwriting any existing file, without going
        /// through ImportBook. The book id doubles as its entitlement id.
        /// </summary>
        private static string InstallBook(string bookId, Dictionary<string, string> pages)
        {
            string file = PackageFiles.MakeBook(PackageFiles.TempDir(), bookId, "Book " + bookId, bookId, pages);
            string installed = Path.Combine(AppPaths.Books, bookId + ".ppbook");
            File.Copy(file, installed, true);
            return installed;
        }

        private static byte[] Bytes(CoreWebView2WebResourceResponse r)
        {
            // Reads the whole response content stream into an array so it can be compared byte for
            // byte.
            using (var ms = new MemoryStream()) { r.Content.CopyTo(ms); return ms.ToArray(); }
        }

        [Fact]
        public async Task InstalledBookExtractsToFolderWithIndexHtmlAndTamperedPayloadIsRefused()
        {
            string id = PackageFiles.NewId("media");
            string installed = InstallBook(id, new Dictionary<string, string> { ["index.html"] = "<html><body>Page one</body></html>", ["data/words.json"] = "{\"a\":1}" });
            var svc = new PackageService(PackageFiles.TempDir());

            string folder = svc.ExtractBook(id);
            Assert.False(svc.IsVirtualBookRuntime(folder));
            // The extracted folder is expected to sit under AppPaths.Runtime; both paths are made
            // full so relative or differently written forms compare equally.
            Assert.StartsWith(Path.GetFullPath(AppPaths.Runtime), Path.GetFullPath(folder));
            Assert.Contains("Page one", File.ReadAllText(Path.Combine(folder, "index.html")));

            // The book page's XHR for a file in its folder is answered; anything else passes through.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, PackageFiles.TempDir(), null);
            // A file URI for a file inside the extracted folder, as the book page's XHR would
            // request it.
            string json = new Uri(Path.Combine(folder, "data", "words.json")).AbsoluteUri;
            CoreWebView2WebResourceResponse xhr = svc.CreateInteractiveWebResourceResponse(env, folder, json, CoreWebView2WebResourceContext.XmlHttpRequest);
            Assert.Equal(200, xhr.StatusCode);
            Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(Bytes(xhr)));
            // The installed package is a local file but lies outside the extracted folder, so it
            // is expected to pass through (null) rather than be served.
            Assert.Null(svc.CreateInteractiveWebResourceResponse(env, folder, new Uri(installed).AbsoluteUri, CoreWebView2WebResourceContext.XmlHttpRequest));
            Assert.Null(svc.CreateInteractiveWebResourceResponse(env, folder, "https://example.com/x.json", CoreWebView2WebResourceContext.XmlHttpRequest));

            // Pages without audio scan to an empty list.
            Assert.Equal(0, PackageFiles.Json(svc.AudioScan(id)).GetProperty("count").GetInt32());

            svc.CleanupBookRuntimeFolderBackground(folder);
            // Cleanup runs in the background, so the test polls up to 50 times at 100 ms, about 5
            // seconds, for the folder to disappear.
            for (int i = 0; i < 50 && Directory.Exists(folder); i++) await Task.Delay(100);
            Assert.False(Directory.Exists(folder));

            // Replaces payload.zip with a well-formed inner zip holding a different index.html and
            // leaves the manifest as it was. Extraction must then throw InvalidDataException
            // rather than unpack the changed content.
            using (ZipArchive zip = ZipFile.Open(installed, ZipArchiveMode.Update))
            {
                zip.GetEntry("payload.zip").Delete();
                using (var inner = new ZipArchive(zip.CreateEntry("payload.zip").Open(), ZipArchiveMode.Create))
                using (var w = new StreamWriter(inner.CreateEntry("index.html").Open())) w.Write("<html>tampered</html>");
            }
            Assert.Throws<InvalidDataException>(() => svc.ExtractBook(id));
        }

        [Fact]
        public async Task AudioScanFindsBookAudioAndDownloadStoresItAndMarksItDownloaded()
        {
            // Binds to port 0 so the system chooses a free loopback port, reads it, then releases
            // it for the HttpListener to reuse.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string server = "http://127.0.0.1:" + port + "/";
            // The track URL has an escaped space and a query string; the saved file is expected to
            // be named "track 1.mp3", decoded and without the query.
            string track = server + "audio/track%201.mp3?v=2", chime = server + "chime.ogg";

            string id = PackageFiles.NewId("media");
            // The track URL appears in both the page and the script, and the page also links to an
            // .html page, yet the scan below expects only two items: the chime and the track.
            InstallBook(id, new Dictionary<string, string>
            {
                ["index.html"] = "<html><body><audio src=\"" + track + "\"></audio><a href=\"" + server + "next.html\">next</a></body></html>",
                ["js/app.js"] = "var sounds = ['" + chime + "', '" + track + "'];"
            });
            var svc = new PackageService(PackageFiles.TempDir());

            JsonElement scan = PackageFiles.Json(svc.AudioScan(id));
            Assert.True(scan.GetProperty("scanned").GetBoolean());
            Assert.Equal(2, scan.GetProperty("count").GetInt32());
            Assert.Equal(new[] { chime, track }.OrderBy(x => x), scan.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("originalUrl").GetString()).OrderBy(x => x));

            byte[] mp3 = Encoding.ASCII.GetBytes("ID3 fake mp3 body"), ogg = Encoding.ASCII.GetBytes("OggS fake ogg body");
            var progress = new List<object>();
            JsonElement result;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(server);
                listener.Start();
                // Serves every request until the listener stops: paths ending in .ogg get the ogg
                // bytes and all others get the mp3 bytes. GetContextAsync throws once the listener
                // stops, which ends the loop.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        try { c = await listener.GetContextAsync(); } catch { return; }
                        byte[] body = c.Request.Url.AbsolutePath.EndsWith(".ogg") ? ogg : mp3;
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
                try
                {
                    Task<object> download = svc.AudioDownloadAsync(id, p => progress.Add(p));
                    // Caps the download at 30 seconds so a hung request fails the test instead of
                    // blocking it.
                    Assert.Same(download, await Task.WhenAny(download, Task.Delay(30000)));
                    result = PackageFiles.Json(await download);
                }
                finally { listener.Stop(); }
            }

            Assert.Equal(2, result.GetProperty("downloaded").GetInt32());
            Assert.Equal(0, result.GetProperty("failed").GetInt32());
            // One progress report per file is expected, and the second, last one reaches 100
            // percent.
            Assert.Equal(2, progress.Count);
            Assert.Equal(100, PackageFiles.Json(progress[1]).GetProperty("percent").GetDouble());
            string folder = Path.Combine(AppPaths.OfflineAudio, id);
            Assert.Equal(mp3, File.ReadAllBytes(Path.Combine(folder, "track 1.mp3")));
            Assert.Equal(ogg, File.ReadAllBytes(Path.Combine(folder, "chime.ogg")));
            JsonElement status = PackageFiles.Json(svc.AudioStatus(id));
            Assert.Equal(2, status.GetProperty("downloaded").GetInt32());
            // The manifest is expected to be written as indented JSON, hence the space after the
            // colon.
            Assert.Contains("\"downloaded\": true", File.ReadAllText(Path.Combine(folder, "audio_manifest.json")));
        }

        [Fact]
        public async Task AudioMapMatchesOriginalUrlAndServesTheLocalFile()
        {
            string id = PackageFiles.NewId("media");
            // Lays out an offline audio folder by hand: a.mp3 exists and is marked downloaded,
            // while b.mp3 is listed but marked not downloaded and has no file.
            string folder = AppPaths.Ensure(Path.Combine(AppPaths.OfflineAudio, id));
            byte[] bytes = Encoding.ASCII.GetBytes("0123456789abcdef");
            File.WriteAllBytes(Path.Combine(folder, "a.mp3"), bytes);
            var manifest = new AudioManifest { Scanned = true };
            manifest.Items.Add(new AudioItem { OriginalUrl = "https://cdn.example.com/a.mp3", ResolvedUrl = "https://cdn2.example.com/a.mp3", FileName = "a.mp3", Downloaded = true });
            manifest.Items.Add(new AudioItem { OriginalUrl = "https://cdn.example.com/b.mp3", ResolvedUrl = "https://cdn.example.com/b.mp3", FileName = "b.mp3", Downloaded = false });
            File.WriteAllText(Path.Combine(folder, "audio_manifest.json"), JsonSerializer.Serialize(manifest));
            var svc = new PackageService(PackageFiles.TempDir());

            PackageService.OfflineMediaMaps maps = svc.BuildOfflineAudioOnlyMaps(id);
            // The local URL is built from the host name used here, the book id and the stored file
            // name.
            string local = "https://cymezo-offline-audio.local/" + id + "/a.mp3";
            Assert.True(maps.HasAny);
            Assert.Empty(maps.VideoMap);
            Assert.Equal(local, svc.MatchOfflineAudioUrl(maps, "https://cdn.example.com/a.mp3"));
            // Either the original or the resolved URL of a downloaded item maps to the same local
            // URL. An item not yet downloaded maps to an empty string.
            Assert.Equal(local, svc.MatchOfflineAudioUrl(maps, "https://cdn2.example.com/a.mp3"));
            Assert.Equal("", svc.MatchOfflineAudioUrl(maps, "https://cdn.example.com/b.mp3"));
            // A book with no offline audio folder yields an empty audio map.
            Assert.Empty(svc.BuildOfflineAudioOnlyMaps(PackageFiles.NewId("media")).AudioMap);

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, PackageFiles.TempDir(), null);
            CoreWebView2WebResourceResponse full = svc.CreateOfflineMediaWebResourceResponse(env, maps, "https://cdn.example.com/a.mp3", CoreWebView2WebResourceContext.Media, "");
            Assert.Equal(200, full.StatusCode);
            Assert.Equal(bytes, Bytes(full));
            Assert.Contains("audio/mpeg", full.Headers);
            // b.mp3 is not downloaded, so no response is built and the request goes online.
            Assert.Null(svc.CreateOfflineMediaWebResourceResponse(env, maps, "https://cdn.example.com/b.mp3", CoreWebView2WebResourceContext.Media, ""));
        }

        [Fact]
        public async Task VideoPackEntryMatchesItsVimeoUrlAndRangedRequestReturnsAskedBytes()
        {
            string id = PackageFiles.NewId("media");
            // two holds (i * 7) cast to byte, which wraps; for example index 100 gives 700, stored
            // as 188. That makes a byte range easy to check.
            byte[] one = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray(), two = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
            VideoPackFiles.Write(Path.Combine(AppPaths.OfflineVideos, id + ".ppvpack"), id, ("123456789", "videos/lesson1.mp4", one), ("987654321", "videos/lesson2.mp4", two));
            var svc = new PackageService(PackageFiles.TempDir());

            PackageService.OfflineMediaMaps maps = svc.BuildOfflineMediaMaps(id);
            string local = "https://cymezo-offline-video.local/" + id + "/videos/lesson2.mp4";
            // Both the player-style URL with a query and the plain page URL match by the numeric
            // id 987654321. An id that is not in the pack gives an empty string.
            Assert.Equal(local, svc.MatchOfflineVideoUrl(maps, "https://player.vimeo.com/video/987654321?h=abc&autoplay=1"));
            Assert.Equal(local, svc.MatchOfflineVideoUrl(maps, "https://vimeo.com/987654321"));
            Assert.Equal("", svc.MatchOfflineVideoUrl(maps, "https://vimeo.com/555555555"));
            // The audio-only maps carry no video entries, so even a known video id gives no match.
            Assert.Equal("", svc.MatchOfflineVideoUrl(svc.BuildOfflineAudioOnlyMaps(id), "https://vimeo.com/987654321"));

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, PackageFiles.TempDir(), null);
            // The local video URL is served even with empty maps. The inclusive range 100-149
            // gives 50 bytes with status 206 and a Content-Range header whose total is the entry's
            // 500 bytes.
            CoreWebView2WebResourceResponse part = svc.CreateOfflineMediaWebResourceResponse(env, new PackageService.OfflineMediaMaps(), local, CoreWebView2WebResourceContext.Media, "bytes=100-149");
            Assert.Equal(206, part.StatusCode);
            Assert.Equal(two.Skip(100).Take(50).ToArray(), Bytes(part));
            Assert.Contains("Content-Range: bytes 100-149/500", part.Headers);
            // Without a Range header the whole entry is returned.
            Assert.Equal(two, Bytes(svc.CreateOfflineMediaWebResourceResponse(env, maps, local, CoreWebView2WebResourceContext.Media, "")));

            // The pack is found by packId in the installed videos folder, not by the given path.
            // The count reflects the two entries written above.
            JsonElement status = PackageFiles.Json(svc.OfflineVideoStatusForOnlineBook(PackageFiles.Json(new { bookId = id, offlineVideoPack = new { path = "packs/x.ppvpack", packId = id } })));
            Assert.True(status.GetProperty("downloaded").GetBoolean());
            Assert.Equal(2, status.GetProperty("videoCount").GetInt32());
            Assert.False(PackageFiles.Json(svc.OfflineVideoStatusForOnlineBook(PackageFiles.Json(new { bookId = PackageFiles.NewId("media") }))).GetProperty("downloaded").GetBoolean());
        }

        [Fact]
        public void PlayerPageIsWrittenForPackVideo()
        {
            string id = PackageFiles.NewId("media");
            byte[] video = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
            VideoPackFiles.Write(Path.Combine(AppPaths.OfflineVideos, id + ".ppvpack"), id, ("246813579", "videos/intro.mp4", video));
            var svc = new PackageService(PackageFiles.TempDir());

            // Writes a player page for the pack video to disk and returns it as a file URI.
            string page = svc.PrepareOfflineVideoRuntimePlayerPage("https://cymezo-offline-video.local/" + id + "/videos/intro.mp4");
            Assert.StartsWith("file:///", page);
            string html = File.ReadAllText(new Uri(page).LocalPath);
            // The video src is relative; resolved against the page's folder it must point at a
            // file holding exactly the entry's bytes.
            string src = System.Text.RegularExpressions.Regex.Match(html, "<video[^>]*src=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(new Uri(page).LocalPath), src)));
            Assert.Contains("cymezo-video-fullscreen-toggle", html);

            // A video path with no matching entry in the pack yields an empty string instead of a
            // page.
            Assert.Equal("", svc.PrepareOfflineVideoRuntimePlayerPage("https://cymezo-offline-video.local/" + id + "/videos/missing.mp4"));
            // Angle brackets in the URL are expected to appear HTML-escaped in the generated page.
            Assert.Contains("&lt;b&gt;", svc.BuildVideoPlayerHtml("https://cymezo-offline-video.local/x/<b>.mp4"));

            svc.ClearOfflineVideoRuntimeCache();
            Assert.False(File.Exists(new Uri(page).LocalPath));
        }
    }
}

using System;
using System.Collections.Generic;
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

namespace FenroRen
{
    /// <summary>
    /// Book runtime folders, offline audio and offline video. Books are served from a plain folder
    /// under AppPaths.Runtime, so there is no virtual runtime.
    /// </summary>
    public sealed partial class PackageService
    {
        public sealed class OfflineMediaMaps
        {
            public Dictionary<string, string> AudioMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> VideoMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public bool HasAny => AudioMap.Count > 0 || VideoMap.Count > 0;
        }

        private const string OfflineAudioHost = "https://cymezo-offline-audio.local/";
        private const string OfflineVideoHost = "https://cymezo-offline-video.local/";
        private static readonly Regex AudioUrlPattern = new Regex(@"https?://[^\s""'<>()\\]+?\.(mp3|m4a|wav|ogg)(?:\?[^\s""'<>()\\]*)?(?![\w/.])", RegexOptions.IgnoreCase);
        private static readonly Regex VimeoUrlPattern = new Regex(@"^https?://(?:player\.vimeo\.com/video/|vimeo\.com/)(\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex RangePattern = new Regex(@"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)\s*$", RegexOptions.IgnoreCase);
        private static readonly string[] ScannedPageExtensions = { ".html", ".htm", ".js", ".json", ".css", ".txt" };

        /// <summary>
        /// Runtime folders prepared for a book but not yet handed to a window. A folder handed out
        /// by ExtractBook belongs to its window and is removed when the window closes.
        /// </summary>
        private static readonly Dictionary<string, string> PreparedRuntimeFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object RuntimeLock = new object();

        /// <summary>
        /// Returns a folder holding the book's pages with index.html at its root. The installed
        /// package's payload hash is checked first; a mismatch throws InvalidDataException.
        /// </summary>
        public string ExtractBook(string bookId)
        {
            lock (RuntimeLock)
            {
                if (PreparedRuntimeFolders.TryGetValue(bookId, out string prepared))
                {
                    PreparedRuntimeFolders.Remove(bookId);
                    if (File.Exists(Path.Combine(prepared, "index.html"))) return prepared;
                }
            }
            return PrepareBookRuntimeFolder(bookId);
        }

        /// <summary>
        /// Extracts the verified payload into a new folder under AppPaths.Runtime.
        /// </summary>
        private static string PrepareBookRuntimeFolder(string bookId)
        {
            ReadBookPackage(BookPackagePath(bookId), out byte[] payload);
            string folder = Path.Combine(AppPaths.Runtime, AppPaths.SafeName(bookId) + "_" + Guid.NewGuid().ToString("N"));
            string zip = folder + ".zip";
            try
            {
                File.WriteAllBytes(zip, payload);
                Compat.ExtractZipOverwrite(zip, folder);
            }
            finally
            {
                try { File.Delete(zip); } catch { }
            }
            if (!File.Exists(Path.Combine(folder, "index.html")))
            {
                DeleteFolderBackground(folder);
                throw new InvalidDataException("The book has no index.html.");
            }
            return folder;
        }

        public bool IsVirtualBookRuntime(string folder) { return false; }

        public string VirtualBookIndexUrl(string folder) { return new Uri(Path.Combine(folder, "index.html")).AbsoluteUri; }

        public void StopVirtualBookRuntimeBackground(string folder) { }

        public void CleanupBookRuntimeFolderBackground(string folder)
        {
            lock (RuntimeLock)
            {
                foreach (string key in PreparedRuntimeFolders.Where(kv => string.Equals(kv.Value, folder, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList()) PreparedRuntimeFolders.Remove(key);
            }
            DeleteFolderBackground(folder);
        }

        public void ClearPreparedBookRuntimeSession(string bookId)
        {
            string prepared;
            lock (RuntimeLock)
            {
                if (!PreparedRuntimeFolders.TryGetValue(bookId ?? "", out prepared)) return;
                PreparedRuntimeFolders.Remove(bookId);
            }
            DeleteFolderBackground(prepared);
        }

        /// <summary>
        /// Deletes what earlier sessions left under AppPaths.Runtime. Anything created after the
        /// call is left alone, so a book opened meanwhile keeps its folder.
        /// </summary>
        public void CleanupRuntimeSessionsBackground()
        {
            DateTime started = DateTime.UtcNow;
            Task.Run(() =>
            {
                try
                {
                    foreach (string dir in Directory.GetDirectories(AppPaths.Runtime))
                    {
                        try { if (Directory.GetCreationTimeUtc(dir) < started) Directory.Delete(dir, true); } catch { }
                    }
                    foreach (string file in Directory.GetFiles(AppPaths.Runtime))
                    {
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
            string runtime = Path.GetFullPath(AppPaths.Runtime).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(folder).StartsWith(runtime, StringComparison.OrdinalIgnoreCase)) return;
            Task.Run(async () =>
            {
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
            if (ctx != CoreWebView2WebResourceContext.XmlHttpRequest || string.IsNullOrWhiteSpace(folder) || !Uri.TryCreate(uri ?? "", UriKind.Absolute, out Uri u) || !u.IsFile) return null;
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(u.LocalPath);
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            return env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK", "Content-Type: " + MimeType(path) + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store");
        }

        private static string MimeType(string path)
        {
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

        private static string AudioFolder(string bookId) { return AppPaths.Ensure(Path.Combine(AppPaths.OfflineAudio, AppPaths.SafeName(bookId ?? ""))); }

        private static string AudioManifestPath(string bookId) { return Path.Combine(AudioFolder(bookId), "audio_manifest.json"); }

        private static AudioManifest ReadAudioManifest(string bookId)
        {
            string file = AudioManifestPath(bookId);
            return File.Exists(file) ? JsonSerializer.Deserialize<AudioManifest>(File.ReadAllText(file)) ?? new AudioManifest() : new AudioManifest();
        }

        private static void SaveAudioManifest(string bookId, AudioManifest manifest)
        {
            File.WriteAllText(AudioManifestPath(bookId), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }

        public object AudioStatus(string bookId)
        {
            AudioManifest m = ReadAudioManifest(bookId);
            return new { ok = true, bookId, scanned = m.Scanned, count = m.Items.Count, downloaded = m.Items.Count(i => i.Downloaded) };
        }

        /// <summary>
        /// Finds the absolute audio URLs in the book's verified pages and writes its manifest.
        /// Items already downloaded in an earlier scan keep their file and flag.
        /// </summary>
        public object AudioScan(string bookId)
        {
            ReadBookPackage(BookPackagePath(bookId), out byte[] payload);
            AudioManifest old = ReadAudioManifest(bookId);
            var manifest = new AudioManifest { Scanned = true };
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => ScannedPageExtensions.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
                {
                    string text;
                    using (var r = new StreamReader(entry.Open())) text = r.ReadToEnd();
                    foreach (Match m in AudioUrlPattern.Matches(text))
                    {
                        if (manifest.Items.Any(i => i.OriginalUrl == m.Value)) continue;
                        AudioItem item = old.Items.FirstOrDefault(i => i.OriginalUrl == m.Value && i.Downloaded && File.Exists(Path.Combine(AudioFolder(bookId), i.FileName ?? "")));
                        if (item == null)
                        {
                            string name = AppPaths.SafeName(Uri.UnescapeDataString(Path.GetFileName(new Uri(m.Value).AbsolutePath)));
                            if (!name.EndsWith("." + m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) name += "." + m.Groups[1].Value.ToLowerInvariant();
                            item = new AudioItem { OriginalUrl = m.Value, ResolvedUrl = m.Value, FileName = name, Downloaded = false };
                        }
                        if (!names.Add(item.FileName))
                        {
                            item.FileName = (manifest.Items.Count + 1) + "_" + item.FileName;
                            item.Downloaded = false;
                            names.Add(item.FileName);
                        }
                        manifest.Items.Add(item);
                    }
                }
            }
            SaveAudioManifest(bookId, manifest);
            return new { ok = true, bookId, scanned = true, count = manifest.Items.Count, downloaded = manifest.Items.Count(i => i.Downloaded), items = manifest.Items };
        }

        /// <summary>
        /// Downloads every scanned item not yet downloaded into OfflineAudio/&lt;book&gt;/ and reports
        /// each finished item through progress. A failed item is counted and the rest go on.
        /// </summary>
        public async Task<object> AudioDownloadAsync(string bookId, Action<object> progress)
        {
            AudioManifest manifest = ReadAudioManifest(bookId);
            string folder = AudioFolder(bookId);
            List<AudioItem> pending = manifest.Items.Where(i => !i.Downloaded).ToList();
            int downloaded = 0, failed = 0;
            using (var http = new HttpClient())
            {
                for (int i = 0; i < pending.Count; i++)
                {
                    AudioItem item = pending[i];
                    string dest = Path.Combine(folder, item.FileName);
                    try
                    {
                        using (HttpResponseMessage resp = await http.GetAsync(item.ResolvedUrl ?? item.OriginalUrl, HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (Stream s = await resp.Content.ReadAsStreamAsync())
                            using (FileStream fs = File.Create(dest + ".part")) await s.CopyToAsync(fs);
                        }
                        Compat.MoveFileOverwrite(dest + ".part", dest);
                        item.Downloaded = true;
                        downloaded++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        try { File.Delete(dest + ".part"); } catch { }
                        RuntimeSafety.LogEvent("AudioDownloadFailed", "bookId=" + bookId + " | file=" + item.FileName + " | " + ex.Message);
                    }
                    progress?.Invoke(new { bookId, index = i + 1, total = pending.Count, fileName = item.FileName, percent = (i + 1) * 100.0 / pending.Count });
                }
            }
            SaveAudioManifest(bookId, manifest);
            return new { ok = failed == 0, bookId, downloaded, failed, total = pending.Count };
        }

        public void AudioDiag(string bookId, string message)
        {
            RuntimeSafety.LogEvent("AudioDiag", "bookId=" + bookId + " | " + message);
        }

        public void LogAudioRuntimeDebugEvent(string bookId, string ev, string src, string currentUrl, string extra, OfflineMediaMaps maps)
        {
            RuntimeSafety.LogEvent("AudioRuntimeDebug", "bookId=" + bookId + " | event=" + ev + " | src=" + src + " | currentUrl=" + currentUrl + " | extra=" + extra
                + " | local=" + MatchOfflineAudioUrl(maps, src) + " | audioEntries=" + (maps == null ? 0 : maps.AudioMap.Count));
        }

        /// <summary>
        /// Maps the original and resolved URL of each downloaded audio item to its local URL. Never
        /// throws; a book without downloaded audio gives empty maps.
        /// </summary>
        public OfflineMediaMaps BuildOfflineAudioOnlyMaps(string bookId)
        {
            var maps = new OfflineMediaMaps();
            try
            {
                string folder = AudioFolder(bookId);
                foreach (AudioItem item in ReadAudioManifest(bookId).Items.Where(i => i.Downloaded && File.Exists(Path.Combine(folder, i.FileName ?? ""))))
                {
                    string local = OfflineAudioHost + Uri.EscapeDataString(AppPaths.SafeName(bookId)) + "/" + Uri.EscapeDataString(item.FileName);
                    if (!string.IsNullOrWhiteSpace(item.OriginalUrl)) maps.AudioMap[item.OriginalUrl] = local;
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
            OfflineMediaMaps maps = BuildOfflineAudioOnlyMaps(bookId);
            string pack = VideoPackPath(bookId);
            if (!File.Exists(pack)) return maps;
            foreach (KeyValuePair<string, string> kv in ProtectedVideoPack2Reader.EnumerateMappings(pack, bookId, () => ""))
            {
                if (!maps.VideoMap.ContainsKey(kv.Key)) maps.VideoMap[kv.Key] = kv.Value;
            }
            return maps;
        }

        private static string VideoPackPath(string packId) { return Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId ?? "") + ".ppvpack"); }

        public string MatchOfflineAudioUrl(OfflineMediaMaps maps, string url)
        {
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
            if (maps.VideoMap.TryGetValue(url.Trim(), out string local)) return local;
            Match m = VimeoUrlPattern.Match(url.Trim());
            return m.Success && maps.VideoMap.TryGetValue(m.Groups[1].Value, out local) ? local : "";
        }

        /// <summary>
        /// Serves a downloaded audio file (its local URL or a matched original) or a decrypted pack
        /// video (its cymezo-offline-video.local URL). A "bytes=a-b" range gives 206 with
        /// Content-Range; anything not served gives null.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateOfflineMediaWebResourceResponse(CoreWebView2Environment env, OfflineMediaMaps maps, string uri, CoreWebView2WebResourceContext ctx, string rangeHeader)
        {
            if (string.IsNullOrWhiteSpace(uri)) return null;
            byte[] data;
            string type;
            string audio = uri.StartsWith(OfflineAudioHost, StringComparison.OrdinalIgnoreCase) ? uri : MatchOfflineAudioUrl(maps, uri);
            if (!string.IsNullOrEmpty(audio))
            {
                string rel = Uri.UnescapeDataString(new Uri(audio).AbsolutePath.TrimStart('/'));
                string root = Path.GetFullPath(AppPaths.OfflineAudio).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string path = Path.GetFullPath(Path.Combine(root, rel));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
                data = File.ReadAllBytes(path);
                type = MimeType(path);
            }
            else if (!uri.StartsWith(OfflineVideoHost, StringComparison.OrdinalIgnoreCase) || !TryReadOfflineVideo(uri, out data, out type)) return null;
            long start = 0, end = data.Length - 1;
            Match m = RangePattern.Match(rangeHeader ?? "");
            if (!m.Success || (m.Groups[1].Length == 0 && m.Groups[2].Length == 0))
                return env.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: " + type + "\r\nAccept-Ranges: bytes\r\nContent-Length: " + data.Length);
            if (m.Groups[1].Length == 0) start = Math.Max(0, data.Length - long.Parse(m.Groups[2].Value));
            else
            {
                start = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Length > 0) end = Math.Min(end, long.Parse(m.Groups[2].Value));
            }
            if (start > end) return env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 416, "Range Not Satisfiable", "Content-Range: bytes */" + data.Length);
            return env.CreateWebResourceResponse(new MemoryStream(data, (int)start, (int)(end - start + 1)), 206, "Partial Content",
                "Content-Type: " + type + "\r\nAccept-Ranges: bytes\r\nContent-Range: bytes " + start + "-" + end + "/" + data.Length + "\r\nContent-Length: " + (end - start + 1));
        }

        /// <summary>
        /// Decrypts the video a https://cymezo-offline-video.local/&lt;packId&gt;/&lt;rel&gt; URL names, from
        /// OfflineVideos/&lt;packId&gt;.ppvpack.
        /// </summary>
        private static bool TryReadOfflineVideo(string videoUrl, out byte[] data, out string type)
        {
            data = null;
            type = "video/mp4";
            if (!Uri.TryCreate(videoUrl ?? "", UriKind.Absolute, out Uri u) || !string.Equals(u.Host, "cymezo-offline-video.local", StringComparison.OrdinalIgnoreCase)) return false;
            string path = u.AbsolutePath.TrimStart('/');
            int slash = path.IndexOf('/');
            if (slash <= 0) return false;
            string packId = Uri.UnescapeDataString(path.Substring(0, slash));
            string rel = Uri.UnescapeDataString(path.Substring(slash + 1));
            string pack = VideoPackPath(packId);
            if (!File.Exists(pack) || !ProtectedVideoPack2Reader.TryReadVideoBytes(pack, packId, rel, () => "", out data)) return false;
            type = MimeType(rel) == "application/octet-stream" ? "video/mp4" : MimeType(rel);
            return true;
        }

        /// <summary>
        /// The item's pack is found under offlineVideoPack, videoPack, videosPack or
        /// offlineVideosPack; its packId defaults to the book id as for the download.
        /// </summary>
        public object OfflineVideoStatusForOnlineBook(JsonElement item)
        {
            string bookId = JsonText(item, "bookId");
            string packId = "", packPath = "";
            foreach (string name in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" })
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out JsonElement pack) && pack.ValueKind == JsonValueKind.Object)
                {
                    packId = JsonText(pack, "packId");
                    packPath = JsonText(pack, "path");
                    break;
                }
            }
            if (string.IsNullOrWhiteSpace(packId)) packId = bookId;
            if (string.IsNullOrWhiteSpace(packId) && !string.IsNullOrWhiteSpace(packPath)) packId = Path.GetFileNameWithoutExtension(packPath);
            string file = VideoPackPath(packId);
            int count = 0;
            bool downloaded = File.Exists(file) && ProtectedVideoPack2Reader.TryCountVideos(file, packId, () => "", out count);
            return new { ok = true, packId, downloaded, videoCount = count };
        }

        private static string JsonText(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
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
                if (!TryReadOfflineVideo(videoUrl, out byte[] data, out _)) return "";
                string name = Guid.NewGuid().ToString("N");
                string video = name + ".mp4";
                File.WriteAllBytes(Path.Combine(AppPaths.OfflineVideoRuntime, video), data);
                string page = Path.Combine(AppPaths.OfflineVideoRuntime, name + ".html");
                File.WriteAllText(page, "<!doctype html><html><head><meta charset=\"utf-8\"><title>Video</title>"
                    + "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}video{width:100%;height:100%}button{position:fixed;top:8px;right:8px}</style></head>"
                    + "<body><video controls autoplay src=\"" + video + "\"></video><button id=\"fs\">Full screen</button><script>"
                    + "function toggle(e){if(e)e.preventDefault();if(window.chrome&&chrome.webview)chrome.webview.postMessage({type:\"cymezo-video-fullscreen-toggle\"});}"
                    + "document.getElementById(\"fs\").onclick=toggle;document.querySelector(\"video\").ondblclick=toggle;</script></body></html>", Encoding.UTF8);
                return new Uri(page).AbsoluteUri;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("PrepareOfflineVideoRuntimePlayerPage", ex);
                return "";
            }
        }

        public string BuildVideoPlayerHtml(string videoUrl)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Video</title></head>"
                + "<body style=\"background:#000;color:#ddd;font-family:sans-serif;padding:24px\"><p>The offline video could not be prepared for playback.</p>"
                + "<p style=\"color:#888;word-break:break-all\">" + WebUtility.HtmlEncode(videoUrl ?? "") + "</p></body></html>";
        }

        /// <summary>
        /// Files still open in a player window are left for the next clear.
        /// </summary>
        public void ClearOfflineVideoRuntimeCache()
        {
            foreach (string file in Directory.GetFiles(AppPaths.OfflineVideoRuntime))
            {
                try { File.Delete(file); } catch { }
            }
        }
    }
}

/*
 * Fetches notices from a configured server, caches the raw response on disk, and hides those the
 * user has dismissed. ListAsync calls LoadRawAsync, which tries the server URL read from an
 * activation config file and falls back to the cached copy when the request or parse fails;
 * ParseNotices turns either text into NoticeItem records. Dismissed keys live in a separate JSON
 * file that Dismiss appends to and ReadDismissedIds reads back case-insensitively. Both public
 * methods catch all exceptions and report the outcome through an anonymous result object, logging
 * through SafeLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenroRen
{
    public sealed class NoticeService
    {
        /// <summary>
        /// One client shared by all instances and reused across calls, with the timeout and user
        /// agent set once at creation.
        /// </summary>
        private static readonly HttpClient _http = CreateClient();
        private const string NoticesRoute = "api/notices";
        private const string CacheFileName = "notices_cache.json";
        private const string DismissedFileName = "notices_dismissed.json";
        /// <summary>
        /// Seconds before a server request is abandoned; the resulting exception sends LoadRawAsync
        /// on to the cached copy.
        /// </summary>
        private const int FetchTimeoutSeconds = 8;

        /// <summary>
        /// Folder searched first for the config file; the cache and dismissed files are kept under
        /// AppPaths.AppData instead.
        /// </summary>
        private readonly string _root;

        public NoticeService(string root)
        {
            // A null root falls back to the executable's folder.
            _root = root ?? AppContext.BaseDirectory;
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(FetchTimeoutSeconds)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CymeZoReaderNotices/1.0");
            return client;
        }

        private string CachePath
        {
            get { return Path.Combine(AppPaths.AppData, CacheFileName); }
        }

        private string DismissedPath
        {
            get { return Path.Combine(AppPaths.AppData, DismissedFileName); }
        }

        /// <summary>
        /// Returns { ok: true, items: [ { id, title, message, level } ] }, already filtered so dismissed
        /// ids are excluded. Tries the server first, falls back to the cached copy; never throws into
        /// the caller.
        /// </summary>
        public async Task<object> ListAsync()
        {
            try
            {
                List<NoticeItem> raw = await LoadRawAsync().ConfigureAwait(false);
                // Null means neither the server nor the cache produced parseable notices, which
                // still reports ok with no items.
                if (raw == null) return Empty();

                var dismissed = ReadDismissedIds();

                var items = new List<object>();
                // Level is trimmed and lowercased, so ' Warning ' becomes 'warning', and a blank
                // level becomes 'info'.
                foreach (var n in raw)
                {
                    // Items lacking an id are dropped even when a dismissKey is set; the set
                    // ignores case, so a stored 'ABC' also hides 'abc'.
                    if (string.IsNullOrWhiteSpace(n.Id) || dismissed.Contains(n.DismissKey)) continue;
                    // The exposed id is the dismiss key, so the value later passed back to Dismiss
                    // matches what ReadDismissedIds compares against.
                    items.Add(new
                    {
                        id = n.DismissKey,
                        title = n.Title,
                        message = n.Message,
                        level = string.IsNullOrWhiteSpace(n.Level) ? "info" : n.Level.Trim().ToLowerInvariant()
                    });
                }
                return new { ok = true, items = items.ToArray() };
            }
            catch (Exception ex)
            {
                // SafeLog cannot throw, so this catch always returns the empty result.
                SafeLog("ListAsync failed: " + ex.Message);
                return Empty();
            }
        }

        /// <summary>Stores a notice id as dismissed so it is never shown again.</summary>
        public object Dismiss(string id)
        {
            try
            {
                // Null and whitespace-only ids become empty and are refused with ok false.
                string clean = (id ?? "").Trim();
                if (clean.Length == 0) return new { ok = false };

                var dismissed = ReadDismissedIds();
                // A repeat dismissal, matched ignoring case, returns success without rewriting the
                // file.
                if (dismissed.Contains(clean)) return new { ok = true, id = clean };
                dismissed.Add(clean);

                // The app data folder may not exist yet on the first dismissal.
                Directory.CreateDirectory(AppPaths.AppData);
                var list = new List<string>(dismissed);
                // Writes the { ids: [...] } shape that ReadDismissedIds accepts; because a corrupt
                // file reads as an empty set, a dismissal after corruption rewrites the file
                // holding only the new id.
                AtomicWrite(DismissedPath, JsonSerializer.Serialize(new { ids = list.ToArray() },
                    new JsonSerializerOptions { WriteIndented = true }));
                return new { ok = true, id = clean };
            }
            catch (Exception ex)
            {
                SafeLog("Dismiss failed: " + ex.Message);
                return new { ok = false };
            }
        }

        private static object Empty()
        {
            // Used both when no notices could be loaded and when ListAsync throws, so callers see
            // ok true with no items in either case.
            return new { ok = true, items = new object[0] };
        }

        private async Task<List<NoticeItem>> LoadRawAsync()
        {
            // 1. Server, cached locally on success.
            string baseUrl = ReadServerUrl();
            // With no server configured, only the cache is consulted.
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                try
                {
                    // Trailing slashes are trimmed first, so a base ending in 'srv/' yields
                    // 'srv/api/notices?deviceId=...' with the device id percent-encoded.
                    string url = baseUrl.TrimEnd('/') + "/" + NoticesRoute +
                                 "?deviceId=" + Uri.EscapeDataString(SafeDeviceId());
                    string text = await _http.GetStringAsync(url).ConfigureAwait(false);
                    var parsed = ParseNotices(text);
                    // Null here means blank or invalid JSON, which falls to the cache without
                    // overwriting it; a well-formed but unrecognised document parses to an empty
                    // list and is cached and returned.
                    if (parsed != null)
                    {
                        // The raw response text is cached rather than the parsed list, and a
                        // failed cache write is ignored so the fetched notices are still returned.
                        try { Directory.CreateDirectory(AppPaths.AppData); AtomicWrite(CachePath, text); } catch { }
                        return parsed;
                    }
                }
                catch (Exception ex)
                {
                    SafeLog("fetch failed, falling back to cache: " + ex.Message);
                }
            }

            // 2. Cache fallback.
            try
            {
                // A cached file that no longer parses yields null, which ListAsync turns into an
                // empty result.
                if (File.Exists(CachePath))
                    return ParseNotices(File.ReadAllText(CachePath));
            }
            catch (Exception ex)
            {
                SafeLog("cache read failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Accepts a bare JSON array of notices, or { notices: [ ... ] }. Each item:
        /// { id, dismissKey?, title?, message?, level? }.
        /// </summary>
        private static List<NoticeItem> ParseNotices(string text)
        {
            // Null signals unusable text to callers, while an empty list signals valid JSON with
            // no notices array.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    JsonElement arr;
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        arr = root;
                    }
                    else if (root.ValueKind == JsonValueKind.Object &&
                             root.TryGetProperty("notices", out var nestedArr) && nestedArr.ValueKind == JsonValueKind.Array)
                    {
                        arr = nestedArr;
                    }
                    else
                    {
                        return new List<NoticeItem>();
                    }

                    var list = new List<NoticeItem>();
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Non-object entries are skipped, and missing or non-string fields read as
                        // empty through Str.
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var n = new NoticeItem
                        {
                            Id = Str(item, "id"),
                            DismissKey = Str(item, "dismissKey"),
                            Title = Str(item, "title"),
                            Message = Str(item, "message"),
                            Level = Str(item, "level"),
                        };
                        // A missing dismissKey falls back to the id, and a missing message borrows
                        // the title, so a title-only notice still has body text.
                        if (string.IsNullOrWhiteSpace(n.DismissKey)) n.DismissKey = n.Id;
                        if (string.IsNullOrWhiteSpace(n.Message) && !string.IsNullOrWhiteSpace(n.Title))
                            n.Message = n.Title;
                        list.Add(n);
                    }
                    return list;
                }
            }
            catch
            {
                // Any JSON parse error becomes null so LoadRawAsync can fall back to the cache.
                return null;
            }
        }

        private HashSet<string> ReadDismissedIds()
        {
            // Accepts either a bare string array or { ids: [...] }; non-string entries and blank
            // values are skipped and the rest are trimmed.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file means nothing has been dismissed yet.
                if (!File.Exists(DismissedPath)) return set;
                using (var doc = JsonDocument.Parse(File.ReadAllText(DismissedPath)))
                {
                    var root = doc.RootElement;
                    JsonElement ids;
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        ids = root;
                    }
                    else if (root.ValueKind == JsonValueKind.Object &&
                             root.TryGetProperty("ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        ids = arr;
                    }
                    else
                    {
                        return set;
                    }
                    foreach (var item in ids.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String) continue;
                        string value = (item.GetString() ?? "").Trim();
                        if (value.Length > 0) set.Add(value);
                    }
                }
            }
            catch
            {
                // Corrupt file; treat as empty.
            }
            return set;
        }

        private string ReadServerUrl()
        {
            try
            {
                // The config beside _root wins; the executable's folder is tried only when that
                // file is absent.
                string configPath = Path.Combine(_root, "online_activation_config.json");
                if (!File.Exists(configPath))
                    configPath = Path.Combine(AppContext.BaseDirectory, "online_activation_config.json");
                if (!File.Exists(configPath)) return "";
                using (var doc = JsonDocument.Parse(File.ReadAllText(configPath)))
                {
                    var root = doc.RootElement;
                    // Prefer a dedicated pairing server if the config declares one.
                    string explicitUrl = Str(root, "pairingServerUrl").Trim();
                    // Str yields empty for a missing or non-string value, so such a
                    // pairingServerUrl falls through to serverUrl; an empty result disables the
                    // server fetch.
                    if (string.IsNullOrWhiteSpace(explicitUrl))
                        explicitUrl = Str(root, "serverUrl").Trim();
                    return explicitUrl;
                }
            }
            catch
            {
                return "";
            }
        }

        private static string SafeDeviceId()
        {
            // Any failure leaves the deviceId query parameter empty rather than skipping the
            // request.
            try { return AppPaths.DeviceId() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Fields default to empty strings so later checks never meet null.
        /// </summary>
        private sealed class NoticeItem
        {
            public string Id = "";
            public string DismissKey = "";
            public string Title = "";
            public string Message = "";
            public string Level = "";
        }

        /// <summary>
        /// Returns the string value, or the raw text of a number so an id of 42 becomes '42';
        /// anything else, a missing property or a non-object element gives an empty string.
        /// </summary>
        private static string Str(JsonElement e, string name)
        {
            try
            {
                if (e.ValueKind != JsonValueKind.Object) return "";
                if (!e.TryGetProperty(name, out var v)) return "";
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                return "";
            }
            catch
            {
                return "";
            }
        }

        private static void AtomicWrite(string path, string content)
        {
            // The content goes to a sibling .tmp file first, so a failed write leaves the existing
            // file untouched; the old file is then deleted because File.Move here does not
            // overwrite.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static void SafeLog(string message)
        {
            // Logging failures are swallowed so the catch blocks that call this can never throw
            // themselves.
            try { RuntimeSafety.LogEvent("Notices", message); } catch { }
        }
    }
}

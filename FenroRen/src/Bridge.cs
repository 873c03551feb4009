/*
 * Handles JSON requests from the WebView2 page, each carrying a numeric id, a method name and
 * optional args. The request is dispatched to the package service, the online service, the main
 * form or a local helper, and exactly one reply is posted back with the same id: {id, ok:true,
 * result} on success or {id, ok:false, message} on an exception. Long downloads also push progress
 * as separate {type:"event"} messages, which the page tells apart from replies by their shape.
 * Folder opening, game launching and extra-material downloads check the form's protected-access
 * flag before doing any work. Opening a book also starts an entitlement sync on a worker thread,
 * limited to one at a time and skipped within 20 seconds of the last success; the lock object
 * guards its two fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen
{
    /// <summary>
    /// Holds no per-request state beyond the open-sync throttle, so concurrent requests share only
    /// those two fields and the services passed in.
    /// </summary>
    public sealed class Bridge
    {
        private readonly MainForm _form;
        private readonly PackageService _packages;
        private readonly OnlineService _online;
        /// <summary>
        /// Set only after a sync whose result counts as ok, so a failed sync starts no quiet window
        /// and the next open retries.
        /// </summary>
        private DateTimeOffset? _lastOpenSyncSuccessUtc;
        /// <summary>
        /// Read and written only inside _openSyncGate, so at most one background sync task exists
        /// at a time.
        /// </summary>
        private bool _backgroundOpenSyncInFlight;
        private const int OpenSyncCacheSeconds = 10;
        /// <summary>
        /// Sent to the page in the init reply.
        /// </summary>
        private const string Version = "v2.8.375w";
        /// <summary>
        /// The case-insensitive setting only affects reading JSON; replies and events are written
        /// with the property names exactly as declared.
        /// </summary>
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly object _openSyncGate = new object();
        /// <summary>
        /// Created with the application's base directory, so notices come from beside the
        /// executable rather than from the user data folder.
        /// </summary>
        private readonly NoticeService _notices = new NoticeService(AppDomain.CurrentDomain.BaseDirectory);

        public Bridge(MainForm form, PackageService packages, OnlineService online)
        {
            _form = form; _packages = packages; _online = online;
        }

        public async Task HandleAsync(WebView2 web, string messageJson)
        {
            // The using block wraps every await below, so the args element stays valid until the
            // reply is posted. A parse failure happens before the try, so it reaches the caller
            // instead of producing an error reply.
            using (JsonDocument doc = JsonDocument.Parse(messageJson))
            {
                JsonElement root = doc.RootElement;
                // A message that is not an object, or lacks a numeric id or a string method, is
                // dropped without any reply, since there is no id to answer to.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out JsonElement idEl) || idEl.ValueKind != JsonValueKind.Number || !root.TryGetProperty("method", out JsonElement methodEl) || methodEl.ValueKind != JsonValueKind.String) return;
                // GetInt32 throws, again outside the try, when the id is fractional or beyond the
                // Int32 range, such as 1.5.
                int id = idEl.GetInt32();
                string method = methodEl.GetString() ?? "";
                // A missing args leaves an Undefined element. The Get helpers then return "" or
                // false, while a direct args[0] throws inside the try and becomes an ok:false
                // reply.
                JsonElement args = root.TryGetProperty("args", out JsonElement argsEl) ? argsEl : default(JsonElement);
                // The stopwatch covers only the dispatch, so the elapsed time logged at the end or
                // on error excludes parsing and posting.
                Stopwatch methodSw = Stopwatch.StartNew();
                RuntimeSafety.LogPerformance("BRIDGE_METHOD_START", "method=" + method);
                try
                {
                    object result;
                    switch (method)
                    {
                        // asyncEvents tells the page that progress arrives as separate event
                        // messages. payloads is always empty and opened is always null here.
                        case "init": result = new { sessionDeviceId = AppPaths.DeviceId(), payloads = new object[] { }, version = Version, activationLocked = _form.ActivationLocked, opened = (object)null, asyncEvents = true }; break;
                        case "listBooks":
                            {
                        result = ListBooksAndWarm();
                        break;
                    }
                    case "copyDevice":
                        {
                        result = CopyDevice();
                        break;
                    }
                        case "importPackage":
                        {
                        result = ImportPackage();
                        break;
                    }
                        case "importBook":
                        {
                        result = ImportBook();
                        break;
                    }
                    case "importGames":
                        {
                        result = ImportGames();
                        break;
                    }
                        case "importVideos":
                        {
                        result = ImportVideos();
                        break;
                    }
                        case "status":
                        {
                        result = _packages.Status(GetStringArg(args, 0));
                        break;
                    }
                        case "audioStatus":
                        {
                        result = _packages.AudioStatus(GetStringArg(args, 0));
                        break;
                    }
                        case "noticesList":
                            {
                        result = await _notices.ListAsync();
                        break;
                    }
                        case "noticeDismiss":
                            {
                        result = _notices.Dismiss(GetStringArg(args, 0));
                        break;
                    }
                        case "audioScan":
                            {
                        // The scan runs on a thread-pool thread. Its args lookup happens inside
                        // that thread, while the document is still alive because the call is
                        // awaited.
                        result = await Task.Run(delegate { return _packages.AudioScan(GetStringArg(args, 0)); });
                        break;
                    }
                    case "audioDownload":
                            {
                        result = await AudioDownloadAndRefreshMedia(web, GetStringArg(args, 0));
                        break;
                    }
                    case "open":
                            {
                        result = await OpenBookAsync(GetStringArg(args, 0));
                        break;
                    }
                        case "onlineCatalog":
                            {
                        result = await _online.CatalogAsync();
                        break;
                    }
                    case "downloadOnlineBook":
                            {
                        // Progress callbacks may fire many times before the awaited result; each
                        // one is posted at once as an r2-progress event, independent of the final
                        // reply.
                        result = await _online.DownloadBookAsync(args[0], delegate(object data) { PostEvent(web, "r2-progress", data); });
                        break;
                    }
                    case "downloadOnlineGames":
                            {
                        result = await _online.DownloadGamesAsync(args[0], delegate(object data) { PostEvent(web, "r2-progress", data); });
                        break;
                    }
                        case "downloadOnlineVideos":
                        {
                        result = await DownloadOnlineVideosAndRefreshMedia(web, args[0]);
                        break;
                    }
                        case "extraMaterialsStatus":
                        {
                        result = _online.ExtraMaterialsStatus(args[0]);
                        break;
                    }
                    case "downloadExtraMaterials":
                            {
                        result = await DownloadExtraMaterials(web, args[0]);
                        break;
                    }
                    case "openFolder":
                        {
                        result = OpenFolder(GetStringArg(args, 0));
                        break;
                    }
                        case "offlineVideoStatus":
                        {
                        result = _packages.OfflineVideoStatusForOnlineBook(args[0]);
                        break;
                    }
                        case "cancelDownload":
                        {
                        result = _online.CancelDownload(GetStringArg(args, 0));
                        break;
                    }
                        case "onlineStart":
                            {
                        result = await _online.StartPairingAsync(GetStringArg(args, 0));
                        break;
                    }
                        case "onlineStatus":
                            {
                        // Pairing status takes named properties, so args may be an object or an
                        // array whose first element is that object.
                        result = await _online.PairingStatusAsync(GetProp(args, "bookId"), GetProp(args, "token"));
                        break;
                    }
                    case "onlineCancel":
                            {
                        result = await _online.CancelPairingAsync(GetStringArg(args, 0));
                        break;
                    }
                        case "schoolCodeActivate":
                        {
                        // GetArg passes the raw element through, or an Undefined element when args
                        // has no first item, and leaves the check to the online service.
                        result = await _online.ActivateSchoolCodeAsync(GetArg(args, 0));
                        break;
                    }
                        case "listGames":
                        {
                        result = _packages.ListGamesForBook(GetStringArg(args, 0));
                        break;
                    }
                        case "launchGame":
                        {
                        result = LaunchGame(args);
                        break;
                    }
                    case "remove":
                        {
                        result = RemoveBook(args);
                        break;
                    }
                        case "removeSubject":
                        {
                        // Both spellings of the flag are accepted; either one set to true removes
                        // the licence.
                        result = _packages.RemoveSubject(GetProp(args, "entitlementId"), GetBoolProp(args, "removeLicence") || GetBoolProp(args, "removeLicense"));
                        break;
                    }
                    case "checkUpdate":
                            {
                        result = await _online.CheckUpdateAsync();
                        break;
                    }
                        case "downloadUpdate":
                            {
                        result = await _online.DownloadUpdateAsync(args[0], delegate(object data) { PostEvent(web, "r2-progress", data); });
                        break;
                    }
                        case "installUpdate":
                        {
                        result = _online.InstallDownloadedUpdate(args[0]);
                        break;
                    }
                        case "verifyActivation":
                            {
                        result = await _form.VerifyActivationNowAsync(true);
                        break;
                    }
                        case "recoverStaleActivation":
                            {
                        result = await _form.RecoverStaleActivationForReactivationAsync();
                        break;
                    }
                        case "openDateTimeSettings":
                        {
                        result = OpenDateTimeSettings();
                        break;
                    }
                        case "syncWindowsTime":
                            {
                        result = await WindowsTimeSync.TryResyncAsync();
                        break;
                    }
                        case "coverDiag":
                        {
                        result = CoverDiag(args);
                        break;
                    }
                        case "onlineUiDiag":
                        {
                        result = OnlineUiDiag(args);
                        break;
                    }
                        // An unknown method still gets a normal ok:true reply whose result carries
                        // ok:false, so the page's request does not fail as an exception.
                        default: result = new { ok = false, message = "Unsupported bridge method: " + method }; break;
                    }
                    RuntimeSafety.LogPerformance("BRIDGE_METHOD_END", "method=" + method + " elapsedMs=" + methodSw.ElapsedMilliseconds);
                    // The outer ok only reports that no exception occurred; most handlers put
                    // their own ok inside result.
                    Post(web, new { id = id, ok = true, result = result });
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogPerformance("BRIDGE_METHOD_ERROR", "method=" + method + " elapsedMs=" + methodSw.ElapsedMilliseconds + " error=" + ex.GetType().Name + ":" + ex.Message);
                    RuntimeSafety.LogException("Bridge.HandleAsync:" + method, ex);
                    // The page gets a message from RuntimeSafety.SafeUserMessage with a fixed
                    // fallback text, while the full exception goes only to the log.
                    Post(web, new { id = id, ok = false, message = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") });
                }
            }
        }

        /// <summary>
        /// Runs after a download completes, whatever its result. An empty book id skips it, and any
        /// failure is swallowed so the download result still reaches the page.
        /// </summary>
        private void InvalidateOfflineMediaCache(string bookId)
        {
            if (string.IsNullOrWhiteSpace(bookId)) return;
            try
            {
                _packages.ClearPreparedBookRuntimeSession(bookId);
                RuntimeSafety.LogEvent("OfflineMediaCacheInvalidated", "bookId=" + bookId);
            }
            catch { }
        }

        /// <summary>
        /// The book id is read from the same item sent to the download, which may be an object or
        /// an array whose first element is that object.
        /// </summary>
        private async Task<object> DownloadOnlineVideosAndRefreshMedia(WebView2 web, JsonElement item)
        {
            object result = await _online.DownloadVideosAsync(item, delegate(object data) { PostEvent(web, "r2-progress", data); });
            InvalidateOfflineMediaCache(GetProp(item, "bookId"));
            return result;
        }

        private async Task<object> AudioDownloadAndRefreshMedia(WebView2 web, string bookId)
        {
            object result = await _packages.AudioDownloadAsync(bookId, delegate(object data) { PostEvent(web, "audio-progress", data); });
            InvalidateOfflineMediaCache(bookId);
            return result;
        }

        /// <summary>
        /// Always answers ok:true. Logging failures, including GetRawText on an Undefined args, are
        /// swallowed so diagnostics never produce an error reply.
        /// </summary>
        private object OnlineUiDiag(JsonElement args)
        {
            try
            {
                // Uses the first element when args is a non-empty array; otherwise it logs the
                // whole args text, for example an object sent directly.
                string raw = args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 ? args[0].GetRawText() : args.GetRawText();
                RuntimeSafety.LogOnlineLibrary("UI", raw);
            }
            catch { }
            return new { ok = true };
        }

        /// <summary>
        /// Same argument handling as OnlineUiDiag; the raw JSON text is handed to the package
        /// service, and the reply is ok:true even if that call throws.
        /// </summary>
        private object CoverDiag(JsonElement args)
        {
            try
            {
                string raw = args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 ? args[0].GetRawText() : args.GetRawText();
                _packages.CoverDiag(raw);
            }
            catch { }
            return new { ok = true };
        }

        /// <summary>
        /// The access check comes before the dialog, so a user without verified access is never
        /// asked to pick a folder.
        /// </summary>
        private async Task<object> DownloadExtraMaterials(WebView2 web, JsonElement item)
        {
            if (!_form.ProtectedAccessAllowed) return new { @ok = false, onlineRequired = true, message = "Online activation verification is required." };
            // The dialog is owned by the main form and disposed after the download finishes, since
            // the await sits inside the using block.
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Choose where to save Extra Materials", ShowNewFolderButton = true })
            {
                if (dlg.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
                return await _online.DownloadExtraMaterialsAsync(item, dlg.SelectedPath, delegate(object data) { PostEvent(web, "r2-progress", data); });
            }
        }

        /// <summary>
        /// Returns ok:false for an empty or nonexistent path before any process is started; a shell
        /// start failure is caught and reported as ok:false.
        /// </summary>
        private object OpenFolder(string folder)
        {
            if (!_form.ProtectedAccessAllowed) return new { @ok = false, onlineRequired = true, message = "Online activation verification is required." };
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new { ok = false, message = "Folder was not found." };
                ProcessStartInfo psi = new ProcessStartInfo();
                // With UseShellExecute, giving a directory path as the file name opens it in the
                // shell's default folder view.
                psi.FileName = folder;
                psi.UseShellExecute = true;
                Process.Start(psi);
                return new { ok = true };
            }
            catch { return new { ok = false, message = "Folder could not be opened." }; }
        }

        /// <summary>
        /// Not gated by the protected-access flag, so the page can send the user to fix the clock
        /// even while activation is blocked.
        /// </summary>
        private object OpenDateTimeSettings()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "control.exe";
                // Runs control.exe with the timedate.cpl applet, which opens the Windows Date and
                // Time dialog.
                psi.Arguments = "timedate.cpl";
                psi.UseShellExecute = true;
                Process.Start(psi);
                return new { ok = true };
            }
            catch { return new { ok = false, message = "Windows Date & Time settings could not be opened." }; }
        }

        /// <summary>
        /// Returns a bare true rather than an {ok} object, so the page must treat this result
        /// differently from the others.
        /// </summary>
        private object CopyDevice()
        {
            Clipboard.SetText(AppPaths.DeviceId());
            return true;
        }

        private object ListBooksAndWarm()
        {
            List<object> list = _packages.ListBooks();
            // Warming is started after the list is built, and its failures are ignored so the list
            // is still returned.
            try { _packages.WarmPrepareLikelyBooksBackground(list); } catch { }
            return list;
        }

        /// <summary>
        /// One dialog accepts all three package kinds; the chosen file's extension picks the
        /// importer.
        /// </summary>
        private object ImportPackage()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "CymeZo Packages (*.ppbook;*.ppgames;*.ppvpack)|*.ppbook;*.ppgames;*.ppvpack|CymeZo Books (*.ppbook)|*.ppbook|CymeZo Games (*.ppgames)|*.ppgames|CymeZo Video Packs (*.ppvpack)|*.ppvpack", Title = "Manual Install", CheckFileExists = true, Multiselect = false, RestoreDirectory = true })
            {
                if (dlg.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
                // Lower-casing lets ".PPBOOK" match. A name typed past the filter with another
                // extension reaches the unsupported message.
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                if (ext == ".ppbook") return _packages.ImportBook(dlg.FileName);
                if (ext == ".ppgames") return _packages.ImportGames(dlg.FileName);
                if (ext == ".ppvpack") return _packages.ImportVideoPack(dlg.FileName);
                return new { ok = false, message = "Unsupported CymeZo package type." };
            }
        }

        private object ImportBook()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "CymeZo Books (*.ppbook)|*.ppbook", Title = "Import .ppbook" })
            {
                if (dlg.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
                return _packages.ImportBook(dlg.FileName);
            }
        }

        private object ImportGames()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "CymeZo Games (*.ppgames)|*.ppgames", Title = "Import .ppgames" })
            {
                if (dlg.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
                return _packages.ImportGames(dlg.FileName);
            }
        }

        private object ImportVideos()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "CymeZo Video Packs (*.ppvpack)|*.ppvpack", Title = "Import .ppvpack" })
            {
                if (dlg.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
                return _packages.ImportVideoPack(dlg.FileName);
            }
        }

        /// <summary>
        /// Checks run in this order: missing id, book status, then access. Only after all three
        /// pass does it start the sync, extract the book and schedule the window.
        /// </summary>
        private async Task<object> OpenBookAsync(string bookId)
        {
            if (string.IsNullOrWhiteSpace(bookId)) return new { @ok = false, cancelled = true, message = "Book ID is missing." };
            // Completes at once, so everything below runs synchronously on the calling thread
            // before the reply is posted.
            await Task.CompletedTask;
            object status = _packages.Status(bookId);
            // Serialized with default options, so the substring test below depends on the status
            // object having a property named exactly "active".
            string statusText = JsonSerializer.Serialize(status);
            // The test matches the text "active":true in any letter case. For example, a status of
            // {active:false,...} returns cancelled with that status as the error.
            if (!statusText.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase)) return new { @ok = false, cancelled = true, error = status };
            // Either verified online access or active local access to this book is enough; only
            // when both are missing does the page see onlineRequired.
            if (!_form.ProtectedAccessAllowed && !_form.HasActiveLocalBookAccess(bookId)) return new { @ok = false, onlineRequired = true, message = "Online activation verification is required." };
            // Started before extraction so the network sync overlaps the file work; the throttle
            // may make this call do nothing.
            StartBackgroundOpenSync(bookId);
            string folder = _packages.ExtractBook(bookId);
            // BeginInvoke queues the window on the UI thread and returns at once, so the reply
            // reports deferred:true before the window appears.
            _form.BeginInvoke((Action)delegate { _form.OpenBookWindow(bookId, folder); });
            return new { ok = true, opened = true, deferred = true };
        }

        /// <summary>
        /// Null and serialization failures give false. An object with an ok property passes only
        /// when ok is JSON true, so "true" as a string fails. Anything without ok, such as a bare
        /// true, passes.
        /// </summary>
        private static bool BridgeResultOk(object value)
        {
            if (value == null) return false;
            try
            {
                using (JsonDocument doc = JsonSerializer.SerializeToDocument(value))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement okEl;
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out okEl)) return okEl.ValueKind == JsonValueKind.True;
                    // Reached for non-objects and for objects without ok; a bare true result is
                    // therefore counted as success.
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns at once; the sync runs as a fire-and-forget task, and its errors are only
        /// logged.
        /// </summary>
        private void StartBackgroundOpenSync(string bookId)
        {
            lock (_openSyncGate)
            {
                if (_backgroundOpenSyncInFlight) return;
                // For example, after a success at 12:00:00, opens until 12:00:19 are skipped and
                // one at 12:00:25 syncs again. The check uses TrustedTime rather than the local
                // clock.
                if (_lastOpenSyncSuccessUtc.HasValue && TrustedTime.UtcNow - _lastOpenSyncSuccessUtc.Value < TimeSpan.FromSeconds(20.0)) return;
                // The flag is set inside the same lock as the checks, so two opens arriving
                // together cannot both start a sync.
                _backgroundOpenSyncInFlight = true;
            }
            // Task.Run with an async delegate returns without waiting, so an exception here would
            // otherwise be lost; the try below catches and logs it.
            Task.Run(async delegate
            {
                try
                {
                    object result = await _online.SyncDeviceEntitlementsFromServerAsync(false);
                    // The timestamp moves only when the result passes BridgeResultOk, so a server
                    // answer with ok:false leaves the next open free to retry.
                    if (BridgeResultOk(result))
                    {
                        lock (_openSyncGate) { _lastOpenSyncSuccessUtc = TrustedTime.UtcNow; }
                        // Restrictions on already open books are applied on the UI thread. A
                        // BeginInvoke failure, such as when the form is gone, is ignored.
                        try { _form.BeginInvoke((Action)delegate { _form.EnforceRestrictedOpenBooksAfterBackgroundSync("open-background-sync"); }); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("OpenBackgroundSync", ex);
                }
                finally
                {
                    // Cleared in finally so an exception in the sync cannot leave the flag set and
                    // block every later sync.
                    lock (_openSyncGate) { _backgroundOpenSyncInFlight = false; }
                }
            });
        }

        /// <summary>
        /// Reads bookId and gameId as named properties, so args may be an object or an array
        /// holding that object.
        /// </summary>
        private object LaunchGame(JsonElement args)
        {
            if (!_form.ProtectedAccessAllowed) return new { @ok = false, onlineRequired = true, message = "Online activation verification is required." };
            return _packages.LaunchGame(GetProp(args, "bookId"), GetProp(args, "gameId"));
        }

        /// <summary>
        /// Rejects a missing book id before calling the package service; both spellings of the
        /// licence flag are accepted.
        /// </summary>
        private object RemoveBook(JsonElement args)
        {
            string id = GetProp(args, "bookId");
            if (string.IsNullOrWhiteSpace(id)) return new { ok = false, message = "Book ID is missing." };
            bool removeLicence = GetBoolProp(args, "removeLicence") || GetBoolProp(args, "removeLicense");
            return _packages.RemoveBook(id, removeLicence);
        }

        /// <summary>
        /// Returns an Undefined element when args is not an array or the index is past its end, so
        /// callers must handle that kind themselves.
        /// </summary>
        private static JsonElement GetArg(JsonElement args, int index)
        {
            try
            {
                if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > index) return args[index];
            }
            catch { }
            return default(JsonElement);
        }

        private static string GetStringArg(JsonElement args, int index)
        {
            // A JSON null gives "", but a number or object at this index makes GetString throw,
            // which HandleAsync turns into an ok:false reply.
            if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > index) return args[index].GetString() ?? "";
            return "";
        }

        /// <summary>
        /// Looks in the first array element if it is an object, then in args itself; for example
        /// [{"bookId":"b1"}] and {"bookId":"b1"} both give "b1".
        /// </summary>
        private static string GetProp(JsonElement args, string name)
        {
            JsonElement el;
            // Once the property is found, a non-string value throws from GetString rather than
            // falling through to the next lookup.
            if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 && args[0].ValueKind == JsonValueKind.Object && args[0].TryGetProperty(name, out el)) return el.GetString() ?? "";
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out el)) return el.GetString() ?? "";
            return "";
        }

        /// <summary>
        /// Accepts a JSON true or a string that bool.TryParse reads as true (any letter case);
        /// anything else, including a lookup error, gives false.
        /// </summary>
        private static bool GetBoolProp(JsonElement args, string name)
        {
            try
            {
                JsonElement el;
                if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 && args[0].ValueKind == JsonValueKind.Object && args[0].TryGetProperty(name, out el))
                    return el.ValueKind == JsonValueKind.True || (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out bool b) && b);
                if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out el))
                    return el.ValueKind == JsonValueKind.True || (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out bool b) && b);
            }
            catch { }
            return false;
        }

        private void PostEvent(WebView2 web, string eventName, object data)
        {
            string msg = JsonSerializer.Serialize(new { type = "event", @event = eventName, data = data }, _json);
            try { web.CoreWebView2.PostWebMessageAsJson(msg); }
            catch { }
        }

        /// <summary>
        /// Unlike PostEvent, this checks CoreWebView2 for null, ignores only the cancellations that
        /// RuntimeSafety counts as expected, and logs every other failure.
        /// </summary>
        private void Post(WebView2 web, object obj)
        {
            try
            {
                string json = JsonSerializer.Serialize(obj, _json);
                // When the WebView has no CoreWebView2, the reply is dropped and the page's
                // request gets no answer.
                if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex))
            {
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("Bridge.Post", ex);
            }
        }
    }
}

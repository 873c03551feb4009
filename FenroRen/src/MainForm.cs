/*
 * Hosts the reader's main WebView2 page and enforces an activation gate that decides whether book
 * and video windows may open or stay open. Results from OnlineService, from
 * VerifyActivationNowAsync or the silent 30-second refresh, are turned into shared state:
 * _securityReady, _activationLocked, _lastRestriction and _nextActivationCheckUtc, plus two files
 * in AppData that mark clock tampering and a maintenance-grace start. ScheduleNextActivationTimer
 * reads that state to re-arm a one-shot timer toward the next mandatory check, and
 * PostActivationCheckEvent reports each decision to the page with monitor details attached.
 * Monitoring starts only after the main page's first successful navigation. OpenBookWindow builds
 * per-book WebView2 windows that poll the gate and route offline audio and video to local content;
 * CloseProtectedContentWindows and CloseRestrictedOpenBooks tear them down when access ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen
{
    public sealed class MainForm : CymeZoFullscreenForm
    {
        /// <summary>
        /// PackageService is handed to both OnlineService and Bridge, so all three services work on
        /// one instance; each is created once in the constructor and never replaced.
        /// </summary>
        private readonly PackageService _packages;
        private readonly OnlineService _online;
        private readonly Bridge _bridge;
        /// <summary>
        /// _root is the application base directory; the ui folder, the bundled fixed WebView2
        /// runtime folder and PackageService are all located from it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// _web is the main reader page host. PostActivationCheckEvent sends every activation
        /// result to it, and every message it raises goes to Bridge.
        /// </summary>
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// _activationTimer is used as a one-shot: each tick stops it, and
        /// ScheduleNextActivationTimer re-arms it with the time left to _nextActivationCheckUtc,
        /// clamped to between 1 s and 1 h.
        /// </summary>
        private readonly System.Windows.Forms.Timer _activationTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// _licenceRefreshTimer drives the silent server refresh every 30 s and is only armed once
        /// monitoring has started and _securityReady is true.
        /// </summary>
        private readonly System.Windows.Forms.Timer _licenceRefreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Backing field of _activationLocked. It starts true, but ActivationLocked and
        /// ProtectedAccessAllowed also require _securityReady, which starts false, so until the
        /// first check finishes the page sees SecurityChecking rather than a lock.
        /// </summary>
        private bool _activationLockedRaw = true;
        /// <summary>
        /// Set once, by the first successful navigation of the main page; both schedulers return
        /// without arming their timer until it is true.
        /// </summary>
        private bool _activationMonitoringStarted;
        /// <summary>
        /// Single-flight flags: _activationCheckRunning brackets the server call in
        /// VerifyActivationNowAsync and _licenceRefreshRunning brackets the call in
        /// SilentLicenceRefreshFromServerAsync. Both are plain bools read and written without
        /// locking.
        /// </summary>
        private bool _activationCheckRunning;
        private bool _licenceRefreshRunning;
        /// <summary>
        /// One-shot permit for the _activationLocked setter: code that must really lock sets this
        /// to true first, and the next write of true consumes it.
        /// </summary>
        private bool _securityLockArmed;
        /// <summary>
        /// Parent of every book window's linked cancellation token. CloseProtectedContentWindows
        /// swaps in a fresh source and cancels the old one, so windows opened before the swap see
        /// cancellation and windows opened after it do not.
        /// </summary>
        private CancellationTokenSource _protectedContentCancellation = new CancellationTokenSource();
        /// <summary>
        /// False until a verification path decides the gate. While false the licence-refresh timer
        /// will not arm and HasActiveLocalBookAccess refuses every book.
        /// </summary>
        private bool _securityReady;
        /// <summary>
        /// DateTimeOffset.MinValue means no deadline. The activation timer treats it as overdue:
        /// the computed delay is negative and is raised to 1 s, and the tick's UtcNow &gt;= check
        /// passes.
        /// </summary>
        private DateTimeOffset _nextActivationCheckUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Short human-readable reason last shown to the page, such as "Online verification
        /// required" or "&lt;bookId&gt; revoked"; empty when nothing is restricted. The monitor
        /// shows the local restriction instead when this is empty.
        /// </summary>
        private string _lastRestriction = "";
        /// <summary>
        /// In-memory copy of the persisted grace start. Once loaded it is returned without reading
        /// the file again, and ClearServerMaintenanceGraceState resets it to null.
        /// </summary>
        private DateTimeOffset? _serverMaintenanceGraceStartedUtc;
        /// <summary>
        /// Set only when a silent refresh succeeded and the answer did not carry
        /// serverAnswered=false; shown to the page as lastLiveSyncAt.
        /// </summary>
        private DateTimeOffset? _lastLiveSyncUtc;
        private const int WM_CLOSE = 0x0010;
        private const int SW_HIDE = 0;
        /// <summary>
        /// Cached creation task for the shared book environment, read and replaced only while
        /// holding _bookWebView2EnvironmentGate.
        /// </summary>
        private Task<CoreWebView2Environment>? _bookWebView2EnvironmentTask;
        private readonly object _bookWebView2EnvironmentGate = new object();
        /// <summary>
        /// Marks that EnforceExpiredGraceImmediateLock has already closed windows and posted the
        /// grace-expired event; later calls only reassert the flags until grace is no longer
        /// expired, which resets this to false.
        /// </summary>
        private bool _graceExpiredLockActive;
        /// <summary>
        /// Registry of open book forms to their bookId, filled by OpenBookWindow and emptied by
        /// each form's FormClosed handler. Loops over it use a ToArray snapshot because closing a
        /// form runs that handler and removes entries while the loop is still going.
        /// </summary>
        private readonly Dictionary<Form, string> _openBookForms = new Dictionary<Form, string>();
        /// <summary>
        /// Holds 0 or 1 and is changed only with Interlocked: OpenBookWindow claims it with
        /// CompareExchange and the book form's Load resets it when setup ends, so a second open
        /// request in that time is dropped.
        /// </summary>
        private int _bookOpenInProgress;
        /// <summary>
        /// Repeats native and managed book-window closing every 300 ms until
        /// _bookWindowCloseSweepUntilUtc has passed, catching windows that appear after a gate
        /// decision.
        /// </summary>
        private readonly System.Windows.Forms.Timer _bookWindowCloseSweepTimer = new System.Windows.Forms.Timer();
        private DateTimeOffset _bookWindowCloseSweepUntilUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// Reads return the raw flag, and writes of false always unlock. A write of true only
        /// sticks when _securityLockArmed was set beforehand or the clock-tamper file exists;
        /// otherwise the setter logs LockSuppressedByPolicy and stores false. For example
        /// EnforceExpiredGraceImmediateLock writes true without arming, so with no clock file its
        /// window closing and event still happen but the stored flag ends up false.
        /// </summary>
        private bool _activationLocked
        {
            get { return _activationLockedRaw; }
            set
            {
                if (!value)
                {
                    // Clearing a lock never needs the clock-evidence guard.
                    _securityLockArmed = false;
                    _activationLockedRaw = false;
                    return;
                }

                // Setting the gate LOCKED is only applied when security evidence
                // armed _securityLockArmed or a persisted clock tamper lock exists.
                bool clockEvidenceAlreadyArmed = _securityLockArmed;
                try
                {
                    // A failing file check counts as no evidence, so the write of true is
                    // suppressed rather than applied.
                    clockEvidenceAlreadyArmed = clockEvidenceAlreadyArmed || IsClockTamperLockActive();
                }
                catch
                {
                }

                // The permit is spent on every locking write, applied or not, so each arming
                // covers exactly one write of true.
                _securityLockArmed = false;

                if (!clockEvidenceAlreadyArmed)
                {
                    RuntimeSafety.LogPolicy("LockSuppressedByPolicy",
                        "wasLocked=" + _activationLockedRaw + " | " + LocalLicenceSummaryForLog());
                    _activationLockedRaw = false;
                    return;
                }

                RuntimeSafety.LogPolicy("LockAppliedSecurity",
                    "wasLocked=" + _activationLockedRaw + " | " + LocalLicenceSummaryForLog());
                _activationLockedRaw = true;
            }
        }

        /// <summary>
        /// Only the file's existence matters to the gate; its text, a timestamp and a source label,
        /// is written for inspection and never read back here.
        /// </summary>
        private static string ClockTamperLockPath
        {
            get { return Path.Combine(AppPaths.AppData, ".clock_tamper_lock"); }
        }

        /// <summary>
        /// Book windows use one private, lazily-created environment.
        /// </summary>
        private Task<CoreWebView2Environment> GetBookWebView2EnvironmentAsync()
        {
            // The lock makes the warm-up task and any book window's Load share one creation task
            // rather than build two environments on the same user-data folder.
            lock (_bookWebView2EnvironmentGate)
            {
                if (_bookWebView2EnvironmentTask == null || _bookWebView2EnvironmentTask.IsFaulted)
                {
                    // The task is cached, not the result. A faulted task is replaced, so a later
                    // book open retries the creation.
                    _bookWebView2EnvironmentTask = CreateLegacyWebView2EnvironmentAsync("WebView2BookDataWin7");
                    try { RuntimeSafety.LogPerformance("OPEN_ENV_CACHE_CREATE_TASK", "folder=WebView2BookDataWin7"); } catch { }
                }

                return _bookWebView2EnvironmentTask;
            }
        }

        /// <summary>
        /// Creates the shared book environment in the background shortly after startup.
        /// </summary>
        private void WarmupBookWebView2EnvironmentBackground()
        {
            try
            {
                // Fire-and-forget on a thread-pool thread. Exceptions are handled inside the
                // lambda, so nothing needs to observe the discarded task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Creation starts about 1.2 s after this method is called; the elapsed
                        // time logged afterwards covers the creation alone.
                        await Task.Delay(1200).ConfigureAwait(false);
                        Stopwatch sw = Stopwatch.StartNew();
                        await GetBookWebView2EnvironmentAsync().ConfigureAwait(false);
                        try { RuntimeSafety.LogPerformance("OPEN_ENV_CACHE_READY", "elapsedMs=" + sw.ElapsedMilliseconds); } catch { }
                    }
                    catch (Exception ex)
                    {
                        try { RuntimeSafety.LogException("OpenBookEnvironmentWarmup", ex); } catch { }
                        lock (_bookWebView2EnvironmentGate)
                        {
                            // Allow a later book open to retry.
                            _bookWebView2EnvironmentTask = null;
                        }
                    }
                });
            }
            catch
            {
            }
        }


        private static bool IsClockTamperLockActive()
        {
            try
            {
                // A missing file, or any I/O error while checking, reads as no lock.
                return File.Exists(ClockTamperLockPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the AppData folder if needed and writes a UTC timestamp plus the source label,
        /// using "clock" when source is null. Write failures are swallowed, which is why every
        /// caller also sets the in-memory lock flags itself.
        /// </summary>
        private static void PersistClockTamperLock(string source)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                File.WriteAllText(ClockTamperLockPath, DateTimeOffset.UtcNow.ToString("O") + " | " + (source ?? "clock"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deleting the file is what releases the persisted clock gate on later runs; the in-memory
        /// flags are reset separately by the callers.
        /// </summary>
        private static void ClearClockTamperLock()
        {
            try
            {
                if (File.Exists(ClockTamperLockPath))
                {
                    File.Delete(ClockTamperLockPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Results arrive as anonymous objects, dictionaries or whatever OnlineService returns, so
        /// this helper and its siblings serialize to JSON and parse it back to read fields the same
        /// way. A reason or status that is not a JSON string makes GetString throw, which lands in
        /// the catch and returns false.
        /// </summary>
        private static bool IsClockProblemResult(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    string reason = root.TryGetProperty("reason", out JsonElement r) ? (r.GetString() ?? "") : "";
                    string status = root.TryGetProperty("status", out JsonElement s) ? (s.GetString() ?? "") : "";
                    // Case-insensitive matches: reason clockRollback, clockIncorrect or
                    // clockTamper, or status clockIncorrect. Example: {reason:"ClockRollback"}
                    // returns true, while {status:"clockRollback"} returns false because only
                    // clockIncorrect is checked on status.
                    return string.Equals(reason, "clockRollback", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "clockIncorrect", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "clockTamper", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(status, "clockIncorrect", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Win32 user32 imports used to find this process's book windows by title, bring one to the
        /// front, and hide or close them, including top-level windows that are not tracked as
        /// WinForms forms.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static string GetWindowTitle(IntPtr hWnd)
        {
            try
            {
                // Titles longer than the 512-character buffer come back cut short. An exception
                // yields an empty title, which the enumerator skips.
                var sb = new System.Text.StringBuilder(512);
                GetWindowText(hWnd, sb, sb.Capacity);
                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects every top-level window of this process whose title contains "CymeZo Book"
        /// (optionally also the book id).
        /// </summary>
        private static IEnumerable<IntPtr> EnumerateCurrentProcessBookWindows(string? bookId = null)
        {
            // EnumWindows calls the callback synchronously for each top-level window before it
            // returns, so the list is complete when this method returns it.
            var matches = new List<IntPtr>();
            try
            {
                // Book windows are direct top-level HTML hosts. Do not rely on
                // Process.MainWindowHandle alone because an owned/secondary form
                // or a hidden non-fullscreen window can miss that shortcut.
                EnumWindows(delegate (IntPtr hWnd, IntPtr lParam)
                {
                    try
                    {
                        string title = GetWindowTitle(hWnd);
                        if (string.IsNullOrWhiteSpace(title)) return true;
                        // The cheap title test runs first; the process-id lookup only happens for
                        // windows whose title contains the book marker text.
                        if (!title.Contains("CymeZo Book")) return true;
                        GetWindowThreadProcessId(hWnd, out uint processId);
                        // Windows of other processes that happen to carry the same title text are
                        // left alone.
                        if (processId != (uint)Process.GetCurrentProcess().Id) return true;
                        // With a bookId the title must also contain it as a case-insensitive
                        // substring, so bookId "b1" also matches a window titled for "b12".
                        if (!string.IsNullOrWhiteSpace(bookId) && title.IndexOf(bookId!, StringComparison.OrdinalIgnoreCase) < 0) return true;
                        matches.Add(hWnd);
                    }
                    catch
                    {
                    }
                    // Returning true keeps EnumWindows walking the remaining windows, including
                    // after an error on one of them.
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }
            return matches;
        }

        /// <summary>
        /// Closes matching native windows without going through WinForms: each is hidden, WM_CLOSE
        /// is queued with PostMessage, and WM_CLOSE is also delivered with SendMessage, which waits
        /// until the window has handled it. A null bookId closes every book window of this process.
        /// </summary>
        private static void CloseNativeBookWindows(string? bookId = null)
        {
            try
            {
                foreach (IntPtr hWnd in EnumerateCurrentProcessBookWindows(bookId))
                {
                    try { ShowWindow(hWnd, SW_HIDE); } catch { }
                    try { PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
                    try { SendMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when a window for this book already exists, after trying to restore and
        /// focus it; activation errors are swallowed and still count as found. Tracked forms must
        /// match bookId exactly, ignoring case; only when none does is a native window searched by
        /// title substring.
        /// </summary>
        private bool TryActivateExistingBookWindow(string bookId)
        {
            try
            {
                foreach (KeyValuePair<Form, string> kv in _openBookForms.ToArray())
                {
                    Form form = kv.Key;
                    // Disposed forms still in the registry are pruned during the scan.
                    if (form == null || form.IsDisposed)
                    {
                        try { _openBookForms.Remove(form); } catch { }
                        continue;
                    }
                    if (!string.Equals(kv.Value, bookId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        if (form.WindowState == FormWindowState.Minimized)
                        {
                            form.WindowState = FormWindowState.Normal;
                        }
                        form.Show();
                        form.BringToFront();
                        form.Activate();
                    }
                    catch
                    {
                    }
                    return true;
                }

                IntPtr nativeHwnd = EnumerateCurrentProcessBookWindows(bookId).FirstOrDefault();
                if (nativeHwnd != IntPtr.Zero)
                {
                    try { SetForegroundWindow(nativeHwnd); } catch { }
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }


        /// <summary>
        /// True while a protected control/webview must be withheld until the
        /// security checker has completed at least once. This deliberately stays
        /// separate from "license blocked": the first startup check must finish
        /// before My Books/book controls become reachable.
        /// </summary>
        public bool ActivationLocked { get { return _securityReady && _activationLocked; } }
        /// <summary>
        /// SecurityChecking stays true until a verification path sets _securityReady.
        /// ProtectedAccessAllowed needs both a finished check and an open gate, so before the first
        /// check it reads false even though ActivationLocked also reads false.
        /// </summary>
        public bool SecurityChecking { get { return !_securityReady; } }
        public bool ProtectedAccessAllowed { get { return _securityReady && !_activationLocked; } }

        /// <summary>
        /// Per-book access used when ProtectedAccessAllowed is false. It needs a finished security
        /// check, a package Status with active=true, and a _lastRestriction that contains neither
        /// "clock" nor "blocked", ignoring case. Example: after CloseRestrictedOpenBooks sets "b2
        /// revoked", book b1 with an active licence still passes. Any error returns false.
        /// </summary>
        public bool HasActiveLocalBookAccess(string bookId)
        {
            try
            {
                if (!_securityReady)
                {
                    return false;
                }
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(_packages.Status(bookId))))
                {
                    JsonElement root = doc.RootElement;
                    if (!(root.TryGetProperty("active", out JsonElement activeElement) && activeElement.ValueKind == JsonValueKind.True))
                    {
                        return false;
                    }
                    string reason = (_lastRestriction ?? "").ToLowerInvariant();
                    if (reason.Contains("clock") || reason.Contains("blocked"))
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool HasAnyActiveLocalLicence()
        {
            try
            {
                // An error while reading targets counts as no active licence, which sends callers
                // into their no-licence branches.
                return _packages.ActivationVerificationTargets().Any(t => t.Active);
            }
            catch
            {
                return false;
            }
        }

        private bool HasInstalledProtectedBooks()
        {
            try
            {
                return _packages.HasInstalledProtectedBooks();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Success-shaped result for a device with no installed protected book; the caller clears
        /// grace and unlocks before posting it.
        /// </summary>
        private object BuildNoInstalledBooksAllowedResult(string source)
        {
            return new
            {
                ok = true,
                verified = true,
                activated = true,
                shouldShowInMyBooks = true,
                reason = "noInstalledBooks",
                source = source,
                checkedAt = TrustedTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Compared with the no-installed-books result, this sets shouldShowInMyBooks false, adds
        /// readerUsable true and carries an error text the page can display.
        /// </summary>
        private object BuildNoActiveLocalLicenceAllowedResult(string source)
        {
            // A corrupt/stale licence cache is not the same as "no book exists".
            // Do not let one bad book make the whole app useless or block another
            // book. The main window remains usable while book-level activation
            // remains enforced when Read/Watch/Offline Activation is used.
            return new
            {
                ok = true,
                verified = true,
                activated = true,
                shouldShowInMyBooks = false,
                readerUsable = true,
                reason = "noActiveLocalLicence",
                source = source,
                checkedAt = TrustedTime.UtcNow.ToString("o"),
                error = "No active local licence is available. The Reader remains open; activate this book or reconnect so the server can restore a valid licence."
            };
        }
        /// <summary>
        /// Here restricted counts every inactive target, while CurrentLicenseCountsForMonitor
        /// counts only expired or revoked ones. With targets active, expired and notActivated this
        /// returns "active=1; restricted=2; total=3" while the monitor reports one restricted
        /// licence.
        /// </summary>
        private string LocalLicenceSummaryForLog()
        {
            try
            {
                List<ActivationVerificationTarget> targets = _packages.ActivationVerificationTargets();
                int active = targets.Count(t => t.Active);
                int restricted = targets.Count - active;
                return "active=" + active + "; restricted=" + restricted + "; total=" + targets.Count;
            }
            catch (Exception ex)
            {
                return "summary-error=" + ex.Message;
            }
        }
        /// <summary>
        /// Returns true after clearing the grace marker when one exists, at least one licence is
        /// active, and the last mandatory server check is more than 5 s after the grace start.
        /// Example: grace started 10:00:00; a mandatory check at 10:00:04 keeps the marker, one at
        /// 10:00:06 clears it and empties _lastRestriction.
        /// </summary>
        private bool ClearStaleServerMaintenanceGraceIfRecovered(string source)
        {
            try
            {
                DateTimeOffset? graceStart = LoadServerMaintenanceGraceStart();
                if (!graceStart.HasValue)
                {
                    return false;
                }

                // Maintenance grace is only valid while the server/license refresh is genuinely
                // unavailable. A stale persisted maintenance-grace value must not survive a
                // later successful mandatory server check while active licences remain.
                if (!HasAnyActiveLocalLicence())
                {
                    return false;
                }

                DateTimeOffset? lastMandatory = TrustedTime.LastMandatoryServerCheckUtc;
                if (lastMandatory.HasValue && lastMandatory.Value.ToUniversalTime() > graceStart.Value.ToUniversalTime().AddSeconds(5))
                {
                    RuntimeSafety.LogEvent(
                        "ClearStaleGrace",
                        source + " | graceStart=" + graceStart.Value.ToString("O") + " | lastMandatory=" + lastMandatory.Value.ToString("O") + " | " + LocalLicenceSummaryForLog());
                    ClearServerMaintenanceGraceState();
                    _lastRestriction = string.Empty;
                    return true;
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ClearStaleServerMaintenanceGraceIfRecovered", ex);
            }
            return false;
        }

        /// <summary>
        /// Only acts on a grace that has already expired. It needs an active local licence and a
        /// positive reachability probe, then clears the marker, unlocks, and re-anchors the next
        /// deadline on the last mandatory check. A grace still running, or none at all, returns
        /// false with nothing changed.
        /// </summary>
        private async Task<bool> ClearExpiredGraceIfConnectivityRecoveredAsync(string source)
        {
            // The local grace marker has expired, but the activation server is
            // reachable again. Clear maintenance grace only when licences remain
            // locally active.
            try
            {
                DateTimeOffset? graceUntil = CurrentServerMaintenanceGraceUntil();
                if (!graceUntil.HasValue || TrustedTime.UtcNow <= graceUntil.Value)
                {
                    return false;
                }
                if (!HasAnyActiveLocalLicence())
                {
                    return false;
                }
                if (!await HasIndependentInternetConnectivityAsync())
                {
                    return false;
                }

                RuntimeSafety.LogEvent(
                    "ClearExpiredGraceAfterConnectivityRecovered",
                    source + " | graceUntil=" + graceUntil.Value.ToString("O") + " | " + LocalLicenceSummaryForLog());
                ClearServerMaintenanceGraceState();
                _activationLocked = false;
                _securityReady = true;
                _lastRestriction = string.Empty;
                RefreshNextActivationCheckFromLastMandatory("silent-sync-ok");
                return true;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ClearExpiredGraceIfConnectivityRecovered", ex);
                return false;
            }
        }

        /// <summary>
        /// Probe failures are logged and read as unreachable, so recovery is skipped instead of the
        /// exception reaching the caller.
        /// </summary>
        private async Task<bool> HasIndependentInternetConnectivityAsync()
        {
            try
            {
                return await _online.IsActivationServerReachableForRecoveryAsync();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("HasIndependentInternetConnectivityAsync", ex);
                return false;
            }
        }

        /// <summary>
        /// Only builds the result and sets _lastRestriction; lock flags, window closing and event
        /// posting stay with the caller.
        /// </summary>
        private object BuildGraceExpiredResult(string source)
        {
            RuntimeSafety.LogEvent(
                "GraceExpiredResult",
                source + " | " + LocalLicenceSummaryForLog());

            // Do not ask the server again from here; the caller owns retry/scheduling policy.
            _lastRestriction = "Online verification required";
            return new
            {
                ok = false,
                verified = false,
                reason = "graceExpired",
                error = "Online verification is required to continue.",
                source = source
            };
        }

        /// <summary>
        /// Expired means trusted now is past the start plus the configured grace length. Example:
        /// with a grace of 3,600,000 ms and a start at 09:00 UTC this turns true after 10:00 UTC.
        /// No marker means not expired.
        /// </summary>
        private bool IsServerMaintenanceGraceExpired()
        {
            try
            {
                DateTimeOffset? graceStart = LoadServerMaintenanceGraceStart();
                if (!graceStart.HasValue)
                {
                    return false;
                }

                DateTimeOffset until = graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
                return TrustedTime.UtcNow > until;
            }
            catch
            {
                // Never convert a corrupt/absent marker into a blanket expiry.
                return false;
            }
        }

        /// <summary>
        /// Returns the grace end time, start plus the configured length, or null when there is no
        /// marker or reading it fails.
        /// </summary>
        private DateTimeOffset? CurrentServerMaintenanceGraceUntil()
        {
            try
            {
                DateTimeOffset? graceStart = LoadServerMaintenanceGraceStart();
                return graceStart == null
                    ? (DateTimeOffset?)null
                    : graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A cheap OS check comes first: with no network interface available it returns false
        /// without contacting the server. If that check itself throws, the server probe below still
        /// decides.
        /// </summary>
        private async Task<bool> IsActivationServerReachableAtMandatoryDeadlineAsync()
        {
            try
            {
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                // The fast probe is given 1200 as its limit; any exception counts as unreachable.
                return await _online.IsActivationServerReachableFastAsync(1200);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used when the mandatory deadline arrives with active licences but no reachable server.
        /// It removes any grace marker so no grace period is started, sets the lock flags, closes
        /// managed and native book windows, brings the main window out of fullscreen to the front,
        /// and posts a graceExpired event to the page.
        /// </summary>
        private void ForceMandatoryDeadlineOfflineLock(string source)
        {
            try
            {
                RuntimeSafety.LogEvent(
                    "MandatoryDeadlineOfflineImmediateLock",
                    source + " | " + LocalLicenceSummaryForLog());

                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = true;
                _lastRestriction = "Online verification required";
                // MinValue clears the deadline, so a later unlocked scheduling pass reads it as
                // overdue.
                _nextActivationCheckUtc = DateTimeOffset.MinValue;

                CloseProtectedContentWindows();
                CloseNativeBookWindows();

                try
                {
                    if (IsFullScreen)
                    {
                        SetFullScreen(false);
                    }
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }

                PostActivationCheckEvent(new
                {
                    ok = false,
                    verified = false,
                    reason = "graceExpired",
                    error = "Online verification is required to continue.",
                    source = source
                });
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ForceMandatoryDeadlineOfflineLock", ex);
            }
        }

        /// <summary>
        /// Returns true whenever the grace marker has expired, and callers stop their own work on
        /// true. A stale marker is cleared first, so a device that has since passed a mandatory
        /// check is not locked. The first expired call closes windows, restores the main window and
        /// posts graceExpired; repeated calls only reassert the flags.
        /// </summary>
        private bool EnforceExpiredGraceImmediateLock(string source)
        {
            try
            {
                ClearStaleServerMaintenanceGraceIfRecovered(source);
                if (!IsServerMaintenanceGraceExpired())
                {
                    _graceExpiredLockActive = false;
                    return false;
                }

                if (_graceExpiredLockActive)
                {
                    _securityReady = true;
                    _activationLocked = true;
                    _lastRestriction = "Online verification required";
                    return true;
                }

                _graceExpiredLockActive = true;
                RuntimeSafety.LogEvent(
                    "GraceExpiredLock",
                    source + " | " + LocalLicenceSummaryForLog());

                // Do not call _packages.DeleteUnsafeLocalLicenceCache() here.
                // Protected windows are closed, but local licence rows are kept.
                _securityReady = true;
                _activationLocked = true;
                _lastRestriction = "Online verification required";

                CloseProtectedContentWindows();

                try
                {
                    if (IsFullScreen)
                    {
                        SetFullScreen(false);
                    }
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }

                PostActivationCheckEvent(new
                {
                    ok = false,
                    verified = false,
                    reason = "graceExpired",
                    error = "Online verification is required to continue.",
                    source = source
                });
                return true;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("EnforceExpiredGraceImmediateLock", ex);
                return false;
            }
        }


        /// <summary>
        /// Walks the activation targets once. Restricted counts only inactive targets whose trimmed
        /// reason is expired or revoked; other inactive ones count only toward the total.
        /// firstRestriction is the first such target as "&lt;TargetId&gt; &lt;reason
        /// lowercased&gt;", for example "b7 expired", or "license expired" when the id is blank. An
        /// error mid-loop returns the partial counts.
        /// </summary>
        private (int totalLicenses,int activeLicenses,int restrictedLicenses,string firstRestriction) CurrentLicenseCountsForMonitor()
        {
            int total = 0, active = 0, restricted = 0;
            string first = "";
            try
            {
                foreach (ActivationVerificationTarget target in _packages.ActivationVerificationTargets())
                {
                    total++;
                    if (target.Active)
                    {
                        active++;
                    }
                    else
                    {
                        string reason = string.IsNullOrWhiteSpace(target.Reason) ? "" : target.Reason.Trim();
                        bool isRestricted = string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase);
                        if (isRestricted)
                        {
                            restricted++;
                            string label = string.IsNullOrWhiteSpace(target.TargetId) ? "license" : target.TargetId;
                            if (string.IsNullOrWhiteSpace(first))
                            {
                                first = label + " " + reason.ToLowerInvariant();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return (total, active, restricted, first);
        }

        /// <summary>
        /// App-wide block means reason blocked or deviceBlocked, or status blocked, compared
        /// ignoring case. In VerifyActivationNowAsync such a result skips the book-level-only
        /// branch and arms the lock.
        /// </summary>
        private static bool IsAppWideBlockedResult(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    string reason = root.TryGetProperty("reason", out JsonElement r) ? (r.GetString() ?? "") : "";
                    string status = root.TryGetProperty("status", out JsonElement s) ? (s.GetString() ?? "") : "";
                    return string.Equals(reason, "blocked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(status, "blocked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "deviceBlocked", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The reason is trimmed and lowercased before comparing, so "NoCurrentServerActivation"
        /// matches nocurrentserveractivation. A missing or blank reason returns false.
        /// </summary>
        private bool IsBookLevelOnlyRestrictionResult(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    string reason = root.TryGetProperty("reason", out JsonElement r) ? (r.GetString() ?? "") : "";
                    reason = reason.Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(reason))
                    {
                        return false;
                    }

                    // These reasons are restrictions of a specific license/book.
                    // They must not hard-close the whole reader or disable My Books.
                    return reason == "revoked"
                        || reason == "expired"
                        || reason == "nocurrentserveractivation"
                        || reason == "servermissing"
                        || reason == "notactivated"
                        || reason == "invalid"
                        || reason == "localinvalid"
                        || reason == "wrongdevice"
                        || reason == "wrongbook"
                        || reason == "needsonlineverification";
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks reason and status after trimming and lowercasing; any other failure, including
        /// verified=false on its own, returns false.
        /// </summary>
        private static bool IsExplicitServerRevokedOrExpiredResult(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    string reason = root.TryGetProperty("reason", out JsonElement r) ? (r.GetString() ?? "") : "";
                    string status = root.TryGetProperty("status", out JsonElement s) ? (s.GetString() ?? "") : "";
                    reason = reason.Trim().ToLowerInvariant();
                    status = status.Trim().ToLowerInvariant();

                    // This is intentionally narrower than "verified=false".
                    return reason == "revoked"
                        || reason == "expired"
                        || status == "revoked"
                        || status == "expired";
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports a restriction only when every licence is inactive and at least one is expired or
        /// revoked. Example: two targets, both inactive, the first being "b3" expired, give "b3
        /// expired"; if either were active the result is empty.
        /// </summary>
        private string CurrentLocalRestrictionForMonitor()
        {
            var counts = CurrentLicenseCountsForMonitor();
            if (counts.totalLicenses > 0 && counts.activeLicenses == 0 && !string.IsNullOrWhiteSpace(counts.firstRestriction))
            {
                return counts.firstRestriction;
            }
            return "";
        }

        /// <summary>
        /// Picks the first case that applies: a restriction with no active licence, any grace
        /// marker, a running check, restricted licences alongside active ones, an open gate, and
        /// finally the blocked wording.
        /// </summary>
        private string CurrentMonitorPhase()
        {
            var counts = CurrentLicenseCountsForMonitor();
            string restriction = CurrentLocalRestrictionForMonitor();
            if (!string.IsNullOrWhiteSpace(restriction))
            {
                return "Locked: " + restriction;
            }

            DateTimeOffset? graceStart = LoadServerMaintenanceGraceStart();
            if (graceStart.HasValue)
            {
                var graceUntil = graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
                bool expired = TrustedTime.UtcNow > graceUntil;
                // Never display server-maintenance grace wording.
                return expired ? "Online verification required" : "Online verification required";
            }

            if (_activationCheckRunning)
            {
                return "Checking activation...";
            }

            if (counts.totalLicenses > 0 && counts.restrictedLicenses > 0)
            {
                return "Monitoring active licenses; restricted licenses: " + counts.restrictedLicenses;
            }

            if (!_activationLocked)
            {
                return "Waiting next mandatory check";
            }

            return "Activation gate / blocked";
        }

        /// <summary>
        /// Public snapshot for the page. Reading it can move _nextActivationCheckUtc when active
        /// licences exist, because the clamp repairs an out-of-range deadline. nextMandatoryCheckAt
        /// is null without active licences or without a deadline, and activationLocked reads false
        /// while a check is running.
        /// </summary>
        public object CurrentLicenseMonitor()
        {
            DateTimeOffset now = TrustedTime.UtcNow;
            DateTimeOffset? graceStart = LoadServerMaintenanceGraceStart();
            var counts = CurrentLicenseCountsForMonitor();
            if (counts.activeLicenses > 0)
            {
                ClampNextActivationCheckAfterTrustedServerCheck("monitor-read");
            }
            string nowText = now.ToString("o");
            string lastServerCheckText = TrustedTime.LastMandatoryServerCheckUtc?.ToString("o");
            string lastLiveSyncText = _lastLiveSyncUtc?.ToString("o");
            string lastServerContactText = TrustedTime.LastServerUtc?.ToString("o");
            string nextCheckText = counts.activeLicenses > 0
                ? (_nextActivationCheckUtc == DateTimeOffset.MinValue ? null : _nextActivationCheckUtc.ToString("o"))
                : null;
            long mandatoryIntervalMs = BuildSettings.ActivationCheckIntervalMilliseconds;
            int liveSyncIntervalMs = 30000;
            long graceMs = BuildSettings.ActivationServerMaintenanceGraceMilliseconds;
            string graceStartedText = graceStart?.ToString("o");
            string graceUntilText = graceStart == null ? null : graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds).ToString("o");

            string phase = CurrentMonitorPhase();

            return new
            {
                build = "win7-v2.8.375w",
                phase = phase,
                checkedAt = nowText,
                lastMandatoryServerCheckAt = lastServerCheckText,
                lastLiveSyncAt = lastLiveSyncText,
                lastServerContactAt = lastServerContactText,
                nextMandatoryCheckAt = nextCheckText,
                mandatoryIntervalMs = mandatoryIntervalMs,
                liveSyncIntervalMs = liveSyncIntervalMs,
                graceMs = graceMs,
                graceStartedAt = graceStartedText,
                graceUntil = graceUntilText,
                activationChecking = _activationCheckRunning,
                activationLocked = (!_activationCheckRunning && _activationLocked),
                licenseCount = counts.totalLicenses,
                activeLicenseCount = counts.activeLicenses,
                restrictedLicenseCount = counts.restrictedLicenses,
                lastRestriction = string.IsNullOrWhiteSpace(_lastRestriction) ? CurrentLocalRestrictionForMonitor() : _lastRestriction
            };
        }

        /// <summary>
        /// Sets the window size, builds the services, starts cleanup of earlier runtime sessions,
        /// and wires the three timers and the form events. No activation work runs here; it begins
        /// in InitAsync and the first successful navigation.
        /// </summary>
        public MainForm()
        {
            Text = "CymeZo Reader WebView2 WIN7 Legacy v2.8.375w";
            Width = 1100;
            Height = 760;
            MinimumSize = new Size(900, 650);

            // Services are created in dependency order: PackageService first, then OnlineService
            // and Bridge, which both take it.
            _root = AppDomain.CurrentDomain.BaseDirectory;
            _packages = new PackageService(_root);
            // Removal of what earlier runtime sessions left starts in the background before the
            // other services are built; it is not awaited.
            _packages.CleanupRuntimeSessionsBackground();
            _online = new OnlineService(_root, _packages);
            _bridge = new Bridge(this, _packages, _online);

            // The main WebView2 fills the form. Its CoreWebView2 only exists after InitAsync, so
            // earlier event posts to the page are skipped.
            Controls.Add(_web);
            _activationTimer.Interval = 1000;
            // Self-scheduling one-shot timer: each tick schedules the next one
            // from the exact remaining time to the mandatory verification.
            _activationTimer.Tick += async (_, _) =>
            {
                // Stopping first keeps a slow awaited tick from overlapping the next one; the
                // finally block re-arms the timer whatever happened in between.
                _activationTimer.Stop();
                try
                {
                    // An expired grace locks and ends this tick without any server call.
                    if (EnforceExpiredGraceImmediateLock("activation-timer"))
                    {
                        return;
                    }
                    // TrustedTime rather than the system clock decides whether the deadline has
                    // passed.
                    if (TrustedTime.UtcNow >= _nextActivationCheckUtc)
                    {
                        RuntimeSafety.LogException("PeriodicActivationDue", new InvalidOperationException("Periodic activation deadline reached; online verification is required."));
                        // With active licences and no reachable server at the deadline, the app
                        // locks at once instead of running a full verification. Without active
                        // licences the verification runs and takes its own no-licence branches.
                        if (HasAnyActiveLocalLicence() && !await IsActivationServerReachableAtMandatoryDeadlineAsync())
                        {
                            ForceMandatoryDeadlineOfflineLock("activation-timer-server-unreachable");
                            return;
                        }
                        await VerifyActivationNowAsync(false);
                    }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("ActivationTimer", ex);
                }
                finally
                {
                    ScheduleNextActivationTimer();
                }
            };

            // Runs only while a sweep window is open: it closes native book windows and every open
            // form whose title contains the book marker, then stops once the window has passed.
            _bookWindowCloseSweepTimer.Interval = 300;
            _bookWindowCloseSweepTimer.Tick += (_, _) =>
            {
                try
                {
                    CloseNativeBookWindows();
                    foreach (Form existing in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        try
                        {
                            // Managed forms are matched by the same "CymeZo Book" title text as
                            // native windows.
                            if (existing != null && !existing.IsDisposed && (existing.Text ?? string.Empty).Contains("CymeZo Book"))
                            {
                                existing.Hide();
                                existing.Close();
                                // Close normally disposes a shown form; Dispose covers a form that
                                // Close left undisposed.
                                if (!existing.IsDisposed) existing.Dispose();
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The stop check comes after the closing work, so the last tick inside the
                    // window still closes windows.
                    if (TrustedTime.UtcNow > _bookWindowCloseSweepUntilUtc)
                    {
                        _bookWindowCloseSweepTimer.Stop();
                    }
                }
                catch
                {
                }
            };

            // Fires every 30 s while _securityReady is true. ScheduleLicenceRefreshTimer runs in
            // finally, and it leaves the timer stopped when monitoring has not started or the form
            // is being disposed.
            _licenceRefreshTimer.Interval = 30000;
            _licenceRefreshTimer.Tick += async (_, _) =>
            {
                try
                {
                    if (IsServerMaintenanceGraceExpired())
                    {
                        // Do not leave a book in the UI while its grace is over.
                        // First retry the mandatory verification; if grace is still
                        // expired afterwards, apply the local expiry enforcement.
                        RuntimeSafety.LogEvent(
                            "Win7GraceExpiredMandatoryRecoveryAttempt",
                            LocalLicenceSummaryForLog());

                        // A full verification rather than the silent refresh, so a reachable
                        // server can clear the marker before any lock is applied.
                        await VerifyActivationNowAsync(false);

                        if (!IsServerMaintenanceGraceExpired())
                        {
                            RuntimeSafety.LogEvent(
                                "Win7GraceExpiredMandatoryRecoveryCleared",
                                LocalLicenceSummaryForLog());
                            return;
                        }

                        EnforceExpiredGraceImmediateLock("licence-refresh-timer-post-mandatory-recovery");
                        return;
                    }
                    // Normal case: a silent refresh, then a re-check in case the marker is still
                    // present and now expired.
                    await SilentLicenceRefreshFromServerAsync();
                    if (IsServerMaintenanceGraceExpired())
                    {
                        EnforceExpiredGraceImmediateLock("licence-refresh-timer-post-sync");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("LicenceRefreshTimer", ex);
                }
                finally
                {
                    ScheduleLicenceRefreshTimer();
                }
            };
            // Stops the timers and cancels the shared content token. The cancellation flows to
            // each open book window's linked token, and its guard closes that window on its next
            // tick.
            FormClosed += (_, _) =>
            {
                try
                {
                    _activationTimer.Stop();
                    _activationTimer.Dispose();
                }
                catch
                {
                }
                try
                {
                    _licenceRefreshTimer.Stop();
                    _licenceRefreshTimer.Dispose();
                }
                catch
                {
                }
                try
                {
                    _protectedContentCancellation.Cancel();
                    _protectedContentCancellation.Dispose();
                }
                catch
                {
                }
            };

            // InitAsync shows its own message for WebView2 start failures; this catch covers
            // anything it lets escape.
            Load += async (_, _) =>
            {
                try
                {
                    await InitAsync();
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("MainForm.InitAsync", ex);
                    MessageBox.Show(this, "CymeZo Reader could not start. Please close and reopen the Reader.", "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }


        /// <summary>
        /// Uses the later of the last mandatory check and the last server contact, else whichever
        /// exists, else now. An anchor more than 5 minutes ahead, or more than 3700 days back,
        /// falls back to now. Example: last mandatory 08:00 and last server contact 08:30 give
        /// 08:30.
        /// </summary>
        private DateTimeOffset SafeMandatoryAnchorUtc()
        {
            DateTimeOffset now = TrustedTime.UtcNow;
            DateTimeOffset? lastMandatory = TrustedTime.LastMandatoryServerCheckUtc;
            DateTimeOffset? lastServer = TrustedTime.LastServerUtc;
            DateTimeOffset candidate;
            if (lastMandatory.HasValue && lastServer.HasValue)
            {
                candidate = lastServer.Value > lastMandatory.Value ? lastServer.Value : lastMandatory.Value;
            }
            else
            {
                candidate = lastMandatory ?? lastServer ?? now;
            }

            if (candidate > now.AddMinutes(5.0) || candidate < now.AddDays(-3700.0))
            {
                candidate = now;
            }

            return candidate;
        }

        /// <summary>
        /// Same range guard as SafeMandatoryAnchorUtc, but anchored only on the last server
        /// contact.
        /// </summary>
        private DateTimeOffset SafeLastServerAnchorUtc()
        {
            DateTimeOffset now = TrustedTime.UtcNow;
            DateTimeOffset candidate = TrustedTime.LastServerUtc ?? now;

            if (candidate > now.AddMinutes(5.0) || candidate < now.AddDays(-3700.0))
            {
                candidate = now;
            }

            return candidate;
        }

        /// <summary>
        /// Sets the deadline to anchor plus the interval, capped at now plus the interval. Example:
        /// with a 6 h interval, anchor 08:00 and now 09:00 give 14:00; an anchor 3 minutes in the
        /// future would give a time past now + 6 h and is capped there. On error it starts a full
        /// interval from now.
        /// </summary>
        private void RefreshNextActivationCheckFromLastMandatory(string source)
        {
            try
            {
                DateTimeOffset anchorUtc = SafeMandatoryAnchorUtc();
                DateTimeOffset now = TrustedTime.UtcNow;
                long intervalMs = BuildSettings.ActivationCheckIntervalMilliseconds;
                _nextActivationCheckUtc = anchorUtc.AddMilliseconds(intervalMs);

                DateTimeOffset latestAllowed = now.AddMilliseconds(intervalMs);
                if (_nextActivationCheckUtc > latestAllowed)
                {
                    _nextActivationCheckUtc = latestAllowed;
                }

                RuntimeSafety.LogEvent(
                    "MandatoryTimerPreserved",
                    source + " | anchor=" + anchorUtc.ToString("O") + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
            }
            catch
            {
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Starts a full window from the last server contact, used when the first active licence
        /// appears; the same cap at now plus one interval applies.
        /// </summary>
        private void StartFreshMandatoryWindowFromLastServer(string source)
        {
            try
            {
                DateTimeOffset anchorUtc = SafeLastServerAnchorUtc();
                DateTimeOffset now = TrustedTime.UtcNow;
                long intervalMs = BuildSettings.ActivationCheckIntervalMilliseconds;
                _nextActivationCheckUtc = anchorUtc.AddMilliseconds(intervalMs);

                DateTimeOffset latestAllowed = now.AddMilliseconds(intervalMs);
                if (_nextActivationCheckUtc > latestAllowed)
                {
                    _nextActivationCheckUtc = latestAllowed;
                }

                RuntimeSafety.LogEvent(
                    "MandatoryTimerStartedFromServerSync",
                    source + " | anchor=" + anchorUtc.ToString("O") + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
            }
            catch
            {
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// A valid deadline lies between now minus 5 minutes and now plus one interval. A missing
        /// or out-of-range value is rebuilt from the safe anchor and, if that is still outside, set
        /// to now plus one interval. A non-positive interval leaves the deadline alone. Example: 6
        /// h interval and a deadline two days away counts as broken and is reset.
        /// </summary>
        private void ClampNextActivationCheckAfterTrustedServerCheck(string source)
        {
            // If the next mandatory deadline is missing or outside the normal
            // window, force it back into current trusted time + the interval.
            try
            {
                DateTimeOffset now = TrustedTime.UtcNow;
                long normalIntervalMs = BuildSettings.ActivationCheckIntervalMilliseconds;
                if (normalIntervalMs <= 0)
                {
                    return;
                }

                DateTimeOffset maxAllowed = now.AddMilliseconds(normalIntervalMs);
                DateTimeOffset minAllowed = now.AddMinutes(-5);
                DateTimeOffset oldNext = _nextActivationCheckUtc;
                bool broken = _nextActivationCheckUtc == DateTimeOffset.MinValue
                    || _nextActivationCheckUtc > maxAllowed
                    || _nextActivationCheckUtc < minAllowed;

                if (broken)
                {
                    DateTimeOffset anchor = SafeMandatoryAnchorUtc();
                    _nextActivationCheckUtc = anchor.AddMilliseconds(normalIntervalMs);
                    if (_nextActivationCheckUtc > maxAllowed || _nextActivationCheckUtc < minAllowed)
                    {
                        _nextActivationCheckUtc = now.AddMilliseconds(normalIntervalMs);
                    }

                    RuntimeSafety.LogEvent(
                        "TIMEFIX_NEXT_CHECK_RESET",
                        source
                        + " | before="
                        + (oldNext == DateTimeOffset.MinValue ? "min" : oldNext.ToString("O"))
                        + " | after="
                        + _nextActivationCheckUtc.ToString("O")
                        + " | "
                        + TrustedTime.ClockDebugSummary());
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ClampNextActivationCheckAfterTrustedServerCheck", ex);
            }
        }

        /// <summary>
        /// Due when the interval is zero or negative, when no anchor exists, on any error, or when
        /// trusted now reaches anchor plus interval. The anchor prefers the last mandatory check
        /// over the last server contact even when the contact is later.
        /// </summary>
        private bool IsMandatoryCheckDueFromTrustedState()
        {
            try
            {
                long intervalMs = BuildSettings.ActivationCheckIntervalMilliseconds;
                if (intervalMs <= 0)
                {
                    return true;
                }

                DateTimeOffset? anchor = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc;
                if (anchor == null)
                {
                    return true;
                }

                return TrustedTime.UtcNow >= anchor.Value.AddMilliseconds(intervalMs);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Re-arms both timers. While locked, the activation timer only ticks every second when a
        /// mandatory check is due, stored licences pass offline validation and grace has not
        /// expired; otherwise only the refresh timer runs. While unlocked it wakes at the deadline
        /// or at an earlier grace end, clamped to 1 s through 1 h.
        /// </summary>
        private void ScheduleNextActivationTimer()
        {
            try
            {
                _activationTimer.Stop();
                if (!_activationMonitoringStarted || IsDisposed || Disposing)
                {
                    return;
                }


                // While the activation gate is locked and the mandatory deadline
                // has not arrived yet, do not spin the 1 second timer.
                if (_securityReady && _activationLocked)
                {
                    // If the mandatory check is due, schedule the one normal
                    // mandatory check so a valid licence can clear itself by
                    // server verification instead of waiting for manual action.
                    bool mandatoryCheckDue = false;
                    try
                    {
                        mandatoryCheckDue = IsMandatoryCheckDueFromTrustedState()
                            && ValidateStoredLicencesForOfflineUse().Item1
                            && !IsServerMaintenanceGraceExpired();
                    }
                    catch
                    {
                        mandatoryCheckDue = false;
                    }

                    if (!mandatoryCheckDue)
                    {
                        ScheduleLicenceRefreshTimer();
                        return;
                    }

                    _activationTimer.Interval = 1000;
                    _activationTimer.Start();
                    ScheduleLicenceRefreshTimer();
                    return;
                }

                // An expired grace locks here before any delay is computed.
                if (EnforceExpiredGraceImmediateLock("schedule-next-activation"))
                {
                    ScheduleLicenceRefreshTimer();
                    return;
                }

                var now = TrustedTime.UtcNow;
                var next = _nextActivationCheckUtc;
                DateTimeOffset? graceUntil = CurrentServerMaintenanceGraceUntil();
                // A grace that ends before the deadline moves the wake-up to the grace end, so
                // expiry is handled on time.
                if (graceUntil.HasValue && graceUntil.Value > now && graceUntil.Value < next)
                {
                    next = graceUntil.Value;
                }

                var delay = next - now;
                // Example: a deadline 3 h away gives 10,800,000 ms, capped to 3,600,000; that tick
                // finds the deadline not yet reached and schedules again. A past deadline gives a
                // negative delay, raised to 1000 ms.
                long delayMs = (long)Math.Ceiling(delay.TotalMilliseconds);
                if (delayMs < 1000)
                {
                    delayMs = 1000;
                }
                if (delayMs > 3600000)
                {
                    delayMs = 3600000;
                }

                _activationTimer.Interval = (int)delayMs;
                _activationTimer.Start();
                ScheduleLicenceRefreshTimer();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ScheduleNextActivationTimer", ex);
            }
        }

        private void ScheduleLicenceRefreshTimer()
        {
            try
            {
                _licenceRefreshTimer.Stop();
                // The refresh timer never runs before the first security decision, or once the
                // form is being disposed.
                if (!_activationMonitoringStarted || IsDisposed || Disposing || !_securityReady)
                {
                    return;
                }

                _licenceRefreshTimer.Interval = 30000;
                _licenceRefreshTimer.Start();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ScheduleLicenceRefreshTimer", ex);
            }
        }

        /// <summary>
        /// Calls verification with false, where VerifyActivationNowAsync passes true, and maps the
        /// answer onto the gate mostly without locking the whole reader. Licence counts taken
        /// before and after the call detect a first active licence.
        /// </summary>
        private async Task SilentLicenceRefreshFromServerAsync()
        {
            // Background licence refresh is strictly single-flight, quiet on
            // success, and never starts if the form is closing/disposed.
            if (_licenceRefreshRunning || !_securityReady || IsDisposed || Disposing)
            {
                return;
            }

            // Set before the await and cleared in finally, so overlapping timer ticks and queued
            // calls return early.
            _licenceRefreshRunning = true;
            var countsBeforeSync = CurrentLicenseCountsForMonitor();
            RuntimeSafety.LogEvent(
                "Win7GraceExpiredRefreshTimerRecoveryAttempt",
                "expired=" + IsServerMaintenanceGraceExpired() + " | " + LocalLicenceSummaryForLog());
            object result;
            try
            {
                result = await _online.VerifyActivationAsync(false);
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("SilentLicenceRefreshFromServer", ex);
                // A thrown call just ends this refresh; the finally block still clears the flag.
                return;
            }
            finally
            {
                _licenceRefreshRunning = false;
            }

            var countsAfterSync = CurrentLicenseCountsForMonitor();

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    // Success here is read from the ok field, not from verified.
                    bool verified = root.TryGetProperty("ok", out JsonElement vok)
                        && vok.ValueKind == JsonValueKind.True;

                    // A clock-problem answer persists the tamper file and arms before locking, so
                    // the setter keeps the lock; the deadline is cleared and every book window
                    // closes.
                    if (
                        IsClockProblemResult(result))
                    {
                        RuntimeSafety.LogEvent(
                            "SilentClockTamperPersistentLock",
                            LocalLicenceSummaryForLog());
                        PersistClockTamperLock("silent-clock-result");
                        _securityReady = true;
                        _securityLockArmed = true;
                        _activationLocked = true;
                        _lastRestriction = "Device date changed - online verification required";
                        _nextActivationCheckUtc = DateTimeOffset.MinValue;
                        CloseProtectedContentWindows();
                        CloseNativeBookWindows();
                        PostActivationCheckEvent(result);
                        ScheduleNextActivationTimer();
                        return;
                    }

                    // Any answer that is not an offline failure shows the server was reached, so a
                    // persisted clock lock from earlier is released.
                    if (!IsOfflineServerFailure(result) && !IsClockProblemResult(result) && IsClockTamperLockActive())
                    {
                        RuntimeSafety.LogEvent(
                            "ClockTamperLockClearedByOnlineServerAnswer",
                            "silent | " + LocalLicenceSummaryForLog());
                        ClearClockTamperLock();
                        _activationLocked = false;
                        _lastRestriction = string.Empty;
                    }

                    // A success also removes any grace marker and unlocks the gate.
                    if (verified)
                    {
                        ClearClockTamperLock();
                        // The server is back, so a stale grace marker can be removed.
                        if (LoadServerMaintenanceGraceStart().HasValue)
                        {
                            RuntimeSafety.LogEvent("Win7SilentSyncClearedGraceMarker", LocalLicenceSummaryForLog());
                            ClearServerMaintenanceGraceState();
                        }
                        _securityReady = true;
                        _activationLocked = false;
                        _lastRestriction = string.Empty;

                        // serverAnswered=false means this verification did not
                        // come from a live server round-trip; only advance the
                        // live-sync time on a genuine server answer.
                        bool serverAnswered = true;
                        // A missing serverAnswered field counts as a server answer; only a present
                        // value that is not true skips updating the live-sync time.
                        if (root.TryGetProperty("serverAnswered", out JsonElement sa))
                        {
                            serverAnswered = sa.ValueKind == JsonValueKind.True;
                        }
                        if (serverAnswered)
                        {
                            _lastLiveSyncUtc = TrustedTime.UtcNow;
                        }

                        // Keep the original mandatory anchor instead of starting a
                        // new full window on every silent sync.
                        CancelProtectedContentCloseSweep("silent-sync-ok-active");
                        // Example: before the call no licence was active and afterwards one is, so
                        // a fresh window starts from the last server contact; in every other case
                        // the existing mandatory anchor is kept.
                        if (countsBeforeSync.activeLicenses <= 0 && countsAfterSync.activeLicenses > 0)
                        {
                            // First active licence after a no-licence state starts a
                            // full window from the server success.
                            StartFreshMandatoryWindowFromLastServer("silent-sync-first-active");
                        }
                        else
                        {
                            RefreshNextActivationCheckFromLastMandatory("silent-sync-ok");
                        }
                        // Clamping after either branch repairs a deadline outside now minus 5
                        // minutes through now plus one interval.
                        ClampNextActivationCheckAfterTrustedServerCheck("silent-sync-ok");

                        // A success can still leave single titles expired or revoked; their
                        // windows close here.
                        CloseRestrictedOpenBooks();
                        PostActivationCheckEvent(result);
                    }
                    else
                    {
                        // A missing reason reads as empty and falls through to the last branch
                        // below.
                        string reason = root.TryGetProperty("reason", out JsonElement rsn) ? (rsn.GetString() ?? "") : "";

                        // Silent/automatic background checks are deliberately
                        // non-intrusive: they may close a restricted book, but do
                        // not lock the whole reader.
                        if (CurrentLicenseCountsForMonitor().activeLicenses > 0 &&
                            (string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "invalid", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(reason, "localInvalid", StringComparison.OrdinalIgnoreCase)))
                        {
                            // An expired grace plus a book-level answer from the server clears the
                            // marker and unlocks; the posted event carries silentSync and
                            // graceRecovered.
                            DateTimeOffset? graceUntil = CurrentServerMaintenanceGraceUntil();
                            if (graceUntil.HasValue && TrustedTime.UtcNow > graceUntil.Value)
                            {
                                // A server answer clears a stale expired grace marker
                                // even if another title is locally restricted.
                                RuntimeSafety.LogEvent(
                                    "Win7GraceExpiredBookLevelOnlineRecovery",
                                    "reason=" + reason + " | graceUntil=" + graceUntil.Value.ToString("O") + " | " + LocalLicenceSummaryForLog());

                                ClearServerMaintenanceGraceState();
                                _securityReady = true;
                                _activationLocked = false;
                                _lastRestriction = string.Empty;
                                CancelProtectedContentCloseSweep("win7-book-level-online-recovery-active");
                                RefreshNextActivationCheckFromLastMandatory("win7-book-level-online-recovery");
                                CloseRestrictedOpenBooks();

                                try
                                {
                                    // The result is copied into a dictionary because anonymous
                                    // objects cannot take extra fields.
                                    var recovered = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(result)) ?? new Dictionary<string, object?>();
                                    recovered["silentSync"] = true;
                                    recovered["graceRecovered"] = true;
                                    PostActivationCheckEvent(recovered);
                                }
                                catch
                                {
                                    PostActivationCheckEvent(result);
                                }

                                ScheduleNextActivationTimer();
                                return;
                            }

                            // Book-level/license-level reason. Close/restrict only
                            // that book; do not discard another active local licence.
                            RuntimeSafety.LogEvent(
                                "SilentBookLevelRestrictionPreserveGrace",
                                "reason=" + reason + " | graceUntil=" + (graceUntil?.ToString("O") ?? "none") + " | " + LocalLicenceSummaryForLog());
                            // With no expired grace the gate is opened and only restricted titles
                            // close; a running grace marker is left as it is.
                            _activationLocked = false;
                            _lastRestriction = string.Empty;
                            CloseRestrictedOpenBooks();

                            try
                            {
                                var doneDto = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(result)) ?? new Dictionary<string, object?>();
                                doneDto["silentSync"] = true;
                                PostActivationCheckEvent(doneDto);
                            }
                            catch
                            {
                                PostActivationCheckEvent(result);
                            }

                            ScheduleNextActivationTimer();
                            return;
                        }
                        else if (
                            !string.Equals(reason, "offline", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(reason, "serverUnavailable", StringComparison.OrdinalIgnoreCase))
                        {
                            CloseRestrictedOpenBooks();
                            PostActivationCheckEvent(result);
                        }
                    }
                    // Reached after the success branch and the failure branches that do not
                    // return. If the clock file is still present after the local recovery attempt,
                    // the gate is locked again.
                    TryLocalClockRecovery("silent-offline");
                    if (IsClockTamperLockActive())
                    {
                        RuntimeSafety.LogEvent(
                            "SilentClockTamperOfflineStayLocked",
                            LocalLicenceSummaryForLog());
                        _securityReady = true;
                        _securityLockArmed = true;
                        _activationLocked = true;
                        _lastRestriction = "Device date changed - online verification required";
                        _nextActivationCheckUtc = DateTimeOffset.MinValue;
                        CloseProtectedContentWindows();
                        CloseNativeBookWindows();
                        PostActivationCheckEvent(result);
                        ScheduleNextActivationTimer();
                    }
                }
            }
            catch
            {
                // Quiet by design: a failed silent refresh should not destabilize
                // a user who is reading a book.
            }
        }

        /// <summary>
        /// Installs the Alt+Enter and Escape bridge into one WebView2 and keeps the page's copy of
        /// the window's fullscreen state current. CoreWebView2 must already exist; any error leaves
        /// the window without hotkeys.
        /// </summary>
        private static async Task AttachFullscreenHotkeysAsync(WebView2 web, CymeZoFullscreenForm form)
        {
            // Add a small keyboard bridge to every HTML host so Alt+Enter toggles
            // the native window fullscreen and Escape exits it when active.
            try
            {
                web.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
                        // Messages without a type field, or that fail to parse, are ignored.
                        if (!doc.RootElement.TryGetProperty("type", out JsonElement typeElement)) return;
                        string type = typeElement.GetString() ?? "";
                        if (string.Equals(type, "cymezo-window-fullscreen-toggle", StringComparison.OrdinalIgnoreCase))
                        {
                            // BeginInvoke queues the change on the form's thread to run after this
                            // handler returns.
                            form.BeginInvoke(new Action(form.ToggleFullScreen));
                        }
                        else if (string.Equals(type, "cymezo-window-fullscreen-exit", StringComparison.OrdinalIgnoreCase) && form.IsFullScreen)
                        {
                            form.BeginInvoke(new Action(() => form.SetFullScreen(false)));
                        }
                    }
                    catch
                    {
                    }
                };

                // Page state is re-synced after each fullscreen change and each navigation,
                // because every new document loses window.__cymezoHostFullscreen.
                form.FullScreenChanged += async (_, _) => await SyncFullscreenStateAsync(web, form);
                web.CoreWebView2.NavigationCompleted += async (_, _) => await SyncFullscreenStateAsync(web, form);
                // The script runs in every document created after this call and guards against a
                // second install; the sync below gives the current document the state.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(FullscreenHotkeyScript);
                await SyncFullscreenStateAsync(web, form);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes window.__cymezoHostFullscreen into the page so the script treats Escape as an
        /// exit only while the host really is fullscreen; does nothing before CoreWebView2 exists.
        /// </summary>
        private static async Task SyncFullscreenStateAsync(WebView2 web, CymeZoFullscreenForm form)
        {
            try
            {
                if (web.CoreWebView2 == null) return;
                await web.CoreWebView2.ExecuteScriptAsync("window.__cymezoHostFullscreen=" + (form.IsFullScreen ? "true" : "false") + ";");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Installed once per document. It listens in the capture phase, turns Alt+Enter into a
        /// toggle message and Escape into an exit message only while the host flag is true, and
        /// suppresses the key only when postMessage was available.
        /// </summary>
        private const string FullscreenHotkeyScript = @"(function(){
  if(window.__cymezoFullscreenKeysInstalled)return;
  window.__cymezoFullscreenKeysInstalled=true;
  if(typeof window.__cymezoHostFullscreen!=='boolean')window.__cymezoHostFullscreen=false;
  function send(type){try{if(window.chrome&&chrome.webview&&chrome.webview.postMessage){chrome.webview.postMessage({type:type});return true;}}catch(_){ }return false;}
  window.addEventListener('keydown',function(e){
    try{
      var key=String(e.key||'').toLowerCase();
      var altEnter=!!e.altKey&&(key==='enter'||e.keyCode===13);
      if(altEnter){
        if(send('cymezo-window-fullscreen-toggle')){e.preventDefault();e.stopPropagation();if(e.stopImmediatePropagation)e.stopImmediatePropagation();}
        return;
      }
      var escape=(key==='escape'||key==='esc'||e.keyCode===27);
      if(escape&&window.__cymezoHostFullscreen===true){
        if(send('cymezo-window-fullscreen-exit')){e.preventDefault();e.stopPropagation();if(e.stopImmediatePropagation)e.stopImmediatePropagation();}
      }
    }catch(_){ }
  },true);
})();";


        /// <summary>
        /// Returns true only when the clock file existed and TrustedTime no longer reports a
        /// rollback; it then deletes the file and clears _lastRestriction. It leaves
        /// _activationLocked untouched, so callers still decide the gate.
        /// </summary>
        private bool TryLocalClockRecovery(string source)
        {
            // Once the current device date is trusted again, clear the persisted
            // clock lock immediately.
            try
            {
                if (!IsClockTamperLockActive())
                {
                    return false;
                }
                if (TrustedTime.IsRollbackDetected())
                {
                    return false;
                }
                ClearClockTamperLock();
                _lastRestriction = string.Empty;
                RuntimeSafety.LogPolicy(
                    "ClockTamperLockClearedLocally",
                    source + " | " + TrustedTime.ClockDebugSummary());
                return true;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("TryLocalClockRecovery", ex);
                return false;
            }
        }

        /// <summary>
        /// Arms before locking so the setter keeps the lock, clears the deadline, closes every book
        /// window and posts a clockRollback result; source defaults to "clock".
        /// </summary>
        private void ApplyClockTamperGate(string source)
        {
            // Persistent clock gate: close book windows and keep the main reader
            // in the application-gate state until an online verification succeeds.
            try
            {
                _securityReady = true;
                _securityLockArmed = true;
                _activationLocked = true;
                _lastRestriction = "Device date changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                CloseNativeBookWindows();
                PostActivationCheckEvent(new
                {
                    ok = false,
                    verified = false,
                    reason = "clockRollback",
                    error = "Device clock changed - online verification required",
                    source = source ?? "clock"
                });
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ApplyClockTamperGate", ex);
            }
        }


        /// <summary>
        /// With an active licence the deadline keeps the mandatory anchor; with none there is no
        /// deadline. Errors fall back to a full interval from now.
        /// </summary>
        private void RefreshMandatoryScheduleFromTrustedState(string source)
        {
            try
            {
                if (HasAnyActiveLocalLicence())
                {
                    RefreshNextActivationCheckFromLastMandatory(source);
                }
                else
                {
                    _nextActivationCheckUtc = DateTimeOffset.MinValue;
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("RefreshMandatoryScheduleFromTrustedState", ex);
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Clears a stale grace marker and, if a marker remains and has expired, applies the
        /// grace-expired lock.
        /// </summary>
        private void RepairMandatoryMonitorState(string source)
        {
            try
            {
                ClearStaleServerMaintenanceGraceIfRecovered(source);
                if (IsServerMaintenanceGraceExpired())
                {
                    EnforceExpiredGraceImmediateLock(source);
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("RepairMandatoryMonitorState", ex);
            }
        }

        /// <summary>
        /// BeginInvoke queues an async lambda on the UI thread, so the refresh starts after the
        /// current message finishes; its errors are logged there.
        /// </summary>
        private void QueueSilentLicenceRefreshFromServer()
        {
            // Do not wait for the first 30-second timer tick.
            try
            {
                BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await SilentLicenceRefreshFromServerAsync();
                    }
                    catch (Exception ex)
                    {
                        RuntimeSafety.LogException("QueueSilentLicenceRefreshFromServer", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("QueueSilentLicenceRefreshFromServer.BeginInvoke", ex);
            }
        }

        /// <summary>
        /// Startup order: folders, main environment, hotkeys, settings, message bridge, injected
        /// bridge script, the first-navigation handler that starts monitoring, then navigation to
        /// ui/index.html. Any failure along the way ends in the WebView2 requirements message box.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                AppPaths.Ensure(AppPaths.AppData);
                _packages.ClearOfflineVideoRuntimeCache();
                // The main page uses its own user-data profile, separate from the book and video
                // profiles created later.
                await _web.EnsureCoreWebView2Async(await CreateLegacyWebView2EnvironmentAsync("WebView2UserDataWin7"));
                await AttachFullscreenHotkeysAsync(_web, this);
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // Every message from the main page goes to Bridge together with this WebView2 so
                // it can answer; errors are logged per message.
                _web.CoreWebView2.WebMessageReceived += async (_, e) =>
                {
                    try { await _bridge.HandleAsync(_web, e.WebMessageAsJson); }
                    catch (Exception ex) { RuntimeSafety.LogException("MainWebView.WebMessageReceived", ex); }
                };

                // The page half of the message bridge, injected into every document.
                string bridge = File.ReadAllText(Path.Combine(_root, "ui", "webview2_bridge.js"));
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridge);

                // Start activation monitoring about 100ms after the UI host is ready.
                _web.CoreWebView2.NavigationCompleted += async (_, e) =>
                {
                    if (!e.IsSuccess || _activationMonitoringStarted)
                    {
                        return;
                    }
                    // Set before any await, so later navigations of the main page skip this whole
                    // block.
                    _activationMonitoringStarted = true;
                    // Schedule and grace state are repaired before the first verification reads
                    // them.
                    RefreshMandatoryScheduleFromTrustedState("startup-webview-ready");
                    RepairMandatoryMonitorState("startup-webview-ready");
                    await Task.Delay(100);

                    // Startup path:
                    // 1) If a local clock tamper lock exists, first try a normal
                    //    online verification.
                    // 2) If that check does not verify, apply the clock gate.
                    // 3) Otherwise run the normal verification.
                    TryLocalClockRecovery("startup");
                    if (IsClockTamperLockActive())
                    {
                        RuntimeSafety.LogEvent(
                            "StartupClockTamperRecoveryAttempt",
                            LocalLicenceSummaryForLog());

                        // A still-present clock file gets one full verification; if that does not
                        // report verified=true the clock gate is applied and startup ends here
                        // without the silent refresh.
                        if (!IsVerificationSuccessful(await VerifyActivationNowAsync(false)))
                        {
                            RuntimeSafety.LogEvent(
                                "StartupClockTamperGate",
                                LocalLicenceSummaryForLog());
                            ApplyClockTamperGate("startup");
                            ScheduleNextActivationTimer();
                            return;
                        }
                    }
                    else
                    {
                        await VerifyActivationNowAsync(false);
                    }
                    // After the startup verification a silent refresh is queued at once, then both
                    // timers are armed.
                    QueueSilentLicenceRefreshFromServer();
                    ScheduleNextActivationTimer();
                };

                // Navigation starts only after all handlers and the injected script are in place.
                _web.Source = new Uri(Path.Combine(_root, "ui", "index.html"));
            }
            catch (Exception ex)
            {
                LogStartup("Main WebView2 init failed: " + ex);
                MessageBox.Show(
                    this,
                    "CymeZo Reader could not start WebView2 on this Windows 7 device.\n\n" +
                    "Required for this legacy build:\n" +
                    "1) Windows 7 SP1 + Platform Update.\n" +
                    "2) .NET Framework 4.8.\n" +
                    "3) Microsoft Edge WebView2 Runtime 109, or a WebView2FixedRuntime109 folder next to the EXE.\n" +
                    "4) Run from C:\\CymeZoReader.\n\n" +
                    ex.Message,
                    "CymeZo Reader - Win7 Legacy",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a WebView2 environment with its own user-data folder under AppData. A
        /// WebView2FixedRuntime109 folder next to the executable is used when present, otherwise
        /// the installed runtime; the browser arguments turn off GPU use and first-run handling and
        /// disable one named feature.
        /// </summary>
        private async Task<CoreWebView2Environment> CreateLegacyWebView2EnvironmentAsync(string profileName)
        {
            string userData = Path.Combine(AppPaths.AppData, profileName);
            Directory.CreateDirectory(userData);
            string fixedRuntime = Path.Combine(_root, "WebView2FixedRuntime109");
            string? runtimeFolder = Directory.Exists(fixedRuntime) ? fixedRuntime : null;
            var options = new CoreWebView2EnvironmentOptions(
                "--disable-gpu --disable-gpu-compositing --no-first-run --disable-features=msSmartScreenProtection",
                null,
                null,
                false);
            LogStartup("Create WebView2 env. fixedRuntime=" + (runtimeFolder ?? "<installed runtime>") + " userData=" + userData);
            return await CoreWebView2Environment.CreateAsync(runtimeFolder, userData, options);
        }

        private static void LogStartup(string line)
        {
            // Intentionally a no-op: startup diagnostics are not written because they
            // expose machine names/paths.
        }


        /// <summary>
        /// Manual recovery when the server no longer knows this device's activation. An unreachable
        /// server returns an offline result with nothing changed. With no targets the gate unlocks;
        /// otherwise every target's licence is removed with reason serverMissing, book windows
        /// close, and the page is told to reactivate while the gate stays open.
        /// </summary>
        public async Task<object> RecoverStaleActivationForReactivationAsync()
        {
            try
            {
                if (!await _online.IsActivationServerReachableForRecoveryAsync())
                {
                    return new
                    {
                        ok = false,
                        verified = false,
                        reason = "offline",
                        error = "Activation server is not reachable. Start the activation server, then click Check Activation Now."
                    };
                }

                var targets = _packages.ActivationVerificationTargets();
                if (targets.Count == 0)
                {
                    // No saved activation remains: nothing is protected, so the
                    // gate is unlocked and any stale grace marker is removed.
                    _securityReady = true;
                    _activationLocked = false;
                    ClearServerMaintenanceGraceState();
                    var noLicence = new
                    {
                        ok = true,
                        verified = true,
                        activated = false,
                        reason = "notActivated",
                        shouldShowInMyBooks = true,
                        error = "No saved activation remains. Activate the book again from Online Activation."
                    };
                    PostActivationCheckEvent(noLicence);
                    ScheduleNextActivationTimer();
                    return noLicence;
                }

                foreach (var target in targets)
                {
                    _packages.RemoveLicenceForTarget(target, "serverMissing");
                }

                ClearServerMaintenanceGraceState();
                CloseProtectedContentWindows();

                _lastRestriction = "Activation not found on server - reactivate required";
                _securityReady = true;   // a server answer happened here
                _activationLocked = false;  // the gate is not locked: reactivation is its own decision

                var serverMissing = new
                {
                    ok = false,
                    verified = false,
                    activated = true,   // no protected licence gate is active
                    shouldShowInMyBooks = true,
                    reason = "serverMissing",
                    checkedAt = TrustedTime.UtcNow.ToString("o"),
                    error = "Activation was not found on the server. Activate this book again from Online Activation."
                };
                PostActivationCheckEvent(serverMissing);
                ScheduleNextActivationTimer();
                return serverMissing;
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    verified = false,
                    reason = "offline",
                    error = "Unable to recover activation state. Make sure the activation server is running, then try again.",
                    detail = ex.Message
                };
            }
        }

        /// <summary>
        /// Strict verification used at startup, by timers and by manual checks. It settles local
        /// cases first (clock rollback, no installed books, valid offline cache, no active
        /// licence), then calls the server and maps the answer onto the gate flags, the deadline,
        /// window closing and a page event. Nearly every branch posts its result, re-arms the
        /// timers and returns.
        /// </summary>
        public async Task<object> VerifyActivationNowAsync(bool manual)
        {
            // Automatic callers get busy at once; a manual caller polls every 150 ms for up to 12
            // s for the running check to finish.
            if (_activationCheckRunning)
            {
                if (!manual)
                {
                    return new { ok = false, verified = false, reason = "busy", error = "Activation verification is already in progress." };
                }

                // Wait for the check that is already running, then use the
                // normal strict server path.
                DateTimeOffset waitUntil = DateTimeOffset.UtcNow.AddSeconds(12);
                while (_activationCheckRunning && DateTimeOffset.UtcNow < waitUntil)
                {
                    await Task.Delay(150);
                }

                if (_activationCheckRunning)
                {
                    return new
                    {
                        ok = false,
                        verified = false,
                        reason = "busy",
                        error = "The previous activation check is still finishing. Please try again in a moment."
                    };
                }
            }

            // If a stale clock lock came from a one-time false positive and no
            // rollback remains, clear it. Otherwise a real tamper keeps the lock.
            TryLocalClockRecovery("verify-activation");
            // Captured after the local recovery attempt; later branches use this copy, and a
            // server answer below may clear it.
            bool clockLockActive = IsClockTamperLockActive();

            // A detected rollback locks without contacting the server: the tamper file is written,
            // the lock armed and every book window closed.
            if (TrustedTime.IsRollbackDetected())
            {
                var earlyClockResult = new
                {
                    ok = false,
                    verified = false,
                    reason = "clockRollback",
                    error = "The device date was changed. Connect to the Internet and click Check Activation Now."
                };

                _securityReady = true;
                _securityLockArmed = true;
                _activationLocked = true;
                PersistClockTamperLock("verify-rollback");
                _lastRestriction = "Device date changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                CloseNativeBookWindows();
                PostActivationCheckEvent(earlyClockResult);
                ScheduleNextActivationTimer();
                return earlyClockResult;
            }

            try
            {
                // Never carry a licence for a product that is no longer installed
                // into the verification path.
                _packages.PruneLicenceCacheForUninstalledTargets();
            }
            catch
            {
            }

            // The source label tells the cache cleanup whether this run is manual or automatic.
            try
            {
                _packages.DeleteUnsafeLocalLicenceCache(manual ? "manual-verify-start" : "auto-verify-start");
            }
            catch
            {
            }

            // "No installed protected book" wins before strict server verification
            // and every grace branch below. A clock problem still stays locked.
            if (!clockLockActive && !HasInstalledProtectedBooks())
            {
                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;

                // A zero-book state is still scheduled from the mandatory anchor.
                DateTimeOffset mandatoryAnchorUtc = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc ?? TrustedTime.UtcNow;
                // This deadline prefers the mandatory anchor as stored and is not capped at now
                // plus one interval.
                _nextActivationCheckUtc = mandatoryAnchorUtc
                    .AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                RuntimeSafety.LogEvent("NoInstalledBooksNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());

                object noInstalledBooksResult = BuildNoInstalledBooksAllowedResult(manual ? "manual" : "auto");
                PostActivationCheckEvent(noInstalledBooksResult);
                ScheduleNextActivationTimer();
                return noInstalledBooksResult;
            }

            // Grace expiry is sampled before the server call, because later steps may clear the
            // marker.
            bool expiredGraceAtEntry = IsServerMaintenanceGraceExpired();
            bool mandatoryCheckDue = IsMandatoryCheckDueFromTrustedState();

            if (expiredGraceAtEntry)
            {
                RuntimeSafety.LogEvent("Win7ExpiredGraceNoSecondGraceGuard", "entry | " + LocalLicenceSummaryForLog());
            }

            // Offline shortcut, only for automatic runs with no clock lock and no mandatory check
            // due: stored licences that pass offline validation unlock the gate without a server
            // call.
            if (!manual && !clockLockActive && !mandatoryCheckDue)
            {
                var cachedCheck = ValidateStoredLicencesForOfflineUse();
                if (cachedCheck.ok)
                {
                    // Example: 6 h interval, mandatory anchor 08:00, now 09:00 give a 14:00
                    // deadline; an anchor later than now would give a later time, clamped below to
                    // now plus 6 h.
                    DateTimeOffset mandatoryAnchorUtc = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc ?? TrustedTime.UtcNow;
                    DateTimeOffset offlineNextCheckUtc = mandatoryAnchorUtc
                        .AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                    DateTimeOffset offlineMaxAllowedUtc = TrustedTime.UtcNow
                        .AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                    if (offlineNextCheckUtc > offlineMaxAllowedUtc)
                    {
                        // Clamp a persisted mandatory timer that lies beyond one interval.
                        RuntimeSafety.LogEvent(
                            "W7PersistedMandatoryTimerClamped",
                            "startup-offline-cache | before=" + offlineNextCheckUtc.ToString("O") + " | after=" + offlineMaxAllowedUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
                        offlineNextCheckUtc = offlineMaxAllowedUtc;
                    }
                    _nextActivationCheckUtc = offlineNextCheckUtc;
                    // A future deadline means the cached licences cover this period, so any grace
                    // marker is dropped.
                    if (_nextActivationCheckUtc > TrustedTime.UtcNow)
                    {
                        ClearServerMaintenanceGraceState();
                    }
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    var cachedResult = new
                    {
                        ok = true,
                        verified = true,
                        activated = true,   // book can be read offline
                        reason = "offlineCache",
                        checkedAt = TrustedTime.UtcNow.ToString("o")
                    };
                    PostActivationCheckEvent(cachedResult);
                    ScheduleNextActivationTimer();
                    return cachedResult;
                }
            }

            // If this machine has no active local licence, do not make the app
            // unusable merely because the local cache is invalid. Book-level
            // verification still happens for each installed title.
            if (!clockLockActive && !manual && !mandatoryCheckDue && !HasAnyActiveLocalLicence())
            {
                RuntimeSafety.LogEvent(
                    "NoActiveLocalLicenceInvalidCacheNoGlobalLock",
                    "manual=false | " + LocalLicenceSummaryForLog());
                try
                {
                    _packages.DeleteUnsafeLocalLicenceCache("local-invalid-no-active");
                }
                catch
                {
                }

                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;

                object noActiveResult = BuildNoActiveLocalLicenceAllowedResult("auto-local-invalid");
                PostActivationCheckEvent(noActiveResult);
                ScheduleNextActivationTimer();
                return noActiveResult;
            }


            // First run only: before the server call the gate opens for a valid offline cache with
            // a check due; otherwise it is closed when any licence is active, protected windows
            // shut, and _securityReady stays false.
            if (!_securityReady)
            {
                bool validOfflineGrace = false;
                try
                {
                    validOfflineGrace = !manual
                        && IsMandatoryCheckDueFromTrustedState()
                        && ValidateStoredLicencesForOfflineUse().Item1;
                }
                catch
                {
                    validOfflineGrace = false;
                }

                if (validOfflineGrace)
                {
                    _securityReady = true;
                    _activationLocked = false;
                }
                else
                {
                    _securityReady = false;
                    _activationLocked = HasAnyActiveLocalLicence();
                    if (_activationLocked)
                    {
                        CloseProtectedContentWindows();
                    }
                }
            }
            // Set just before the server call and cleared in finally; while set, automatic calls
            // return busy and the monitor shows the checking phase.
            _activationCheckRunning = true;

            object result;
            try
            {
                result = await _online.VerifyActivationAsync(true);
            }
            catch (Exception ex)
            {
                // A thrown call becomes an offline result, so it goes through the offline handling
                // below.
                result = new
                {
                    ok = false,
                    verified = false,
                    reason = "offline",
                    error = "CymeZo could not reach the activation server. Online verification is required before protected books can continue.",
                    detail = ex.Message
                };
            }
            finally
            {
                _activationCheckRunning = false;
            }

            // A clock-problem answer locks the same way as the early rollback path, with the
            // tamper file persisted.
            if (IsClockProblemResult(result))
            {
                RuntimeSafety.LogEvent(
                    "ClockTamperPersistentLock",
                    "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                PersistClockTamperLock("server-clock-result");
                _securityReady = true;
                _securityLockArmed = true;
                _activationLocked = true;
                _lastRestriction = "Device date changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                CloseNativeBookWindows();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }

            // An answer that is not an offline failure is a live server response, so the persisted
            // clock lock is released and clockLockActive is cleared for the rest of this run.
            if (!IsOfflineServerFailure(result) && clockLockActive)
            {
                RuntimeSafety.LogEvent(
                    "ClockTamperLockClearedByOnlineServerAnswer",
                    "mandatory | manual=" + manual + " | " + LocalLicenceSummaryForLog());
                ClearClockTamperLock();
                clockLockActive = false;
                _activationLocked = false;
                _lastRestriction = string.Empty;
            }

            // Every offline failure returns from this block. Without an active licence the cache
            // is cleaned and the no-licence result posted. With one, the gate stays open, the
            // deadline moves 15 s ahead and a silent refresh is queued; that result is returned
            // but not posted to the page.
            if (IsOfflineServerFailure(result))
            {
                // An unavailable activation server must not become an app-wide
                // lock when this device has no active local licence.
                if (!HasAnyActiveLocalLicence())
                {
                    RuntimeSafety.LogEvent(
                        "NoActiveLocalLicenceOfflineNoGlobalLock",
                        "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                    try
                    {
                        _packages.DeleteUnsafeLocalLicenceCache("offline-no-active");
                    }
                    catch
                    {
                    }

                    ClearServerMaintenanceGraceState();
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;

                    object noActiveOfflineResult = BuildNoActiveLocalLicenceAllowedResult(manual ? "manual-offline" : "auto-offline");
                    PostActivationCheckEvent(noActiveOfflineResult);
                    ScheduleNextActivationTimer();
                    return noActiveOfflineResult;
                }

                RuntimeSafety.LogEvent(
                    "ServerUnavailableSuppressedActiveLocal",
                    "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;

                // Active local titles stay open; retry shortly.
                _nextActivationCheckUtc = DateTimeOffset.UtcNow.AddSeconds(15);

                var remainingActiveAfterRemoval = new
                {
                    ok = true,
                    verified = false,
                    reason = "offlineActiveLocal",
                    activated = true,
                    shouldShowInMyBooks = true,
                    error = "Activation server is temporarily unavailable. Active local licences remain available while the Reader retries in the background."
                };
                ScheduleNextActivationTimer();
                QueueSilentLicenceRefreshFromServer();
                return remainingActiveAfterRemoval;
            }

            if (IsOfflineServerFailure(result) && expiredGraceAtEntry)
            {
                if (!clockLockActive && !HasInstalledProtectedBooks())
                {
                    try { _packages.PruneLicenceCacheForUninstalledTargets(); } catch { }
                    RuntimeSafety.LogEvent("NoInstalledBooksOfflineNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                    ClearServerMaintenanceGraceState();
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    object noInstalledOfflineResult = BuildNoInstalledBooksAllowedResult(manual ? "manual-offline" : "auto-offline");
                    PostActivationCheckEvent(noInstalledOfflineResult);
                    ScheduleNextActivationTimer();
                    return noInstalledOfflineResult;
                }

                RuntimeSafety.LogEvent(
                    "Win7ExpiredGraceNoSecondGrace",
                    "server-still-offline | " + LocalLicenceSummaryForLog());
                result = BuildGraceExpiredResult("win7-expired-grace-no-second-grace");
                _securityReady = true;
                _activationLocked = true;
                CloseProtectedContentWindows();
                CloseNativeBookWindows();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }

            if (IsOfflineServerFailure(result) && TryBuildServerMaintenanceGraceResult(out object graceResult))
            {
                RuntimeSafety.LogEvent("MaintenanceGraceStartOrContinue", LocalLicenceSummaryForLog());
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;
                PostActivationCheckEvent(graceResult);
                ScheduleNextActivationTimer();
                return graceResult;
            }

            // A live answer removes any grace marker.
            if (!IsOfflineServerFailure(result))
            {
                ClearServerMaintenanceGraceState();
            }

            if (IsOfflineServerFailure(result) && IsServerMaintenanceGraceExpired())
            {
                if (!clockLockActive && !HasInstalledProtectedBooks())
                {
                    try { _packages.PruneLicenceCacheForUninstalledTargets(); } catch { }
                    RuntimeSafety.LogEvent("NoInstalledBooksExpiredOfflineNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                    ClearServerMaintenanceGraceState();
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    object noInstalledExpiredResult = BuildNoInstalledBooksAllowedResult(manual ? "manual-expired-offline" : "auto-expired-offline");
                    PostActivationCheckEvent(noInstalledExpiredResult);
                    ScheduleNextActivationTimer();
                    return noInstalledExpiredResult;
                }

                RuntimeSafety.LogEvent("GraceExpiredResult", LocalLicenceSummaryForLog());
                _lastRestriction = "Online verification required";
                result = new
                {
                    ok = false,
                    verified = false,
                    reason = "graceExpired",
                    error = "Online verification is required to continue."
                };
            }

            // Both flags come from the answer: verified=true, and allowReactivation=true together
            // with a serverMissing, noCurrentServerActivation or notActivated reason.
            bool verified = IsVerificationSuccessful(result);
            bool allowReactivationAfterServerReset = IsReactivationAllowedAfterServerReset(result);

            RuntimeSafety.LogEvent("VerifyActivationResult", "verified=" + verified + " | allowReactivation=" + allowReactivationAfterServerReset + " | offline=" + IsOfflineServerFailure(result) + " | " + LocalLicenceSummaryForLog());

            // A recently ignored legacy DST window must not turn a verify=false
            // answer into a lock unless the server gave an explicit restriction.
            if (!verified && TrustedTime.WasRecentIgnoredLegacyDstWindow(TimeSpan.FromMinutes(3))
                && !IsOfflineServerFailure(result)
                && !IsClockProblemResult(result)
                && !IsExplicitServerRevokedOrExpiredResult(result)
                && !IsAppWideBlockedResult(result))
            {
                RuntimeSafety.LogEvent(
                    "Win7DstIgnoredVerifyFalseSuppressed",
                    "manual=" + manual + " | " + LocalLicenceSummaryForLog());

                // Such an answer is handled like a success for the gate: clock and grace markers
                // cleared, the deadline re-anchored and clamped, restricted books still closed.
                ClearClockTamperLock();
                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;

                RefreshNextActivationCheckFromLastMandatory(manual ? "manual-dst-ignore-verify-false" : "auto-dst-ignore-verify-false");
                ClampNextActivationCheckAfterTrustedServerCheck(manual ? "manual-dst-ignore-verify-false" : "auto-dst-ignore-verify-false");

                CloseRestrictedOpenBooks();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }

            // A verified answer clears both markers and re-anchors the deadline on TrustedTime's
            // last mandatory check.
            if (verified)
            {
                ClearClockTamperLock();
                ClearServerMaintenanceGraceState();
                _lastRestriction = string.Empty;

                // Treat the verified interval as the real mandatory server check.
                RefreshNextActivationCheckFromLastMandatory("mandatory-verified");
                ClampNextActivationCheckAfterTrustedServerCheck("mandatory-verified");
            }

            // Counted after the server call, so it reflects the licence state at this point rather
            // than at entry.
            var hasActiveTitleAfterVerification = CurrentLicenseCountsForMonitor().activeLicenses > 0;
            // A failed answer while some title remains active and grace has expired ends one of
            // three ways: a live answer clears the marker and unlocks; a recovered connection does
            // the same; otherwise an automatic run locks with graceExpired, while a manual run
            // falls through to the branches below.
            if (!verified && !allowReactivationAfterServerReset && hasActiveTitleAfterVerification)
            {
                if (IsServerMaintenanceGraceExpired())
                {
                    if (!IsOfflineServerFailure(result))
                    {
                        // A reachable server clears the stale offline grace marker.
                        RuntimeSafety.LogEvent(
                            "Win7GraceExpiredMandatoryBookLevelOnlineRecovery",
                            LocalLicenceSummaryForLog());

                        ClearServerMaintenanceGraceState();
                        _securityReady = true;
                        _activationLocked = false;
                        _lastRestriction = string.Empty;

                        RefreshNextActivationCheckFromLastMandatory(manual ? "manual-win7-book-level-online-recovery" : "auto-win7-book-level-online-recovery");
                        CloseRestrictedOpenBooks();
                        PostActivationCheckEvent(result);
                        ScheduleNextActivationTimer();
                        return result;
                    }

                    if (await ClearExpiredGraceIfConnectivityRecoveredAsync(manual ? "manual-win7-book-level-restriction" : "auto-win7-book-level-restriction"))
                    {
                        RuntimeSafety.LogEvent(
                            "Win7BookLevelRestrictionClearedExpiredGraceOnline",
                            LocalLicenceSummaryForLog());
                        _securityReady = true;
                        _activationLocked = false;
                        _lastRestriction = string.Empty;
                        CloseRestrictedOpenBooks();
                        PostActivationCheckEvent(result);
                        ScheduleNextActivationTimer();
                        return result;
                    }

                    // Once the grace timer has expired, do not leave the Reader
                    // partially usable.
                    if (!manual)
                    {
                        object expiredGraceResult = BuildGraceExpiredResult("win7-book-level-restriction-offline-grace-expired");
                        _securityReady = true;
                        _activationLocked = true;
                        CloseProtectedContentWindows();
                        PostActivationCheckEvent(expiredGraceResult);
                        ScheduleNextActivationTimer();
                        return expiredGraceResult;
                    }
                }
            }

            // A clock file still present at this point keeps the gate locked whatever the server
            // said.
            if (IsClockTamperLockActive())
            {
                _securityReady = true;
                _securityLockArmed = true;
                _activationLocked = true;
                _lastRestriction = "Device date changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                CloseNativeBookWindows();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }

            // Book-level reasons that are not an app-wide block open the gate, clean the cache,
            // close only restricted windows and post the answer.
            if (!verified && !allowReactivationAfterServerReset && IsBookLevelOnlyRestrictionResult(result) && !IsAppWideBlockedResult(result))
            {
                // One book's expired/revoked/missing/invalid state must not lock
                // the whole Reader or disable My Books.
                RuntimeSafety.LogEvent("BookLevelOnlyRestrictionNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                _securityReady = true;
                _activationLocked = false;
                _lastRestriction = string.Empty;
                try
                {
                    _packages.DeleteUnsafeLocalLicenceCache("book-level-no-global-lock");
                }
                catch
                {
                }
                CloseRestrictedOpenBooks();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }


            _securityReady = true;
            // An app-wide block arms the lock so the setter keeps the write of true below.
            if (IsAppWideBlockedResult(result))
            {
                _securityLockArmed = true;
            }

            // Any still-active licence keeps the reader usable.
            _activationLocked = !(verified || allowReactivationAfterServerReset || hasActiveTitleAfterVerification);
            if (verified || hasActiveTitleAfterVerification)
            {
                _lastRestriction = string.Empty;
            }
            // A reactivation allowance closes every book window even though the gate stays open.
            if (allowReactivationAfterServerReset)
            {
                CloseProtectedContentWindows();
                _lastRestriction = "Activation not found on server - reactivate required";
            }
            // A lock also brings the main window out of fullscreen, restores it and activates it.
            if (_activationLocked)
            {
                // Application-wide gate covers screen, reading and video.
                CloseProtectedContentWindows();
                try
                {
                    if (IsFullScreen)
                    {
                        SetFullScreen(false);
                    }
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }
            }

            // A restricted book window must close even if another active title
            // keeps the application gate unlocked.
            CloseRestrictedOpenBooks();

            PostActivationCheckEvent(result);
            ScheduleNextActivationTimer();
            return result;
        }

        /// <summary>
        /// Offline fallback gate. A previously expired local licence must not become
        /// usable again just because the activation server is offline.
        /// </summary>
        private (bool ok,string reason) ValidateStoredLicencesForOfflineUse()
        {
            // Passes when there are no targets, or when every inactive target's reason is expired,
            // revoked or notActivated. Any other reason, a blank one (read as invalid), the clock
            // file, a rollback or an error fails. Example: targets active and expired pass; active
            // and wrongDevice fail.
            try
            {
                if (IsClockTamperLockActive() || TrustedTime.IsRollbackDetected())
                {
                    return (false, "The device date was changed. Connect to the Internet and check activation again.");
                }

                var targets = _packages.ActivationVerificationTargets();
                if (targets.Count == 0)
                {
                    return (true, "");
                }

                foreach (var target in targets)
                {
                    if (!target.Active)
                    {
                        var r = string.IsNullOrWhiteSpace(target.Reason) ? "invalid" : target.Reason;
                        if (!string.Equals(r, "expired", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(r, "revoked", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(r, "notActivated", StringComparison.OrdinalIgnoreCase))
                        {
                            return (false, "A stored license is invalid or belongs to another device. Connect to the Internet and activate again.");
                        }
                    }
                }

                return (true, "");
            }
            catch
            {
                return (false, "Unable to validate the stored activation securely. Connect to the Internet and check activation again.");
            }
        }

        private bool TryBuildServerMaintenanceGraceResult(out object graceResult)
        {
            graceResult = new
            {
                ok = false,
                verified = false,
                reason = "offline"
            };
            return false;
        }

        /// <summary>
        /// Grace marker file under AppData holding a single startedAt value in round-trip ISO-8601
        /// form.
        /// </summary>
        private string ServerMaintenanceGraceStatePath => Path.Combine(AppPaths.AppData, "activation_grace_state.json");

        /// <summary>
        /// Returns the cached start when present; otherwise reads startedAt from the file and
        /// caches it as UTC. A missing file or unparsable value returns null without caching, so
        /// the next call reads the file again.
        /// </summary>
        private DateTimeOffset? LoadServerMaintenanceGraceStart()
        {
            if (_serverMaintenanceGraceStartedUtc != null)
            {
                return _serverMaintenanceGraceStartedUtc;
            }

            try
            {
                if (!File.Exists(ServerMaintenanceGraceStatePath))
                {
                    return null;
                }

                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(ServerMaintenanceGraceStatePath)))
                {
                    if (doc.RootElement.TryGetProperty("startedAt", out JsonElement val)
                        && DateTimeOffset.TryParse(val.GetString(), out DateTimeOffset parsed))
                    {
                        _serverMaintenanceGraceStartedUtc = parsed.ToUniversalTime();
                        return _serverMaintenanceGraceStartedUtc;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The in-memory start is set before the write, so it holds for this session even if saving
        /// fails.
        /// </summary>
        private void SaveServerMaintenanceGraceStart(DateTimeOffset startedAt)
        {
            try
            {
                _serverMaintenanceGraceStartedUtc = startedAt.ToUniversalTime();
                Directory.CreateDirectory(AppPaths.AppData);
                File.WriteAllText(
                    ServerMaintenanceGraceStatePath,
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        startedAt = _serverMaintenanceGraceStartedUtc.Value.ToString("o")
                    }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cache is cleared before the delete, so in-process grace ends even when deleting
        /// fails; File.Delete does not throw for a file that is already gone.
        /// </summary>
        private void ClearServerMaintenanceGraceState()
        {
            try
            {
                _serverMaintenanceGraceStartedUtc = null;
                File.Delete(ServerMaintenanceGraceStatePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the result into a dictionary and adds a monitor object with times, counts and a
        /// phase. A grace length of zero or less hides any marker. With no deadline the monitor
        /// shows anchor plus interval instead. Any failure returns the original result without
        /// monitor data.
        /// </summary>
        private object AddMonitorInfo(object result)
        {
            try
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(result)) ?? new Dictionary<string, object?>();
                DateTimeOffset now = TrustedTime.UtcNow;
                DateTimeOffset? graceStart = BuildSettings.ActivationServerMaintenanceGraceMilliseconds <= 0
                    ? (DateTimeOffset?)null
                    : LoadServerMaintenanceGraceStart();
                DateTimeOffset? graceUntil = graceStart == null
                    ? (DateTimeOffset?)null
                    : graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
                var counts = CurrentLicenseCountsForMonitor();
                if (counts.activeLicenses > 0)
                {
                    ClampNextActivationCheckAfterTrustedServerCheck("monitor-add-info");
                }
                DateTimeOffset nextCheck = _nextActivationCheckUtc;
                if (nextCheck == DateTimeOffset.MinValue)
                {
                    DateTimeOffset? anchor = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc;
                    if (anchor != null)
                    {
                        nextCheck = anchor.Value.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                    }
                }

                string restriction = CurrentLocalRestrictionForMonitor();
                string phase;
                // Phase precedence: running check, restriction with no active licence, restriction
                // among active licences, expired grace while locked, running grace, silentSync,
                // maintenanceGrace, verified, locked, and otherwise waiting.
                if (_activationCheckRunning)
                {
                    phase = "Checking activation...";
                }
                else if (!string.IsNullOrWhiteSpace(restriction) && counts.activeLicenses <= 0)
                {
                    phase = "Locked: " + restriction;
                }
                else if (!string.IsNullOrWhiteSpace(restriction) && counts.activeLicenses > 0)
                {
                    // At least one restricted row exists, but it is isolated.
                    phase = "Monitoring active licenses; restricted licenses: " + counts.restrictedLicenses;
                }
                else if (_activationLocked && graceUntil != null && now > graceUntil.Value)
                {
                    phase = "Online verification required";
                }
                else if (graceUntil != null && graceUntil.Value > now)
                {
                    phase = "Online verification required";
                }
                else if (BoolFromMap(map, "silentSync"))
                {
                    // A background success is shown as a live sync, not as a
                    // new mandatory check.
                    phase = "Live sync";
                }
                else if (BoolFromMap(map, "maintenanceGrace"))
                {
                    phase = "Online verification required";
                }
                else if (BoolFromMap(map, "verified"))
                {
                    phase = "Verified / waiting next mandatory check";
                }
                else if (_activationLocked)
                {
                    phase = "Activation gate / blocked";
                }
                else
                {
                    phase = "Waiting next server sync";
                }

                map["monitor"] = new
                {
                    build = "win7-v2.8.375w",
                    phase = phase,
                    checkedAt = now.ToString("o"),
                    lastMandatoryServerCheckAt = TrustedTime.LastMandatoryServerCheckUtc?.ToString("o"),
                    lastLiveSyncAt = _lastLiveSyncUtc?.ToString("o"),
                    lastServerContactAt = TrustedTime.LastServerUtc?.ToString("o"),
                    nextMandatoryCheckAt = counts.activeLicenses <= 0
                        ? null
                        : nextCheck == DateTimeOffset.MinValue ? null : nextCheck.ToString("o"),
                    mandatoryIntervalMs = BuildSettings.ActivationCheckIntervalMilliseconds,
                    liveSyncIntervalMs = 30000L,
                    graceMs = BuildSettings.ActivationServerMaintenanceGraceMilliseconds,
                    graceStartedAt = graceStart?.ToString("o"),
                    graceUntil = graceUntil?.ToString("o"),
                    activationChecking = _activationCheckRunning,
                    activationLocked = (!_activationCheckRunning && _activationLocked),
                    licenseCount = counts.totalLicenses,
                    activeLicenseCount = counts.activeLicenses,
                    restrictedLicenseCount = counts.restrictedLicenses,
                    lastRestriction = string.IsNullOrWhiteSpace(_lastRestriction) ? CurrentLocalRestrictionForMonitor() : _lastRestriction
                };
                return map;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// After the JSON round trip in AddMonitorInfo the values are JsonElement, so booleans are
        /// read from the element kind or from a "true"/"false" string. Other objects go through
        /// their string form: "True" parses to true, anything unparsable to false.
        /// </summary>
        private static bool BoolFromMap(Dictionary<string, object?> map, string key)
        {
            if (!map.TryGetValue(key, out var value))
            {
                return false;
            }
            if (value == null)
            {
                return false;
            }
            if (value is bool b)
            {
                return b;
            }
            if (value is JsonElement el)
            {
                if (el.ValueKind == JsonValueKind.True)
                {
                    return true;
                }
                if (el.ValueKind == JsonValueKind.False)
                {
                    return false;
                }
                if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out bool parsedEl))
                {
                    return parsedEl;
                }
            }
            return bool.TryParse(Convert.ToString(value), out bool parsed) && parsed;
        }

        /// <summary>
        /// Reactivation is allowed only with allowReactivation exactly true and a reason of
        /// serverMissing, noCurrentServerActivation or notActivated, ignoring case.
        /// </summary>
        private static bool IsReactivationAllowedAfterServerReset(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    string reason = root.TryGetProperty("reason", out JsonElement r) ? (r.GetString() ?? string.Empty) : string.Empty;
                    return root.TryGetProperty("allowReactivation", out JsonElement allow)
                        && allow.ValueKind == JsonValueKind.True
                        && (string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Offline when reason is offline, serverUnavailable or network, or else when the
        /// lowercased error text contains one of four phrases. The error test also applies to any
        /// other reason: reason revoked with an error mentioning the internet counts as offline.
        /// </summary>
        private static bool IsOfflineServerFailure(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("reason", out JsonElement reasonElement))
                    {
                        string reason = reasonElement.GetString() ?? "";
                        if (string.Equals(reason, "offline", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(reason, "serverUnavailable", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(reason, "network", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    if (root.TryGetProperty("error", out JsonElement errorElement))
                    {
                        string error = (errorElement.GetString() ?? "").ToLowerInvariant();
                        return error.Contains("unable to verify") ||
                               error.Contains("internet") ||
                               error.Contains("connect") ||
                               error.Contains("activation server");
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Only a verified field that is JSON true counts; ok=true on its own does not.
        /// </summary>
        private static bool IsVerificationSuccessful(object result)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(result)))
                {
                    JsonElement root = doc.RootElement;
                    return root.TryGetProperty("verified", out JsonElement verifiedElement)
                        && verifiedElement.ValueKind == JsonValueKind.True;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logs up to 600 characters of the result, then posts {type:"event",
        /// name:"activation-check", data} with monitor data attached. Before the main CoreWebView2
        /// exists nothing is posted.
        /// </summary>
        private void PostActivationCheckEvent(object result)
        {
            try
            {
                try
                {
                    string summaryJson = JsonSerializer.Serialize(result);
                    if (summaryJson.Length > 600)
                    {
                        summaryJson = summaryJson.Substring(0, 600) + "...";
                    }
                    RuntimeSafety.LogEvent("PostActivationCheckEvent", "locked=" + _activationLocked + " | securityReady=" + _securityReady + " | result=" + summaryJson);
                }
                catch
                {
                }

                if (_web.CoreWebView2 == null)
                {
                    return;
                }
                string msg = System.Text.Json.JsonSerializer.Serialize(new { type = "event", name = "activation-check", data = AddMonitorInfo(result) });
                _web.CoreWebView2.PostWebMessageAsJson(msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call moves the sweep end to 20 s from now, closes native book windows at once, and
        /// starts the timer if it is stopped.
        /// </summary>
        private void StartProtectedContentCloseSweep(string source)
        {
            try
            {
                _bookWindowCloseSweepUntilUtc = TrustedTime.UtcNow.AddSeconds(20);
                CloseNativeBookWindows();
                if (!_bookWindowCloseSweepTimer.Enabled)
                {
                    _bookWindowCloseSweepTimer.Start();
                }
                RuntimeSafety.LogEvent("BookWindowCloseSweep", source);
            }
            catch
            {
            }
        }

        private void CloseProtectedContentWindows()
        {
            // Runtime activation gate: close any already-open book windows and
            // prevent a just-created, not-yet-shown book WebView from being shown
            // after the gate has been locked.
            try
            {
                // Starting the sweep first means windows created during the steps below are caught
                // too.
                StartProtectedContentCloseSweep("CloseProtectedContentWindows");

                // Swapping and then cancelling cancels every book token linked to the old source;
                // windows opened later link to the fresh one.
                CancellationTokenSource oldToken = Interlocked.Exchange(ref _protectedContentCancellation, new CancellationTokenSource());
                // Mark pending loads as stale; any form that reaches .Show() re-checks ProtectedAccessAllowed first.
                try { oldToken.Cancel(); } catch { }
                try { oldToken.Dispose(); } catch { }
                // Clearing the open guard lets a later open proceed after this shutdown, even if a
                // book Load was still running.
                Interlocked.Exchange(ref _bookOpenInProgress, 0);

                CloseNativeBookWindows();

                // Every open form except the main one is closed here, not only book windows;
                // CloseFormQuietly skips this form.
                foreach (Form existing in Application.OpenForms.Cast<Form>().ToArray())
                {
                    CloseFormQuietly(existing);
                }
                foreach (Form existing in OwnedForms.ToArray())
                {
                    CloseFormQuietly(existing);
                }
                CloseNativeBookWindows();

                // Also close the registry of book forms directly.
                foreach (KeyValuePair<Form, string> entry in _openBookForms.ToArray())
                {
                    Form form = entry.Key;
                    if (form == null || form.IsDisposed)
                    {
                        try { _openBookForms.Remove(form); } catch { }
                        continue;
                    }
                    CloseFormQuietly(form);
                    try { _openBookForms.Remove(form); } catch { }
                }

                // Keep the bounded sweep alive so late book windows are caught too.
                StartProtectedContentCloseSweep("CloseProtectedContentWindows-final");

                try
                {
                    // BeginInvoke queues one more pass that runs after the current message.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Run once more on the UI thread to catch any form
                            // registered between the scan and Show().
                            foreach (Form existing2 in Application.OpenForms.Cast<Form>().ToArray())
                            {
                                CloseFormQuietly(existing2);
                            }
                            CloseNativeBookWindows();
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            }
            catch
            {
                // Never let a cleanup error block the gate itself.
            }
        }

        /// <summary>
        /// Ends the sweep window and stops the timer; book windows that are already open stay open.
        /// </summary>
        private void CancelProtectedContentCloseSweep(string source)
        {
            try
            {
                _bookWindowCloseSweepUntilUtc = DateTimeOffset.MinValue;
                if (_bookWindowCloseSweepTimer.Enabled)
                {
                    _bookWindowCloseSweepTimer.Stop();
                }
                RuntimeSafety.LogEvent("BookWindowCloseSweepCancelled", source + " | " + LocalLicenceSummaryForLog());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public entry point for callers outside this form; errors are logged instead of thrown.
        /// </summary>
        public void EnforceRestrictedOpenBooksAfterBackgroundSync(string source)
        {
            try
            {
                CloseRestrictedOpenBooks();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("EnforceRestrictedOpenBooksAfterBackgroundSync", ex);
            }
        }

        /// <summary>
        /// Closes open book windows whose package status is inactive with reason expired, revoked,
        /// notActivated or serverMissing; other inactive reasons stay open. When none are found,
        /// any running close sweep is cancelled.
        /// </summary>
        private void CloseRestrictedOpenBooks()
        {
            // Close only explicitly expired/revoked/missing targets.
            var staleHelpers = new List<KeyValuePair<Form, string>>();
            // The first pass only collects candidates, so the closing and message boxes below do
            // not change the registry while it is being read.
            foreach (KeyValuePair<Form, string> entry in _openBookForms.ToArray())
            {
                Form form = entry.Key;
                string bookId = entry.Value;
                if (form == null || form.IsDisposed)
                {
                    _openBookForms.Remove(form!);
                    continue;
                }
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(JsonSerializer.Serialize(_packages.Status(bookId)));
                    JsonElement root = doc.RootElement;
                    bool active = root.TryGetProperty("active", out JsonElement actEl) && actEl.ValueKind == JsonValueKind.True;
                    string reason = root.TryGetProperty("reason", out JsonElement rsEl) ? (rsEl.GetString() ?? "") : "";
                    if (active)
                    {
                        continue;
                    }
                    if (!string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    staleHelpers.Add(entry);
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("CloseRestrictedOpenBooks-scan", ex);
                }
            }

            if (staleHelpers.Count == 0)
            {
                CancelProtectedContentCloseSweep("CloseRestrictedOpenBooks-no-restricted");
                return;
            }

            StartProtectedContentCloseSweep("CloseRestrictedOpenBooks");

            // The second pass re-reads each status before closing, since a message box can stay
            // open while the state changes.
            foreach (KeyValuePair<Form, string> entry in staleHelpers)
            {
                Form form = entry.Key;
                string bookId = entry.Value;
                if (form == null || form.IsDisposed)
                {
                    _openBookForms.Remove(form!);
                    continue;
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(JsonSerializer.Serialize(_packages.Status(bookId)));
                    JsonElement root = doc.RootElement;
                    bool active = root.TryGetProperty("active", out JsonElement actEl) && actEl.ValueKind == JsonValueKind.True;
                    string reason = root.TryGetProperty("reason", out JsonElement rsEl) ? (rsEl.GetString() ?? "") : "";
                    if (active)
                    {
                        continue;
                    }

                    if (!string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try { form.Close(); } catch { }
                    // _lastRestriction ends up naming the last book closed, for example "b4
                    // revoked".
                    _lastRestriction = bookId + " " + reason;
                    string message = string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                        ? "This book license has been revoked. The book has been closed. Please activate again or contact your administrator."
                        : string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                            ? "This book license has expired. The book has been closed. Please activate again or contact your administrator."
                            : "This book is no longer activated. The book has been closed.";
                    // The message box is modal, so each closed book waits for the user before the
                    // next one is handled.
                    try
                    {
                        MessageBox.Show(this, message, "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("CloseRestrictedOpenBooks", ex);
                }
            }
        }

        /// <summary>
        /// Opens one window per book. Checks run in order: expired grace, access, an existing
        /// window, the single-open guard. The form title carries the book marker and bookId because
        /// native enumeration and the close sweep find book windows by title.
        /// </summary>
        public void OpenBookWindow(string bookId, string folder)
        {
            if (EnforceExpiredGraceImmediateLock("open-book"))
            {
                return;
            }

            // Defense-in-depth: never open protected book content while the activation gate is locked.
            if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId))
            {
                return;
            }
            // Focus an existing window for this book instead of opening a second one.
            if (TryActivateExistingBookWindow(bookId))
            {
                return;
            }
            // Only one book open can be in flight; a concurrent request is dropped, not queued.
            if (Interlocked.CompareExchange(ref _bookOpenInProgress, 1, 0) != 0)
            {
                return;
            }

            // Captured now because the main window may leave fullscreen before the book form is
            // shown.
            bool openBookInFullScreen = IsFullScreen;
            Stopwatch windowSw = Stopwatch.StartNew();
            // Linked to the shared source, so CloseProtectedContentWindows cancels this window
            // too; it is disposed when the form closes.
            CancellationTokenSource windowCancellation = CancellationTokenSource.CreateLinkedTokenSource(_protectedContentCancellation.Token);
            CancellationToken token = windowCancellation.Token;
            var form = new CymeZoFullscreenForm
            {
                Text = "CymeZo Book - " + bookId + " - v2.8.375w",
                Width = 1200,
                Height = 760,
                WindowState = FormWindowState.Maximized
            };
            var web = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(web);
            RuntimeSafety.LogPerformance("OPEN_WINDOW_FORM_CREATED", "bookId=" + bookId + " elapsedMs=" + windowSw.ElapsedMilliseconds);

            // Self-guard polled every 500 ms: on cancellation, a lock, an expired grace or lost
            // gate access it starts the sweep and closes this form and its native window.
            System.Windows.Forms.Timer? bookWindowGuard = new System.Windows.Forms.Timer();
            bookWindowGuard.Interval = 500;
            bookWindowGuard.Tick += (_, __) =>
            {
                try
                {
                    if (form.IsDisposed)
                    {
                        try { bookWindowGuard.Stop(); bookWindowGuard.Dispose(); } catch { }
                        return;
                    }

                    // Losing gate access closes the window even if this book's own licence is
                    // still active.
                    if (token.IsCancellationRequested || ActivationLocked || IsServerMaintenanceGraceExpired() || !ProtectedAccessAllowed)
                    {
                        try { bookWindowGuard.Stop(); } catch { }
                        try
                        {
                            StartProtectedContentCloseSweep("book-window-self-guard");
                        }
                        catch
                        {
                        }
                        // Close the WebView host and remove any native top-level helper.
                        try
                        {
                            form.Hide();
                        }
                        catch
                        {
                        }
                        try
                        {
                            form.Close();
                        }
                        catch
                        {
                        }
                        try
                        {
                            if (!form.IsDisposed) form.Dispose();
                        }
                        catch
                        {
                        }
                        try
                        {
                            form.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    form.Hide();
                                    form.Close();
                                }
                                catch
                                {
                                }
                            }));
                        }
                        catch
                        {
                        }
                        try { CloseNativeBookWindows(bookId); } catch { }
                    }
                }
                catch
                {
                }
            };
            bookWindowGuard.Start();

            _openBookForms[form] = bookId;
            // Cleanup on close: registry entry, guard timer, token, then the book's runtime folder
            // is stopped or cleaned in the background depending on whether it is virtual.
            form.FormClosed += (_, __) =>
            {
                _openBookForms.Remove(form);
                try { bookWindowGuard.Stop(); bookWindowGuard.Dispose(); } catch { }
                try { windowCancellation.Cancel(); } catch { }
                try { windowCancellation.Dispose(); } catch { }
                try
                {
                    if (_packages.IsVirtualBookRuntime(folder))
                    {
                        _packages.StopVirtualBookRuntimeBackground(folder);
                    }
                    else
                    {
                        _packages.CleanupBookRuntimeFolderBackground(folder);
                    }
                }
                catch
                {
                }
            };

            // Opens a separate player window for a local video URL, owned by the book form and
            // using its own WebView2 profile. Access and cancellation are checked before creating
            // it, after the environment is ready, and before navigating.
            void OpenLocalVideoPlayerWindow(string videoUrl)
            {
                if ((!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId)) || token.IsCancellationRequested)
                {
                    return;
                }

                var videoForm = new CymeZoFullscreenForm
                {
                    Text = "CymeZo Offline Video - v2.8.375w",
                    Width = 980,
                    Height = 620,
                    BackColor = Color.Black,
                    StartPosition = FormStartPosition.CenterParent
                };
                var videoWeb = new WebView2 { Dock = DockStyle.Fill };
                videoForm.Controls.Add(videoWeb);
                videoForm.FormClosed += (videoSender, videoArgs) =>
                {
                    // Closing a player clears the offline video runtime cache.
                    try { _packages.ClearOfflineVideoRuntimeCache(); } catch { }
                };
                videoForm.Load += async (videoSender, videoArgs) =>
                {
                    try
                    {
                        if (!ProtectedAccessAllowed || token.IsCancellationRequested || videoForm.IsDisposed)
                        {
                            return;
                        }

                        CoreWebView2Environment videoEnv = await CreateLegacyWebView2EnvironmentAsync("WebView2VideoDataWin7");
                        await videoWeb.EnsureCoreWebView2Async(videoEnv);
                        // Re-checked after the awaits, because the gate may have changed while the
                        // environment was being created.
                        if (!ProtectedAccessAllowed || token.IsCancellationRequested || videoForm.IsDisposed)
                        {
                            try { videoForm.Close(); } catch { }
                            return;
                        }

                        await AttachFullscreenHotkeysAsync(videoWeb, videoForm);
                        videoWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        videoWeb.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        videoWeb.CoreWebView2.WebMessageReceived += (messageSender, message) =>
                        {
                            try
                            {
                                using JsonDocument messageDoc = JsonDocument.Parse(message.WebMessageAsJson);
                                if (messageDoc.RootElement.TryGetProperty("type", out JsonElement messageType)
                                    && string.Equals(messageType.GetString(), "cymezo-video-fullscreen-toggle", StringComparison.OrdinalIgnoreCase))
                                {
                                    videoForm.ToggleFullScreen();
                                }
                            }
                            catch
                            {
                            }
                        };

                        // A prepared player page is navigated to; when none comes back, generated
                        // player HTML is loaded as a string instead.
                        string playerPage = _packages.PrepareOfflineVideoRuntimePlayerPage(videoUrl);
                        if (ProtectedAccessAllowed && !token.IsCancellationRequested)
                        {
                            if (!string.IsNullOrWhiteSpace(playerPage))
                            {
                                videoWeb.CoreWebView2.Navigate(playerPage);
                            }
                            else
                            {
                                videoWeb.CoreWebView2.NavigateToString(_packages.BuildVideoPlayerHtml(videoUrl));
                            }
                        }
                    }
                    catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex))
                    {
                    }
                    catch (Exception ex)
                    {
                        RuntimeSafety.LogException("OfflineVideo.Initialize", ex);
                        try { videoForm.Close(); } catch { }
                    }
                };

                if (ProtectedAccessAllowed || HasActiveLocalBookAccess(bookId))
                {
                    if (!token.IsCancellationRequested)
                    {
                        videoForm.Show(form);
                    }
                }
            }

            // Book window setup on Load: environment, WebView2, settings, media maps, request and
            // navigation handlers, then navigation to the book index. The finally block releases
            // the single-open guard.
            form.Load += async (_, __) =>
            {
                Stopwatch loadSw = Stopwatch.StartNew();
                RuntimeSafety.LogPerformance("OPEN_LOAD_START", "bookId=" + bookId + " elapsedMs=" + windowSw.ElapsedMilliseconds);
                try
                {
                    if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId))
                    {
                        return;
                    }

                    if (token.IsCancellationRequested || form.IsDisposed)
                    {
                        return;
                    }

                        // Every book window reuses the same lazily-created private
                        // book environment, while each window keeps its own WebView2.
                        Stopwatch bookEnvSw = Stopwatch.StartNew();
                        RuntimeSafety.LogPerformance("OPEN_ENV_CREATE_START", "bookId=" + bookId);
                        // Awaiting the cached task also surfaces a creation failure, which lands
                        // in the catch below and closes the form.
                        CoreWebView2Environment webEnv = await GetBookWebView2EnvironmentAsync();
                        RuntimeSafety.LogPerformance("OPEN_ENV_CREATE_END", "bookId=" + bookId + " elapsedMs=" + bookEnvSw.ElapsedMilliseconds + " loadMs=" + loadSw.ElapsedMilliseconds + " cached=true");

                        Stopwatch ensureSw = Stopwatch.StartNew();
                        RuntimeSafety.LogPerformance("OPEN_WEBVIEW_ENSURE_START", "bookId=" + bookId);
                        await web.EnsureCoreWebView2Async(webEnv);
                        RuntimeSafety.LogPerformance("OPEN_WEBVIEW_ENSURE_END", "bookId=" + bookId + " elapsedMs=" + ensureSw.ElapsedMilliseconds + " loadMs=" + loadSw.ElapsedMilliseconds);
                        // The gate is checked again after the awaits, before any book content is
                        // requested.
                        if (!ProtectedAccessAllowed || token.IsCancellationRequested || form.IsDisposed)
                        {
                            try { form.Close(); } catch { }
                            return;
                        }

                        // Attach fullscreen states before any book JS runs.
                        await AttachFullscreenHotkeysAsync(web, form);

                        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        // Requests to the offline-audio virtual host are served straight from the
                        // offline audio folder.
                        web.CoreWebView2.SetVirtualHostNameToFolderMapping("cymezo-offline-audio.local", AppPaths.OfflineAudio, CoreWebView2HostResourceAccessKind.Allow);

                        RuntimeSafety.LogPerformance("OPEN_MEDIA_MAPS_DISABLED_WIN7", "bookId=" + bookId + " loadMs=" + loadSw.ElapsedMilliseconds);

                        // Starts with audio-only maps so opening is not held up; the full video
                        // map is built after index.html loads and published through
                        // offlineVideoMaps.
                        PackageService.OfflineMediaMaps offlineMaps = _packages.BuildOfflineAudioOnlyMaps(bookId);
                        // These locals are captured by the handlers below and updated on the UI
                        // thread once the post-load build finishes.
                        var offlineVideoMaps = new PackageService.OfflineMediaMaps(); // filled once after the book has loaded
                        bool offlineVideoMapsReady = false;     // never published with video entries before ready
                        bool offlineVideoMapsBuilding = false;
                            bool offlineVideoHandlersAttached = false;

                        // A virtual runtime gets its index URL from PackageService; otherwise the
                        // folder's own index.html is used.
                        string indexPath = _packages.IsVirtualBookRuntime(folder) ? _packages.VirtualBookIndexUrl(folder) : Path.Combine(folder, "index.html");
                        bool bookLoaded = false;

                        try
                        {
                            // Handles two page messages: audio debug events, forwarded to the
                            // package log, and offline video clicks, which open the native player
                            // once the book has loaded.
                            web.CoreWebView2.WebMessageReceived += (_, e) =>
                            {
                                try
                                {
                                    using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
                                    JsonElement root = doc.RootElement;
                                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out JsonElement typeEl) && string.Equals(typeEl.GetString(), "cymezo-audio-runtime-debug", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string ev = root.TryGetProperty("event", out JsonElement evEl) ? (evEl.GetString() ?? "") : "";
                                        string src = root.TryGetProperty("src", out JsonElement srcEl) ? (srcEl.GetString() ?? "") : "";
                                        string cur = root.TryGetProperty("currentUrl", out JsonElement curEl) ? (curEl.GetString() ?? "") : "";
                                        string extra = root.TryGetProperty("extra", out JsonElement extraEl) ? (extraEl.GetString() ?? "") : "";
                                        _packages.LogAudioRuntimeDebugEvent(bookId, ev, src, cur, extra, offlineMaps);
                                        return;
                                    }
                                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("cymezoOfflineVideo", out JsonElement vf) && vf.ValueKind == JsonValueKind.True)
                                    {
                                        string src = root.TryGetProperty("src", out JsonElement srcEl) ? (srcEl.GetString() ?? "") : "";
                                        if (!bookLoaded)
                                        {
                                            // Do not open a player window before the book has loaded.
                                            return;
                                        }
                                        // URLs already on the offline-video virtual host are used
                                        // as they are; others need the post-load map, then the
                                        // audio-only maps as a fallback.
                                        string localVideo = src.StartsWith("https://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                            || src.StartsWith("http://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                            ? src
                                            : (offlineVideoMapsReady ? _packages.MatchOfflineVideoUrl(offlineVideoMaps, src) : "");
                                        if (string.IsNullOrWhiteSpace(localVideo))
                                        {
                                            localVideo = _packages.MatchOfflineVideoUrl(offlineMaps, src);
                                        }
                                        if (!string.IsNullOrWhiteSpace(localVideo))
                                        {
                                            OpenLocalVideoPlayerWindow(localVideo);
                                        }
                                        return;
                                    }
                                }
                                catch
                                {
                                }
                            };
                        }
                        catch
                        {
                        }

                        // Shared by the earliest NewWindowRequested and NavigationStarting
                        // handlers. Returns true, telling the caller to block the request, only
                        // when the book has loaded, the full video map is ready and the URL is
                        // local or mapped. The player opens through BeginInvoke, or directly if
                        // that throws.
                        bool TryHandleOfflineVideoRequest(string requestUri)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(requestUri) || !bookLoaded) return false;

                                if (!offlineVideoMapsReady) return false;
                                string localVideo = requestUri.StartsWith("https://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                    || requestUri.StartsWith("http://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                    ? requestUri
                                    : _packages.MatchOfflineVideoUrl(offlineVideoMaps, requestUri);
                                if (string.IsNullOrWhiteSpace(localVideo)) return false;

                                try
                                {
                                    if (form != null && !form.IsDisposed)
                                    {
                                        form.BeginInvoke(new Action(() => OpenLocalVideoPlayerWindow(localVideo)));
                                    }
                                    else
                                    {
                                        OpenLocalVideoPlayerWindow(localVideo);
                                    }
                                }
                                catch
                                {
                                    OpenLocalVideoPlayerWindow(localVideo);
                                }
                                return true;
                            }
                            catch
                            {
                                return false;
                            }
                        }

                        // Registered once, after the post-load video map is ready;
                        // the handler re-checks the map at call time and must stay
                        // exception-tolerant.
                        Action attachOfflineVideoHandlers = () =>
                        {
                            // The flag keeps the filters and handler from being added twice.
                            if (offlineVideoHandlersAttached || web.CoreWebView2 == null) return;
                            offlineVideoHandlersAttached = true;
                            try
                            {
                                web.CoreWebView2.AddWebResourceRequestedFilter("https://player.vimeo.com/*", CoreWebView2WebResourceContext.All);
                                web.CoreWebView2.AddWebResourceRequestedFilter("http://player.vimeo.com/*", CoreWebView2WebResourceContext.All);
                                web.CoreWebView2.AddWebResourceRequestedFilter("https://vimeo.com/*", CoreWebView2WebResourceContext.All);
                                web.CoreWebView2.AddWebResourceRequestedFilter("http://vimeo.com/*", CoreWebView2WebResourceContext.All);
                                web.CoreWebView2.AddWebResourceRequestedFilter("https://cymezo-offline-video.local/*", CoreWebView2WebResourceContext.All);
                                web.CoreWebView2.AddWebResourceRequestedFilter("http://cymezo-offline-video.local/*", CoreWebView2WebResourceContext.All);
                            }
                            catch
                            {
                            }
                            // A matched video opens the native player, and the request is answered
                            // with the blank relay page instead of the remote content.
                            web.CoreWebView2.WebResourceRequested += delegate (object _, CoreWebView2WebResourceRequestedEventArgs ev)
                            {
                                try
                                {
                                    if (!bookLoaded || !offlineVideoMapsReady) return;
                                    string localVideo = ev.Request.Uri.StartsWith("https://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                        || ev.Request.Uri.StartsWith("http://cymezo-offline-video.local/", StringComparison.OrdinalIgnoreCase)
                                        ? ev.Request.Uri
                                        : _packages.MatchOfflineVideoUrl(offlineVideoMaps, ev.Request.Uri);
                                    if (string.IsNullOrWhiteSpace(localVideo)) return;
                                    try
                                    {
                                        form.BeginInvoke(new Action(() => OpenLocalVideoPlayerWindow(localVideo)));
                                    }
                                    catch
                                    {
                                        OpenLocalVideoPlayerWindow(localVideo);
                                    }
                                    byte[] bytes = Encoding.UTF8.GetBytes(BuildBlankOfflineVideoRelayHtml());
                                    ev.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
                                        new MemoryStream(bytes), 200, "OK",
                                        "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                                }
                                catch
                                {
                                }
                            };
                            try { RuntimeSafety.LogPerformance("VIDEO_POSTLOAD_HANDLERS_ATTACHED_WIN7", "bookId=" + bookId); } catch { }
                        };
                        // The URL is JSON-serialized so it becomes a quoted JavaScript string
                        // literal; the call does nothing if the page defines no player function.
                        async Task PlayOfflineAudioInteractiveAsync(string audioUrl)
                        {
                            try
                            {
                                if ((!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId)) || token.IsCancellationRequested || string.IsNullOrWhiteSpace(audioUrl) || !bookLoaded || web.CoreWebView2 == null)
                                {
                                    return;
                                }
                                await web.CoreWebView2.ExecuteScriptAsync("if(window.__CymeZoPlayOfflineAudio){window.__CymeZoPlayOfflineAudio(" + System.Text.Json.JsonSerializer.Serialize(audioUrl) + ");}");
                            }
                            catch { }
                        }

                        try
                        {
                            // Every XHR goes through PackageService; a null response leaves the
                            // request to normal loading.
                            web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.XmlHttpRequest);
                            web.CoreWebView2.WebResourceRequested += delegate (object _, CoreWebView2WebResourceRequestedEventArgs ev)
                            {
                                try
                                {
                                    CoreWebView2WebResourceResponse interactiveResponse = _packages.CreateInteractiveWebResourceResponse(web.CoreWebView2.Environment, folder, ev.Request.Uri, ev.ResourceContext);
                                    if (interactiveResponse != null)
                                    {
                                        ev.Response = interactiveResponse;
                                    }
                                }
                                catch
                                {
                                }
                            };
                        }
                        catch
                        {
                        }

                        // Registered before the media handlers below; handlers run in the order
                        // added, so the later ones see Handled or Cancel already set for a video.
                        try
                        {
                            web.CoreWebView2.NewWindowRequested += delegate (object _, CoreWebView2NewWindowRequestedEventArgs ev)
                            {
                                try
                                {
                                    if (TryHandleOfflineVideoRequest(ev.Uri))
                                    {
                                        ev.Handled = true;
                                    }
                                }
                                catch
                                {
                                }
                            };
                            web.CoreWebView2.NavigationStarting += delegate (object _, CoreWebView2NavigationStartingEventArgs ev)
                            {
                                try
                                {
                                    if (TryHandleOfflineVideoRequest(ev.Uri))
                                    {
                                        ev.Cancel = true;
                                    }
                                }
                                catch
                                {
                                }
                            };
                        }
                        catch
                        {
                        }

                        try
                        {
                            RuntimeSafety.LogEvent("OfflineMapsAtBookOpen",
                                "bookId=" + bookId
                                + " | hasAny=" + offlineMaps.HasAny
                                + " | audioEntries=" + (offlineMaps.AudioMap == null ? -1 : offlineMaps.AudioMap.Count)
                                + " | videoEntries=" + (offlineMaps.VideoMap == null ? -1 : offlineMaps.VideoMap.Count));
                        }
                        catch
                        {
                        }

                        // Media interception is only installed when the audio-only maps have any
                        // entries.
                        if (offlineMaps.HasAny)
                        {
                            try
                            {
                                web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Media);
                            }
                            catch
                            {
                            }
                            web.CoreWebView2.AddWebResourceRequestedFilter("https://cymezo-offline-audio.local/*", CoreWebView2WebResourceContext.All);
                            web.CoreWebView2.AddWebResourceRequestedFilter("https://cymezo-offline-video.local/*", CoreWebView2WebResourceContext.All);
                            web.CoreWebView2.AddWebResourceRequestedFilter("https://player.vimeo.com/*", CoreWebView2WebResourceContext.All);
                            web.CoreWebView2.AddWebResourceRequestedFilter("http://player.vimeo.com/*", CoreWebView2WebResourceContext.All);
                            web.CoreWebView2.AddWebResourceRequestedFilter("https://vimeo.com/*", CoreWebView2WebResourceContext.All);

                            web.CoreWebView2.WebResourceRequested += delegate (object _, CoreWebView2WebResourceRequestedEventArgs ev)
                            {
                                try
                                {
                                    string range = "";
                                    try
                                    {
                                        // The Range header is passed on for partial responses;
                                        // when absent it stays empty.
                                        range = ev.Request.Headers.GetHeader("Range");
                                    }
                                    catch
                                    {
                                    }
                                    // A null response means the URI is not in the offline maps and
                                    // loads normally.
                                    CoreWebView2WebResourceResponse mediaResponse = _packages.CreateOfflineMediaWebResourceResponse(web.CoreWebView2.Environment, offlineMaps, ev.Request.Uri, ev.ResourceContext, range);
                                    try
                                    {
                                        string uriText = ev.Request.Uri ?? "";
                                        if (uriText.Length > 220)
                                        {
                                            uriText = uriText.Substring(0, 220) + "...";
                                        }
                                        RuntimeSafety.LogEvent("MediaRequest", "ctx=" + ev.ResourceContext + " | served=" + (mediaResponse != null) + " | uri=" + uriText);
                                    }
                                    catch
                                    {
                                    }
                                    if (mediaResponse != null)
                                    {
                                        ev.Response = mediaResponse;
                                    }
                                }
                                catch
                                {
                                }
                            };

                            // Offline audio links play inside the page; offline video links are
                            // swallowed and only open a player once the book has loaded. Handled
                            // is set before the first await, while WebView2 still reads the event
                            // arguments.
                            web.CoreWebView2.NewWindowRequested += async delegate (object _, CoreWebView2NewWindowRequestedEventArgs ev)
                            {
                                try
                                {
                                    // A video link the first handler already opened is left alone.
                                    if (ev.Handled) return;
                                    string localAudio = _packages.MatchOfflineAudioUrl(offlineMaps, ev.Uri);
                                    if (!string.IsNullOrWhiteSpace(localAudio))
                                    {
                                        ev.Handled = true;
                                        await PlayOfflineAudioInteractiveAsync(localAudio);
                                        return;
                                    }
                                    string localVideo = _packages.MatchOfflineVideoUrl(offlineMaps, ev.Uri);
                                    if (!string.IsNullOrWhiteSpace(localVideo))
                                    {
                                        ev.Handled = true;
                                        if (bookLoaded)
                                        {
                                            OpenLocalVideoPlayerWindow(localVideo);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            };
                            // Cancel navigations to offline media: audio plays in the
                            // page, video opens the native player window.
                            web.CoreWebView2.NavigationStarting += async delegate (object _, CoreWebView2NavigationStartingEventArgs ev)
                            {
                                // Cancel is set before the await for the same reason. A mapped
                                // video before the book has loaded is cancelled outright; after
                                // that the shared video check decides.
                                try
                                {
                                    // A video navigation the first handler already opened is left alone.
                                    if (ev.Cancel) return;
                                    string localAudio = _packages.MatchOfflineAudioUrl(offlineMaps, ev.Uri);
                                    if (!string.IsNullOrWhiteSpace(localAudio) && bookLoaded)
                                    {
                                        ev.Cancel = true;
                                        await PlayOfflineAudioInteractiveAsync(localAudio);
                                        return;
                                    }
                                    if (!string.IsNullOrWhiteSpace(_packages.MatchOfflineVideoUrl(offlineMaps, ev.Uri)) && !bookLoaded)
                                    {
                                        ev.Cancel = true;
                                        return;
                                    }
                                    if (TryHandleOfflineVideoRequest(ev.Uri))
                                    {
                                        ev.Cancel = true;
                                    }
                                }
                                catch
                                {
                                }
                            };
                        }

                        // Sets bookLoaded once a successful navigation ends on index.html, then
                        // starts the one-time full media map build on a worker thread.
                        web.CoreWebView2.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs ev)
                        {
                            try
                            {
                                string src = web.Source?.LocalPath ?? "";
                                RuntimeSafety.LogPerformance("OPEN_NAV_COMPLETED", "bookId=" + bookId + " success=" + ev.IsSuccess + " loadMs=" + loadSw.ElapsedMilliseconds + " src=" + src);
                                if (ev.IsSuccess && src.EndsWith("index.html", StringComparison.OrdinalIgnoreCase))
                                {
                                    bookLoaded = true;

                                    // Build the full video map off the book's critical
                                    // path, once, after the book has loaded.
                                    if (!offlineVideoMapsReady && !offlineVideoMapsBuilding)
                                    {
                                        // The map is only published as ready once the
                                        // rebuild has finished.
                                        offlineVideoMapsBuilding = true;
                                        // The map is built off the UI thread and published through
                                        // form.BeginInvoke; if BeginInvoke throws, the fields are
                                        // set from the worker thread instead. Video handlers are
                                        // attached only when the map has video entries.
                                        _ = Task.Run(() =>
                                        {
                                            try
                                            {
                                                PackageService.OfflineMediaMaps full = _packages.BuildOfflineMediaMaps(bookId);
                                                try
                                                {
                                                    form.BeginInvoke(new Action(() =>
                                                    {
                                                        offlineVideoMaps = full ?? new PackageService.OfflineMediaMaps();
                                                        offlineVideoMapsReady = true;
                                                        offlineVideoMapsBuilding = false;
                                                        if (offlineVideoMaps.VideoMap.Count > 0)
                                                        {
                                                            attachOfflineVideoHandlers();
                                                        }
                                                        try
                                                        {
                                                            RuntimeSafety.LogPerformance("VIDEO_MAPS_POSTLOAD_READY_WIN7", "bookId=" + bookId
                                                                + " video=" + offlineVideoMaps.VideoMap.Count
                                                                + " audio=" + offlineVideoMaps.AudioMap.Count);
                                                        }
                                                        catch { }
                                                    }));
                                                }
                                                catch
                                                {
                                                    offlineVideoMaps = full ?? new PackageService.OfflineMediaMaps();
                                                    offlineVideoMapsReady = true;
                                                    offlineVideoMapsBuilding = false;
                                                    if (offlineVideoMaps.VideoMap.Count > 0)
                                                    {
                                                        attachOfflineVideoHandlers();
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                // A failed build leaves the map unpublished; the next
                                                // load of index.html builds it again.
                                                offlineVideoMapsReady = false;
                                                offlineVideoMapsBuilding = false;
                                            }
                                        });
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _packages.AudioDiag(bookId, "NavigationCompleted diagnostic block failed: " + ex.Message);
                            }
                        };

                        // Final gate and cancellation check just before navigating to the book.
                        if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId))
                        {
                            return;
                        }
                        if (token.IsCancellationRequested || form.IsDisposed)
                        {
                            return;
                        }

                        if (_packages.IsVirtualBookRuntime(folder) || File.Exists(indexPath))
                        {
                            RuntimeSafety.LogPerformance("OPEN_SET_SOURCE", "bookId=" + bookId + " loadMs=" + loadSw.ElapsedMilliseconds + " path=" + indexPath);
                            // Setting Source starts navigation; NavigationCompleted then marks the
                            // book loaded.
                            web.Source = new Uri(indexPath);
                        }
                        else
                        {
                            MessageBox.Show(form, "Book index.html was not found.", "CymeZo Reader");
                        }
                }
                catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex))
                {
                }
                catch (Exception ex)
                {
                    // Expected WebView2 cancellations during teardown are ignored above; any other
                    // failure closes the window and, only while access is still allowed, tells the
                    // user.
                    RuntimeSafety.LogException("OpenBookWindow.Initialize", ex);
                    try { form.Close(); } catch { }
                    if (ProtectedAccessAllowed && !token.IsCancellationRequested)
                    {
                        try
                        {
                            MessageBox.Show(this, "The book could not be opened. Please try again.", "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Releasing the guard here rather than at Show keeps it held for the whole
                    // asynchronous setup.
                    Interlocked.Exchange(ref _bookOpenInProgress, 0);
                }
            };
            // Fullscreen is applied after Show, through BeginInvoke, when the main window was
            // fullscreen as the open began.
            form.Shown += (_, __) =>
            {
                if (openBookInFullScreen)
                {
                    form.BeginInvoke(new Action(() => form.SetFullScreen(true)));
                }
            };

            try
            {
                // Access is checked once more just before Show; a refusal releases the guard and
                // cancels the window token, and the created form is never shown.
                if (ProtectedAccessAllowed || HasActiveLocalBookAccess(bookId))
                {
                    if (!token.IsCancellationRequested)
                    {
                        RuntimeSafety.LogPerformance("OPEN_FORM_SHOW_CALL", "bookId=" + bookId + " elapsedMs=" + windowSw.ElapsedMilliseconds);
                        form.Show(this);
                        RuntimeSafety.LogPerformance("OPEN_FORM_SHOW_RETURN", "bookId=" + bookId + " elapsedMs=" + windowSw.ElapsedMilliseconds);
                    }
                    else
                    {
                        Interlocked.Exchange(ref _bookOpenInProgress, 0);
                        try { windowCancellation.Cancel(); windowCancellation.Dispose(); } catch { }
                    }
                }
                else
                {
                    Interlocked.Exchange(ref _bookOpenInProgress, 0);
                    try { windowCancellation.Cancel(); windowCancellation.Dispose(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _bookOpenInProgress, 0);
                RuntimeSafety.LogException("OpenBookWindow.Show", ex);
                try { windowCancellation.Cancel(); windowCancellation.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Never closes the main form. Calls from another thread are re-queued on the form's
        /// thread, and Dispose runs after Close for a form that Close left undisposed.
        /// </summary>
        private void CloseFormQuietly(Form? form)
        {
            if (form == null || form.IsDisposed || ReferenceEquals(form, this))
            {
                return;
            }
            try
            {
                if (form.InvokeRequired)
                {
                    form.BeginInvoke(new Action(() => CloseFormQuietly(form)));
                    return;
                }
                // Hide first so the window disappears before WebView2 finishes
                // its asynchronous shutdown.
                try { form.Hide(); } catch { }
                try { form.Close(); } catch { }
                try { if (!form.IsDisposed) form.Dispose(); } catch { }
            }
            catch { }
        }


        /// <summary>
        /// Returned as the response to intercepted video requests: the document has zero size and a
        /// transparent background, hides its frame element if it has one, and posts
        /// cymezoOfflineVideoOpened to the top window.
        /// </summary>
        internal static string BuildBlankOfflineVideoRelayHtml()
        {
            // Keep the original media response alive as a harmless zero-size document.
            // The native player window owns playback.
            return "<!doctype html><html><head><meta charset=\"utf-8\"><style>html,body{margin:0!important;padding:0!important;width:0!important;height:0!important;background:transparent!important;overflow:hidden!important;color:transparent!important}</style></head><body><script>(function(){try{document.documentElement.style.background='transparent';document.body.style.background='transparent';document.body.style.display='none';}catch(e){}try{if(window.frameElement){window.frameElement.style.display='none';window.frameElement.style.width='0px';window.frameElement.style.height='0px';}}catch(e){}try{window.top&&window.top.postMessage({cymezoOfflineVideoOpened:true},'*');}catch(e){}})();</script></body></html>";
        }
    }
}

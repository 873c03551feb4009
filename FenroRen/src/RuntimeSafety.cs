using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenroRen
{
    /// <summary>
    /// Logging and exception safety for the whole reader. Every Log* member appends one timestamped
    /// line to runtime.log under AppPaths.Logs, is safe from any thread and never throws.
    /// </summary>
    internal static class RuntimeSafety
    {
        private static readonly object LogLock = new object();

        public static void InstallGlobalHandlers()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => LogException("Application.ThreadException", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => LogException("AppDomain.UnhandledException", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
            TaskScheduler.UnobservedTaskException += (_, e) => { LogException("TaskScheduler.UnobservedTaskException", e.Exception); e.SetObserved(); };
        }

        public static void LogEvent(string name, string detail) { Write("EVENT", name, detail); }

        public static void LogPerformance(string name, string detail) { Write("PERF", name, detail); }

        public static void LogPolicy(string name, string detail) { Write("POLICY", name, detail); }

        public static void LogOnlineLibrary(string area, string raw) { Write("ONLINE", area, raw); }

        public static void LogException(string context, Exception ex) { Write("ERROR", context, Convert.ToString(ex)); }

        /// <summary>
        /// The page only ever sees the fallback text, or the message of a cancellation or timeout;
        /// the full exception goes to the log through LogException.
        /// </summary>
        public static string SafeUserMessage(Exception ex, string fallback)
        {
            if (ex is OperationCanceledException) return "The operation was canceled.";
            if (ex is TimeoutException) return "The operation timed out.";
            return fallback;
        }

        /// <summary>
        /// True for the exceptions a closing or disposed web view raises, which are expected and not faults.
        /// </summary>
        public static bool IsExpectedWebViewCancellation(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is OperationCanceledException || e is ObjectDisposedException) return true;
            return false;
        }

        private static void Write(string kind, string name, string detail)
        {
            try
            {
                string line = DateTime.UtcNow.ToString("o") + " [" + kind + "] [" + Thread.CurrentThread.ManagedThreadId + "] " + name + " | " + detail + Environment.NewLine;
                lock (LogLock) File.AppendAllText(Path.Combine(AppPaths.Logs, "runtime.log"), line);
            }
            catch { }
        }
    }
}

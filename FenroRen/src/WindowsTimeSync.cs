/*
 * Forces a Windows Time resync in the background and reports the result as an anonymous status
 * object. It starts the w32time service through cmd.exe, then runs w32tm with a forced resync. The
 * null-process, timeout, exit-code and exception paths each return an object with an ok flag and a
 * message instead of throwing. Captured text passes through SafeRead before it is returned.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace FenroRen
{
    internal static class WindowsTimeSync
    {
        public static Task<object> TryResyncAsync()
        {
            // The blocking wait runs on a pool thread. The returned fields vary by outcome: only
            // some results carry timedOut, exitCode or error.
            return Task.Run<object>(() =>
            {
                try
                {
                    // The single & runs w32tm whether or not net start succeeds. Because net
                    // start's output is discarded, the captured streams and exit code reflect
                    // w32tm.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c net start w32time >nul 2>&1 & w32tm /resync /force",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        if (proc is null)
                            return new { ok = false, message = "Windows Time sync could not be started." };

                        // The process gets 12 seconds. The outputs are read while it runs, so a
                        // hung process cannot keep the read from reaching the kill.
                        var outputTask = proc.StandardOutput.ReadToEndAsync();
                        var errorTask = proc.StandardError.ReadToEndAsync();
                        var timedOut = !proc.WaitForExit(12000);
                        // After a timeout, .Result is skipped because it would block until the
                        // hung process closes its streams.
                        var output = SafeRead(timedOut ? "" : outputTask.Result);
                        var error = SafeRead(timedOut ? "" : errorTask.Result);

                        if (timedOut)
                        {
                            // Kill can throw if the process exits in the meantime, so that error
                            // is ignored.
                            try { proc.Kill(); } catch { }
                            return new { ok = false, timedOut = true, message = "Windows Time sync timed out. Please check Internet access and Windows Time service." };
                        }

                        // Only exit code 0 counts as success, and output and error are returned
                        // either way.
                        var ok = proc.ExitCode == 0;
                        return new { ok, exitCode = proc.ExitCode, output, error, message = ok
                            ? "Windows Time sync completed."
                            : "Windows Time sync failed. Administrator permission or Windows Time service may be required." };
                    }
                }
                catch (Exception ex)
                {
                    return new { ok = false, message = "Windows Time sync could not be completed.", error = ex.Message };
                }
            });
        }

        /// <summary>
        /// For example, "a\r\nb" becomes "a  b", and null or whitespace-only input becomes "".
        /// </summary>
        private static string SafeRead(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks are flattened and the text is capped at 500 characters.
            return text.Length <= 500 ? text : text.Substring(0, 500);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen.Tests
{
    /// <summary>
    /// Starts the reader's MainForm once, as Program does, on its own UI thread, and talks to it the
    /// way the page does: each message goes in through the web view's message event, and the replies
    /// the stand-in prints are read back.
    /// </summary>
    internal static class ReaderHost
    {
        private static int _nextId = 1000;
        public static readonly MainForm Form;
        public static readonly WebView2 Web;

        static ReaderHost()
        {
            Console.SetOut(new LineWriter());
            MainForm form = null;
            var created = new ManualResetEventSlim();
            var ui = new Thread(() => { form = new MainForm(); created.Set(); Application.Run(form); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.Wait();
            Form = form;
            Web = (WebView2)typeof(MainForm).GetField("_web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            WaitFor(l => l.Contains("navigated") && l.Contains("index.html"), 30);
            // The startup activation check prunes and deletes licence rows; tests go on once it has posted its result.
            WaitFor(l => l.Contains("\"name\":\"activation-check\""), 60);
        }

        public static T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>Sends one page message and returns the reply envelope with the same id.</summary>
        public static JsonElement Call(string method, params object[] args)
        {
            int id = Interlocked.Increment(ref _nextId);
            string json = JsonSerializer.Serialize(new { id, method, args });
            Form.BeginInvoke(new Action(() => Web.CoreWebView2.RaiseWebMessage(json)));
            string line = WaitFor(l => l.StartsWith("[webview 0] post {\"id\":" + id + ",", StringComparison.Ordinal), 60);
            return JsonDocument.Parse(line.Substring("[webview 0] post ".Length)).RootElement.Clone();
        }

        public static string WaitFor(Func<string, bool> match, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                lock (LineWriter.Lines) foreach (string l in LineWriter.Lines) if (match(l)) return l;
                Thread.Sleep(20);
            }
            throw new TimeoutException("No matching output from the reader.");
        }

        private sealed class LineWriter : TextWriter
        {
            // Kept here, not in ReaderHost, so that the UI thread can print while ReaderHost is still starting.
            public static readonly List<string> Lines = new List<string>();
            private readonly StringBuilder _line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (Lines)
                {
                    if (value != '\n') { _line.Append(value); return; }
                    Lines.Add(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
            }
        }
    }
}

// Stand-in for the WebView2 browser control, which cannot run on this machine. No page script
// runs: navigations only check that the document exists, and standard input plays the page.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>
        /// Every web view ever created, in creation order; a view keeps its index after disposal.
        /// </summary>
        internal static readonly List<WebView2> Instances = new List<WebView2>();
        private static Thread _stdinReader;
        private Uri _source;

        internal int Index { get; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            lock (Instances)
            {
                Index = Instances.Count;
                Instances.Add(this);
            }
        }

        /// <summary>
        /// Setting Source before the CoreWebView2 exists only stores it; the navigation starts once
        /// EnsureCoreWebView2Async has completed.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                if (CoreWebView2 == null)
                {
                    _source = value;
                    return;
                }
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment(null, null, null));
            StartStdinReader();
            if (_source != null) CoreWebView2.Navigate(_source.AbsoluteUri);
            return Task.CompletedTask;
        }

        internal void SetNavigatedSource(string uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed)) _source = parsed;
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2 = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each input line is a web message for the first view; a line "@N message" goes to the
        /// Nth view. Blank lines and lines for unknown or closed views are skipped.
        /// </summary>
        private static void StartStdinReader()
        {
            lock (Instances)
            {
                if (_stdinReader != null) return;
                _stdinReader = new Thread(ReadStdin) { IsBackground = true, Name = "WebView2 stdin" };
                _stdinReader.Start();
            }
        }

        private static void ReadStdin()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    int index = 0;
                    string json = line;
                    if (line.StartsWith("@"))
                    {
                        int space = line.IndexOf(' ');
                        if (space > 1 && int.TryParse(line.Substring(1, space - 1), out index))
                        {
                            json = line.Substring(space + 1);
                        }
                    }
                    if (json.Trim().Length == 0) continue;
                    WebView2 view = null;
                    lock (Instances)
                    {
                        if (index >= 0 && index < Instances.Count) view = Instances[index];
                    }
                    if (view == null || view.IsDisposed || !view.IsHandleCreated) continue;
                    try
                    {
                        view.BeginInvoke(new Action(() => view.CoreWebView2?.RaiseWebMessage(json)));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

// Stand-in for the WebView2 browser control, which cannot run on this machine. No page script
// runs: these types only hold what the host passes them and raise the host-facing events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All,
        Document,
        Stylesheet,
        Image,
        Media,
        Font,
        Script,
        XmlHttpRequest,
        Fetch,
        TextTrack,
        EventSource,
        Websocket,
        Manifest,
        SignedExchange,
        Ping,
        CspViolationReport,
        Other
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors
    }

    public class CoreWebView2
    {
        private readonly WebView2Control _owner;
        private readonly List<string> _documentCreatedScripts = new List<string>();
        private readonly List<KeyValuePair<string, CoreWebView2WebResourceContext>> _filters = new List<KeyValuePair<string, CoreWebView2WebResourceContext>>();
        private readonly Dictionary<string, string> _hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(WebView2Control owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Never raised here, since no page can ask for a new window.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// Raises WebMessageReceived on the calling thread, as if the page had posted json.
        /// </summary>
        public void RaiseWebMessage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        /// <summary>
        /// Only prints the message here; WebView2 delivers it to the page's script.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Print("post " + webMessageAsJson);
        }

        /// <summary>
        /// Only prints the script and always completes with "null"; WebView2 runs the script in the
        /// page and returns its JSON result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print("script " + javaScript);
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // Scripts are only stored and never run here, unlike WebView2, which runs each one in
            // every new document. The returned id is the running count.
            _documentCreatedScripts.Add(javaScript);
            return Task.FromResult(_documentCreatedScripts.Count.ToString());
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            _filters.Add(new KeyValuePair<string, CoreWebView2WebResourceContext>(uri, ResourceContext));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here; WebView2 uses it to allow or deny cross-origin
            // access to the mapped folder.
            _hostFolders[hostName] = folderPath;
        }

        /// <summary>
        /// NavigationStarting, the load check and NavigationCompleted are posted to the UI thread
        /// once the control has a handle, so the caller returns before any of them; before that
        /// they run at once.
        /// </summary>
        public void Navigate(string uri)
        {
            OnUiThread(() =>
            {
                if (_owner.CoreWebView2 != this) return;
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) return;
                _owner.SetNavigatedSource(uri);
                Complete(uri, Load(uri));
            });
        }

        public void NavigateToString(string htmlContent)
        {
            OnUiThread(() =>
            {
                // The HTML is ignored and nothing renders; the navigation always succeeds as
                // about:blank, while WebView2 renders the given content.
                if (_owner.CoreWebView2 == this) Complete("about:blank", true);
            });
        }

        /// <summary>
        /// A file (file URI or plain path) loads when it exists and never raises
        /// WebResourceRequested. Any other URI loads when its https host is mapped to a folder
        /// holding the file, or else when the first matching filter's handler sets a Response.
        /// </summary>
        private bool Load(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed)) return File.Exists(uri);
            if (parsed.IsFile) return File.Exists(parsed.LocalPath);
            if (parsed.Scheme == Uri.UriSchemeHttps && _hostFolders.TryGetValue(parsed.Host, out string folder))
            {
                string path = Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/'));
                if (File.Exists(path)) return true;
            }
            foreach (KeyValuePair<string, CoreWebView2WebResourceContext> filter in _filters)
            {
                string pattern = "^" + Regex.Escape(filter.Key).Replace(@"\*", ".*") + "$";
                if (!Regex.IsMatch(uri, pattern, RegexOptions.IgnoreCase)) continue;
                CoreWebView2WebResourceRequest request = new CoreWebView2WebResourceRequest(uri, new CoreWebView2HttpRequestHeaders());
                CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs(request, filter.Value);
                WebResourceRequested?.Invoke(this, args);
                return args.Response != null;
            }
            return false;
        }

        private void Complete(string uri, bool success)
        {
            Print("navigated " + uri + " success=" + (success ? "true" : "false"));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        private void OnUiThread(Action action)
        {
            if (_owner.IsHandleCreated)
            {
                _owner.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private void Print(string text)
        {
            Console.Out.WriteLine("[webview " + _owner.Index + "] " + text);
            Console.Out.Flush();
        }
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
            Options = options;
        }

        public string BrowserExecutableFolder { get; }
        public string UserDataFolder { get; }
        public CoreWebView2EnvironmentOptions Options { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Always succeeds and starts no browser process; WebView2 throws when it finds no
            // installed runtime.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder, options));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
        }

        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext resourceContext)
        {
            Request = request;
            ResourceContext = resourceContext;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, CoreWebView2HttpRequestHeaders headers)
        {
            Uri = uri;
            Headers = headers;
        }

        public string Uri { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2HttpRequestHeaders()
        {
        }

        /// <summary>
        /// Returns "" for a header that is not set.
        /// </summary>
        public string GetHeader(string name)
        {
            return _headers.TryGetValue(name, out string value) ? value : "";
        }

        public void SetHeader(string name, string value)
        {
            _headers[name] = value;
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }

        /// <summary>
        /// The header text exactly as given to CreateWebResourceResponse.
        /// </summary>
        public string Headers { get; }
    }
}

// Stand-in for the WebView2 runtime, which has no Linux build: it renders nothing and runs no
// script. It keeps the navigation rules of the real control (a cancelled navigation completes with
// OperationCanceled, a failed load completes unsuccessfully) and really fetches http(s) addresses.
// With no page inside it, PostMessageFromPage and OpenWindowFromPage do what the page would.
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Exceptions, settings, event arguments and two controls that route each navigation through
    /// NavigationStarting, an optional HTTP fetch and NavigationCompleted.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, ErrorHttpInvalidServerResponse = 8, CannotConnect = 12, OperationCanceled = 14 }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        // Like the real loader, the WEBVIEW2_BROWSER_EXECUTABLE_FOLDER variable wins over the argument.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            var folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder;
            if (folder != null && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 runtime in " + folder);
            // Any existing folder, or no folder at all, yields an environment here, and
            // userDataFolder is ignored; the real loader also fails when the folder holds no
            // runtime.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal object Message;

        public string TryGetWebMessageAsString() =>
            Message as string ?? throw new ArgumentException("The message posted is not a string.");
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The address of the current page.</summary>
        public string Source { get; private set; } = "about:blank";
        /// <summary>What ExecuteScriptAsync was last given; nothing runs it.</summary>
        public string LastScript { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri) => _ = Load(uri);

        public void NavigateToString(string html) =>
            Navigate("data:text/html;charset=utf-8," + Uri.EscapeDataString(html));

        public Task<string> ExecuteScriptAsync(string script)
        {
            LastScript = script;
            return Task.FromResult("null");
        }

        /// <summary>What the page's window.chrome.webview.postMessage(message) does.</summary>
        public void PostMessageFromPage(object message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = message });

        /// <summary>What the page's window.open(uri) does. Unhandled, it opens nothing.</summary>
        public void OpenWindowFromPage(string uri) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });

        async Task Load(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            var done = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!starting.Cancel)
            {
                Source = uri;
                done.WebErrorStatus = await Fetch(uri);
                done.IsSuccess = done.WebErrorStatus == CoreWebView2WebErrorStatus.Unknown;
            }
            NavigationCompleted?.Invoke(this, done);
        }

        static async Task<CoreWebView2WebErrorStatus> Fetch(string uri)
        {
            if (uri.StartsWith("data:") || uri.StartsWith("about:")) return CoreWebView2WebErrorStatus.Unknown;
            try
            {
                using var r = await Http.GetAsync(uri);
                return r.IsSuccessStatusCode ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
            }
            catch (TaskCanceledException) { return CoreWebView2WebErrorStatus.Timeout; }
            catch (Exception) { return CoreWebView2WebErrorStatus.CannotConnect; }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => source;
            // Before CoreWebView2 exists this only stores the address, whereas the real control
            // starts its own initialization when Source is set.
            set { source = value; CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete, unlike
        /// the real control, which starts the browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                if (source != null) CoreWebView2.Navigate(source.AbsoluteUri);
            }
            return Task.CompletedTask;
        }
    }
}

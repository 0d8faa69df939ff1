// Stand-in for the Microsoft Edge WebView2 SDK (Core) on machines without the WebView2 runtime: it runs the page in Debian's Chromium, driven over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Only Allow is declared, where the SDK also has Deny and DenyCors; the access kind passed to
    /// SetVirtualHostNameToFolderMapping is ignored in any case.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind
    {
        Allow = 1
    }

    /// <summary>
    /// Only Unknown exists, and NavigationCompleted never sets it, so a failed load reports
    /// IsSuccess false with no reason, where the SDK gives statuses such as HostNameNotResolved or
    /// ConnectionAborted.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        /// <summary>
        /// Both arguments are ignored, and null comes back when chromium cannot be started or
        /// prints no version, whereas the SDK throws WebView2RuntimeNotFoundException when no
        /// runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            try
            {
                using (Process chromium = Process.Start(new ProcessStartInfo("chromium", "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    Match version = Regex.Match(chromium.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+");
                    return version.Success ? version.Value : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only userDataFolder is kept; browserExecutableFolder and options are ignored, and
        /// nothing is started or checked until StartAsync.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// These flags are stored but never read, so they change nothing, and they default to false,
    /// whereas each of these settings defaults to true in the SDK.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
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

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Setting Handled has no effect here, while in the SDK it stops the new window from being
        /// opened.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private const string BridgeScript = @"(function () {
    var listeners = new EventTarget();
    window.chrome = window.chrome || {};
    window.chrome.webview = {
        postMessage: function (message) { __frostPost(JSON.stringify(message)); },
        addEventListener: listeners.addEventListener.bind(listeners),
        deliver: function (data) { listeners.dispatchEvent(new MessageEvent('message', { data: data })); }
    };
})();";

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".html", "text/html" },
            { ".js", "text/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" }
        };

        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> _calls = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly Dictionary<string, string> _hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SynchronizationContext _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        private Process _chromium;
        private string _mainFrameId;
        private bool _errorPage;
        private int _lastCallId;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal event Action<byte[]> FrameReceived;

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment)
        {
            CoreWebView2 core = new CoreWebView2();
            var endpoint = new TaskCompletionSource<string>();
            core._chromium = new Process
            {
                StartInfo = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir=" + environment.UserDataFolder + "\" about:blank")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                }
            };
            core._chromium.ErrorDataReceived += (s, e) =>
            {
                Match listening = Regex.Match(e.Data ?? "", @"DevTools listening on ws://([^/\s]+)");
                if (listening.Success)
                {
                    endpoint.TrySetResult(listening.Groups[1].Value);
                }
                else if (e.Data == null)
                {
                    endpoint.TrySetException(new InvalidOperationException("chromium ended before its DevTools endpoint was ready"));
                }
            };
            core._chromium.Start();
            core._chromium.BeginErrorReadLine();

            string targets = await new WebClient { Proxy = null }.DownloadStringTaskAsync("http://" + await endpoint.Task + "/json/list");
            Dictionary<string, object> page = core._json.Deserialize<List<Dictionary<string, object>>>(targets).Find(t => (string)t["type"] == "page");
            core._mainFrameId = (string)page["id"];
            await core._socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
            _ = Task.Run(core.ReceiveAsync);

            await core.Call("Page.enable");
            await core.Call("Runtime.enable");
            await core.Call("Runtime.addBinding", new { name = "__frostPost" });
            await core.Call("Page.addScriptToEvaluateOnNewDocument", new { source = BridgeScript });
            await core.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
            await core.Call("Page.startScreencast", new { format = "jpeg", quality = 90 });
            return core;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _hostFolders[hostName] = folderPath;
        }

        /// <summary>
        /// A malformed uri throws nothing here, unlike the SDK, and the DevTools reply, including
        /// any error, is dropped.
        /// </summary>
        public void Navigate(string uri)
        {
            Call("Page.navigate", new { url = uri });
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            Dictionary<string, object> evaluated = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            object value;
            if (evaluated.ContainsKey("exceptionDetails") || !((Dictionary<string, object>)evaluated["result"]).TryGetValue("value", out value))
            {
                return "null";
            }
            return _json.Serialize(value);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Call("Runtime.evaluate", new { expression = "window.chrome.webview.deliver(" + webMessageAsJson + ")" });
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref _lastCallId);
            var call = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = call;
            _ = SendAsync(_json.Serialize(new { id, method, @params = parameters ?? new object() }));
            return call.Task;
        }

        internal void Close()
        {
            try
            {
                _chromium.Kill();
            }
            catch
            {
            }
            _socket.Dispose();
        }

        private async Task SendAsync(string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveAsync()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, received.Count);
                    }
                    while (!received.EndOfMessage);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    Dispatch(_json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray())));
                }
            }
            catch (Exception)
            {
            }
        }

        private void Dispatch(Dictionary<string, object> message)
        {
            TaskCompletionSource<Dictionary<string, object>> call;
            if (message.ContainsKey("id") && _calls.TryRemove((int)message["id"], out call))
            {
                if (message.ContainsKey("error"))
                {
                    call.SetException(new InvalidOperationException(_json.Serialize(message["error"])));
                }
                else
                {
                    call.SetResult((Dictionary<string, object>)message["result"]);
                }
                return;
            }

            var args = (Dictionary<string, object>)message["params"];
            switch ((string)message["method"])
            {
                case "Page.screencastFrame":
                    Call("Page.screencastFrameAck", new { sessionId = args["sessionId"] });
                    byte[] image = Convert.FromBase64String((string)args["data"]);
                    _uiContext.Post(_ => FrameReceived?.Invoke(image), null);
                    break;
                case "Fetch.requestPaused":
                    _uiContext.Post(_ => OnRequestPaused(args), null);
                    break;
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)args["frame"];
                    if ((string)frame["id"] == _mainFrameId)
                    {
                        _errorPage = frame.ContainsKey("unreachableUrl");
                    }
                    break;
                case "Page.loadEventFired":
                    var completed = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !_errorPage };
                    _uiContext.Post(_ => NavigationCompleted?.Invoke(this, completed), null);
                    break;
                case "Page.windowOpen":
                    _uiContext.Post(_ => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs()), null);
                    break;
                case "Runtime.bindingCalled":
                    var received = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = (string)args["payload"] };
                    _uiContext.Post(_ => WebMessageReceived?.Invoke(this, received), null);
                    break;
            }
        }

        private void OnRequestPaused(Dictionary<string, object> paused)
        {
            object requestId = paused["requestId"];
            Uri uri = new Uri((string)((Dictionary<string, object>)paused["request"])["url"]);
            if ((string)paused["resourceType"] == "Document" && (string)paused["frameId"] == _mainFrameId)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    Call("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                    return;
                }
            }

            string folder;
            if (uri.Scheme != Uri.UriSchemeHttps || !_hostFolders.TryGetValue(uri.Host, out folder))
            {
                Call("Fetch.continueRequest", new { requestId });
                return;
            }
            string path = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            string contentType;
            ContentTypes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out contentType);
            bool found = File.Exists(path);
            Call("Fetch.fulfillRequest", new
            {
                requestId,
                responseCode = found ? 200 : 404,
                responseHeaders = new[] { new { name = "Content-Type", value = contentType ?? "application/octet-stream" } },
                body = found ? Convert.ToBase64String(File.ReadAllBytes(path)) : ""
            });
        }
    }
}

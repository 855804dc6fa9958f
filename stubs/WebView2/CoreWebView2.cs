// Stand-in for Microsoft.Web.WebView2: CoreWebView2 maps navigation, scripts, web messages,
// downloads, screenshots and raw DevTools calls onto one Chrome DevTools Protocol page session,
// and raises every event on the UI thread that created it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {

public class CoreWebView2 {
    private const string BindingName = "__webviewPostMessage";

    // Defines window.chrome.webview on every document. postMessage goes to the host through the
    // Runtime binding; messages from the host arrive through __receive as MessageEvents.
    private const string Bootstrap =
        "(function () {\n" +
        "  if (window.chrome && window.chrome.webview) return;\n" +
        "  var listeners = new EventTarget();\n" +
        "  var webview = {\n" +
        "    postMessage: function (message) {\n" +
        "      var json = JSON.stringify(message);\n" +
        "      window." + BindingName + "(json === undefined ? 'null' : json);\n" +
        "    },\n" +
        "    addEventListener: function (type, listener, options) { listeners.addEventListener(type, listener, options); },\n" +
        "    removeEventListener: function (type, listener, options) { listeners.removeEventListener(type, listener, options); }\n" +
        "  };\n" +
        "  Object.defineProperty(webview, '__receive', { value: function (data) {\n" +
        "    listeners.dispatchEvent(new MessageEvent('message', { data: data }));\n" +
        "  } });\n" +
        "  window.chrome = window.chrome || {};\n" +
        "  window.chrome.webview = webview;\n" +
        "})();";

    private readonly DevToolsConnection connection;
    private readonly SynchronizationContext ui;
    private readonly string targetId;
    private readonly string downloadFolder;
    private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers =
        new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
    private readonly Dictionary<string, CoreWebView2DownloadOperation> downloads =
        new Dictionary<string, CoreWebView2DownloadOperation>();
    // The fields below are only touched on the UI thread.
    private string documentUrl = "about:blank";
    private string unreachableUrl;
    private string reportedFailure;
    private bool navigateRequestExpected;
    private volatile bool closing;

    private CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui, DevToolsConnection connection, string targetId) {
        Environment = environment;
        this.ui = ui;
        this.connection = connection;
        this.targetId = targetId;
        // Chromium saves each download here under its guid until it is moved to ResultFilePath.
        downloadFolder = Path.Combine(environment.UserDataFolder, "PendingDownloads");
        Directory.CreateDirectory(downloadFolder);
        connection.EventReceived += OnEvent;
        environment.Process.EnableRaisingEvents = true;
        environment.Process.Exited += OnBrowserExited;
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
    public CoreWebView2Environment Environment { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> WindowCloseRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    /// <summary>Never raised: the DevTools protocol reports no permission requests.</summary>
#pragma warning disable 67
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    /// <summary>Each decoded screencast frame, on the UI thread, for the WinForms control.</summary>
    internal event Action<Bitmap> ScreencastFrame;

    internal DevToolsConnection Connection { get { return connection; } }

    /// <summary>Connects to a page of the environment's Chromium and enables the domains used here.</summary>
    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext ui) {
        KeyValuePair<string, string> page = await environment.TakePageAsync().ConfigureAwait(false);
        DevToolsConnection connection = await DevToolsConnection.ConnectAsync(page.Key).ConfigureAwait(false);
        var core = new CoreWebView2(environment, ui, connection, page.Value);
        try {
            await Task.WhenAll(
                connection.SendAsync("Page.enable"),
                connection.SendAsync("Runtime.enable"),
                connection.SendAsync("Inspector.enable"),
                connection.SendAsync("Runtime.addBinding", new { name = BindingName }),
                connection.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = Bootstrap }),
                connection.SendAsync("Runtime.evaluate", new { expression = Bootstrap }),
                connection.SendAsync("Browser.setDownloadBehavior", new {
                    behavior = "allowAndName", downloadPath = core.downloadFolder, eventsEnabled = true
                }),
                connection.SendAsync("Fetch.enable", new {
                    patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } }
                }),
                connection.SendAsync("Emulation.setFocusEmulationEnabled", new { enabled = true })).ConfigureAwait(false);
        } catch (Exception) {
            core.Close();
            throw;
        }
        return core;
    }

    /// <summary>
    /// Raises NavigationStarting, then sends Page.navigate unless a handler cancelled.
    /// NavigationCompleted follows on the load event, or at once when the navigation fails.
    /// </summary>
    public void Navigate(string uri) {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) {
            Post(() => RaiseNavigationCompleted(false));
            return;
        }
        NavigateAsync(uri);
    }

    private async void NavigateAsync(string uri) {
        bool failed;
        // The document request this navigation makes was already announced above, so the Fetch
        // pause for it must not raise NavigationStarting a second time.
        navigateRequestExpected = true;
        try {
            Dictionary<string, object> result = await connection.SendAsync("Page.navigate", new { url = uri });
            failed = result.ContainsKey("errorText");
        } catch (Exception) {
            failed = true;
        }
        navigateRequestExpected = false;
        if (!failed || closing) return;
        // Chromium may still commit an error page for this address; its load event is not a
        // second completion.
        reportedFailure = uri;
        RaiseNavigationCompleted(false);
    }

    /// <summary>Runtime.evaluate; the value as JSON text, "null" for undefined or a thrown exception.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript) {
        Dictionary<string, object> result = await connection.SendAsync("Runtime.evaluate", new {
            expression = javaScript, returnByValue = true, awaitPromise = false
        });
        var value = result.ContainsKey("exceptionDetails") ? null : result["result"] as Dictionary<string, object>;
        if (value == null || !value.ContainsKey("value")) return "null";
        return DevToolsConnection.Json().Serialize(value["value"]);
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
        Dictionary<string, object> result = await connection.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript });
        return Convert.ToString(result["identifier"]);
    }

    /// <summary>Dispatches a message event with the parsed JSON as data on window.chrome.webview.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson) {
        try {
            DevToolsConnection.Json().DeserializeObject(webMessageAsJson);
        } catch (Exception e) {
            throw new ArgumentException("The message is not valid JSON.", "webMessageAsJson", e);
        }
        connection.SendAsync("Runtime.evaluate", new {
            expression = "window.chrome && window.chrome.webview && window.chrome.webview.__receive(" + webMessageAsJson + ")"
        });
    }

    /// <summary>Page.captureScreenshot of the viewport, written to the stream.</summary>
    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
        Dictionary<string, object> result = await connection.SendAsync("Page.captureScreenshot", new {
            format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png"
        });
        byte[] image = Convert.FromBase64String(Convert.ToString(result["data"]));
        await imageStream.WriteAsync(image, 0, image.Length);
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
        object parameters = string.IsNullOrWhiteSpace(parametersAsJson) ? null : DevToolsConnection.Json().DeserializeObject(parametersAsJson);
        Dictionary<string, object> result = await connection.SendAsync(methodName, parameters);
        return DevToolsConnection.Json().Serialize(result);
    }

    /// <summary>
    /// Receives the named DevTools event. As with the real SDK the event's domain must be enabled;
    /// Page, Runtime, Inspector and Fetch already are.
    /// </summary>
    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) {
        CoreWebView2DevToolsProtocolEventReceiver receiver;
        if (!receivers.TryGetValue(eventName, out receiver)) {
            receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            receivers[eventName] = receiver;
        }
        return receiver;
    }

    /// <summary>Browser.close, then a kill if Chromium is still running.</summary>
    internal void Close() {
        if (closing) return;
        closing = true;
        Environment.Process.Exited -= OnBrowserExited;
        try {
            if (!connection.IsClosed) connection.SendAsync("Browser.close").Wait(2000);
        } catch (Exception) {
            // Chromium may drop the socket before it answers.
        }
        try { Environment.Process.WaitForExit(3000); } catch (Exception) { }
        Environment.Kill();
        connection.Dispose();
    }

    private void Post(Action action) {
        ui.Post(delegate { if (!closing) action(); }, null);
    }

    private void OnBrowserExited(object sender, EventArgs e) {
        Post(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
    }

    // Runs on the receive thread: frames are decoded here, everything else is handled on the UI thread.
    private void OnEvent(string method, Dictionary<string, object> p) {
        Bitmap frame = null;
        if (method == "Page.screencastFrame") {
            using (var stream = new MemoryStream(Convert.FromBase64String(Convert.ToString(p["data"]))))
            using (Image image = Image.FromStream(stream)) {
                frame = new Bitmap(image);
            }
        }
        Post(() => HandleEvent(method, p, frame));
    }

    private void HandleEvent(string method, Dictionary<string, object> p, Bitmap frame) {
        switch (method) {
        case "Page.screencastFrame":
            ScreencastFrame?.Invoke(frame);
            connection.SendAsync("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
            break;
        case "Page.frameNavigated":
            var navigated = (Dictionary<string, object>)p["frame"];
            if (navigated.ContainsKey("parentId")) break;
            unreachableUrl = navigated.ContainsKey("unreachableUrl") ? Convert.ToString(navigated["unreachableUrl"]) : null;
            documentUrl = unreachableUrl ?? Convert.ToString(navigated["url"]);
            break;
        case "Page.navigatedWithinDocument":
            if (Convert.ToString(p["frameId"]) == targetId) documentUrl = Convert.ToString(p["url"]);
            break;
        case "Page.loadEventFired":
            if (unreachableUrl != null && unreachableUrl == reportedFailure) {
                reportedFailure = null;
                break;
            }
            RaiseNavigationCompleted(unreachableUrl == null);
            break;
        case "Fetch.requestPaused":
            OnDocumentRequest(p);
            break;
        case "Page.windowOpen":
            var opening = new CoreWebView2NewWindowRequestedEventArgs(Convert.ToString(p["url"]));
            NewWindowRequested?.Invoke(this, opening);
            if (opening.Handled) CloseOpenedPagesAsync();
            break;
        case "Runtime.bindingCalled":
            if (Convert.ToString(p["name"]) != BindingName) break;
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Convert.ToString(p["payload"]), documentUrl));
            break;
        case "Inspector.targetCrashed":
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited));
            break;
        case "Inspector.detached":
            if (Convert.ToString(p["reason"]) == "target_closed") WindowCloseRequested?.Invoke(this, null);
            break;
        case "Browser.downloadWillBegin":
            OnDownloadWillBegin(p);
            break;
        case "Browser.downloadProgress":
            OnDownloadProgress(p);
            break;
        }
        CoreWebView2DevToolsProtocolEventReceiver receiver;
        if (receivers.TryGetValue(method, out receiver) && receiver.HasHandlers) {
            receiver.Raise(this, DevToolsConnection.Json().Serialize(p));
        }
    }

    private void RaiseNavigationCompleted(bool success) {
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
    }

    /// <summary>
    /// Every main-frame document request pauses in Fetch, so navigations the page starts itself
    /// also raise NavigationStarting and can be cancelled.
    /// </summary>
    private void OnDocumentRequest(Dictionary<string, object> p) {
        object requestId = p["requestId"];
        if (Convert.ToString(p["frameId"]) != targetId || navigateRequestExpected) {
            if (Convert.ToString(p["frameId"]) == targetId) navigateRequestExpected = false;
            connection.SendAsync("Fetch.continueRequest", new { requestId });
            return;
        }
        var request = (Dictionary<string, object>)p["request"];
        var starting = new CoreWebView2NavigationStartingEventArgs(Convert.ToString(request["url"]));
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) {
            connection.SendAsync("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
            RaiseNavigationCompleted(false);
        } else {
            connection.SendAsync("Fetch.continueRequest", new { requestId });
        }
    }

    /// <summary>A handled new-window request closes the page Chromium already opened for it.</summary>
    private async void CloseOpenedPagesAsync() {
        try {
            Dictionary<string, object> result = await connection.SendAsync("Target.getTargets");
            foreach (var info in ((object[])result["targetInfos"]).OfType<Dictionary<string, object>>()) {
                if (info.ContainsKey("openerId") && Convert.ToString(info["openerId"]) == targetId) {
                    await connection.SendAsync("Target.closeTarget", new { targetId = info["targetId"] });
                }
            }
        } catch (Exception) {
            // The browser is closing.
        }
    }

    /// <summary>
    /// Raises DownloadStarting with the profile's download folder. Chromium saves into
    /// PendingDownloads under the download's guid; the file is moved to ResultFilePath when it
    /// completes.
    /// </summary>
    private void OnDownloadWillBegin(Dictionary<string, object> p) {
        string guid = Convert.ToString(p["guid"]);
        var operation = new CoreWebView2DownloadOperation(Convert.ToString(p["url"]), guid);
        downloads[guid] = operation;
        string name = Convert.ToString(p["suggestedFilename"]);
        string folder = Profile.DefaultDownloadFolderPath;
        if (string.IsNullOrEmpty(folder)) {
            folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        }
        var starting = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(folder, name == "" ? "download" : name));
        // The handler may show a modal dialog; progress events that arrive meanwhile are kept
        // in PendingState until it returns.
        DownloadStarting?.Invoke(this, starting);
        operation.ResultFilePath = starting.ResultFilePath;
        if (starting.Cancel) {
            downloads.Remove(guid);
            operation.State = CoreWebView2DownloadState.Interrupted;
            connection.SendAsync("Browser.cancelDownload", new { guid });
            DeleteFile(Path.Combine(downloadFolder, guid));
            return;
        }
        operation.Started = true;
        if (operation.PendingState != null) FinishDownload(operation, operation.PendingState);
    }

    private void OnDownloadProgress(Dictionary<string, object> p) {
        CoreWebView2DownloadOperation operation;
        string state = Convert.ToString(p["state"]);
        if (state == "inProgress" || !downloads.TryGetValue(Convert.ToString(p["guid"]), out operation)) return;
        if (operation.Started) {
            FinishDownload(operation, state);
        } else {
            operation.PendingState = state;
        }
    }

    private void FinishDownload(CoreWebView2DownloadOperation operation, string state) {
        downloads.Remove(operation.Guid);
        string saved = Path.Combine(downloadFolder, operation.Guid);
        operation.State = CoreWebView2DownloadState.Interrupted;
        if (state == "completed") {
            try {
                string folder = Path.GetDirectoryName(operation.ResultFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                DeleteFile(operation.ResultFilePath);
                File.Move(saved, operation.ResultFilePath);
                operation.State = CoreWebView2DownloadState.Completed;
            } catch (Exception) {
                DeleteFile(saved);
            }
        } else {
            DeleteFile(saved);
        }
        operation.RaiseStateChanged();
    }

    private static void DeleteFile(string path) {
        try {
            if (File.Exists(path)) File.Delete(path);
        } catch (Exception) {
            // Left behind in the temporary folder.
        }
    }
}

}

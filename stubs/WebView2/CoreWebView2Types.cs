// Stand-in for Microsoft.Web.WebView2: settings, profile, download operation, DevTools event
// receiver, enums and event argument classes used by CoreWebView2. They hold plain values; the
// DevTools work that fills them is in CoreWebView2.cs.
using System;

namespace Microsoft.Web.WebView2.Core {

/// <summary>
/// CoreWebView2 builds these per event and, once the handlers return, acts on the Cancel, Handled
/// and ResultFilePath values they set.
/// </summary>
public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }

public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

/// <summary>
/// Only two permission kinds are defined here, while the SDK enum also has kinds such as
/// Microphone, Camera and Geolocation; MultipleAutomaticDownloads has the same value, 7, in both.
/// </summary>
public enum CoreWebView2PermissionKind { UnknownPermission = 0, MultipleAutomaticDownloads = 7 }

/// <summary>
/// Kept for the application to set. Headless Chromium has no DevTools switch for these: it shows
/// no context menu, status bar or zoom UI and has no host objects.
/// </summary>
public class CoreWebView2Settings {
    internal CoreWebView2Settings() { }
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
}

public class CoreWebView2Profile {
    internal CoreWebView2Profile() { }

    /// <summary>Where DownloadStarting proposes to save a download; ~/Downloads at first.</summary>
    public string DefaultDownloadFolderPath { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
}

public class CoreWebView2DownloadOperation {
    internal CoreWebView2DownloadOperation(string uri, string guid) {
        Uri = uri;
        Guid = guid;
    }

    internal string Guid { get; private set; }
    internal bool Started { get; set; }
    internal string PendingState { get; set; }

    public string Uri { get; private set; }
    public string ResultFilePath { get; internal set; }
    public CoreWebView2DownloadState State { get; internal set; } = CoreWebView2DownloadState.InProgress;

    public event EventHandler<object> StateChanged;

    internal void RaiseStateChanged() {
        var handler = StateChanged;
        if (handler != null) handler(this, null);
    }
}

public class CoreWebView2DevToolsProtocolEventReceiver {
    internal CoreWebView2DevToolsProtocolEventReceiver() { }

    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;

    internal bool HasHandlers { get { return DevToolsProtocolEventReceived != null; } }

    internal void Raise(object sender, string parametersJson) {
        var handler = DevToolsProtocolEventReceived;
        if (handler != null) handler(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(parametersJson));
    }
}

public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs {
    internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) { ParameterObjectAsJson = json; }
    public string ParameterObjectAsJson { get; private set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; private set; }
    public bool Cancel { get; set; }
}

/// <summary>
/// The SDK's arguments also carry a WebErrorStatus and a navigation id, but this stub reports only
/// success or failure.
/// </summary>
public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
    public bool IsSuccess { get; private set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; private set; }
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath) {
        DownloadOperation = operation;
        ResultFilePath = resultFilePath;
    }
    public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) {
        Uri = uri;
        PermissionKind = kind;
    }
    public string Uri { get; private set; }
    public CoreWebView2PermissionKind PermissionKind { get; private set; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs {
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string json, string source) {
        WebMessageAsJson = json;
        Source = source;
    }
    public string WebMessageAsJson { get; private set; }
    public string Source { get; private set; }
}

}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

// A page request that the window's router carries out: save-download, open-project-dialog or diagnostics-export.
internal sealed class UpdateRequest {
    public string type;
    public string url;
    public string filename;
    public bool openAfterSave;
}

// A downloaded and verified update waiting for StepCam.UpdateHost.
internal sealed class PendingUpdate {
    public string installer;
    public string manifest;
    public string helper;
    public UpdateRelease release;
}

internal sealed class DiagnosticsRequest {
    public string type;
    public object messages;
}

internal sealed class DownloadSettings {
    public string type;
    public string directory;
}

// The engine's reply to a project open.
internal sealed class StartupState {
    public string projectPath;
    public string loadError;
}

internal static class Updates {
    // Page messages: requests for the router, guard and update commands as UpdateStatus, anything else null.
    internal static object Parse(string json) {
        var type = CompactJavaScript.Deserialize<UpdateStatus>(json);
        if (type == null) return null;
        if (type.type == "save-download" || type.type == "open-project-dialog" || type.type == "diagnostics-export")
            return UpdateProtocol.Json.Deserialize<UpdateRequest>(json);
        if (type.type == "guard" || type.type == "update") return type;
        return null;
    }

    // The error field of an engine reply, or the reply itself.
    internal static string ReadError(string text) {
        try {
            var reply = UpdateProtocol.Json.Deserialize<Dictionary<string, object>>(text);
            if (reply != null && reply.ContainsKey("error")) return Convert.ToString(reply["error"]);
        } catch { }
        return string.IsNullOrWhiteSpace(text) ? "가공 엔진 응답이 없습니다." : text;
    }
}

internal static class CompactJavaScript {
    // null for anything that is not a JSON object of that shape.
    internal static T Deserialize<T>(string json) where T : class {
        try { return new JavaScriptSerializer().Deserialize<T>(json ?? ""); }
        catch { return null; }
    }
}

internal static class DistributionChannel {
    // A Store package carries its AppxManifest.xml beside the exe.
    internal static bool IsStore {
        get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppxManifest.xml")); }
    }

    internal static void OpenStoreUpdates() {
        using (Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates") { UseShellExecute = true })) { }
    }
}

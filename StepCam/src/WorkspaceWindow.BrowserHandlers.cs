/*
 * Handles the browser's events for the workspace window and routes JSON messages from the page by
 * their type field. Navigation, permissions and messages are all limited to sources that IsLocal
 * accepts. Message kinds that do network, license or dialog work are re-posted with BeginInvoke,
 * so they run on the UI thread after the handler returns, and their replies come back as separate
 * web messages. WindowClosed releases the timers, the clients, the browser view and finally the
 * engine's job and process handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class WorkspaceWindow : Form {
    private void WindowClosed(object sender, FormClosedEventArgs e) {
        // Timers are stopped before the clients their ticks use are disposed.
        watch.Stop();
        watch.Dispose();
        accessTimer.Stop();
        accessTimer.Dispose();
        access.Dispose();
        updater.Dispose();
        view.Dispose();
        http.Dispose();
        job.Dispose();
        backend.Dispose();
        log("전용 창과 가공 프로세스 정리 완료");
    }
    private void KeepNavigationLocal(object sender, CoreWebView2NavigationStartingEventArgs e) {
        // Cancels any navigation that IsLocal rejects, keeping the view on the engine's pages.
        if (!IsLocal(e.Uri)) {
            e.Cancel = true;
        }
    }
    private static void BlockNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
        // Marking the request handled without supplying a new window means no popup opens.
        e.Handled = true;
    }
    private void CloseRequested(object sender, object e) {
        Close();
    }
    private void AllowLocalDownloads(object sender, CoreWebView2PermissionRequestedEventArgs e) {
        // Only multiple automatic downloads from local origins are granted; other requests keep
        // their default state.
        if (IsLocal(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads) {
            e.State = CoreWebView2PermissionState.Allow;
        }
    }
    private void BrowserProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
        log("전용 화면 오류: " + e.ProcessFailedKind);
        if (closing) {
            return;
        }
        // Only browser exit, renderer exit and an unresponsive renderer are treated as fatal.
        // Other failure kinds are logged and then ignored.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) {
            return;
        }
        // Before the window has been shown, the failure goes through startupFailed as a startup
        // error instead of this dialog.
        if (!shownReady) {
            startupFailed("작업 화면을 준비하지 못했습니다. " + e.ProcessFailedKind);
            return;
        }
        MessageBox.Show(this, "작업 화면이 종료되었습니다. 프로그램을 다시 실행하세요.", "STEP CAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }
    private void ScriptErrorReceived(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
        log("화면 스크립트 오류: " + e.ParameterObjectAsJson);
    }
    private void WaitForBackendExit() {
        try {
            // Waits at most 6.5 s, and swallows the exception raised when no process is
            // associated.
            backend.WaitForExit(6500);
        } catch (InvalidOperationException) {
        }
    }
    private async void CheckAccessInBackground() {
        await CheckAccessAsync(false);
    }
    private async void InstallUpdateInBackground() {
        await InstallUpdateAsync();
    }
    private async void PrepareInBackground() {
        try {
            await PrepareAsync();
        } catch (Exception ex) {
            startupFailed("작업 화면을 준비하지 못했습니다. " + ex.Message);
        }
    }
    private void ConnectWorkspaceBridge(CoreWebView2 core) {
        core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from non-local frames are ignored.
            if (!IsLocal(e.Source)) {
                return;
            }
            try {
                // Malformed JSON raises ArgumentException and a missing type or other key raises
                // KeyNotFoundException. Both are caught below, and the message is then dropped.
                Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                string type = Convert.ToString(data["type"]);
                if (type == "ready") {
                    // This token is later sent as X-StepCam-Session and X-CAM-Token.
                    token = Convert.ToString(data["token"]);
                    BeginInvoke((Action)(async delegate {
                        await CheckAccessAsync(false);
                    }));
                    return;
                }
                if (type == "language-change") {
                    string language = Convert.ToString(data["language"]);
                    bool saved = LanguagePreferences.Save(state, language);
                    if (!saved) {
                        log("언어 설정 저장 실패");
                    }
                    core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
                        type = "language-result",
                        saved = saved
                    }));
                    return;
                }
                if (type == "manual-preference") {
                    // hidden must be a JSON boolean; any other value reports saved as false
                    // without writing anything.
                    bool saved = data.ContainsKey("hidden") && data["hidden"] is bool && LanguagePreferences.SaveManualHidden(state, (bool)data["hidden"]);
                    if (!saved) {
                        log("사용설명서 자동 표시 설정 저장 실패");
                    }
                    core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
                        type = "manual-preference-result",
                        saved = saved
                    }));
                    return;
                }
                if (type == "access-check") {
                    BeginInvoke((Action)(async delegate {
                        await CheckAccessAsync(true);
                    }));
                    return;
                }
                if (type == "access-register") {
                    BeginInvoke((Action)(async () => await HandleLicenseAsync(data, false)));
                    return;
                }
                if (type == "access-export") {
                    BeginInvoke((Action)(async () => await HandleLicenseAsync(data, true)));
                    return;
                }
                if (type == "close") {
                    Close();
                    return;
                }
                if (type == "open-project") {
                    BeginInvoke((Action)(async delegate {
                        await OpenProjectFromPageAsync();
                    }));
                    return;
                }
                if (type == "prepare-download") {
                    string downloadUrl = Convert.ToString(data["url"]);
                    // Path.GetFileName keeps only the last path component, so "..\dir\a.nc"
                    // becomes "a.nc".
                    string filename = Path.GetFileName(Convert.ToString(data["filename"]));
                    // Only blob URLs from the engine's own origin with a non-blank name are
                    // recorded; anything else gets no reply.
                    if (downloadUrl.StartsWith("blob:" + baseUrl, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(filename)) {
                        // Once 32 URLs are recorded, both maps are emptied entirely rather than
                        // trimmed.
                        if (downloadNames.Count >= 32) {
                            downloadNames.Clear();
                            downloadOpenAfterSave.Clear();
                        }
                        downloadNames[downloadUrl] = filename;
                        // Open-after-save holds only for a true JSON boolean and a .nc extension
                        // in any letter case.
                        downloadOpenAfterSave[downloadUrl] = data.ContainsKey("openAfterSave") && data["openAfterSave"] is bool && (bool)data["openAfterSave"] && string.Equals(Path.GetExtension(filename), ".nc", StringComparison.OrdinalIgnoreCase);
                        core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
                            type = "download-prepared",
                            url = downloadUrl
                        }));
                    }
                    return;
                }
                if (type == "update-check") {
                    BeginInvoke((Action)(async delegate {
                        await updater.CheckAsync(true);
                    }));
                    return;
                }
                if (type == "update-install") {
                    BeginInvoke((Action)(async delegate {
                        await InstallUpdateAsync();
                    }));
                    return;
                }
                if (type == "export-diagnostics") {
                    BeginInvoke((Action)delegate {
                        // The details value is re-serialized to JSON text, or null when the page
                        // sent none.
                        ExportDiagnostics(data.ContainsKey("details") ? new JavaScriptSerializer().Serialize(data["details"]) : null);
                    });
                }
            } catch (Exception exc) when (exc is ArgumentException || exc is KeyNotFoundException) {
            }
        };
        core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            try {
                // Enables the DevTools Runtime domain so Runtime.exceptionThrown events reach
                // ScriptErrorReceived; failures here are ignored.
                await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
            } catch {
            }
        };
    }
}

/*
 * Creates the WebView2 browser for the workspace window and keeps the page's access state in step
 * with the engine and the license client. InitializeBrowserAsync sets restrictive settings, wires
 * handlers and injects startup flags, and any failure goes to startupFailed. RefreshAccessAsync
 * and HandleLicenseAsync share the checkingAccess flag, so only one access or license operation
 * runs at a time and a call arriving during another is dropped. Both end in ApplyAccessAsync,
 * which posts the result to the engine and then to the page as an app-access message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class WorkspaceWindow : Form
{
    private async Task InitializeBrowserAsync()
    {
        try
        {
            WebViewHooks hooks = new WebViewHooks();
            hooks.owner = this;
            int darkMode = 1;
            try
            {
                // A failure of this window attribute call is ignored so startup continues; 4 is
                // the size in bytes of the int passed by reference.
                DwmSetWindowAttribute(Handle, 20, ref darkMode, 4);
            }
            catch
            {
            }
            string browserArgs = Environment.GetEnvironmentVariable("STEP_CAM_BROWSER_ARGS");
            // STEP_CAM_BROWSER_ARGS wins, and --disable-gpu is used only when no explicit
            // arguments are given.
            if (string.IsNullOrEmpty(browserArgs) && Environment.GetEnvironmentVariable("STEP_CAM_DISABLE_GPU") == "1")
            {
                browserArgs = "--disable-gpu";
            }
            // Browser profile data lives under the per-user state folder, not beside the exe.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(state, "WebView2"), new CoreWebView2EnvironmentOptions(browserArgs));
            await view.EnsureCoreWebView2Async(environment);
            hooks.core = view.CoreWebView2;
            hooks.core.Settings.AreDevToolsEnabled = false;
            hooks.core.Settings.AreDefaultContextMenusEnabled = false;
            hooks.core.Settings.IsStatusBarEnabled = false;
            hooks.core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            hooks.core.Settings.IsZoomControlEnabled = false;
            hooks.core.Settings.AreHostObjectsAllowed = false;
            // Handlers are attached before any navigation so the first page load is already
            // filtered and observed.
            hooks.core.NavigationStarting += KeepNavigationLocal;
            hooks.core.NewWindowRequested += BlockNewWindow;
            hooks.core.WindowCloseRequested += CloseRequested;
            hooks.core.DownloadStarting += DownloadStarting;
            hooks.core.PermissionRequested += AllowLocalDownloads;
            hooks.core.ProcessFailed += BrowserProcessFailed;
            ConnectWorkspaceBridge(hooks.core);
            // These events arrive only after Runtime.enable, which ConnectWorkspaceBridge sends
            // after each navigation completes.
            hooks.core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived += ScriptErrorReceived;
            hooks.core.NavigationCompleted += hooks.OnNavigationCompleted;
            // Scripts added this way run in every new document before the page's own scripts, so
            // the page sees these flags on reloads too.
            await hooks.core.AddScriptToExecuteOnDocumentCreatedAsync("window.STEP_CAM_DESKTOP=true;window.STEP_CAM_ACCESS_REQUIRED=true;window.STEP_CAM_NATIVE_SAVE_NAMES=true;window.STEP_CAM_NATIVE_PROJECT_OPEN=true;window.STEP_CAM_NATIVE_OPEN_SAVED_NC=true;");
            // Serializing the saved language yields a quoted JavaScript string literal.
            await hooks.core.AddScriptToExecuteOnDocumentCreatedAsync("window.STEP_CAM_LANGUAGE=" + new JavaScriptSerializer().Serialize(LanguagePreferences.Read(state)) + ";");
            await hooks.core.AddScriptToExecuteOnDocumentCreatedAsync("window.STEP_CAM_MANUAL_HIDDEN=" + (LanguagePreferences.ManualHidden(state) ? "true" : "false") + ";");
            log("WebView2 전용 창 준비 · " + hooks.core.Environment.BrowserVersionString);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // The message depends on DistributionChannel.IsStore and, in that case, on whether the
            // saved language is "en".
            startupFailed(DistributionChannel.IsStore ? (LanguagePreferences.Read(state) == "en" ? "Microsoft Edge WebView2 Runtime is required. Install Evergreen Runtime from https://developer.microsoft.com/microsoft-edge/webview2/ then restart STEP CAM." : "Microsoft Edge WebView2 Runtime이 필요합니다. https://developer.microsoft.com/microsoft-edge/webview2/ 에서 Evergreen Runtime을 설치한 뒤 STEP CAM을 다시 실행하세요.") : "전용 창 구성요소(WebView2)가 없습니다. 최신 STEP CAM 설치 파일로 다시 설치하세요.");
        }
        catch (Exception ex)
        {
            startupFailed("전용 창을 열지 못했습니다. " + ex.Message);
        }
    }

    // Browser hooks that InitializeBrowserAsync wires: the first successful navigation reveals the window.
    private sealed class WebViewHooks
    {
        internal WorkspaceWindow owner;
        internal CoreWebView2 core;

        internal void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // ShowReady runs on every successful navigation completion, reloads included.
            if (e.IsSuccess)
            {
                owner.ShowReady();
            }
        }
    }

    private async void CheckForUpdates()
    {
        await updater.CheckAsync(manual: false);
    }

    private async void RunSmokeTest()
    {
        await SmokeAsync();
    }

    private async Task ApplyAccessAsync(AccessResult result)
    {
        // Nothing is sent until the page's ready message has supplied token, nor once the window
        // is closing.
        if (closing || string.IsNullOrEmpty(token) || view.CoreWebView2 == null)
        {
            return;
        }
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), "api/access-state")))
        {
            request.Headers.Add("X-StepCam-Session", token);
            request.Headers.Add("X-Access-Guard", accessGuardToken);
            request.Content = new StringContent(new JavaScriptSerializer().Serialize(new { certificate = result.certificate, installation = result.installation, revision = result.revision, lastSeen = result.lastSeen }), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await http.SendAsync(request))
            {
                // A non-success reply throws only for an allowed result. A denied result reaches
                // the page whatever the engine answered.
                if (result.allowed)
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }
        if (!closing)
        {
            view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new
            {
                type = "app-access",
                allowed = result.allowed,
                status = result.status,
                expires = result.expires
            }));
        }
        // This flag is set even while closing, and TestAndClose waits on it. It stays false if
        // this method returns early or throws.
        accessKnown = true;
    }

    private async Task RefreshAccessAsync(bool force)
    {
        // checkingAccess drops overlapping calls rather than queuing them.
        if (checkingAccess || closing || string.IsNullOrEmpty(token))
        {
            return;
        }
        checkingAccess = true;
        try
        {
            await ApplyAccessAsync(await access.CheckAsync(force));
        }
        catch (Exception exception)
        {
            log("이용 확인: " + exception.GetType().Name);
            if (!closing && view.CoreWebView2 != null)
            {
                // Any failure, including a non-success engine reply for an allowed result, is
                // shown to the page as offline and not allowed.
                view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"app-access\",\"allowed\":false,\"status\":\"offline\"}");
            }
        }
        finally
        {
            checkingAccess = false;
        }
    }

    private async Task HandleLicenseAsync(Dictionary<string, object> data, bool export)
    {
        if (checkingAccess || closing)
        {
            return;
        }
        checkingAccess = true;
        try
        {
            if (export)
            {
                // Export first drops the cached access and shows the page the locked "required"
                // state, before the payload is produced.
                await access.InvalidateAsync();
                await ApplyAccessAsync(new AccessResult { allowed = false, status = "required" });
            }
            using (LicenseClient license = new LicenseClient(state))
            {
                if (export)
                {
                    string payload = await license.ExportAsync();
                    if (!closing)
                    {
                        view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new
                        {
                            type = "access-exported",
                            payload = payload
                        }));
                    }
                }
                else
                {
                    string code = data.ContainsKey("code") ? Convert.ToString(data["code"]) : null;
                    // A missing code gives null and fails here, as does a code longer than 128
                    // characters. The exception message reaches the page as access-error.
                    if (string.IsNullOrEmpty(code) || code.Length > 128)
                    {
                        throw new InvalidOperationException("라이선스 코드를 확인하세요.");
                    }
                    await license.ActivateAsync(code);
                }
            }
            // Both paths end with a forced check so the page reflects the license change.
            await ApplyAccessAsync(await access.CheckAsync(force: true));
        }
        catch (Exception exception)
        {
            if (!closing)
            {
                view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new
                {
                    type = "access-error",
                    message = exception.Message
                }));
            }
        }
        finally
        {
            checkingAccess = false;
        }
    }
}

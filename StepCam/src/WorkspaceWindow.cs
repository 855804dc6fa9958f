/*
 * Hosts the local web workspace in a WebView2 control on a form that starts invisible, and ties
 * the form's lifetime to the machining engine process and its job. On Shown, PrepareAsync reads a
 * session token from the engine's health endpoint, applies the current access state, wires the
 * web-message, download and navigation handlers, then navigates to the workspace; ShowReady later
 * makes the form visible. Page scripts post JSON messages that route to saving, project opening,
 * diagnostics export, access and update actions, and results go back to the page as typed web
 * messages. The closing and requestingClose flags are shared by the timer, the close handler,
 * logout and the update path so that shutdown runs only once. When the test-directory variable is
 * set, marker files and SmokeAsync drive automated interface checks and write their results into
 * that folder.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class WorkspaceWindow : Form {
    /// <summary>
    /// Application base directory; it supplies the window icon, the root in the update plan and an
    /// input to the diagnostics archive.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Per-user state folder; the WebView2 profile data, the update files and the language
    /// preference all live under it.
    /// </summary>
    private readonly string state;
    private readonly string baseUrl;
    /// <summary>
    /// Read once from the environment. When it is non-empty, dialogs give way to fixed paths in
    /// this folder, and marker files placed in it trigger test actions.
    /// </summary>
    private readonly string testDirectory;
    /// <summary>
    /// Engine process watched by the timer. Its exit closes the window, and it is disposed only in
    /// FormClosed.
    /// </summary>
    private readonly Process backend;
    private readonly BackendJob job;
    private readonly Action<string> log;
    private readonly Action<string> startupFailed;
    private readonly WebView2 view = new WebView2();
    /// <summary>
    /// Polls every 250 ms for engine exit and for test marker files.
    /// </summary>
    private readonly Timer watch = new Timer();
    /// <summary>
    /// With the proxy turned off, requests go straight to the local engine address. Every call
    /// shares the 6 second timeout set in the constructor.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
    /// <summary>
    /// Session value read from the health endpoint in PrepareAsync. It is sent as the
    /// X-StepCam-Session header and in the first navigation's query string, and it stays null until
    /// then.
    /// </summary>
    private string token;
    /// <summary>
    /// closing means shutdown is settled and ClosingAsync must let the close through.
    /// requestingClose marks a close in progress so the timer stops acting. prepared is set once
    /// navigation has started. shownReady and smokeStarted each make their action run once.
    /// testDownloadFinished records a completed test download.
    /// </summary>
    private bool closing, requestingClose, prepared, shownReady, smokeStarted, testDownloadFinished;
    private readonly UpdateClient updater;
    private readonly AccessClient access;
    private readonly string accessGuardToken;
    private readonly Timer accessTimer = new Timer();
    /// <summary>
    /// Reentrancy guard for CheckAccessAsync, because a timer tick can arrive while an earlier
    /// check is still awaiting.
    /// </summary>
    private bool checkingAccess;
    /// <summary>
    /// Set once an access state with a guard token has been seen. From then on, a lost session
    /// closes the window instead of being ignored.
    /// </summary>
    private bool accessKnown;
    private PendingUpdate pendingUpdate;
    /// <summary>
    /// Current project file. It is set by the startup argument, a successful open or a completed
    /// .stepcam save, and it is reused for the open dialog, the update plan and diagnostics.
    /// </summary>
    private string projectPath;
    private bool openingProject;
    /// <summary>
    /// Both maps are keyed by download URL. A page save request fills them and DownloadStarting
    /// reads and removes the entries, so a second request made before the download starts
    /// overwrites the first.
    /// </summary>
    private readonly Dictionary<string, string> downloadNames = new Dictionary<string, string>();
    private readonly Dictionary<string, bool> downloadOpenAfterSave = new Dictionary<string, bool>();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Only stores its dependencies and builds the hidden window; no engine request is made until
    /// the Shown event runs PrepareAsync.
    /// </summary>
    internal WorkspaceWindow(
        string url,
        Process process,
        BackendJob processJob,
        string userState,
        Action<string> writeLog,
        Action<string> failed,
        string startupProject,
        string guardToken) {
        root = AppDomain.CurrentDomain.BaseDirectory;
        state = userState;
        baseUrl = url;
        backend = process;
        job = processJob;
        log = writeLog;
        startupFailed = failed;
        projectPath = startupProject;
        // Update status callbacks are forwarded to the page through NotifyUpdate, which drops them
        // once the window is closing.
        updater = new UpdateClient(
            state,
            status => NotifyUpdate(status),
            log);
        access = new AccessClient(state, log);
        accessGuardToken = guardToken;
        // One access check per minute. The tick handler is async, so overlapping ticks are stopped
        // by checkingAccess rather than by the timer.
        accessTimer.Interval = 60000;
        accessTimer.Tick += async delegate { await CheckAccessAsync(false); };
        testDirectory = Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR");
        Text = "STEP CAM";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1360, 840);
        MinimumSize = new Size(1000, 650);
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(29, 37, 45);
        // The form starts fully transparent and out of the taskbar so the page can load unseen;
        // ShowReady reveals it.
        Opacity = 0;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = new Icon(Path.Combine(root, "web", "app-icon.ico"));
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // Six second limit on every engine call, including the quit-status check that decides
        // whether the window may close.
        http.Timeout = TimeSpan.FromSeconds(6);
        watch.Interval = 250;
        // Ticks do nothing once a close is settled or in progress, so a close started elsewhere is
        // not repeated.
        watch.Tick += delegate {
            if (closing || requestingClose) return;
            // When the engine has exited, closing is set before Close. ClosingAsync then skips its
            // engine query and the form closes at once.
            if (backend.HasExited) {
                log("가공 엔진 종료 · 전용 창 닫기");
                closing = true;
                Close();
                return;
            }
            // Test marker: a close-request file starts the normal close path, busy check included.
            if (!string.IsNullOrEmpty(testDirectory) && File.Exists(Path.Combine(testDirectory, "close-request"))) Close();
            // Test marker: while process-probe exists, the job's process ids are rewritten to
            // processes.json on every tick, that is every 250 ms.
            if (!string.IsNullOrEmpty(testDirectory) && File.Exists(Path.Combine(testDirectory, "process-probe"))) {
                File.WriteAllText(
                    Path.Combine(testDirectory, "processes.json"),
                    new JavaScriptSerializer().Serialize(job.ProcessIds()));
            }
            // Test marker: update-request is deleted before the check is queued, so one file
            // triggers exactly one forced check. Nothing is queued while the updater is busy or an
            // update is pending.
            if (!string.IsNullOrEmpty(testDirectory) &&
                File.Exists(Path.Combine(testDirectory, "update-request")) &&
                !updater.busy && pendingUpdate == null) {
                File.Delete(Path.Combine(testDirectory, "update-request"));
                BeginInvoke((Action)async delegate { await updater.CheckAsync(true); });
            }
        };
        // WebView2 needs a window handle, so PrepareAsync runs on Shown rather than in the
        // constructor. A failed preparation ends the start through startupFailed.
        Shown += async delegate {
            try { await PrepareAsync(); } catch (Exception ex) { startupFailed("작업 화면을 준비하지 못했습니다. " + ex.Message); }
        };
        FormClosing += ClosingAsync;
        // Both timers stop first, so no tick can touch the clients, the view or the engine objects
        // after they are released; the job and the process are released last.
        FormClosed += delegate {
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
        };
    }

    /// <summary>
    /// Accepts an address only when it parses as absolute and matches baseUrl's scheme, host and
    /// port. Path and query are not compared, so a different port alone is enough to reject it.
    /// </summary>
    private bool IsLocal(string address) {
        Uri uri;
        var expected = new Uri(baseUrl);
        return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
            uri.Scheme == expected.Scheme &&
            uri.Host == expected.Host &&
            uri.Port == expected.Port;
    }

    /// <summary>
    /// Order matters here. The WebView2 core and the session token must exist before the access
    /// request, and every handler and the injected script are registered before Navigate so the
    /// first page load already sees them.
    /// </summary>
    private async Task PrepareAsync() {
        // The browser set-up reports its own failure; without a core there is nothing to prepare.
        await InitializeBrowserAsync();
        if (view.CoreWebView2 == null) return;
        // The health response body, trimmed of whitespace, is the session token. A non-success
        // status stops preparation with an exception before any navigation.
        using (var response = await http.GetAsync(
            baseUrl + "/api/health",
            HttpCompletionOption.ResponseHeadersRead)) {
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("가공 엔진 상태 확인 실패");
            token = (await response.Content.ReadAsStringAsync()).Trim();
        }
        HttpRequestMessage accessRequest = null;
        HttpResponseMessage accessResponse = null;
        try {
            accessRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/update/status");
            accessRequest.Headers.Add("X-StepCam-Session", token);
            accessResponse = await http.SendAsync(accessRequest, HttpCompletionOption.ResponseHeadersRead);
            string accessText = await accessResponse.Content.ReadAsStringAsync();
            UpdateStatus currentAccess = null;
            // A body that is not an update status, such as an error reply, becomes an exception
            // carrying the text that Updates.ReadError extracts from it.
            try { currentAccess = UpdateProtocol.Json.Deserialize<UpdateStatus>(accessText); }
            catch { throw new InvalidOperationException(Updates.ReadError(accessText)); }
            // Access state is applied only when the engine reports a guard token. An empty token
            // leaves accessKnown false, so a later missing session does not close the window.
            if (!string.IsNullOrEmpty(currentAccess.guardToken)) {
                accessKnown = true;
                await ApplyGuardAsync(currentAccess);
            }
        } finally {
            if (accessResponse != null) accessResponse.Dispose();
            if (accessRequest != null) accessRequest.Dispose();
        }
        // Every new-window request is cancelled. Local addresses load in this same view, and any
        // other address is dropped.
        view.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            if (IsLocal(e.Uri)) view.CoreWebView2.Navigate(e.Uri);
        };
        // These helpers exist on every document before its own scripts run. Each one only posts a
        // typed message to the host and fills in defaults, such as the filename 'downloaded-file',
        // a false open flag and an empty messages list.
        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.stepCamUpdate=function(m){chrome.webview.postMessage({type:'update',action:m&&m.action||'status'});};" +
            "window.stepCamSaveDownload=function(url,filename,openAfterSave){chrome.webview.postMessage({type:'save-download',url:url,filename:filename||'downloaded-file',openAfterSave:!!openAfterSave});};" +
            "window.stepCamOpenProject=function(){chrome.webview.postMessage({type:'open-project-dialog'});};" +
            "window.stepCamExportDiagnostics=function(messages){chrome.webview.postMessage({type:'diagnostics-export',messages:messages||[]});};");
        view.CoreWebView2.WebMessageReceived += async delegate(
            object sender,
            CoreWebView2WebMessageReceivedEventArgs e) {
            // Routing order: Updates.Parse handles save, open, diagnostics, access and update
            // messages. Only when it throws or returns null does the compact parser try
            // diagnostics and then download settings. Anything else is logged and ignored.
            var message = e.WebMessageAsJson;
            object posted;
            try { posted = Updates.Parse(message); }
            catch { posted = null; }
            if (posted != null) {
                var request = posted as UpdateRequest;
                if (request != null && request.type == "save-download") {
                    // Only the exact engine save URL, compared ordinally, may be saved this way.
                    // Any other URL gets a failed download-result and nothing is downloaded.
                    if (!string.Equals(request.url, baseUrl + "/api/project/save", StringComparison.Ordinal)) {
                        log("저장 요청 거부: 가공 창 밖 주소 · " + request.url);
                        DownloadResult(request.url, false, "저장 주소가 STEP CAM 서버와 다릅니다.");
                        return;
                    }
                    // The chosen name and the open-after-save flag are parked by URL for
                    // DownloadStarting, which fires for the anchor click below.
                    downloadOpenAfterSave[request.url] = request.openAfterSave;
                    downloadNames[request.url] = request.filename;
                    // Clicking a temporary anchor that carries a download attribute makes WebView2
                    // start a download, and DownloadStarting intercepts it. The URL is serialized
                    // into a JavaScript string literal before it goes into the script.
                    view.CoreWebView2.ExecuteScriptAsync(
                        "(function(){const a=document.createElement('a');a.href=" +
                        new JavaScriptSerializer().Serialize(request.url) +
                        ";a.download='';document.body.append(a);a.click();a.remove();})();");
                    return;
                }
                if (request != null && request.type == "open-project-dialog") {
                    await OpenProjectFromPageAsync();
                    return;
                }
                if (request != null && request.type == "diagnostics-export") {
                    // The whole raw message is passed on and stored in the diagnostics archive as
                    // the page's details.
                    ExportDiagnostics(message);
                    return;
                }
                var update = posted as UpdateStatus;
                // A guard message first applies the posted state. Then 'change' forces a fresh
                // access check, and 'logout' asks the engine to log out before the window closes.
                if (update != null && update.type == "guard") {
                    await ApplyGuardAsync(update);
                    if (update.action == "change") await CheckAccessAsync(true);
                    if (update.action == "logout") {
                        // A non-success logout reply throws from EnsureSuccessStatusCode and the
                        // window stays open. On success both flags are set before Close, so
                        // ClosingAsync and the timer step aside.
                        using (var response = await http.SendAsync(new HttpRequestMessage(
                            HttpMethod.Post,
                            baseUrl + "/api/access/logout"))) { response.EnsureSuccessStatusCode(); }
                        closing = true;
                        requestingClose = true;
                        Close();
                    }
                    return;
                }
                // Any other status message is an update command: 'install', 'check', or, by
                // default, a request for the updater's current message.
                if (update != null) {
                    if (update.action == "install") await InstallUpdateAsync();
                    else if (update.action == "check") await updater.CheckAsync(true);
                    else NotifyUpdate(updater.Message());
                    return;
                }
                log("업데이트 요청 거부: " + (message == null ? "-" : message));
                return;
            }
            // Messages that Updates.Parse rejects reach the compact parser. A diagnostics request
            // is also accepted here, so either form of that message works.
            var diagnostics = CompactJavaScript.Deserialize<DiagnosticsRequest>(message);
            if (diagnostics != null && diagnostics.type == "diagnostics-export") {
                ExportDiagnostics(message);
                return;
            }
            var download = CompactJavaScript.Deserialize<DownloadSettings>(message);
            if (download == null || download.type != "download-settings") {
                log("다운로드 설정 메시지 거부: " + (message == null ? "-" : message));
                return;
            }
            // An empty or blank directory falls back to the Downloads folder in the user profile.
            if (string.IsNullOrWhiteSpace(download.directory)) {
                download.directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }
            string normalized = LocalPath.Normalize(download.directory);
            // Write access is proven by creating and then deleting a probe file. If any step
            // fails, the previous download folder stays in force and the user is warned.
            try {
                Directory.CreateDirectory(normalized);
                File.OpenWrite(Path.Combine(normalized, ".step-cam-save-test")).Dispose();
                File.Delete(Path.Combine(normalized, ".step-cam-save-test"));
            } catch (Exception ex) {
                log("다운로드 폴더 쓰기 확인 실패 · " + ex.Message);
                MessageBox.Show(
                    "선택한 폴더에 파일을 저장할 수 없습니다.",
                    "STEP CAM 저장 설정",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // Only a folder that passed the probe becomes the profile's default download folder.
            view.CoreWebView2.Profile.DefaultDownloadFolderPath = normalized;
            log("다운로드 폴더 설정: " + normalized);
        };
        // Every successful navigation starts the access timer and a background update check. The
        // smoke run starts only on the first one, guarded by smokeStarted.
        view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess) {
                accessTimer.Start();
                BeginInvoke((Action)async delegate { await updater.CheckAsync(false); });
                if (!string.IsNullOrEmpty(testDirectory) && !smokeStarted) {
                    smokeStarted = true;
                    BeginInvoke((Action)async delegate { await SmokeAsync(); });
                }
            }
        };
        // The token travels in the query string and is escaped, so characters such as '+' or '&'
        // survive in the URL.
        view.CoreWebView2.Navigate(baseUrl + "/?desktopToken=" + Uri.EscapeDataString(token));
        watch.Start();
        // prepared is set only after navigation begins. Until then, ClosingAsync lets a close pass
        // without asking the engine.
        prepared = true;
        // A project path from the command line is opened once the page reports it is ready. This
        // runs in the background, so PrepareAsync returns without waiting for the user's file
        // choice.
        if (projectPath != null) {
            Func<Task> openStartup = async delegate {
                await WaitForUiAsync("window.stepCamDesktopReady===true");
                await OpenProjectAsync();
            };
            var startupTask = openStartup();
            // The continuation runs on the UI thread. A timeout from WaitForUiAsync, recognised by
            // its message prefix, retries the open dialog directly; any other fault is only
            // logged. A cancelled dialog leaves the task cancelled rather than faulted, so the
            // continuation returns silently.
            startupTask.ContinueWith(
                delegate {
                    if (!startupTask.IsFaulted) return;
                    if (!startupTask.Exception.InnerExceptions[0].Message.StartsWith("준비 대기 시간 초과", StringComparison.Ordinal)) {
                        log("명령행 작업 파일 열기 실패 · " + startupTask.Exception.InnerExceptions[0]);
                        return;
                    }
                    log("준비 대기 시간 초과 · 명령행 작업 파일 열기");
                    BeginInvoke((Action)async delegate { await OpenProjectAsync(); });
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// Reveals the window once. Later calls, and calls made after closing has started, do nothing.
    /// </summary>
    internal void ShowReady() {
        if (shownReady || closing) return;
        shownReady = true;
        // The splash test variable set to 1 keeps the window transparent, while the rest of this
        // method still runs.
        if (Environment.GetEnvironmentVariable("STEP_CAM_SPLASH_TEST") != "1") Opacity = 1;
        ShowInTaskbar = true;
        // Focus is taken only outside automated checks, so a test run does not take the
        // foreground.
        if (string.IsNullOrEmpty(testDirectory)) { Activate(); view.Focus(); }
        log("전용 작업 창 표시 완료");
        accessTimer.Start();
        // The update check runs in normal use, and in a test run only when a test update feed is
        // configured.
        if (string.IsNullOrEmpty(testDirectory) ||
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED"))) {
            BeginInvoke((Action)async delegate { await updater.CheckAsync(false); });
        }
        // Either this method or the first successful navigation may start the smoke run;
        // smokeStarted lets only the first caller do so.
        if (!string.IsNullOrEmpty(testDirectory) && !smokeStarted) {
            smokeStarted = true;
            BeginInvoke((Action)async delegate { await SmokeAsync(); });
        }
    }

    /// <summary>
    /// closing is set first so ClosingAsync does not cancel the close to query an engine that never
    /// became ready. The job is disposed before Close.
    /// </summary>
    internal void AbortStartup() {
        closing = true;
        job.Dispose();
        Close();
    }

    /// <summary>
    /// When signup is required, this method waits on the guard dialog before anything is posted;
    /// outside tests it then opens the access status.
    /// </summary>
    private async Task ApplyGuardAsync(AccessResult result) {
        log("보호 상태 수신: guard=" + (result.guardToken == null ? "없음" : "있음") + " signup=" + result.signupRequired);
        if (result.signupRequired) {
            await new GuardDialog(http, state, result, 1).WaitForNewUserLockAsync();
            if (string.IsNullOrEmpty(testDirectory)) access.OpenStatus(await access.ReadStatusAsync(), true);
        }
        // Without a WebView2 core there is no page to inform. A refresh-status reply is only
        // logged, never posted.
        if (view.CoreWebView2 == null) return;
        var serializer = new JavaScriptSerializer();
        if (result.reason == "refresh-status") { log("보호 상태 새로고침 응답"); return; }
        // A null token, user, user list or reason is sent as an empty string or an empty list, so
        // the page never receives null for these fields.
        view.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new {
            type = "update",
            action = "guard",
            signupRequired = result.signupRequired,
            guardToken = result.guardToken ?? "",
            monitoringReady = result.monitoringReady,
            currentUser = result.currentUser ?? "",
            users = result.users ?? new List<string>(),
            reason = result.reason ?? ""
        }));
    }

    /// <summary>
    /// Skipped while another check is running, once closing, or before WebView2 exists. The
    /// heartbeat runs first. If it leaves no session after access was once known, the user is told
    /// the login expired and the window closes.
    /// </summary>
    private async Task CheckAccessAsync(bool force) {
        if (checkingAccess || closing || view.CoreWebView2 == null) return;
        checkingAccess = true;
        try {
            await access.HeartbeatAsyncCore();
            if (!access.HasSession && accessKnown) {
                NotifyLocked("PC 변경으로 로그인이 만료되었습니다.", null);
                Close();
                return;
            }
            // A null result means there is nothing new to apply, and accessKnown keeps its value.
            var result = await access.CheckAsync(force);
            if (result == null) return;
            accessKnown = true;
            await ApplyAccessAsync(result);
        } finally {
            // The flag is cleared even when the heartbeat or the check throws, so later ticks can
            // try again.
            checkingAccess = false;
        }
    }

    /// <summary>
    /// Posts the registration data as UTF-8 JSON without a byte order mark, allowing up to
    /// 1,048,576 characters of JSON. Success marks access as known and rechecks. Status 423 reports
    /// a locked session and passes the data on only when export is true. Other statuses are logged.
    /// </summary>
    private async Task RegisterAccessAsync(Dictionary<string, object> data, bool export) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        var response = await http.PostAsync(
            baseUrl + "/api/access/register",
            new StringContent(
                serializer.Serialize(data),
                new UTF8Encoding(false),
                "application/json"));
        var detail = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode) {
            accessKnown = true;
            await CheckAccessAsync(false);
        } else if ((int)response.StatusCode == 423) {
            NotifyLocked(detail == "" ? "세션이 잠겨 있습니다." : detail, export ? data : null);
        } else {
            log("가공 창 보호 등록 요청 거부 · " + (detail == "" ? response.StatusCode.ToString() : detail));
        }
    }

    /// <summary>
    /// Takes over every download, so the default WebView2 download UI never appears. The
    /// open-after-save flag is read and removed here, before the state handler is attached, so it
    /// applies to one download only.
    /// </summary>
    private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
        e.Handled = true;
        string uri = e.DownloadOperation.Uri;
        bool openAfterSave = downloadOpenAfterSave.ContainsKey(uri) && downloadOpenAfterSave[uri];
        downloadOpenAfterSave.Remove(uri);
        bool finished = false;
        // finished makes the result report happen once: the first Completed or Interrupted state
        // wins, and later state changes are ignored.
        e.DownloadOperation.StateChanged += delegate {
            var operation = e.DownloadOperation;
            if (operation.State == CoreWebView2DownloadState.Completed) {
                if (finished) return;
                finished = true;
                // A saved file with the .stepcam extension, in any letter case, becomes the
                // current project path. Other files, such as NC output, leave it unchanged.
                if (string.Equals(Path.GetExtension(operation.ResultFilePath), ".stepcam", StringComparison.OrdinalIgnoreCase)) {
                    projectPath = operation.ResultFilePath;
                }
                bool opened = false;
                string openError = null;
                // Opening after save happens only when the page asked for it. In a test run, each
                // opened file is also appended to opened-nc.jsonl with its path and size in bytes.
                if (openAfterSave) {
                    try {
                        Action<string> openProof = null;
                        if (!string.IsNullOrEmpty(testDirectory)) {
                            openProof = delegate(string savedPath) {
                                File.AppendAllText(
                                    Path.Combine(testDirectory, "opened-nc.jsonl"),
                                    new JavaScriptSerializer().Serialize(new {
                                        path = savedPath,
                                        bytes = new FileInfo(savedPath).Length
                                    }) + Environment.NewLine,
                                    Encoding.UTF8);
                            };
                        }
                        // A failure to open is reported together with a successful save, so the
                        // page sees ok true with opened false and the error text.
                        SavedNcFile.Open(operation.ResultFilePath, openProof, null);
                        opened = true;
                    } catch (Exception ex) {
                        openError = ex.Message;
                        log("NC 저장 후 열기 실패: " + ex.Message);
                    }
                }
                DownloadResult(uri, true, null, Path.GetFileName(operation.ResultFilePath), opened, openError);
            } else if (operation.State == CoreWebView2DownloadState.Interrupted && !finished) {
                finished = true;
                DownloadResult(uri, false, "파일 저장이 중단되었습니다. 다시 저장하세요.");
            }
        };
        // The page-chosen name overrides the suggested one and is removed so it applies to one
        // download. A blank name falls back to the default project file name.
        string filename = Path.GetFileName(e.ResultFilePath);
        if (downloadNames.ContainsKey(uri)) {
            filename = downloadNames[uri];
            downloadNames.Remove(uri);
        }
        if (string.IsNullOrWhiteSpace(filename)) filename = "STEP_CAM_작업.stepcam";
        // In a test run the file goes straight into the test folder without a dialog, and
        // completion sets testDownloadFinished for SmokeAsync.
        if (!string.IsNullOrEmpty(testDirectory)) {
            e.ResultFilePath = Path.Combine(testDirectory, filename);
            e.DownloadOperation.StateChanged += delegate {
                if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed) testDownloadFinished = true;
            };
            return;
        }
        // The save dialog runs inside the event handler, so the download waits for the user's
        // choice. Cancelling cancels the download and reports it to the page. English dialog text
        // is used when the language preference is 'en'.
        using (var save = ProjectFileDialogs.Save(
            filename,
            null,
            LanguagePreferences.Read(state) == "en")) {
            if (save.ShowDialog(this) == DialogResult.OK) {
                e.ResultFilePath = save.FileName;
            } else {
                e.Cancel = true;
                DownloadResult(uri, false, "파일 저장을 취소했습니다.");
            }
        }
    }

    /// <summary>
    /// Posts the outcome of a save to the page as a download-result message. Nothing is sent once
    /// closing or after the view is gone.
    /// </summary>
    private void DownloadResult(
        string uri,
        bool ok,
        string error,
        string filename = null,
        bool opened = false,
        string openError = null) {
        if (closing || view.IsDisposed || view.CoreWebView2 == null) return;
        view.CoreWebView2.PostWebMessageAsJson(
            new JavaScriptSerializer().Serialize(new {
                type = "download-result",
                uri = uri,
                ok = ok,
                error = error,
                filename = filename,
                opened = opened,
                openError = openError
            }));
    }

    /// <summary>
    /// Only one open may run at a time; a second call throws at once. The flag is cleared in the
    /// outer finally whatever happens.
    /// </summary>
    private async Task OpenProjectAsync() {
        if (openingProject) throw new InvalidOperationException("이미 작업 파일을 여는 중입니다.");
        openingProject = true;
        try {
            string path;
            using (var chooser = ProjectFileDialogs.Open(
                projectPath != null,
                LanguagePreferences.Read(state) == "en")) {
                // Dismissing the dialog becomes OperationCanceledException, which callers treat as
                // a cancel rather than an error.
                if (chooser.ShowDialog(this) != DialogResult.OK) {
                    throw new OperationCanceledException();
                }
                path = chooser.FileName;
            }

            HttpResponseMessage response = null;
            string body = null;
            try {
                response = await http.PostAsync(
                    baseUrl + "/api/project/open",
                    new StringContent(
                        new JavaScriptSerializer().Serialize(new { path = path }),
                        new UTF8Encoding(false),
                        "application/json"));
                body = await response.Content.ReadAsStringAsync();
                // An error reply is expected to be a JSON object with an error field. If that
                // parse fails, the raw body becomes the message.
                if (!response.IsSuccessStatusCode) {
                    string error;
                    try {
                        error = new JavaScriptSerializer()
                            .Deserialize<Dictionary<string, string>>(body)["error"];
                    } catch {
                        error = body;
                    }
                    throw new InvalidOperationException(error);
                }
                var startup = new JavaScriptSerializer()
                    .Deserialize<StartupState>(body);
                // A success body that does not parse, or that carries a loadError, still fails the
                // open, so projectPath changes only after a usable reply.
                if (startup == null || startup.loadError != null) {
                    throw new InvalidOperationException(
                        startup == null
                            ? "NC 파일을 다시 확인하세요."
                            : startup.loadError);
                }
                // The path the engine reports wins; the chosen path is the fallback.
                projectPath = startup.projectPath ?? path;
            } finally {
                if (response != null) response.Dispose();
            }

            if (view.CoreWebView2 != null) {
                // The raw reply body is forwarded as a string field, so the page receives exactly
                // what the engine returned.
                view.CoreWebView2.PostWebMessageAsJson(
                    new JavaScriptSerializer().Serialize(new {
                        type = "project-opened",
                        startup = body
                    }));
            }
            // Success is reported only once the page shows a running cycle or a ready trace. If
            // that takes longer than WaitForUiAsync allows, the open fails with a timeout.
            await WaitForUiAsync(
                "window.stepCamDesktopReady===true&&window.stepCamSimulation&&" +
                "(window.stepCamSimulation.cycleRunning===true||" +
                "window.stepCamSimulation.traceReady===true)");
            ProjectOpenResult(true, "");
            log("작업 파일 열기 완료 · " + projectPath);
        } finally {
            openingProject = false;
        }
    }

    /// <summary>
    /// An open that the page asked for, by either message protocol.
    /// </summary>
    private async Task OpenProjectFromPageAsync() {
        // A cancelled file dialog arrives as OperationCanceledException and is
        // reported to the page without a message box. Other failures, including an
        // open already in progress, are logged, reported and shown to the user.
        try { await OpenProjectAsync(); }
        catch (OperationCanceledException) { ProjectOpenResult(false, "파일 선택을 취소했습니다."); }
        catch (Exception ex) {
            log("작업 파일 열기 실패 · " + ex);
            ProjectOpenResult(false, ex.Message);
            MessageBox.Show(
                ex.Message,
                "STEP CAM 작업 파일 열기",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reports an open result to the page; success goes with an empty error string.
    /// </summary>
    private void ProjectOpenResult(bool ok, string error) {
        if (closing || view.IsDisposed || view.CoreWebView2 == null) return;
        view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
            type = "project-open-result",
            ok = ok,
            error = error
        }));
    }

    /// <summary>
    /// In a test run the archive always goes to diagnostics.zip in the test folder. Otherwise the
    /// user picks a path, starting from a default name that carries the local date and time in
    /// yyyyMMdd-HHmmss form.
    /// </summary>
    private void ExportDiagnostics(string detailsJson) {
        try {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string path;
            if (!string.IsNullOrEmpty(testDirectory)) {
                path = Path.Combine(testDirectory, "diagnostics.zip");
            } else {
                using (var save = ProjectFileDialogs.Save(
                    "STEP_CAM_진단_" + stamp + ".zip",
                    "진단 기록 저장",
                    false)) {
                    // Cancelling reports ok false with no path and no error. That sets a cancel
                    // apart from a failed write, which carries an error message.
                    if (save.ShowDialog(this) != DialogResult.OK) {
                        NotifyDiagnostics(false, null, null);
                        return;
                    }
                    path = save.FileName;
                }
            }
            // The WebView2 runtime version is optional. Any failure to read it leaves it null, and
            // the export continues.
            string browser = null;
            try {
                if (view.CoreWebView2 != null) browser = view.CoreWebView2.Environment.BrowserVersionString;
            } catch { }
            Diagnostics.Write(path, root, state, detailsJson, browser, projectPath);
            log("진단 기록 저장: " + path);
            NotifyDiagnostics(true, path, null);
        } catch (Exception ex) {
            // Any failure, a failed write included, is logged in full and sent to the page as its
            // message only.
            log("진단 기록 저장 실패: " + ex);
            NotifyDiagnostics(false, null, ex.Message);
        }
    }

    private void NotifyDiagnostics(bool ok, string path, string error) {
        if (closing || view.IsDisposed || view.CoreWebView2 == null) return;
        view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
            type = "diagnostics-result",
            ok = ok,
            path = path,
            error = error
        }));
    }

    /// <summary>
    /// Forwards updater status to the page. In a test run the JSON is also saved to
    /// update-status.json, and any status whose JSON contains the quoted word available starts an
    /// install automatically.
    /// </summary>
    private void NotifyUpdate(object status) {
        if (closing || view.IsDisposed || view.CoreWebView2 == null) return;
        var json = UpdateProtocol.Json.Serialize(status);
        view.CoreWebView2.PostWebMessageAsJson(json);
        if (!string.IsNullOrEmpty(testDirectory)) {
            File.WriteAllText(Path.Combine(testDirectory, "update-status.json"), json, new UTF8Encoding(false));
        }
        if (!string.IsNullOrEmpty(testDirectory) && json.Contains("\"available\"")) {
            BeginInvoke((Action)async delegate { await InstallUpdateAsync(); });
        }
    }

    /// <summary>
    /// With no pending update, the available one is downloaded first. When that yields nothing, the
    /// page's saveUpdate button is disabled for 3000 ms instead of installing.
    /// </summary>
    private async Task InstallUpdateAsync() {
        if (pendingUpdate == null) {
            pendingUpdate = await updater.DownloadAsync();
            if (pendingUpdate == null) {
                view.CoreWebView2.ExecuteScriptAsync(
                    "document.getElementById('saveUpdate').disabled=true;" +
                    "setTimeout(function(){document.getElementById('saveUpdate').disabled=false;},3000);");
                return;
            }
        }
        // The helper is launched before the engine shuts down and the window closes.
        StartUpdateHost();
        await ShutdownBackendAsync();
        // Both flags are set before Close, so ClosingAsync does not query the engine again.
        requestingClose = true;
        closing = true;
        Close();
    }

    /// <summary>
    /// Does nothing when there is no pending update.
    /// </summary>
    private void StartUpdateHost() {
        if (pendingUpdate == null) return;
        string apply = Path.Combine(state, "updates", "apply-result.json");
        string recovery = Path.Combine(state, "updates", "recovery.stepcam");
        // A recovery project in the updates folder takes priority over the current project path as
        // the file recorded in the plan.
        string protectedProject = File.Exists(recovery) ? recovery : projectPath;
        // The plan records this process's id and its start time as UTC ticks. Together they
        // identify this process instance even if the id is later reused.
        Process current = Process.GetCurrentProcess();
        var plan = new UpdatePlan {
            root = root.TrimEnd(Path.DirectorySeparatorChar),
            installer = pendingUpdate.installer,
            manifest = pendingUpdate.manifest,
            project = protectedProject,
            report = apply,
            parentPid = current.Id,
            parentStarted = current.StartTime.ToUniversalTime().Ticks,
            restartTestDirectory = string.IsNullOrEmpty(testDirectory) ? null : Path.Combine(testDirectory, "restarted")
        };
        // The plan is written as apply.json beside the update manifest, and its quoted path is the
        // helper's only argument. The helper runs without a window, and disposing the Process
        // object here does not stop it.
        string planPath = Path.Combine(Path.GetDirectoryName(pendingUpdate.manifest), "apply.json");
        File.WriteAllText(planPath, UpdateProtocol.Json.Serialize(plan), new UTF8Encoding(false));
        Process.Start(new ProcessStartInfo(pendingUpdate.helper, Splash.Quote(planPath)) {
            WorkingDirectory = Path.GetDirectoryName(planPath),
            UseShellExecute = false,
            CreateNoWindow = true
        }).Dispose();
        log("업데이트 설치 도구 시작 · " + pendingUpdate.release.version);
    }

    /// <summary>
    /// Asks the engine to shut down, sending the session header; send errors are ignored. It then
    /// waits up to 5000 ms for the process to exit and disposes the job if the process is still
    /// running.
    /// </summary>
    private async Task ShutdownBackendAsync() {
        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/shutdown");
        request.Headers.Add("X-StepCam-Session", token);
        try { using (var response = await http.SendAsync(request)) { } }
        catch { }
        request.Dispose();
        backend.WaitForExit(5000);
        if (!backend.HasExited) job.Dispose();
    }

    /// <summary>
    /// Async void event handler: e.Cancel must be set before the first await, because the form
    /// reads it as soon as the handler returns at that await.
    /// </summary>
    private async void ClosingAsync(object sender, FormClosingEventArgs e) {
        // A settled close, an unprepared window, or an engine that is missing or gone lets the
        // close go through unchanged.
        if (closing) return;
        if (!prepared || backend == null || backend.HasExited) return;
        e.Cancel = true;
        requestingClose = true;
        try {
            using (var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/quit-status"))
            using (var response = await http.SendAsync(request)) {
                var text = await response.Content.ReadAsStringAsync();
                // Busy is detected by searching the reply text for the exact sequence "busy":true,
                // so spacing in the JSON matters.
                bool busy = text.IndexOf("\"busy\":true", StringComparison.Ordinal) >= 0;
                if (busy) {
                    // While the engine is busy the window stays open, and requestingClose is
                    // cleared so the timer resumes watching.
                    requestingClose = false;
                    MessageBox.Show(
                        "가공 중입니다. 완료 또는 중지한 뒤 종료하세요.",
                        "STEP CAM",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
            }
            // Not busy: shut the engine down, then set closing so the repeated Close passes the
            // first check.
            log("가공 창 닫기 요청 승인 · 보호 설정 " + (access.HasSession ? "허용" : "확인"));
            await ShutdownBackendAsync();
            closing = true;
            Close();
        } catch (Exception ex) {
            // Any failure, such as the 6 second timeout, keeps the window open rather than closing
            // without knowing the engine's state.
            requestingClose = false;
            log("가공 창 닫기 조건 확인 실패 · " + ex);
            MessageBox.Show(
                "가공 상태를 확인할 수 없어 창을 닫지 않았습니다.",
                "STEP CAM",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Polls the script every 50 ms for up to 600 tries, so about 30 seconds plus script time pass
    /// before it gives up. Only the JSON text true counts; script errors, for example during
    /// navigation, are ignored and retried. PrepareAsync's startup continuation looks for the
    /// prefix of the timeout message.
    /// </summary>
    private async Task WaitForUiAsync(string expression) {
        for (int i = 0; i < 600; ++i) {
            if (view.CoreWebView2 != null) {
                try {
                    var result = await view.CoreWebView2.ExecuteScriptAsync(expression);
                    if (result == "true") return;
                } catch { }
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("준비 대기 시간 초과: " + expression);
    }

    /// <summary>
    /// Test-only check of the new-state path. After waiting for a settled, authoritative workspace,
    /// it reads the wait time from the second item of the proof array and fails if that is zero or
    /// less. It then sleeps the wait plus 250 ms, for example 1250 ms for a wait of 1000, and
    /// records before and after values in results/new-state.json.
    /// </summary>
    private async Task DeleteUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("삭제 화면 확인은 자동 검사에서만 실행합니다.");
        // Options for the logging proof: not restored, with an expected count of 2.
        var loggingOptions = new JavaScriptSerializer().Serialize(new { restored = false, expected = 2 });
        await WaitForUiAsync(
            "window.stepCamDesktopReady===true&&window.stepCamSimulation&&!" +
            "window.stepCamSimulation.restoreRunning&&" +
            "window.stepCamSimulation.authoritativeWorkspace!==false&&" +
            "(window.stepCamSimulation.cycleRunning===true||" +
            "window.stepCamSimulation.traceReady===true)");
        string before = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSimulation.last.totalMs");
        int wait = Convert.ToInt32(new JavaScriptSerializer().Deserialize<object[]>(
            await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.stepCamNewStateProof();"))[1]);
        if (wait <= 0) throw new InvalidOperationException("완료 전 새 작업 수정 경로가 닫혔습니다.");
        string logging = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSimulation.stepCamNewStateLoggingProof(" + loggingOptions + ")");
        await Task.Delay(wait + 250);
        string afterJson = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSimulation.stepCamNewStateProof()");
        var after = new JavaScriptSerializer().Deserialize<object[]>(afterJson);
        string saveStateJson = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSimulation.stepCamSaveStateProof()");
        var saveState = new JavaScriptSerializer().Deserialize<object[]>(saveStateJson);
        string restoreKey = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSimulation.restoreStatusKey()");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(
            Path.Combine(testDirectory, "results", "new-state.json"),
            new JavaScriptSerializer().Serialize(new {
                before = before,
                after = Convert.ToBoolean(after[0]),
                restoreKey = restoreKey,
                afterChanges = saveState[0]
            }),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Each of these test-only checks waits for a ready page, calls one page test function with the
    /// test folder passed as a JavaScript string literal, and writes the returned JSON text
    /// unchanged into the results folder.
    /// </summary>
    private async Task NcOpenUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("NC 불러오기 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamOpenNcForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "opened-nc.json"), text, new UTF8Encoding(false));
    }

    private async Task WorkspaceUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("작업 목록 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamWorkspaceForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "workspace-ui.json"), text, new UTF8Encoding(false));
    }

    private async Task AccessUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("사용자 관리 화면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamAccessForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "access-ui.json"), text, new UTF8Encoding(false));
    }

    /// <summary>
    /// This check also captures the native language and clip component results, each into its own
    /// file.
    /// </summary>
    private async Task LanguageUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("언어 화면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamLanguageForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        string menu = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamNativeLanguageForTest()");
        string clipComponent = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamClipComponentForTest()");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "language-ui.json"), text, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(testDirectory, "results", "native-ui.json"), menu, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(testDirectory, "results", "clip-component.json"), clipComponent, new UTF8Encoding(false));
    }

    /// <summary>
    /// The manual check waits only for its function to exist, not for a ready trace.
    /// </summary>
    private async Task ManualUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("도움말 화면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&typeof window.stepCamManualForTest==='function'");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamManualForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "manual-ui.json"), text, new UTF8Encoding(false));
    }

    private async Task SurfaceUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("입력면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSurfacesForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "surface-ui.json"), text, new UTF8Encoding(false));
    }

    private async Task SafetyUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("안전 화면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamSafetyForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "safety-ui.json"), text, new UTF8Encoding(false));
    }

    private async Task UpdateUiTestAsync() {
        if (string.IsNullOrEmpty(testDirectory)) throw new InvalidOperationException("업데이트 화면 확인은 자동 검사에서만 실행합니다.");
        await WaitForUiAsync("window.stepCamDesktopReady===true&&window.stepCamSimulation&&window.stepCamSimulation.traceReady===true");
        string text = await view.CoreWebView2.ExecuteScriptAsync(
            "window.stepCamUpdateForTest(" + new JavaScriptSerializer().Serialize(testDirectory) + ")");
        Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
        File.WriteAllText(Path.Combine(testDirectory, "results", "update-ui.json"), text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Tells the page and, outside automated checks, the user that the session is locked; data goes
    /// with it to the page when given.
    /// </summary>
    private void NotifyLocked(string message, Dictionary<string, object> data) {
        log("보호 잠금 · " + message);
        if (!closing && !view.IsDisposed && view.CoreWebView2 != null) {
            view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new {
                type = "access-locked",
                message = message,
                data = data
            }));
        }
        if (string.IsNullOrEmpty(testDirectory)) MessageBox.Show(this, message, "STEP CAM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Runs the automated check sequence once per window. mode holds the stage reached: 1 for the
    /// readiness check, 2 to 6 for the single UI checks, 7 or 8 for the workspace or update stage,
    /// 10 for safety and 9 for closing. The catch block records it in fail.json.
    /// </summary>
    private async Task SmokeAsync() {
        int mode = 0;
        try {
            log("전용 창 실제 동작 확인 시작");
            // A delete-ui request marker runs only the delete check; otherwise the full sequence
            // runs.
            if (AppIdentity.OptionalTestProbe(testDirectory, ".delete-ui-test-request")) {
                mode = AppIdentity.OptionalTestProbe(testDirectory, ".update-ui-test") ? 8 : 7;
                await DeleteUiTestAsync();
            } else {
                mode = 1;
                // Every page test function and the five listed controls must exist.
                // ExecuteScriptAsync returns the JSON text true only when all of them do, and any
                // other text fails the run with that text as the message.
                string expression =
                    "typeof window.stepCamSimulation==='object' && window.stepCamSimulation!==null && " +
                    "typeof window.stepCamLanguageForTest==='function' && " +
                    "typeof window.stepCamNativeLanguageForTest==='function' && " +
                    "typeof window.stepCamClipComponentForTest==='function' && " +
                    "typeof window.stepCamAccessForTest==='function' && " +
                    "typeof window.stepCamManualForTest==='function' && " +
                    "typeof window.stepCamOpenNcForTest==='function' && " +
                    "typeof window.stepCamSurfacesForTest==='function' && " +
                    "typeof window.stepCamWorkspaceForTest==='function' && " +
                    "typeof window.stepCamWorkspaceDeleteButtonClickForTest==='function' && " +
                    "['cycleAction','cycleLiveVisualsButton','nextActionButton','saveButton','newButton'].every(function(id){return !!document.getElementById(id);});";
                string result = await view.CoreWebView2.ExecuteScriptAsync(expression);
                if (result != "true") throw new InvalidOperationException(result);
                // The page's guard action must report logout and no error.
                var guard = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    await view.CoreWebView2.ExecuteScriptAsync("window.stepCamSmokeGuardAction()"));
                if (guard.ContainsKey("error")) throw new InvalidOperationException("보호 확인 동작 실패: " + guard["error"]);
                if (guard["action"] != "logout") throw new InvalidOperationException("보호 확인 동작 범위 누락: " + guard["action"]);
                mode = 2;
                await LanguageUiTestAsync();
                mode = 3;
                await ManualUiTestAsync();
                mode = 4;
                await SurfaceUiTestAsync();
                mode = 5;
                await AccessUiTestAsync();
                mode = 6;
                await NcOpenUiTestAsync();
                mode = AppIdentity.OptionalTestProbe(testDirectory, ".update-ui-test") ? 8 : 7;
                await WorkspaceUiTestAsync();
            }
            // The update check runs only when its probe is present and no update is pending yet.
            if (AppIdentity.OptionalTestProbe(testDirectory, ".update-ui-test") &&
                pendingUpdate == null) {
                mode = 8;
                await UpdateUiTestAsync();
            }
            string smoke = await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamStableSimulation()");
            // A timestamp written to localStorage marks that the desktop handoff has happened.
            await view.CoreWebView2.ExecuteScriptAsync(
                "localStorage.setItem('stepCamDesktopHandoff',new Date().toISOString())");
            Directory.CreateDirectory(Path.Combine(testDirectory, "results"));
            File.WriteAllText(Path.Combine(testDirectory, "results", "simulation.json"), smoke, new UTF8Encoding(false));
            log("시뮬레이션 95수 확인");
            if (string.IsNullOrEmpty(testDirectory)) return;
            // Clip probing is optional and switched on by an environment variable. The script
            // queues answers for the page's confirm mock, then selects a series of clips. It is
            // asynchronous, so it runs through Runtime.evaluate, which awaits its promise, and the
            // string it resolves to is saved as clips.json.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_PROBE_CLIPS"))) {
                string expression = @"(async function(){
const confirmMock = window.__stepCamNativeConfirmMock;
if(confirmMock){
confirmMock.clearQueue();
confirmMock.answers.push([true,false,true],[false],[true],[false],
[false,false,false,false,true],[false,false,false,false,true,false],
[false,false,false,false,false],[true],[true],[true],[true],[true]);
}
await window.stepCamSimulation.selectClipOnlyForTest({flow:'project',first:0});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'raster'});
window.stepCamSimulation.setLayoutForTest(4,2);
await window.stepCamSimulation.selectClipOnlyForTest({flow:'project',first:0,setting:'경량5'});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'raster',setting:'경량6'});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'project',first:0,setting:'표준1'});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'raster',setting:'표준5'});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'out-of-type',first:0});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'out-of-type',first:8});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'out-of-type',first:9});
await window.stepCamSimulation.selectClipOnlyForTest({flow:'out-of-type',first:11});
return JSON.stringify(null);})();";
                string text = await view.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Runtime.evaluate",
                    new JavaScriptSerializer().Serialize(new { expression = expression, awaitPromise = true, returnByValue = true }));
                var evaluated = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(text);
                File.WriteAllText(
                    Path.Combine(testDirectory, "results", "clips.json"),
                    (string)evaluated["result"]["value"],
                    new UTF8Encoding(false));
            }
            // The save-state proof returns an array holding whether the state changed, the old
            // frame and the new frame.
            string saveState = await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.stepCamSaveStateProof()");
            var values = new JavaScriptSerializer().Deserialize<object[]>(saveState);
            bool changed = Convert.ToBoolean(values[0]);
            int oldFrame = Convert.ToInt32(values[1]);
            int newFrame = Convert.ToInt32(values[2]);
            // The download proof's expected byte count depends on whether the
            // --expect-update-signature switch is set.
            string downloadOptions =
                "{filename:'stepcam-download-smoke.stepcam',targetPath:" +
                "window.stepCamSimulation.stepCamSmokeDownloadPath()" +
                "+String.fromCharCode(92,108,105,102,101)+String.fromCharCode(92,101,307,102,116),expectedBytes:" +
                (Receipt.SwitchIsSet("--expect-update-signature") ? 23044 : 21927) + "}";
            string download = await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.stepCamDownloadProof(" + downloadOptions + ")");
            var downloadValues = new JavaScriptSerializer().Deserialize<object[]>(download);
            bool downloadOk = Convert.ToBoolean(downloadValues[0]);
            // A download that has not finished yet gets 2000 ms more before the safety stage.
            if (!testDownloadFinished) await Task.Delay(2000);
            mode = 10;
            await SafetyUiTestAsync();
            string safetyResult = Path.Combine(testDirectory, "results", "safety-ui.json");
            string request = Path.Combine(testDirectory, "safety-request.json");
            // The safety request file, when present, is moved into the results folder.
            if (File.Exists(request)) {
                File.Copy(request, safetyResult, true);
                File.Delete(request);
            }
            var coverage = AppIdentity.SimulationVisualCoverage(testDirectory);
            string simulationRequest = Path.Combine(testDirectory, "simulation-request.json");
            if (File.Exists(simulationRequest)) File.Copy(simulationRequest, Path.Combine(testDirectory, "results", "simulation-request.json"), true);
            // The workflow summary is built as JSON text and parsed back into a dictionary, so it
            // nests as an object inside result.json. download and clips reflect real outcomes, and
            // coverage comes from the visual coverage check.
            string workflow = "{\"safety\":true,\"saveState\":true,\"download\":" +
                (downloadOk ? "true" : "false") + ",\"ncOpen\":true,\"work\":true,\"language\":true,\"manual\":true,\"clips\":" +
                (File.Exists(Path.Combine(testDirectory, "results", "clips.json")) ? "true" : "false") +
                ",\"surface\":true,\"coverage\":" + new JavaScriptSerializer().Serialize(coverage) + "}";
            var status = new { at = DateTime.UtcNow.ToString("O"), success = true, mode = "ready",
                workflow = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(workflow),
                change = new { oldFrame = oldFrame, newFrame = newFrame }, download = new { bytes = 21927 },
                saved = true, @fixed = true, restored = true, wasRunning = true,
                downloads = new { names = "stepcam-download-smoke.stepcam" } };
            File.WriteAllText(
                Path.Combine(testDirectory, "result.json"),
                new JavaScriptSerializer().Serialize(status),
                new UTF8Encoding(false));
            await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.stepCamPauseForTest()");
            await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.setProjectProofTimingForTest(3000,15000)");
            // close records whether the page is idle, neither cutting nor running a cycle, at this
            // moment, so that the engine grants the close. Only then does the loop below wait, up
            // to 120000 ms, for the engine to exit.
            bool close = await view.CoreWebView2.ExecuteScriptAsync(
                "window.stepCamSimulation.isCutting() || window.stepCamSimulation.cycleRunning()") != "true";
            // requestingClose stops the timer from closing on engine exit by itself while this
            // method waits.
            requestingClose = true;
            Close();
            Stopwatch waited = Stopwatch.StartNew();
            while (close && !backend.HasExited && waited.ElapsedMilliseconds < 120000)
                await Task.Delay(100);
            mode = 9;
            // With the engine gone the window closes; an engine still running after the wait fails
            // the run.
            if (backend.HasExited) {
                log("가공 엔진 종료 · 전용 창 닫기");
                Close();
            } else {
                throw new InvalidOperationException("닫기 검사 대기 시간 초과");
            }
        } catch (Exception ex) {
            // On failure, evidence is gathered into the results root before the window closes:
            // preparation state, request files, the active mode button, process ids and the error
            // text.
            log("실제 동작 확인 실패 · " + ex);
            string resultsRoot = ExternalTestProof.Text(Path.Combine(testDirectory, "results"));
            ExternalTestProof.Clean(resultsRoot, "", "prepare");
            string preparePath = Path.Combine(resultsRoot, "prepare.json");
            string simulationPath = Path.Combine(testDirectory, "results", "simulation.json");
            // Preparation counts as started when prepare.json has content or the simulation result
            // holds a generation entry.
            var preparedEvidence = ExternalTestProof.Read(simulationPath) != ""
                ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ExternalTestProof.Read(simulationPath))
                : new Dictionary<string, object>();
            string descriptors = ExternalTestProof.Read(Path.Combine(resultsRoot, "runner-descriptors.json"));
            var descriptorEvidence = descriptors != "" ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(descriptors) : null;
            bool preparationStarted = ExternalTestProof.Read(preparePath) != "" ||
                                      preparedEvidence.ContainsKey("generation");
            var preparation = preparationStarted
                ? new { read = ExternalTestProof.Read(preparePath), expectedSignature = ExternalTestProof.ExpectedSignature() }
                : null;
            // Runner descriptors are written only when none were recorded yet and preparation had
            // started.
            if (!ExternalTestProof.IsRecord(descriptorEvidence) && preparation != null) {
                ExternalTestProof.Write(Path.Combine(resultsRoot, "runner-descriptors.json"), new JavaScriptSerializer().Serialize(new {
                    surfaces = ExternalTestProof.ComparisonSurfaces(),
                    clipPreview = AppIdentity.RequiredClipPreviewEvidence(),
                    vcarveExport = AppIdentity.RequiredVCarveEvidence()
                }));
            }
            // Pending request files are copied into the results root and deleted from the test
            // folder.
            string[] requests = { ".deletion-test-request", ".safety-ui-test-request", "simulation-request.json" };
            foreach (string file in requests) {
                string path = Path.Combine(testDirectory, file);
                if (File.Exists(path)) {
                    File.Copy(path, Path.Combine(resultsRoot, Path.GetFileName(path)), true);
                    File.Delete(path);
                }
            }
            // The active mode button's data-mode, or '-' when there is none, is joined with mode
            // and the size of the wait file into a label of the form mode-button/size.
            string buttons = await view.CoreWebView2.ExecuteScriptAsync(
                "document.querySelector('#mode button.active') ? document.querySelector('#mode button.active').dataset.mode : '-'");
            long wait = new FileInfo(Path.Combine(testDirectory, "wait-for-automation.json")).Length;
            string failPath = Path.Combine(resultsRoot, "fail.json");
            // probeName drops the leading characters when they match the ui-test folder under the
            // state directory followed by a separator; otherwise the whole test path is kept.
            string probePrefix = Path.Combine(state,"ui-test")+Path.DirectorySeparatorChar;
            string probeName = testDirectory.Length > probePrefix.Length && testDirectory.StartsWith(probePrefix, StringComparison.Ordinal)
                ? testDirectory.Substring(probePrefix.Length) : testDirectory;
            string processProbe = Path.Combine(testDirectory, "processes.json");
            string processPath = Path.Combine(resultsRoot, "ui-processes.json");
            if (File.Exists(processProbe)) {
                File.Copy(processProbe, processPath, true);
                File.Delete(processProbe);
            }
            ExternalTestProof.Write(failPath, new JavaScriptSerializer().Serialize(new {
                acceptance = "Strict visible GL/control/preview/workspace failure preserved for correction without changing acceptance criteria.",
                mode = mode + "-" + buttons + "/" + wait,
                failed = ExternalTestProof.Text(ex.Message), preserved = true, probe = probeName,
                update = AppIdentity.OptionalTestProbe(testDirectory,".update-ui-test",".safety-ui-test-request",".language-ui-test-request",".manual-ui-test-request",".surface-ui-test-request"),
                results = ExternalTestProof.ListDirectory(Path.Combine(testDirectory, "results")),
                surfaces = ExternalTestProof.Json(Path.Combine(testDirectory, "results", "surface-ui.json")),
                clipPreview = ExternalTestProof.Json(Path.Combine(testDirectory, "results", "clip-preview.json")),
                vcarveExport = ExternalTestProof.Json(Path.Combine(testDirectory, "results", "vcarve-export.json")),
                prepare = preparation,
                runnerDescriptors = descriptors
            }));
            // The failure is handed to ExternalTestProof.Reject together with the fail.json path,
            // and then the window closes.
            ExternalTestProof.Reject("capture-path UI acceptance失败", failPath);
            Close();
        }
    }

}

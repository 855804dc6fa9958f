/*
 * Runs StepCam.exe through the Desktop helper and drives its page. Click and Evaluate act on the
 * page, WaitForMessage waits for messages of a type the window posts, Answer replies to the dialog
 * or message box a step opened, and AssertExits waits for the process to end. Results are read
 * from the desktop logs under State/logs, from the engine's output file with its HTTP request
 * lines, and from files in TestDirectory. Tests that need a changed install pass Start a CopyOut
 * copy, either without runtime/ or with EngineAnswering's engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

// The window's jobs, each run from the page's controls on a StepCam.exe started as its user starts it.
public class WindowTests {
    /// <summary>
    /// Joins every log file under State/logs and returns "" before the folder exists, so polling
    /// can begin before the first log line.
    /// </summary>
    private static string Log(Desktop desktop) {
        string logs = Path.Combine(desktop.State, "logs");
        return Directory.Exists(logs) ? string.Join("\n", Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
    }

    /// <summary>
    /// Polls every 100 ms, so the default 30 s is 300 checks; the final Assert shows the whole log
    /// on failure.
    /// </summary>
    private static void WaitForLog(Desktop desktop, string text, int seconds = 30) {
        for (int i = 0; i < seconds * 10 && !Log(desktop).Contains(text); i++) Thread.Sleep(100);
        Assert.Contains(text, Log(desktop));
    }

    [Fact]
    public void Starts_the_engine_and_shows_the_workspace_with_its_session() {
        using (var desktop = new Desktop().Start()) {
            Assert.True(desktop.EngineRunning());
            // Evaluate returns values as JSON, hence the leading quote; the page's query carries
            // the session token.
            Assert.StartsWith("\"?desktopToken=", desktop.Evaluate("location.search"));
            WaitForLog(desktop, "전용 작업 창 표시 완료");
            Assert.Contains("보호 상태 수신: guard=있음", Log(desktop));
            string origin = desktop.Evaluate("location.origin");
            // Tries to navigate to another origin; a second later the page must still be on the
            // engine's origin.
            desktop.Evaluate("location.href='http://127.0.0.2:9/elsewhere'");
            Thread.Sleep(1000);
            Assert.Equal(origin, desktop.Evaluate("location.origin"));
        }
    }

    [Fact]
    public void A_missing_engine_ends_the_start_with_its_message() {
        string install = Support.CopyOut();
        // Without runtime/ in the copy, the engine start must fail.
        Directory.Delete(Path.Combine(install, "runtime"), true);
        using (var desktop = new Desktop()) {
            desktop.Start("", false, install);
            // Answers the message box the failed start shows.
            Desktop.Answer("", "Return", 1);
            desktop.AssertExits();
            Assert.Equal(1, desktop.Process.ExitCode);
            Assert.Contains("시작 실패 · 가공 엔진을 시작하지 못했습니다.", Log(desktop));
        }
    }

    [Fact]
    public void An_engine_status_failure_after_the_health_check_ends_the_start_with_its_message() {
        using (var desktop = new Desktop(true)) {
            // The engine answers its health check but returns 500 on the update status; that body
            // text must reach the log line.
            desktop.Start("", false, EngineAnswering("/api/update/status", 500, "engine status broken"));
            desktop.AssertExits();
            Assert.Contains("시작 실패 · 작업 화면을 준비하지 못했습니다. engine status broken", Log(desktop));
            // A start that fails after launching the engine must stop the engine again.
            Assert.False(desktop.EngineRunning());
        }
    }

    [Fact]
    public void Saves_a_project_and_an_nc_file_into_the_check_folder_and_opens_the_nc_when_asked() {
        using (var desktop = new Desktop(true).Start()) {
            desktop.Click("saveProject");
            var project = desktop.WaitForMessage("download-result");
            Assert.Equal(true, project["ok"]);
            Assert.Contains("\"untitled\"", File.ReadAllText(Path.Combine(desktop.TestDirectory, "project.stepcam")));
            desktop.Evaluate("document.getElementById('openSavedNC').checked=true");
            desktop.Click("saveNc");
            // The second download-result, the one for the NC save.
            var nc = desktop.WaitForMessage("download-result", 2);
            Assert.Equal(true, nc["ok"]);
            Assert.Equal(true, nc["opened"]);
            string saved = Path.Combine(desktop.TestDirectory, "program.nc");
            Assert.Equal("G0 X0 Y0\n", File.ReadAllText(saved));
            // With openSavedNC ticked, the saved path is recorded in opened-nc.jsonl.
            Assert.Contains(saved, File.ReadAllText(Path.Combine(desktop.TestDirectory, "opened-nc.jsonl")));
        }
    }

    [Fact]
    public void The_save_dialog_takes_the_path_and_other_save_addresses_are_refused() {
        using (var desktop = new Desktop().Start()) {
            // A save address that differs from the engine's own is refused before any dialog
            // opens.
            desktop.Evaluate("window.stepCamSaveDownload('http://127.0.0.1:1/api/project/save','x.stepcam',false)");
            var refused = desktop.WaitForMessage("download-result");
            Assert.Equal(false, refused["ok"]);
            Assert.Equal("저장 주소가 STEP CAM 서버와 다릅니다.", refused["error"]);
            string path = Path.Combine(desktop.Home, "chosen.stepcam");
            desktop.Click("saveProject");
            // Replies to the save dialog with a path under Home; the file must then exist there.
            Desktop.Answer(path);
            var saved = desktop.WaitForMessage("download-result", 2);
            Assert.Equal(true, saved["ok"]);
            Assert.Equal("chosen.stepcam", saved["filename"]);
            Assert.True(File.Exists(path));
        }
    }

    [Fact]
    public void The_startup_project_is_opened_through_the_dialog_and_the_engine() {
        string temp = Support.TempDirectory();
        string project = Support.Write(Path.Combine(temp, "part.stepcam"), "{\"schema\":1,\"name\":\"part\"}");
        using (var desktop = new Desktop()) {
            // Starts with --project naming the file, then gives the same path to the open dialog.
            desktop.Start("--project '" + project + "'");
            Desktop.Answer(project);
            Assert.Equal(true, desktop.WaitForMessage("project-open-result")["ok"]);
            // The startup field of the project-opened message names the project file.
            Assert.Contains(project, (string)desktop.Messages("project-opened")[0]["startup"]);
            // Waits until the page's simulation reports its trace ready.
            desktop.WaitFor("window.stepCamSimulation.traceReady===true");
        }
    }

    [Fact]
    public void An_unreadable_or_cancelled_open_reaches_the_page() {
        string temp = Support.TempDirectory();
        string broken = Path.Combine(temp, "broken.stepcam");
        // These bytes cannot be read as a project, so the open must fail with the file name in the
        // error.
        File.WriteAllBytes(broken, new byte[] { 0xff, 0xfe, 0x00, 0x01 });
        using (var desktop = new Desktop().Start()) {
            desktop.Click("openProjectDialog");
            Desktop.Answer(broken);
            var result = desktop.WaitForMessage("project-open-result");
            Assert.Equal(false, result["ok"]);
            Assert.Contains("Could not read project broken.stepcam", (string)result["error"]);
            Desktop.Answer("");
            desktop.Click("openProject");
            // Escape cancels the dialog, and the page gets the cancel message as the second
            // result.
            Desktop.Answer("", "Escape");
            Assert.Equal("파일 선택을 취소했습니다.", desktop.WaitForMessage("project-open-result", 2)["error"]);
        }
    }

    [Fact]
    public void The_diagnostics_zip_holds_information_logs_and_the_last_update_result() {
        using (var desktop = new Desktop(true)) {
            // Written before Start so that the last update result exists when diagnostics are
            // gathered.
            Support.Write(Path.Combine(desktop.State, "updates", "apply-result.json"), "{\"status\":\"failed\"}");
            desktop.Start();
            desktop.Click("exportDiagnostics");
            Assert.Equal(true, desktop.WaitForMessage("diagnostics-result")["ok"]);
            // The first click gives an ok result; this second one writes diagnostics.zip into
            // TestDirectory.
            desktop.Click("diagnosticsExport");
            var result = desktop.WaitForMessage("diagnostics-result", 2);
            Assert.Equal(Path.Combine(desktop.TestDirectory, "diagnostics.zip"), result["path"]);
            using (var zip = ZipFile.OpenRead((string)result["path"])) {
                var names = zip.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("information.txt", names);
                Assert.Contains("updates/apply-result.json", names);
                // At least one log file named desktop-... lies under logs/.
                Assert.Contains(names, n => n.StartsWith("logs/desktop-"));
                using (var reader = new StreamReader(zip.GetEntry("information.txt").Open()))
                    Assert.Contains("page log line", reader.ReadToEnd());
            }
        }
    }

    [Fact]
    public void A_writable_folder_becomes_the_download_folder_and_an_unwritable_one_warns() {
        using (var desktop = new Desktop().Start()) {
            string folder = Path.Combine(desktop.Home, "Saved NC");
            // Json quotes the path as a JavaScript string, so the space in "Saved NC" stays inside
            // the literal.
            desktop.Evaluate("document.getElementById('downloadFolder').value=" + Json(folder));
            desktop.Click("downloadSettings");
            WaitForLog(desktop, "다운로드 폴더 설정: " + folder);
            // The folder must exist and be empty, so the write check leaves nothing behind.
            Assert.Empty(Directory.GetFiles(folder));
            // A path inside an ordinary file cannot be created, so this folder fails the write
            // check.
            string blocked = Support.Write(Path.Combine(desktop.Home, "a file"), "") + "/inside";
            desktop.Evaluate("document.getElementById('downloadFolder').value=" + Json(blocked));
            desktop.Click("downloadSettings");
            WaitForLog(desktop, "다운로드 폴더 쓰기 확인 실패");
            Desktop.Answer("");
            // The unwritable folder must never be set as the download folder.
            Assert.DoesNotContain("다운로드 폴더 설정: " + blocked, Log(desktop));
        }
    }

    [Fact]
    public void Language_and_guide_preferences_are_saved_and_given_to_the_page_at_the_next_start() {
        using (var desktop = new Desktop().Start()) {
            Assert.Equal("\"ko\"", desktop.Evaluate("window.STEP_CAM_LANGUAGE"));
            // Sets the language select to en and fires change, so the page's own handler sends the
            // choice.
            desktop.Evaluate("(s=>{s.value='en';s.dispatchEvent(new Event('change'))})(document.getElementById('languageSelect'))");
            Assert.Equal(true, desktop.WaitForMessage("language-result")["saved"]);
            desktop.Click("manualHidden");
            Assert.Equal(true, desktop.WaitForMessage("manual-preference-result")["saved"]);
            // A language the window does not take is answered with saved false.
            desktop.Evaluate("chrome.webview.postMessage({type:'language-change',language:'fr'})");
            Assert.Equal(false, desktop.WaitForMessage("language-result", 2)["saved"]);
            desktop.Click("close");
            desktop.AssertExits();
            // After a restart in the same Desktop, the page must receive both saved preferences.
            desktop.Start();
            Assert.Equal("\"en\"", desktop.Evaluate("window.STEP_CAM_LANGUAGE"));
            Assert.Equal("true", desktop.Evaluate("window.STEP_CAM_MANUAL_HIDDEN"));
        }
    }

    [Fact]
    public void With_no_access_service_the_offline_result_reaches_the_engine_and_the_page() {
        using (var desktop = new Desktop().Start()) {
            // With no access service, the first access result is offline and not allowed.
            var access = desktop.WaitForMessage("app-access");
            Assert.Equal(false, access["allowed"]);
            Assert.Equal("offline", access["status"]);
            // The engine's output shows it received the access state.
            Assert.Contains("\"POST /api/access-state HTTP/1.1\" 200", File.ReadAllText(desktop.Output));
            desktop.Click("accessCheck");
            Assert.Equal("offline", desktop.WaitForMessage("app-access", 2)["status"]);
        }
    }

    [Fact]
    public void Licence_codes_are_checked_and_with_no_licence_server_nothing_is_activated() {
        using (var desktop = new Desktop()) {
            // Mono reads its registry from this folder for the whole run.
            desktop.Environment["MONO_REGISTRY_PATH"] = MachineRegistry(desktop.Home);
            desktop.Start();
            desktop.WaitForMessage("app-access");
            desktop.Click("accessRegister");
            // An empty code gets this message.
            Assert.Equal("라이선스 코드를 확인하세요.", desktop.WaitForMessage("access-error")["message"]);
            desktop.Evaluate("document.getElementById('licenseCode').value='ABCD-EFGH'");
            desktop.Click("accessRegister");
            // A well-formed code passes that check and gets a different error, and afterwards no
            // licence state file may exist.
            Assert.NotEqual("라이선스 코드를 확인하세요.", desktop.WaitForMessage("access-error", 2, 60)["message"]);
            Assert.False(File.Exists(Path.Combine(desktop.State, "license-v1", "state.dpapi")));
            desktop.Click("accessExport");
            // Exporting with nothing activated gives its own message, and access stays required.
            Assert.Equal("내보낼 라이선스가 없습니다.", desktop.WaitForMessage("access-error", 3)["message"]);
            Assert.Contains(desktop.Messages("app-access"), m => (string)m["status"] == "required");
        }
    }

    // Windows gives every PC a machine id; under Mono the registry lies in files and starts without one.
    private static string MachineRegistry(string home) {
        // Lays out a LocalMachine cryptography key with a fresh MachineGuid in the file form
        // Mono's registry uses.
        string registry = Path.Combine(home, "registry");
        Support.Write(Path.Combine(registry, "LocalMachine", "software", "microsoft", "cryptography", "values.xml"),
            "<values><value name=\"MachineGuid\" type=\"string\">" + Guid.NewGuid() + "</value></values>");
        return registry;
    }

    [Fact]
    public void Guard_changes_reach_the_page_and_logout_closes_the_window() {
        using (var desktop = new Desktop().Start()) {
            desktop.WaitForMessage("app-access");
            // Posts a guard change as the page would; the window answers with an update carrying
            // the current user.
            desktop.Evaluate("chrome.webview.postMessage({type:'guard',action:'change',currentUser:'kim',users:['kim']})");
            var guard = desktop.WaitForMessage("update");
            Assert.Equal("kim", guard["currentUser"]);
            desktop.WaitForMessage("app-access", 2);
            // Logging out must close the window, call the engine's logout and stop the engine.
            desktop.Click("guardLogout");
            desktop.AssertExits();
            Assert.Contains("\"POST /api/access/logout HTTP/1.1\" 200", File.ReadAllText(desktop.Output));
            Assert.False(desktop.EngineRunning());
        }
    }

    [Fact]
    public void An_unreachable_feed_fails_the_check_and_install_with_nothing_available_stays_open() {
        using (var desktop = new Desktop().Start()) {
            // Waits for the check made at start before asking for another one.
            WaitForLog(desktop, "업데이트 확인: ");
            desktop.Click("updateCheck");
            Assert.Equal("checking", desktop.WaitForMessage("app-update")["state"]);
            // The click first reports checking, then failed.
            Assert.Equal("failed", desktop.WaitForMessage("app-update", 2)["state"]);
            desktop.Click("updateInstall");
            // Installing with nothing available disables saveUpdate but leaves the window open.
            desktop.WaitFor("document.getElementById('saveUpdate').disabled===true");
            desktop.Click("updateStatus");
            Assert.Equal("latest", desktop.WaitForMessage("app-update", 3)["state"]);
            Assert.False(desktop.Process.HasExited);
        }
    }

    [Fact]
    public void An_unsigned_test_feed_is_rejected_at_the_signature_check() {
        var listener = new System.Net.HttpListener();
        int port = FreePort();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // BeginGetContext is called once, so only the first request gets the fixed envelope, whose
        // signature must not verify.
        listener.BeginGetContext(asked => {
            var context = listener.EndGetContext(asked);
            byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"payload\":\"e30=\",\"signature\":\"AAAA\"}");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }, null);
        using (var desktop = new Desktop(true)) {
            // Points the update check at the local listener.
            desktop.Environment["STEP_CAM_UPDATE_TEST_FEED"] = "http://127.0.0.1:" + port + "/stable.json";
            desktop.Start();
            WaitForLog(desktop, "업데이트 확인: 공식 업데이트 서명을 확인하지 못했습니다.");
            // An update-request marker file; the window must consume it and write failed to
            // update-status.json.
            File.WriteAllText(Path.Combine(desktop.TestDirectory, "update-request"), "");
            var status = desktop.WaitForMessage("app-update", 2);
            Assert.Equal("failed", status["state"]);
            Assert.False(File.Exists(Path.Combine(desktop.TestDirectory, "update-request")));
            Assert.Contains("\"failed\"", File.ReadAllText(Path.Combine(desktop.TestDirectory, "update-status.json")));
        }
        // Closed only after the Desktop is disposed, so the listener outlives the run.
        listener.Close();
    }

    [Fact]
    public void Old_update_files_are_swept_at_start() {
        using (var desktop = new Desktop()) {
            string updates = Path.Combine(desktop.State, "updates");
            // A successful update to 1.0.0 plus an older version folder holding one file, for the
            // start-up sweep to remove.
            Support.Write(Path.Combine(updates, "apply-result.json"), "{\"status\":\"ok\",\"version\":\"1.0.0\"}");
            Support.Write(Path.Combine(updates, "0.9.0", "release.json"), "{}");
            desktop.Start();
            // The log line carries the swept count, one file here.
            WaitForLog(desktop, "업데이트 임시파일 정리: 1개");
            Assert.False(Directory.Exists(Path.Combine(updates, "0.9.0")));
            Assert.True(File.Exists(Path.Combine(updates, "cleanup-result.json")));
        }
    }

    [Fact]
    public void Closing_shuts_the_engine_down() {
        using (var desktop = new Desktop().Start()) {
            desktop.Click("close");
            desktop.AssertExits();
            // The engine's output records the shutdown request.
            Assert.Contains("\"POST /api/shutdown HTTP/1.1\" 200", File.ReadAllText(desktop.Output));
            Assert.False(desktop.EngineRunning());
        }
    }

    [Fact]
    public void The_engine_exiting_closes_the_window() {
        using (var desktop = new Desktop().Start()) {
            // Finds the engine among the helper processes by app.py in its /proc command line,
            // then kills it.
            foreach (int pid in desktop.Helpers()) if (File.ReadAllText("/proc/" + pid + "/cmdline").Contains("app.py")) System.Diagnostics.Process.GetProcessById(pid).Kill();
            desktop.AssertExits();
            Assert.Contains("가공 엔진 종료 · 전용 창 닫기", Log(desktop));
        }
    }

    // The stand-in engine is never busy: this install's engine answers busy to the quit check.
    [Fact]
    public void A_busy_engine_keeps_the_window_open() {
        string install = EngineAnswering("/api/quit-status", 200, "{\"busy\":true}");
        using (var desktop = new Desktop()) {
            desktop.Start("", true, install);
            desktop.Click("close");
            // Answers the prompt the busy close shows. A second later the window and engine must
            // still run, and no shutdown may have been sent.
            Desktop.Answer("");
            Thread.Sleep(1000);
            Assert.False(desktop.Process.HasExited);
            Assert.True(desktop.EngineRunning());
            Assert.DoesNotContain("POST /api/shutdown", File.ReadAllText(desktop.Output));
        }
    }

    [Fact]
    public void Marker_files_act_and_the_smoke_sequence_records_its_failure_and_closes() {
        using (var desktop = new Desktop(true).Start()) {
            // The process-probe marker makes the window write processes.json; the loop waits up to
            // 5 s, 50 times 100 ms.
            File.WriteAllText(Path.Combine(desktop.TestDirectory, "process-probe"), "");
            string processes = Path.Combine(desktop.TestDirectory, "processes.json");
            for (int i = 0; i < 50 && !File.Exists(processes); i++) Thread.Sleep(100);
            int engine = desktop.Helpers().First(pid => File.ReadAllText("/proc/" + pid + "/cmdline").Contains("app.py"));
            // The list holds exactly the engine's pid as a JSON array.
            Assert.Equal("[" + engine + "]", File.ReadAllText(processes));
            // A close-request marker must close the window and stop the engine.
            File.WriteAllText(Path.Combine(desktop.TestDirectory, "close-request"), "");
            desktop.AssertExits();
            Assert.False(desktop.EngineRunning());
        }
        using (var desktop = new Desktop(true)) {
            // Asking for automation without the page's test functions makes the smoke sequence
            // fail: fail.json is written and the exit code is 1.
            File.WriteAllText(Path.Combine(desktop.TestDirectory, "wait-for-automation.json"), "{}");
            desktop.Start();
            desktop.AssertExits();
            string fail = File.ReadAllText(Path.Combine(desktop.TestDirectory, "results", "fail.json"));
            var evidence = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(fail);
            Assert.Equal("1-\"-\"/2", evidence["mode"]);
            Assert.Equal("false", evidence["failed"]);
            Assert.Equal(1, desktop.Process.ExitCode);
        }
    }

    [Fact]
    public void The_smoke_sequence_on_an_idle_page_records_its_result_and_closes_with_the_engine() {
        using (var desktop = new Desktop(true)) {
            // The delete-check and automation markers and clip probing are all set before Start.
            File.WriteAllText(Path.Combine(desktop.TestDirectory, ".delete-ui-test-request"), "");
            File.WriteAllText(Path.Combine(desktop.TestDirectory, "wait-for-automation.json"), "{}");
            desktop.Environment["STEP_CAM_PROBE_CLIPS"] = "1";
            desktop.Start();
            // Supplies the page's test functions so the sequence can reach its end.
            desktop.Evaluate(SmokePage);
            desktop.AssertExits(60);
            // Success means no fail.json, exit code 0 and the clip results from the probe.
            Assert.False(File.Exists(Path.Combine(desktop.TestDirectory, "results", "fail.json")), "the run failed: " + Log(desktop));
            Assert.Equal(0, desktop.Process.ExitCode);
            Assert.Equal("null", File.ReadAllText(Path.Combine(desktop.TestDirectory, "results", "clips.json")));
            Assert.Contains("\"clips\":true", File.ReadAllText(Path.Combine(desktop.TestDirectory, "result.json")));
            Assert.False(desktop.EngineRunning());
        }
    }

    // The page's test functions as far as the delete check's path needs them; the page stays idle.
    private const string SmokePage =
        "(()=>{Object.assign(window.stepCamSimulation,{restoreRunning:false,authoritativeWorkspace:true,last:{totalMs:1}," +
        "stepCamNewStateProof:()=>[false,1],stepCamNewStateLoggingProof:()=>true,stepCamSaveStateProof:()=>[true,1,2]," +
        "restoreStatusKey:()=>'idle',selectClipOnlyForTest:()=>new Promise(r=>setTimeout(r,20)),setLayoutForTest:()=>0," +
        "stepCamSmokeDownloadPath:()=>'',stepCamDownloadProof:()=>[true],stepCamPauseForTest:()=>0," +
        "setProjectProofTimingForTest:()=>0,isCutting:()=>false,cycleRunning:()=>false});" +
        "window.stepCamStableSimulation=()=>({frames:95});window.stepCamSafetyForTest=()=>({ok:true});" +
        "window.stepCamSimulation.traceReady=true})()";

    // A copy of out/ whose engine gives this one reply to GET path and answers the rest as usual.
    private static string EngineAnswering(string path, int status, string body) {
        string install = Support.CopyOut();
        // The real engine is kept as engine.py and imported by the new app.py, which replaces
        // Handler.do_GET. The one path, compared exactly, gets send(status, body), and any other
        // path goes to the saved original.
        File.Move(Path.Combine(install, "app.py"), Path.Combine(install, "engine.py"));
        // Json makes body a double-quoted string literal, which Python reads as well as JavaScript
        // does for the plain bodies used here.
        Support.Write(Path.Combine(install, "app.py"), string.Join("\n",
            "import os, sys",
            "sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))",
            "import engine",
            "get = engine.Handler.do_GET",
            "engine.Handler.do_GET = lambda self: self.send(" + status + ", " + Json(body) + ") if self.path == '" + path + "' else get(self)",
            "engine.main()", ""));
        return install;
    }

    private static int FreePort() {
        // Port 0 lets the system pick a free loopback port; the port is read and the socket
        // released for the caller to bind.
        var socket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        socket.Start();
        int port = ((System.Net.IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    /// <summary>
    /// Returns text as a JSON string literal with its quotes and escapes, used in page scripts and
    /// in the Python wrapper.
    /// </summary>
    private static string Json(string text) {
        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(text);
    }
}

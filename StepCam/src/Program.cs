/*
 * Starts the Python engine (runtime\pythonw.exe app.py) on a free loopback port, passing a random
 * guard and the per-user state folder. It polls the engine's health endpoint, then runs
 * WorkspaceWindow as the message loop. Failures before the window exists go through show, which
 * logs them and, outside the automated test mode, shows a message box; Main returns 1 for these.
 * After the window closes, the exit code is whatever Environment.ExitCode holds, which
 * ExternalTestProof.Reject sets to 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// StepCam.exe: starts the machining engine on a free loopback port and opens the workspace window.
internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STEP CAM");
        string logs = Path.Combine(state, "logs");
        // Appends to one desktop-yyyyMMdd.log per local day under the state logs folder, the same
        // folder Diagnostics.Write packs. IO and access errors are dropped so that logging cannot
        // stop startup.
        Action<string> log = delegate(string line) {
            try {
                Directory.CreateDirectory(logs);
                File.AppendAllText(Path.Combine(logs, "desktop-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine, new UTF8Encoding(false));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        // Other switches (--no-register-filetype, --expect-update-signature) are left to their readers.
        string project = null;
        // The condition i + 1 < args.Length ignores a trailing --project with no value, and ++i
        // consumes the value. A later --project replaces an earlier one.
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "--project") project = Path.GetFullPath(args[++i]);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // When the test folder variable is set, failures are only logged, so no dialog blocks an
        // unattended run.
        bool quiet = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR"));
        Action<string> show = delegate(string message) {
            log("시작 실패 · " + message);
            if (!quiet) MessageBox.Show(message, "STEP CAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        string guard = AccessClient.RandomId();
        // Port 0 lets the OS pick a free port. The listener is stopped at once so the engine can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Process process;
        try {
            // UseShellExecute must be false for CreateNoWindow to apply.
            process = Process.Start(new ProcessStartInfo(
                Path.Combine(root, "runtime", "pythonw.exe"),
                Splash.Quote(Path.Combine(root, "app.py")) + " --port " + port + " --guard " + guard + " --state " + Splash.Quote(state)) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = root
            });
        } catch (Exception ex) {
            show("가공 엔진을 시작하지 못했습니다. " + ex.Message);
            return 1;
        }
        var job = new BackendJob(process);
        string url = "http://127.0.0.1:" + port;
        if (!WaitForHealth(url, process)) {
            show("가공 엔진이 응답하지 않습니다. STEP CAM을 다시 실행하세요.");
            job.Dispose();
            return 1;
        }
        log("가공 엔진 시작 · " + url);

        WorkspaceWindow window = null;
        // The delegate reads window when it is called, not when it is created, so it reaches the
        // instance assigned on the next line.
        Action<string> failed = delegate(string message) {
            show(message);
            window.AbortStartup();
        };
        window = new WorkspaceWindow(url, process, job, state, log, failed, project, guard);
        Application.Run(window);
        return Environment.ExitCode;
    }

    // About 30 seconds for the engine's health reply, or until its process exits.
    private static bool WaitForHealth(string url, Process process) {
        // UseProxy is off so loopback requests skip any system proxy. Each request may take up to
        // 2 s plus a 200 ms pause, so the 30 s budget allows about 14 timed-out attempts or about
        // 150 fast refusals.
        using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) }) {
            var wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < 30000 && !process.HasExited) {
                try {
                    using (var response = http.GetAsync(url + "/api/health").Result) {
                        if (response.IsSuccessStatusCode) return true;
                    }
                } catch (AggregateException) { }
                Thread.Sleep(200);
            }
            return false;
        }
    }
}

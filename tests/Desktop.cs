/*
 * Starts StepCam.exe under mono through sh, with a HOME of its own and all output sent to
 * output.txt, then polls the DevToolsActivePort file that Chromium writes in the state folder
 * until the browser lists a loopback page, and opens a WebSocket to it. Evaluate, WaitFor and the
 * message helpers all run page expressions over that one socket, so Start with connect must come
 * first. Answer drives native dialogs through xdotool, and Helpers finds the engine and browser by
 * their command lines so that Dispose can kill any that outlive the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Runs out/StepCam.exe as its user would, in a home folder of its own, and works its page through
// the browser's DevTools port as a person's clicks would; dialogs are answered with xdotool.
internal sealed class Desktop : IDisposable {
    internal readonly string Home = Support.TempDirectory();
    internal readonly string State, TestDirectory;
    internal Process Process;
    private ClientWebSocket socket;
    private int next;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    internal Desktop(bool testMode = false) {
        // Matches the XDG default data folder under HOME, which holds because Start removes
        // XDG_DATA_HOME from the child's environment.
        State = Path.Combine(Home, ".local", "share", "STEP CAM");
        if (testMode) TestDirectory = Directory.CreateDirectory(Path.Combine(Home, "check")).FullName;
    }

    internal string Output { get { return Path.Combine(Home, "output.txt"); } }
    internal readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

    internal Desktop Start(string arguments = "", bool connect = true, string install = null) {
        // What StepCam and its engine print goes to output.txt in the home folder.
        var start = new ProcessStartInfo("sh", "-c \"exec mono '" + Path.Combine(install ?? Support.Out, "StepCam.exe") + "' " + arguments + " >'" + Output + "' 2>&1\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (TestDirectory != null) start.EnvironmentVariables["STEP_CAM_DESKTOP_TEST_DIR"] = TestDirectory;
        // Applied last, so entries here override HOME and the test folder set above.
        foreach (var pair in Environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        Process = Process.Start(start);
        if (connect) Connect();
        return this;
    }

    // The page the window shows, reached through the port chromium writes into its profile.
    private void Connect() {
        string port = Path.Combine(State, "WebView2", "DevToolsActivePort");
        var wait = Stopwatch.StartNew();
        while (true) {
            if (Process.HasExited) Assert.True(false, "StepCam exited early (" + Process.ExitCode + ", " + Directory.Exists(Home) + "): " + (File.Exists(Output) ? File.ReadAllText(Output) : ""));
            Assert.True(wait.Elapsed.TotalSeconds < 60, "no workspace page");
            try {
                // The file's first line holds the port; a missing file gives IOException, an empty
                // one IndexOutOfRangeException, and a browser not yet serving gives WebException,
                // all of which retry after 200 ms.
                string address = "http://127.0.0.1:" + File.ReadAllLines(port)[0].Trim();
                var pages = Json.Deserialize<List<Dictionary<string, object>>>(new WebClient().DownloadString(address + "/json"));
                // Only a page target whose URL is on loopback counts, so other targets are passed
                // over until the workspace page appears.
                var page = pages.FirstOrDefault(p => (string)p["type"] == "page" && ((string)p["url"]).StartsWith("http://127.0.0.1:"));
                if (page != null) {
                    socket = new ClientWebSocket();
                    socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
                    WaitFor("window.stepCamDesktopReady===true");
                    return;
                }
            } catch (Exception ex) when (ex is IOException || ex is WebException || ex is IndexOutOfRangeException) { }
            Thread.Sleep(200);
        }
    }

    // The JSON of the expression's value on the page, or null when it threw.
    internal string Evaluate(string expression) {
        int id = Interlocked.Increment(ref next);
        // Wrapping in JSON.stringify with returnByValue makes the value a string of JSON: the
        // expression 1+1 comes back as "2" and the string 'a' as "\"a\"".
        byte[] request = Encoding.UTF8.GetBytes(Json.Serialize(new { id, method = "Runtime.evaluate", @params = new { expression = "JSON.stringify(" + expression + ")", returnByValue = true } }));
        socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        var buffer = new byte[1 << 16];
        while (true) {
            var text = new MemoryStream();
            WebSocketReceiveResult part;
            do {
                var receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // Each frame of the reply is given at most 30 seconds; a long reply may arrive in
                // several frames, gathered until EndOfMessage.
                Assert.True(receive.Wait(30000), "DevTools gave no answer");
                part = receive.Result;
                text.Write(buffer, 0, part.Count);
            } while (!part.EndOfMessage);
            var reply = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
            // Events and replies to other ids are read and dropped, so only the reply matching
            // this request returns.
            if (!reply.ContainsKey("id") || Convert.ToInt32(reply["id"]) != id) continue;
            var result = (Dictionary<string, object>)((Dictionary<string, object>)reply["result"])["result"];
            return result.ContainsKey("value") ? (string)result["value"] : null;
        }
    }

    internal void WaitFor(string expression, int seconds = 30) {
        var wait = Stopwatch.StartNew();
        // The double negation coerces any value to a boolean, so the JSON is exactly true or
        // false.
        while (Evaluate("!!(" + expression + ")") != "true") {
            Assert.True(wait.Elapsed.TotalSeconds < seconds, "waited in vain for " + expression);
            Thread.Sleep(100);
        }
    }

    internal void Click(string id) {
        Evaluate("document.getElementById('" + id + "').click()");
    }

    // The messages the window has posted to the page, oldest first, of one type.
    internal List<Dictionary<string, object>> Messages(string type) {
        return Json.Deserialize<List<Dictionary<string, object>>>(Evaluate("window.stepCamMessages") ?? "[]")
            .Where(m => m.ContainsKey("type") && (string)m["type"] == type).ToList();
    }

    internal Dictionary<string, object> WaitForMessage(string type, int count = 1, int seconds = 30) {
        WaitFor("(window.stepCamMessages||[]).filter(m=>m.type==='" + type + "').length>=" + count, seconds);
        // Count is one-based: with count 2 the wait needs two messages of the type and the second
        // oldest is returned.
        return Messages(type)[count - 1];
    }

    // Answers the dialog that has the focus once the screen shows that many named windows (the
    // window and its dialog): types the text, then the key.
    internal static void Answer(string text, string key = "Return", int windows = 2) {
        var wait = Stopwatch.StartNew();
        while (NamedWindows() < windows) {
            Assert.True(wait.Elapsed.TotalSeconds < 30, "no dialog to answer");
            Thread.Sleep(200);
        }
        // After the window count is reached, a further half second passes before any typing; an
        // empty text sends only the key.
        Thread.Sleep(500);
        if (text != "") Run("xdotool", "type --delay 5 \"" + text + "\"");
        Run("xdotool", "key " + key);
        // Waits at most two seconds for the dialog to close and does not fail if it stays.
        for (int i = 0; i < 20 && NamedWindows() >= windows; i++) Thread.Sleep(100);
    }

    private static int NamedWindows() {
        // Each nonblank output line is one visible window whose name matches the pattern, that is,
        // any nonempty name.
        return Run("xdotool", "search --onlyvisible --name .").Split('\n').Count(line => line.Trim() != "");
    }

    private static string Run(string program, string arguments) {
        using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    // Processes whose command line names this session's state folder: the engine and the browser.
    internal int[] Helpers() {
        var ids = new List<int>();
        foreach (string folder in Directory.GetDirectories("/proc")) {
            int pid;
            if (!int.TryParse(Path.GetFileName(folder), out pid)) continue;
            // A process can end between listing and reading, so read errors skip it rather than
            // fail.
            try { if (File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(Home)) ids.Add(pid); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return ids.ToArray();
    }

    internal bool EngineRunning() {
        // The engine is told apart from the browser by app.py in its command line.
        return Helpers().Any(pid => { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains("app.py"); } catch (IOException) { return false; } });
    }

    internal void AssertExits(int seconds = 30) {
        Assert.True(Process.WaitForExit(seconds * 1000), "StepCam did not close");
    }

    public void Dispose() {
        if (socket != null) socket.Dispose();
        if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); }
        // Helpers that already exited give ArgumentException or InvalidOperationException and are
        // skipped.
        foreach (int pid in Helpers()) try { using (var helper = Process.GetProcessById(pid)) helper.Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
    }
}

// Stand-in for Microsoft.Web.WebView2: the environment finds Chromium, starts it headless with
// remote debugging on a free loopback port, reads the port from DevToolsActivePort and hands page
// targets to CoreWebView2. A missing Chromium is reported as WebView2RuntimeNotFoundException.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {

/// <summary>Thrown when no Chromium executable can be found.</summary>
public class WebView2RuntimeNotFoundException : Exception {
    public WebView2RuntimeNotFoundException() : base("Chromium was not found.") { }
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
    public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
}

public class CoreWebView2EnvironmentOptions {
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
        AdditionalBrowserArguments = additionalBrowserArguments;
    }

    /// <summary>Extra Chromium switches, separated by spaces.</summary>
    public string AdditionalBrowserArguments { get; set; }
}

public class CoreWebView2Environment {
    private static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
    private bool firstPageTaken;

    private CoreWebView2Environment() { }

    /// <summary>The Chromium version, such as 156.0.8078.149, from /json/version.</summary>
    public string BrowserVersionString { get; private set; }

    internal Process Process { get; private set; }
    internal int Port { get; private set; }
    internal string UserDataFolder { get; private set; }
    internal bool OwnsUserDataFolder { get; private set; }

    /// <summary>
    /// browserExecutableFolder names a folder holding chromium; otherwise /usr/bin/chromium or chromium on PATH is used. Without a user
    /// data folder a temporary one is used and deleted when the browser is closed.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(
        string browserExecutableFolder = null,
        string userDataFolder = null,
        CoreWebView2EnvironmentOptions options = null) {
        string executable = FindBrowser(browserExecutableFolder);
        if (executable == null) throw new WebView2RuntimeNotFoundException("Chromium was not found (looked for /usr/bin/chromium and chromium on PATH).");
        var environment = new CoreWebView2Environment();
        environment.OwnsUserDataFolder = string.IsNullOrEmpty(userDataFolder);
        environment.UserDataFolder = Path.GetFullPath(environment.OwnsUserDataFolder
            ? Path.Combine(Path.GetTempPath(), "webview2-chromium-" + Guid.NewGuid().ToString("N"))
            : userDataFolder);
        Directory.CreateDirectory(environment.UserDataFolder);
        string portFile = Path.Combine(environment.UserDataFolder, "DevToolsActivePort");
        if (File.Exists(portFile)) File.Delete(portFile);

        var arguments = new List<string> {
            "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--remote-debugging-port=0", Quote("--user-data-dir=" + environment.UserDataFolder)
        };
        if (options != null && options.AdditionalBrowserArguments != null) {
            arguments.AddRange(options.AdditionalBrowserArguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
        arguments.Add("about:blank");
        // Chromium's output is left on the inherited stdout and stderr: reading it asynchronously
        // starves Mono's thread pool.
        environment.Process = Process.Start(new ProcessStartInfo(executable, string.Join(" ", arguments)) {
            UseShellExecute = false
        });

        var watch = Stopwatch.StartNew();
        while (true) {
            string[] lines = ReadPortFile(portFile);
            int port;
            if (lines != null && lines.Length >= 2 && int.TryParse(lines[0].Trim(), out port)) {
                environment.Port = port;
                break;
            }
            if (environment.Process.HasExited) {
                throw new InvalidOperationException("Chromium exited with code " + environment.Process.ExitCode + " before DevTools started.");
            }
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) {
                environment.Kill();
                throw new TimeoutException("Chromium did not write " + portFile + " within 30 seconds.");
            }
            await Task.Delay(50).ConfigureAwait(false);
        }

        var version = DevToolsConnection.Json().DeserializeObject(
            await http.GetStringAsync(environment.BaseUrl + "/json/version").ConfigureAwait(false)) as Dictionary<string, object>;
        string product = version != null && version.ContainsKey("Browser") ? Convert.ToString(version["Browser"]) : "";
        environment.BrowserVersionString = product.Substring(product.IndexOf('/') + 1);
        return environment;
    }

    internal string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

    /// <summary>
    /// The WebSocket address and target id of a page: the first caller gets the about:blank page
    /// Chromium started with, later callers a new page from /json/new.
    /// </summary>
    internal async Task<KeyValuePair<string, string>> TakePageAsync() {
        Dictionary<string, object> page;
        if (!firstPageTaken) {
            firstPageTaken = true;
            var targets = DevToolsConnection.Json().DeserializeObject(
                await http.GetStringAsync(BaseUrl + "/json").ConfigureAwait(false)) as object[];
            page = (targets ?? new object[0]).OfType<Dictionary<string, object>>()
                .FirstOrDefault(target => Convert.ToString(target["type"]) == "page");
            if (page == null) throw new InvalidOperationException("Chromium has no page target.");
        } else {
            var response = await http.PutAsync(BaseUrl + "/json/new?about:blank", new StringContent("")).ConfigureAwait(false);
            page = DevToolsConnection.Json().DeserializeObject(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as Dictionary<string, object>;
        }
        return new KeyValuePair<string, string>(
            Convert.ToString(page["webSocketDebuggerUrl"]),
            Convert.ToString(page["id"]));
    }

    /// <summary>Kills Chromium if it is still running and removes a temporary user data folder.</summary>
    internal void Kill() {
        try {
            if (!Process.HasExited) {
                Process.Kill();
                Process.WaitForExit(5000);
            }
        } catch (Exception) {
            // Already gone.
        }
        if (OwnsUserDataFolder) {
            try { Directory.Delete(UserDataFolder, true); } catch (Exception) { }
        }
    }

    private static string[] ReadPortFile(string path) {
        try {
            return File.Exists(path) ? File.ReadAllLines(path) : null;
        } catch (IOException) {
            return null;
        }
    }

    private static string Quote(string argument) {
        return argument.IndexOf(' ') < 0 ? argument : "\"" + argument + "\"";
    }

    private static string FindBrowser(string folder) {
        var names = new[] { "chromium", "chromium-browser" };
        IEnumerable<string> candidates;
        if (!string.IsNullOrEmpty(folder)) {
            candidates = names.Select(name => Path.Combine(folder, name));
        } else {
            string path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
            candidates = new[] { "/usr/bin/chromium" }.Concat(
                path.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                    .SelectMany(directory => names.Select(name => Path.Combine(directory, name))));
        }
        return candidates.FirstOrDefault(File.Exists);
    }
}

}

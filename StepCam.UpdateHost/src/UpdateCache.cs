/*
 * Removes leftover update files from the updates folder once an update has finished. It can delete
 * them, or run as a preview that only counts what would go. Sweep takes an exclusive lease file
 * first and reports busy if it cannot, while SweepLocked does the work and expects the caller to
 * hold that lease already. The sweep only proceeds once apply-result.json records a successful
 * update to the version now installed. Even then it only touches version-named download folders at
 * or below that version and backup folders whose contents match a fixed list of installed files.
 * Every file or folder it keeps is listed with a reason in Result.retained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class UpdateCache {
    internal static Result Sweep(string updates, string install, bool apply) {
        // A timeout of 0 makes this a single attempt: any IOException finds elapsed time at or
        // above 0 and returns null at once, so a held lease yields busy without waiting.
        using (FileStream lease = Lease(updates, 0)) {
            if (lease == null) {
                Result r = new Result();
                r.status = "busy";
                return r;
            }
            return SweepLocked(updates, install, apply);
        }
    }

    /// <summary>
    /// Opens .cache-use.lock with FileShare.None, so only one handle in any process can hold it;
    /// the returned stream is the lease and disposing it releases it. Sharing conflicts are retried
    /// every 100 ms until timeout milliseconds pass, while access denial or a linked folder or lock
    /// file returns null at once.
    /// </summary>
    internal static FileStream Lease(string updates, int timeout) {
        Stopwatch wait = Stopwatch.StartNew();
        while (true) {
            try {
                Directory.CreateDirectory(updates);
                if (Linked(updates)) return null;
                string file = Path.Combine(updates, ".cache-use.lock");
                if (File.Exists(file) && Linked(file)) return null;
                return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                if (wait.ElapsedMilliseconds >= timeout) return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
            Thread.Sleep(100);
        }
    }

    internal static Result SweepLocked(string updates, string install, bool apply) {
        Result result = new Result();
        // Any exception, including an InvalidDataException from InstalledVersion, ends the sweep
        // with status deferred and the exception's type name in retained; deletions already
        // applied stay done.
        try {
            // Both paths are made absolute without a trailing separator so the equality and prefix
            // tests below compare like with like.
            updates = Full(updates); install = Full(install);
            if (Path.GetFileName(updates) != "updates" || Linked(updates) || updates.Equals(install, StringComparison.OrdinalIgnoreCase)
                || updates.StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return result;
            string last = Path.Combine(updates, "apply-result.json");
            // 262144 bytes is 256 KiB; a missing, linked or larger result file leaves status at
            // skipped.
            if (!File.Exists(last) || Linked(last) || new FileInfo(last).Length > 262144) return result;
            Dictionary<string, object> lastResult = UpdateProtocol.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(last, Encoding.UTF8));
            Version current = InstalledVersion(install);
            if (!lastResult.ContainsKey("status") || Convert.ToString(lastResult["status"]) != "ok" ||
                !lastResult.ContainsKey("version") || UpdateProtocol.VersionOf(Convert.ToString(lastResult["version"])) != current) return result;
            // An update host started from an executable inside this folder may still be using its
            // files, so nothing is removed while one runs.
            if (OtherHostRunning(updates)) { result.status = "busy"; return result; }
            // Preview walks the same steps, but DeleteFile and DeleteEmpty only count.
            result.status = apply ? "ok" : "preview";
            foreach (string directory in Directory.GetDirectories(updates)) {
                string name = Path.GetFileName(directory); Version version;
                if (Linked(directory)) result.retained.Add(name + ": link");
                else if (TryVersion(name, out version) && version <= current) {
                    // Any subfolder, or an apply.json that still belongs to a live update, keeps
                    // the whole folder.
                    if (Directory.GetDirectories(directory).Length != 0 || !InactivePlan(directory, install)) result.retained.Add(name + ": active or unrecognized");
                    else {
                        foreach (string file in Directory.GetFiles(directory)) {
                            // Only known download names are deleted; any other file is kept, and
                            // the folder then survives because DeleteEmpty cannot remove a
                            // non-empty folder.
                            if (CacheFile(Path.GetFileName(file))) DeleteFile(file, apply, result);
                            else result.retained.Add(name + "/" + Path.GetFileName(file) + ": preserved");
                        }
                        DeleteEmpty(directory, apply, result);
                    }
                } else if (Regex.IsMatch(name, "^backup-[a-f0-9]{32}$")) {
                    List<string> backupFiles = new List<string>();
                    if (DisposableBackup(directory, current, backupFiles)) {
                        string marker = Path.Combine(directory, "install.marker");
                        string executable = Path.Combine(directory, "StepCam.exe");
                        int before = result.retained.Count;
                        foreach (string file in backupFiles) {
                            // Content files go first; the executable and marker are held back
                            // because DisposableBackup needs both to recognise the folder on a
                            // later sweep.
                            if (file != marker && file != executable) DeleteFile(file, apply, result);
                        }
                        // Any refused deletion grows the retained count, so the executable and
                        // marker stay and a half-removed backup is still recognised next time; the
                        // marker goes only after the executable did.
                        if (result.retained.Count == before) {
                            DeleteFile(executable, apply, result);
                            if (result.retained.Count == before) DeleteFile(marker, apply, result);
                        }
                        if (apply) DeleteEmptyTree(directory, result);
                    } else result.retained.Add(name + ": recovery or user data preserved");
                }
            }
            // The file records the same object returned to the caller: counts, status and retained
            // reasons.
            if (apply) File.WriteAllText(Path.Combine(updates, "cleanup-result.json"), UpdateProtocol.Json.Serialize(result), new UTF8Encoding(false));
        } catch (Exception ex) { result.status = "deferred"; result.retained.Add(ex.GetType().Name); }
        return result;
    }

    /// <summary>
    /// Outcome of one sweep: files and bytes count deletions, or would-be deletions in preview, and
    /// directories counts removed folders. status starts as skipped so every early return reports
    /// that.
    /// </summary>
    internal sealed class Result {
        public int files, directories;
        public long bytes;
        public string status = "skipped";
        public readonly List<string> retained = new List<string>();
    }

    private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
    /// <summary>
    /// GetAttributes throws on a path that does not exist, so callers check File.Exists first
    /// wherever the path may be absent.
    /// </summary>
    private static bool Linked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
    /// <summary>
    /// Throws rather than falling back when the folder or executable is a link or the product name
    /// differs, which turns the sweep into deferred.
    /// </summary>
    private static Version InstalledVersion(string root) {
        if (Linked(root) || Linked(Path.Combine(root, "StepCam.exe"))) throw new InvalidDataException("Linked installation");
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(root, "StepCam.exe"));
        if (info.ProductName != "STEP CAM") throw new InvalidDataException("Unknown installation");
        return new Version(info.FileVersion);
    }
    private static bool TryVersion(string name, out Version version) {
        version = null; if (!Regex.IsMatch(name, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) return false;
        version = UpdateProtocol.VersionOf(name); return true;
    }
    private static bool CacheFile(string name) { return name == "STEP_CAM_Update.exe" || name == "STEP_CAM_Update.exe.partial" || name == "StepCam.UpdateHost.exe" || name == "release.json" || name == "apply.json" || Regex.IsMatch(name, @"^\d{4}-[a-f0-9]{64}\.part(\.partial)?$"); }

    /// <summary>
    /// True only with no apply.json, or a plan that targets this install with this folder's own
    /// installer and whose parent process is gone; an oversized, linked or unreadable plan counts
    /// as active.
    /// </summary>
    private static bool InactivePlan(string directory, string install) {
        string file = Path.Combine(directory, "apply.json");
        if (!File.Exists(file)) return true;
        if (Linked(file) || new FileInfo(file).Length > 262144) return false;
        try {
            UpdatePlan plan = UpdateProtocol.Json.Deserialize<UpdatePlan>(File.ReadAllText(file, Encoding.UTF8));
            if (!Full(plan.root).Equals(install, StringComparison.OrdinalIgnoreCase)
                || !Full(plan.installer).Equals(Full(Path.Combine(directory, "STEP_CAM_Update.exe")), StringComparison.OrdinalIgnoreCase)) return false;
            try {
                // GetProcessById throws ArgumentException when no such process runs, which falls
                // through to true; matching UTC start ticks guard against a reused process id.
                using (Process process = Process.GetProcessById(plan.parentPid)) {
                    if (process.StartTime.ToUniversalTime().Ticks == plan.parentStarted && !process.HasExited) return false;
                }
            } catch (ArgumentException) {}
            return true;
        } catch { return false; }
    }

    private static bool OtherHostRunning(string updates) {
        foreach (Process p in Process.GetProcessesByName("StepCam.UpdateHost")) {
            using (p) try {
                // Any failure to inspect a process, such as being denied its main module, counts
                // as a running host so the sweep backs off.
                if (p.Id != Process.GetCurrentProcess().Id && !p.HasExited && Full(p.MainModule.FileName).StartsWith(updates + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
            } catch { return true; }
        }
        return false;
    }

    /// <summary>
    /// Requires a marker of at most 1024 bytes with the expected first line and a third-line
    /// version not above the installed one, a StepCam.exe not newer, only listed top-level files
    /// and only four subfolder names; the files are then gathered by CollectBackup.
    /// </summary>
    private static bool DisposableBackup(string directory, Version current, List<string> files) {
        try {
            string marker = Path.Combine(directory, "install.marker");
            if (!File.Exists(marker) || Linked(marker) || new FileInfo(marker).Length > 1024) return false;
            string[] lines = File.ReadAllLines(marker); Version version;
            if (lines.Length < 3 || lines[0] != "STEP CAM installer v1" || !TryVersion(lines[2], out version) || version > current || InstalledVersion(directory) > current) return false;
            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new string[] {"StepCam.exe", "StepCam.UpdateHost.exe", "StepCam.exe.config", "WebView2Loader.dll", "Uninstall.exe", "install.marker", "실행.cmd", "파일연결.cmd",
                "사용방법.md", "NSIS-LICENSE.txt", "Mastercam_기능기준.md", "검증결과.txt", "경로_검토결과.md",
                "안정화_진행상태.md", "app.py", "access_guard.py", "appearance_preferences.py",
                "calculation.py", "cam_worker.py", "cam.py", "file_association.py", "geometry_edit.py",
                "launcher_bootstrap.py", "path_extension.py", "project_file.py", "rough_region.py",
                "startup_ui.py", "waterline.py"}) allowed.Add(name);
            foreach (string file in Directory.GetFiles(directory)) if (!allowed.Contains(Path.GetFileName(file))) return false;
            foreach (string child in Directory.GetDirectories(directory)) {
                string name = Path.GetFileName(child);
                if (name != "runtime" && name != "desktop" && name != "web" && name != "__pycache__") return false;
            }
            return CollectBackup(directory, files);
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// A linked entry or a file with a project, CAD or NC extension rejects the whole backup. The
    /// 30000 limit is checked on entering each folder, so one folder can push past it.
    /// </summary>
    private static bool CollectBackup(string directory, List<string> files) {
        if (Linked(directory) || files.Count > 30000) return false;
        foreach (string file in Directory.GetFiles(directory)) {
            if (Linked(file) || Regex.IsMatch(Path.GetExtension(file), @"^\.(stepcam|step|stp|nc|tap|cnc|gcode|iges|igs|stl|3mf)$", RegexOptions.IgnoreCase)) return false;
            files.Add(file);
        }
        foreach (string child in Directory.GetDirectories(directory)) if (!CollectBackup(child, files)) return false;
        return true;
    }

    /// <summary>
    /// Both modes count the file and its size; a link, busy or protected file goes to retained
    /// instead, which SweepLocked relies on when comparing retained counts.
    /// </summary>
    private static void DeleteFile(string file, bool apply, Result result) {
        try {
            if (Linked(file) || Linked(Path.GetDirectoryName(file))) { result.retained.Add(Path.GetFileName(file) + ": link"); return; }
            long size = new FileInfo(file).Length;
            if (apply) using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Delete)) File.Delete(file);
            result.files++; result.bytes += size;
        } catch (IOException) { result.retained.Add(Path.GetFileName(file) + ": busy"); }
        catch (UnauthorizedAccessException) { result.retained.Add(Path.GetFileName(file) + ": protected"); }
    }
    private static void DeleteEmptyTree(string directory, Result result) {
        if (Linked(directory)) return;
        foreach (string child in Directory.GetDirectories(directory)) DeleteEmptyTree(child, result);
        DeleteEmpty(directory, true, result);
    }
    private static void DeleteEmpty(string directory, bool apply, Result result) {
        if (!apply || Linked(directory)) return;
        // A non-recursive delete fails on any folder that still has content, and that failure is
        // ignored, so only empty folders are counted.
        try { Directory.Delete(directory, false); result.directories++; } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
}

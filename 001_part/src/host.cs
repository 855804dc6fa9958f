using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class UpdatePlan {
    public string root;
    public string installer;
    public string manifest;
    public string project;
    public string report;
    public string restartTestDirectory;
    public int parentPid;
    public long parentStarted;
}

internal sealed class UpdatePackage {
    public string sha256;
    public long size;
    public long installed_bytes;
}

internal sealed class UpdatePart {
    public string path;
    public long size;
    public string sha256;
}

internal sealed class UpdateRelease {
    public int schema;
    public string product;
    public string version;
    public string notes;
    public string published_utc;
    public UpdatePackage installer;
    public UpdatePart[] chunks;
}

internal static class UpdateCache {
    internal static UpdateCache.Result Sweep(string updates, string install, bool apply) {
        using (FileStream lease = Lease(updates, 0)) {
            if (lease == null) {
                UpdateCache.Result r = new UpdateCache.Result();
                r.status = "busy";
                return r;
            }
            return SweepLocked(updates, install, apply);
        }
    }

    internal static FileStream Lease(string updates, int timeout) {
        Stopwatch wait = Stopwatch.StartNew();
        while (true) {
            FileStream stream = null;
            try {
                Directory.CreateDirectory(updates);
                if (Linked(updates)) return null;
                string file = Path.Combine(updates, ".cache-use.lock");
                if (File.Exists(file) && Linked(file)) return null;
                stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return stream;
            } catch (IOException) {
                if (wait.ElapsedMilliseconds >= timeout) return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
            Thread.Sleep(100);
        }
    }

    internal static UpdateCache.Result SweepLocked(string updates, string install, bool apply) {
        UpdateCache.Result result = new UpdateCache.Result();
        try {
            updates = Full(updates); install = Full(install);
            if (Path.GetFileName(updates) != "updates" || Linked(updates) || updates.Equals(install, StringComparison.OrdinalIgnoreCase)
                || updates.StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return result;
            string last = Path.Combine(updates, "apply-result.json");
            if (!File.Exists(last) || Linked(last) || new FileInfo(last).Length > 262144) return result;
            Dictionary<string, object> j = UpdateProtocol.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(last, Encoding.UTF8));
            Version current = InstalledVersion(install);
            if (!j.ContainsKey("status") || Convert.ToString(j["status"]) != "ok" ||
                !j.ContainsKey("version") || UpdateProtocol.VersionOf(Convert.ToString(j["version"])) != current) return result;
            if (OtherHostRunning(updates)) { result.status = "busy"; return result; }
            result.status = apply ? "ok" : "preview";
            foreach (string directory in Directory.GetDirectories(updates)) {
                string name = Path.GetFileName(directory); Version version;
                if (Linked(directory)) result.retained.Add(name + ": link");
                else if (TryVersion(name, out version) && version <= current) {
                    if (Directory.GetDirectories(directory).Length != 0 || !InactivePlan(directory, install)) result.retained.Add(name + ": active or unrecognized");
                    else {
                        foreach (string file in Directory.GetFiles(directory)) {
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
                            if (file != marker && file != executable) DeleteFile(file, apply, result);
                        }
                        if (result.retained.Count == before) {
                            DeleteFile(executable, apply, result);
                            if (result.retained.Count == before) DeleteFile(marker, apply, result);
                        }
                        if (apply) DeleteEmptyTree(directory, result);
                    } else result.retained.Add(name + ": recovery or user data preserved");
                }
            }
            if (apply) File.WriteAllText(Path.Combine(updates, "cleanup-result.json"), UpdateProtocol.Json.Serialize(result), new UTF8Encoding(false));
        } catch (Exception ex) { result.status = "deferred"; result.retained.Add(ex.GetType().Name); }
        return result;
    }

    internal sealed class Result {
        public int files, directories;
        public long bytes;
        public string status = "skipped";
        public readonly List<string> retained = new List<string>();
    }

    private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
    private static bool Linked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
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

    private static bool InactivePlan(string directory, string install) {
        string file = Path.Combine(directory, "apply.json");
        if (!File.Exists(file)) return true;
        if (Linked(file) || new FileInfo(file).Length > 262144) return false;
        try {
            UpdatePlan plan = UpdateProtocol.Json.Deserialize<UpdatePlan>(File.ReadAllText(file, Encoding.UTF8));
            if (!Full(plan.root).Equals(install, StringComparison.OrdinalIgnoreCase)
                || !Full(plan.installer).Equals(Full(Path.Combine(directory, "STEP_CAM_Update.exe")), StringComparison.OrdinalIgnoreCase)) return false;
            try {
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
                if (p.Id != Process.GetCurrentProcess().Id && !p.HasExited && Full(p.MainModule.FileName).StartsWith(updates + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
            } catch { return true; }
        }
        return false;
    }

    private static bool DisposableBackup(string directory, Version current, List<string> files) {
        try {
            string marker = Path.Combine(directory, "install.marker");
            if (!File.Exists(marker) || Linked(marker) || new FileInfo(marker).Length > 1024) return false;
            string[] m = File.ReadAllLines(marker); Version v;
            if (m.Length < 3 || m[0] != "STEP CAM installer v1" || !TryVersion(m[2], out v) || v > current || InstalledVersion(directory) > current) return false;
            HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new string[] {"StepCam.exe", "StepCam.UpdateHost.exe", "StepCam.exe.config", "WebView2Loader.dll", "Uninstall.exe", "install.marker", "실행.cmd", "파일연결.cmd",
                "사용방법.md", "NSIS-LICENSE.txt", "Mastercam_기능기준.md", "검증결과.txt", "경로_검토결과.md",
                "안정화_진행상태.md", "app.py", "access_guard.py", "appearance_preferences.py",
                "calculation.py", "cam_worker.py", "cam.py", "file_association.py", "geometry_edit.py",
                "launcher_bootstrap.py", "path_extension.py", "project_file.py", "rough_region.py",
                "startup_ui.py", "waterline.py"}) allowed.Add(name);
            foreach (string file in Directory.GetFiles(directory)) if (!allowed.Contains(Path.GetFileName(file))) return false;
            foreach (string child in Directory.GetDirectories(directory)) {
                string n = Path.GetFileName(child);
                if (n != "runtime" && n != "desktop" && n != "web" && n != "__pycache__") return false;
            }
            return CollectBackup(directory, files);
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    private static bool CollectBackup(string directory, List<string> files) {
        if (Linked(directory) || files.Count > 30000) return false;
        foreach (string file in Directory.GetFiles(directory)) {
            if (Linked(file) || Regex.IsMatch(Path.GetExtension(file), @"^\.(stepcam|step|stp|nc|tap|cnc|gcode|iges|igs|stl|3mf)$", RegexOptions.IgnoreCase)) return false;
            files.Add(file);
        }
        foreach (string child in Directory.GetDirectories(directory)) if (!CollectBackup(child, files)) return false;
        return true;
    }

    private static void DeleteFile(string file, bool apply, UpdateCache.Result result) {
        try {
            if (Linked(file) || Linked(Path.GetDirectoryName(file))) { result.retained.Add(Path.GetFileName(file) + ": link"); return; }
            long size = new FileInfo(file).Length;
            if (apply) using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Delete)) File.Delete(file);
            result.files++; result.bytes += size;
        } catch (IOException) { result.retained.Add(Path.GetFileName(file) + ": busy"); }
        catch (UnauthorizedAccessException) { result.retained.Add(Path.GetFileName(file) + ": protected"); }
    }
    private static void DeleteEmptyTree(string directory, UpdateCache.Result result) {
        if (Linked(directory)) return;
        foreach (string child in Directory.GetDirectories(directory)) DeleteEmptyTree(child, result);
        DeleteEmpty(directory, true, result);
    }
    private static void DeleteEmpty(string directory, bool apply, UpdateCache.Result result) {
        if (!apply || Linked(directory)) return;
        try { Directory.Delete(directory, false); result.directories++; } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
}

internal class UpdateHost {
    [STAThread]
    private static int Main(string[] args) {
        UpdatePlan plan = null;
        string backup = null;
        FileStream lease = null;
        bool changed = false, completed = false, installStarted = false;
        try {
            if (args == null || args.Length != 1) throw new ArgumentException("업데이트 실행 정보가 올바르지 않습니다.");
            plan = UpdateProtocol.Json.Deserialize<UpdatePlan>(File.ReadAllText(args[0], Encoding.UTF8));
            plan.root = Path.GetFullPath(plan.root).TrimEnd(Path.DirectorySeparatorChar);
            ValidateRoot(plan.root);
            UpdateRelease release = UpdateProtocol.Verify(File.ReadAllText(plan.manifest, Encoding.UTF8));
            UpdateProtocol.VerifyInstaller(plan.installer, release);
            Version target = UpdateProtocol.VersionOf(release.version);
            string currentExe = Path.Combine(plan.root, "StepCam.exe");
            FileVersionInfo current = FileVersionInfo.GetVersionInfo(currentExe);
            if (current.ProductName != "STEP CAM") throw new InvalidDataException("STEP CAM 설치 위치를 확인하지 못했습니다.");
            if (new Version(current.FileVersion) > target) throw new InvalidDataException("이전 버전으로는 자동 업데이트할 수 없습니다.");
            FileVersionInfo installer = FileVersionInfo.GetVersionInfo(plan.installer);
            if (installer.ProductName != "STEP CAM" || new Version(installer.FileVersion) != target) {
                throw new InvalidDataException("업데이트 설치 파일의 버전 또는 제품 정보가 일치하지 않습니다.");
            }
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(plan.root));
            if (drive.AvailableFreeSpace < release.installer.installed_bytes * 2 + 100L * 1024 * 1024) {
                throw new IOException("업데이트와 이전 버전 백업에 필요한 디스크 공간이 부족합니다.");
            }
            WaitForParent(plan);
            lease = UpdateCache.Lease(Path.GetDirectoryName(plan.report), 10000);
            if (lease == null) throw new IOException("다른 업데이트 작업이 진행 중입니다. 잠시 후 다시 시도하세요.");
            bool test = ResolveTestMode(plan.root);
            WaitForFiles(plan.root);
            string updates = Path.GetDirectoryName(plan.report);
            if (string.IsNullOrEmpty(updates)) throw new InvalidDataException("업데이트 결과를 저장할 위치가 올바르지 않습니다.");
            Directory.CreateDirectory(updates);
            backup = Path.Combine(updates, "backup-" + Guid.NewGuid().ToString("N"));
            if (IsWithin(plan.root, backup)) backup = Path.Combine(Path.GetTempPath(), "STEP-CAM-update-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(plan.root, backup);
            changed = true;
            WriteReport(plan, new { status = "applying", version = release.version, backup = backup });
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR")) &&
                Environment.GetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FAIL_INSTALL") == "1") {
                installStarted = true;
                File.WriteAllText(currentExe, "Simulated interrupted replacement");
                throw new IOException("업데이트 실패 복원 시험입니다.");
            }
            ProcessStartInfo install = new ProcessStartInfo(plan.installer,
                "/S" + (test ? " /TESTMODE" : "") + " /D=" + plan.root.TrimEnd(Path.DirectorySeparatorChar));
            install.UseShellExecute = false;
            install.CreateNoWindow = true;
            install.WorkingDirectory = Path.GetDirectoryName(plan.installer);
            using (Process process = Process.Start(install)) {
                installStarted = true;
                if (!process.WaitForExit(600000)) {
                    process.Kill();
                    process.WaitForExit(10000);
                    throw new IOException("업데이트 설치 시간이 초과되어 중단했습니다.");
                }
                if (process.ExitCode == 3) { installStarted = false; throw new UpdateBlockedException(); }
                if (process.ExitCode != 0) throw new IOException("업데이트 설치를 마치지 못했습니다. 다른 STEP CAM 창을 모두 종료하고 다시 시도하세요. ("
                    + process.ExitCode + ")");
            }
            if (new Version(FileVersionInfo.GetVersionInfo(currentExe).FileVersion) != target) {
                throw new InvalidDataException("설치된 버전이 업데이트 정보와 다릅니다.");
            }
            completed = true;
            if (TryDeleteDirectory(backup)) { backup = null; changed = false; }
            ProcessStartInfo restart = new ProcessStartInfo(currentExe,
                "--no-register-filetype" + (string.IsNullOrEmpty(plan.project) ? "" : " --project " + Quote(plan.project)));
            restart.UseShellExecute = false;
            restart.CreateNoWindow = true;
            restart.WorkingDirectory = plan.root;
            restart.EnvironmentVariables.Remove("STEP_CAM_UPDATE_TEST_CURRENT");
            if (!string.IsNullOrEmpty(plan.restartTestDirectory)) {
                Directory.CreateDirectory(plan.restartTestDirectory);
                restart.EnvironmentVariables["STEP_CAM_DESKTOP_TEST_DIR"] = plan.restartTestDirectory;
            }
            using (Process process = Process.Start(restart)) {
                WriteReport(plan, new { status = "ok", version = release.version, pid = process.Id });
            }
            string cacheDirectory = Path.GetDirectoryName(plan.installer);
            foreach (UpdatePart part in release.chunks) TryDelete(Path.Combine(cacheDirectory, Path.GetFileName(part.path)));
            TryDelete(plan.installer);
            TryDelete(plan.manifest);
            TryDelete(args[0]);
            UpdateCache.SweepLocked(updates, plan.root, true);
            return 0;
        } catch (Exception error) {
            string status = completed ? "restart_failed" : error is UpdateBlockedException ? "blocked" : "failed";
            string detail = "";
            if (changed && plan != null && !completed) {
                if (installStarted) {
                    try {
                        RestoreDirectory(plan.root, backup);
                        status = "rolled_back";
                        detail = "이전 버전으로 복원했습니다.";
                        changed = false;
                    } catch (Exception restore) {
                        status = "rollback_failed";
                        detail = "이전 버전 복원도 실패했습니다. 백업 위치: " + backup + "\n" + restore.Message;
                    }
                }
            }
            if (changed && !installStarted && !completed && TryDeleteDirectory(backup)) { backup = null; changed = false; }
            if (plan != null) WriteReport(plan, new { status = status, error = error.Message, detail = detail, backup = backup });
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR")))
                MessageBox.Show("업데이트를 완료하지 못했습니다.\n\n" + error.Message + "\n" + (detail != "" ? detail : completed ? "새 버전은 설치되었지만 다시 시작하지 못했습니다. STEP CAM을 직접 실행하세요." : installStarted ? "작업 파일은 삭제하지 않았습니다." : "기존 프로그램과 작업 파일은 변경하지 않았습니다."), "STEP CAM 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally { if (lease != null) lease.Dispose(); }
    }

    private static void WaitForFiles(string root) {
        string[] files = {"StepCam.exe", "StepCam.UpdateHost.exe", @"runtime\python.exe", @"runtime\pythonw.exe"};
        Stopwatch wait = Stopwatch.StartNew();
        while (true) {
            bool locked = false;
            foreach (string name in files) {
                string path = Path.Combine(root, name);
                if (!File.Exists(path)) continue;
                try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {} }
                catch (IOException error) {
                    int code = error.HResult & 0xffff;
                    if (code != 32 && code != 33) throw;
                    locked = true; break;
                }
            }
            if (!locked) return;
            if (wait.ElapsedMilliseconds >= 10000) throw new UpdateBlockedException();
            Thread.Sleep(250);
        }
    }

    private static void WaitForParent(UpdatePlan plan) {
        try {
            using (Process parent = Process.GetProcessById(plan.parentPid)) {
                if (parent.StartTime.ToUniversalTime().Ticks != plan.parentStarted) throw new InvalidDataException("업데이트할 실행 정보를 확인하지 못했습니다.");
                if (!parent.WaitForExit(30000)) throw new IOException("STEP CAM이 종료되지 않았습니다. 종료 후 다시 업데이트하세요.");
            }
        } catch (ArgumentException) {}
    }

    private static bool ResolveTestMode(string root) {
        string marker = Path.Combine(root, "install.marker");
        if (!File.Exists(marker)) return true;
        string[] lines = File.ReadAllLines(marker);
        if (lines.Length >= 2 && lines[1].Trim() == "1") return true;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\StepCam")) {
            if (key != null && Convert.ToString(key.GetValue("InstallLocation")).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return false;
        }
        throw new InvalidDataException("설치 위치 정보를 확인하지 못해 업데이트를 시작하지 않았습니다.");
    }

    private static void ValidateRoot(string root) {
        if (string.IsNullOrEmpty(root) || root.Length <= 3 || !Directory.Exists(root)) {
            throw new InvalidDataException("STEP CAM 설치 폴더를 확인하지 못했습니다.");
        }
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) {
            throw new InvalidDataException("연결된 폴더는 자동 업데이트할 수 없습니다.");
        }
    }

    private static bool IsWithin(string parent, string child) {
        string full = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(child).StartsWith(full, StringComparison.OrdinalIgnoreCase);
    }

    private static void CopyDirectory(string source, string destination) {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source)) {
            string output = Path.Combine(destination, Path.GetFileName(file));
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.Copy(file, output, true);
        }
        foreach (string directory in Directory.GetDirectories(source)) {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    private static void RestoreDirectory(string root, string backup) {
        if (string.IsNullOrEmpty(backup) || !Directory.Exists(backup)) throw new IOException("업데이트 백업을 찾지 못했습니다.");
        if (Directory.Exists(root) && (root.Length <= 3 || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidDataException("복원할 설치 폴더를 확인하지 못했습니다.");
        CopyDirectory(backup, root);
        TryDeleteDirectory(backup);
    }

    private static bool TryDeleteDirectory(string path) {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return true;
        try { Directory.Delete(path, true); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    private static void WriteReport(UpdatePlan plan, object data) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.report));
            File.WriteAllText(plan.report, UpdateProtocol.Json.Serialize(data), new UTF8Encoding(false));
        } catch {}
    }

    private static void TryDelete(string path) {
        try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    private static string Quote(string value) {
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') slashes++;
            else {
                if (ch == '"') quoted.Append('\\', slashes * 2 + 1); else quoted.Append('\\', slashes);
                quoted.Append(ch); slashes = 0;
            }
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    private sealed class UpdateBlockedException : IOException {
        internal UpdateBlockedException()
            : base("프로그램 파일이 아직 사용 중이어서 설치를 시작하지 않았습니다. "
                + "다른 STEP CAM 창을 종료한 뒤 업데이트를 다시 시도하세요.") {}
    }
}

/*
 * Runs as its own process to install a downloaded update from a JSON plan named by its single
 * argument. It first checks the install folder, manifest, installer and disk space, waits for the
 * app to exit, and takes the same cache lease UpdateCache uses in the report's folder. Next it
 * copies the install folder to a backup, runs the installer silently, confirms the new version,
 * restarts the app and clears the download cache. A failure after the installer started restores
 * the backup, and each outcome is written to the report file. Exit code 0 means success and 1
 * failure.
 */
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

/// <summary>
/// Deserialized from the plan file; root is the install folder, the report's folder is the updates
/// folder, and parentPid with parentStarted (UTC start ticks) identify the app process to wait for.
/// </summary>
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

/// <summary>
/// Returned by UpdateProtocol.Verify; version is the target, installer.installed_bytes sizes the
/// disk check, and chunks name the downloaded parts removed after success.
/// </summary>
internal sealed class UpdateRelease {
    public int schema;
    public string product;
    public string version;
    public string notes;
    public string published_utc;
    public UpdatePackage installer;
    public UpdatePart[] chunks;
}

internal class UpdateHost {
    [STAThread]
    private static int Main(string[] args) {
        UpdatePlan plan = null;
        string backup = null;
        FileStream lease = null;
        // changed means a backup exists, installStarted that the install folder may already be
        // altered, completed that the new version was confirmed; the catch block chooses rollback,
        // backup deletion and status from them.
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
            // An equal version is allowed, so reinstalling the same version works; only a
            // downgrade is refused.
            if (new Version(current.FileVersion) > target) throw new InvalidDataException("이전 버전으로는 자동 업데이트할 수 없습니다.");
            FileVersionInfo installer = FileVersionInfo.GetVersionInfo(plan.installer);
            if (installer.ProductName != "STEP CAM" || new Version(installer.FileVersion) != target) {
                throw new InvalidDataException("업데이트 설치 파일의 버전 또는 제품 정보가 일치하지 않습니다.");
            }
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(plan.root));
            // Room is needed for the backup and the new files: installed_bytes of 500 MiB needs
            // 500 × 2 + 100 = 1100 MiB free.
            if (drive.AvailableFreeSpace < release.installer.installed_bytes * 2 + 100L * 1024 * 1024) {
                throw new IOException("업데이트와 이전 버전 백업에 필요한 디스크 공간이 부족합니다.");
            }
            WaitForParent(plan);
            // Waits up to 10 s for a running Sweep; the lease is held until finally, so no sweep
            // runs during installation.
            lease = UpdateCache.Lease(Path.GetDirectoryName(plan.report), 10000);
            if (lease == null) throw new IOException("다른 업데이트 작업이 진행 중입니다. 잠시 후 다시 시도하세요.");
            bool test = ResolveTestMode(plan.root);
            WaitForFiles(plan.root);
            string updates = Path.GetDirectoryName(plan.report);
            if (string.IsNullOrEmpty(updates)) throw new InvalidDataException("업데이트 결과를 저장할 위치가 올바르지 않습니다.");
            Directory.CreateDirectory(updates);
            backup = Path.Combine(updates, "backup-" + Guid.NewGuid().ToString("N"));
            // With the updates folder inside the install folder the copy would descend into its
            // own destination, so the backup goes to the temp folder instead.
            if (IsWithin(plan.root, backup)) backup = Path.Combine(Path.GetTempPath(), "STEP-CAM-update-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(plan.root, backup);
            changed = true;
            // Written before the installer runs, so an interrupted update still leaves the backup
            // path on record.
            WriteReport(plan, new { status = "applying", version = release.version, backup = backup });
            // Test hook: with both variables set, the executable is overwritten and a failure
            // thrown, so the rollback path runs without a real installer.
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
                // After ten minutes (600000 ms) the installer is killed and, since installStarted
                // is set, the backup is restored.
                if (!process.WaitForExit(600000)) {
                    process.Kill();
                    process.WaitForExit(10000);
                    throw new IOException("업데이트 설치 시간이 초과되어 중단했습니다.");
                }
                // Exit code 3 clears installStarted: no rollback runs and the unused backup is
                // deleted as blocked.
                if (process.ExitCode == 3) { installStarted = false; throw new UpdateBlockedException(); }
                if (process.ExitCode != 0) throw new IOException("업데이트 설치를 마치지 못했습니다. 다른 STEP CAM 창을 모두 종료하고 다시 시도하세요. ("
                    + process.ExitCode + ")");
            }
            // Success is judged by the version now on disk, not only by the exit code.
            if (new Version(FileVersionInfo.GetVersionInfo(currentExe).FileVersion) != target) {
                throw new InvalidDataException("설치된 버전이 업데이트 정보와 다릅니다.");
            }
            completed = true;
            // A backup that cannot be deleted stays, and its path is reported if the restart
            // fails.
            if (TryDeleteDirectory(backup)) { backup = null; changed = false; }
            ProcessStartInfo restart = new ProcessStartInfo(currentExe,
                "--no-register-filetype" + (string.IsNullOrEmpty(plan.project) ? "" : " --project " + Quote(plan.project)));
            restart.UseShellExecute = false;
            restart.CreateNoWindow = true;
            restart.WorkingDirectory = plan.root;
            // The restarted app must not inherit the test version override; a restart test
            // directory, when given, is passed instead.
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
            // Called directly because this process already holds the lease; Sweep would find its
            // own lock file open and return busy.
            UpdateCache.SweepLocked(updates, plan.root, true);
            return 0;
        } catch (Exception error) {
            string status = completed ? "restart_failed" : error is UpdateBlockedException ? "blocked" : "failed";
            string detail = "";
            // Rollback needs a backup and a possibly touched install; if restoring fails the
            // backup stays and its path goes into the report and message.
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
            // If the installer never ran, the install folder is unchanged and the backup is
            // deleted.
            if (changed && !installStarted && !completed && TryDeleteDirectory(backup)) { backup = null; changed = false; }
            if (plan != null) WriteReport(plan, new { status = status, error = error.Message, detail = detail, backup = backup });
            // Skipped in automated checks so they never block on a dialog.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR")))
                MessageBox.Show("업데이트를 완료하지 못했습니다.\n\n" + error.Message + "\n" + (detail != "" ? detail : completed ? "새 버전은 설치되었지만 다시 시작하지 못했습니다. STEP CAM을 직접 실행하세요." : installStarted ? "작업 파일은 삭제하지 않았습니다." : "기존 프로그램과 작업 파일은 변경하지 않았습니다."), "STEP CAM 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally { if (lease != null) lease.Dispose(); }
    }

    /// <summary>
    /// Opens each present file exclusively; Win32 error 32 or 33 (sharing or lock violation) in the
    /// low word of HResult means it is still in use, other errors propagate. Polls every 250 ms and
    /// gives up after 10 s with UpdateBlockedException.
    /// </summary>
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

    /// <summary>
    /// A vanished parent id throws ArgumentException and counts as exited; the same id with another
    /// start time is a reused id and aborts the update.
    /// </summary>
    private static void WaitForParent(UpdatePlan plan) {
        try {
            using (Process parent = Process.GetProcessById(plan.parentPid)) {
                if (parent.StartTime.ToUniversalTime().Ticks != plan.parentStarted) throw new InvalidDataException("업데이트할 실행 정보를 확인하지 못했습니다.");
                if (!parent.WaitForExit(30000)) throw new IOException("STEP CAM이 종료되지 않았습니다. 종료 후 다시 업데이트하세요.");
            }
        } catch (ArgumentException) {}
    }

    /// <summary>
    /// A missing marker or a second line of 1 means a test install; otherwise the per-user
    /// uninstall key must name this folder as InstallLocation, and any other case aborts.
    /// </summary>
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

    /// <summary>
    /// The parent gets a trailing separator first, so C:\App contains C:\App\x but not C:\AppData.
    /// </summary>
    private static bool IsWithin(string parent, string child) {
        string full = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(child).StartsWith(full, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overwrites same-named files and skips linked files and folders; files only in the
    /// destination are left in place.
    /// </summary>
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

    /// <summary>
    /// Refuses a missing backup and a drive-root or linked install folder, copies the backup over
    /// the install, then tries to remove the backup.
    /// </summary>
    private static void RestoreDirectory(string root, string backup) {
        if (string.IsNullOrEmpty(backup) || !Directory.Exists(backup)) throw new IOException("업데이트 백업을 찾지 못했습니다.");
        if (Directory.Exists(root) && (root.Length <= 3 || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidDataException("복원할 설치 폴더를 확인하지 못했습니다.");
        CopyDirectory(backup, root);
        TryDeleteDirectory(backup);
    }

    /// <summary>
    /// A null, empty or missing path counts as deleted.
    /// </summary>
    private static bool TryDeleteDirectory(string path) {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return true;
        try { Directory.Delete(path, true); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Errors are swallowed so a failed report never replaces the update's own outcome.
    /// </summary>
    private static void WriteReport(UpdatePlan plan, object data) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.report));
            File.WriteAllText(plan.report, UpdateProtocol.Json.Serialize(data), new UTF8Encoding(false));
        } catch {}
    }

    private static void TryDelete(string path) {
        try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Backslashes before a quote are doubled plus one to escape it, and trailing ones are doubled
    /// before the closing quote, so C:\My Files\ becomes "C:\My Files\\".
    /// </summary>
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

    /// <summary>
    /// Derives from IOException; the catch block reports it as blocked.
    /// </summary>
    private sealed class UpdateBlockedException : IOException {
        internal UpdateBlockedException()
            : base("프로그램 파일이 아직 사용 중이어서 설치를 시작하지 않았습니다. "
                + "다른 STEP CAM 창을 종료한 뒤 업데이트를 다시 시도하세요.") {}
    }
}

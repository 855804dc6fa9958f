/*
 * Tests the sweep of host's UpdateCache against a real folder tree. Each test gets
 * install/StepCam.exe copied from out/ and a state/updates/apply-result.json recording a
 * successful update to the version read from that exe; Update and Backup then fill folders under
 * updates. Sweep takes the updates folder, the install folder and whether to delete, and the tests
 * check what is left on disk along with the returned status, file count and retained notes.
 */
extern alias host;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using Cache = host::UpdateCache;

public class UpdateCacheTests {
    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share this folder.
    /// </summary>
    private readonly string temp = Support.TempDirectory();
    private readonly string install, updates;
    /// <summary>
    /// 64 characters, the length of a hex SHA-256, to give a chunk file its usual name shape.
    /// </summary>
    private static readonly string Hash = new string('a', 64);

    public UpdateCacheTests() {
        install = Path.Combine(temp, "install");
        updates = Path.Combine(temp, "state", "updates");
        Directory.CreateDirectory(install);
        File.Copy(Path.Combine(Support.Out, "StepCam.exe"), Path.Combine(install, "StepCam.exe"));
        string version = FileVersionInfo.GetVersionInfo(Path.Combine(install, "StepCam.exe")).FileVersion;
        Support.Write(Path.Combine(updates, "apply-result.json"), "{\"status\":\"ok\",\"version\":\"" + version.Substring(0, version.LastIndexOf('.')) + "\"}");
    }

    private string Update(string name, params string[] files) {
        string folder = Path.Combine(updates, name);
        // Each file's text is its own relative name; names with a slash, such as web/index.html,
        // create subfolders.
        foreach (string file in files) Support.Write(Path.Combine(folder, file), file);
        return folder;
    }

    private string Backup(params string[] files) {
        string folder = Update("backup-" + Guid.NewGuid().ToString("N"), files);
        // The marker text and a copy of the installed exe make the folder read as a backup of this
        // install.
        Support.Write(Path.Combine(folder, "install.marker"), "STEP CAM installer v1\n0\n0.9.0\n");
        File.Copy(Path.Combine(install, "StepCam.exe"), Path.Combine(folder, "StepCam.exe"));
        return folder;
    }

    [Fact]
    public void Sweep_removes_finished_updates_and_backups_and_keeps_the_rest() {
        string finished = Update("0.9.0", "release.json", "STEP_CAM_Update.exe", "0001-" + Hash + ".part");
        string mixed = Update("0.9.1", "release.json", "notes.txt");
        string newer = Update("9.0.0", "STEP_CAM_Update.exe");
        string backup = Backup("app.py", "web/index.html");
        string other = Update("mine", "release.json");

        var result = Cache.Sweep(updates, install, true);

        Assert.Equal("ok", result.status);
        Assert.False(Directory.Exists(finished));
        Assert.False(Directory.Exists(backup));
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(mixed).Select(Path.GetFileName));
        Assert.Contains("0.9.1/notes.txt: preserved", result.retained);
        Assert.True(File.Exists(Path.Combine(newer, "STEP_CAM_Update.exe")));
        Assert.True(File.Exists(Path.Combine(other, "release.json")));
        // 8 counts the three files in 0.9.0, release.json from 0.9.1, and the backup's app.py,
        // web/index.html, install.marker and StepCam.exe; notes.txt and the kept folders are not
        // counted.
        Assert.Equal(8, result.files);
        Assert.Contains("\"status\":\"ok\"", File.ReadAllText(Path.Combine(updates, "cleanup-result.json")));
    }

    [Fact]
    public void A_preview_counts_without_deleting() {
        string finished = Update("0.9.0", "release.json");
        // Passing false previews: the count is reported, but no file is deleted and no
        // cleanup-result.json is written.
        var result = Cache.Sweep(updates, install, false);
        Assert.Equal("preview", result.status);
        Assert.Equal(1, result.files);
        Assert.True(File.Exists(Path.Combine(finished, "release.json")));
        Assert.False(File.Exists(Path.Combine(updates, "cleanup-result.json")));
    }

    [Fact]
    public void Nothing_is_swept_unless_the_last_update_of_this_version_succeeded() {
        string finished = Update("0.9.0", "release.json");
        // Three skip cases follow: a rolled-back last update, a success recorded for a version
        // other than the installed exe's, and an updates folder given as the install folder
        // itself.
        Support.Write(Path.Combine(updates, "apply-result.json"), "{\"status\":\"rolled_back\",\"version\":\"1.0.0\"}");
        Assert.Equal("skipped", Cache.Sweep(updates, install, true).status);
        Support.Write(Path.Combine(updates, "apply-result.json"), "{\"status\":\"ok\",\"version\":\"0.9.0\"}");
        Assert.Equal("skipped", Cache.Sweep(updates, install, true).status);
        Assert.Equal("skipped", Cache.Sweep(install, install, true).status);
        Assert.True(File.Exists(Path.Combine(finished, "release.json")));
    }

    [Fact]
    public void Backups_with_user_data_or_unknown_files_and_active_plans_are_kept() {
        string project = Backup("app.py", "part.stepcam");
        string unknown = Backup("app.py", "letter.txt");
        var self = Process.GetCurrentProcess();
        string active = Update("0.9.0", "release.json");
        // The plan names this test process and its start time in UTC ticks, so its parent is a
        // running process and the plan counts as active.
        Support.Write(Path.Combine(active, "apply.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
            root = install, installer = Path.Combine(active, "STEP_CAM_Update.exe"), parentPid = self.Id, parentStarted = self.StartTime.ToUniversalTime().Ticks }));

        var result = Cache.Sweep(updates, install, true);

        Assert.True(File.Exists(Path.Combine(project, "part.stepcam")));
        Assert.True(File.Exists(Path.Combine(unknown, "letter.txt")));
        Assert.True(File.Exists(Path.Combine(active, "release.json")));
        Assert.Contains("0.9.0: active or unrecognized", result.retained);
        // Both backups are kept, one for the .stepcam project and one for the unknown letter.txt.
        Assert.Equal(2, result.retained.Count(r => r.EndsWith(": recovery or user data preserved")));
    }

    [Fact]
    public void A_held_cache_lease_makes_the_sweep_busy() {
        // A sweep reports busy while the lease is held, until the using block disposes it.
        using (Cache.Lease(updates, 0)) Assert.Equal("busy", Cache.Sweep(updates, install, true).status);
    }
}

/*
 * Tests the update host both as a program and through host's UpdateProtocol. The end-to-end tests
 * write an apply.json plan and run StepCam.UpdateHost.exe on it under Mono with
 * STEP_CAM_DESKTOP_TEST_DIR set to the test folder. They then read the status the host writes to
 * the plan's report file. The other tests call Verify and VersionOf directly, and Envelope builds
 * the manifest shape both paths read: a JSON object with a base64 payload and a base64 signature.
 */
extern alias host;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
using Protocol = host::UpdateProtocol;

public class UpdateHostTests {
    private static string Envelope(string payload, byte[] signature) {
        return new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
            { "payload", Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) },
            { "signature", Convert.ToBase64String(signature) }
        });
    }

    // No release can be signed here without the product's key: a plan whose manifest is not
    // validly signed must end as failed and leave the installation as it was.
    [Fact]
    public void A_plan_with_an_unsigned_manifest_writes_failed_and_changes_nothing() {
        string temp = Support.TempDirectory();
        string root = Path.Combine(temp, "install");
        File.Copy(Path.Combine(Support.Out, "StepCam.exe"), Path.Combine(Directory.CreateDirectory(root).FullName, "StepCam.exe"));
        string folder = Path.Combine(temp, "state", "updates", "1.2.3");
        string installer = Support.Write(Path.Combine(folder, "STEP_CAM_Update.exe"), "installer bytes");
        // Everything but the signature agrees: size 15 is the length of "installer bytes", and the
        // single chunk repeats that hash and size, leaving the signature as what the run must
        // reject.
        string release = "{\"schema\":1,\"product\":\"step-cam\",\"version\":\"1.2.3\",\"installer\":{\"sha256\":\"" + Support.Sha256("installer bytes") +
            "\",\"size\":15,\"installed_bytes\":1000},\"chunks\":[{\"path\":\"/releases/1.2.3/0001.part\",\"size\":15,\"sha256\":\"" + Support.Sha256("installer bytes") + "\"}]}";
        // The signature is all zero bytes, not one made with the product's key.
        string manifest = Support.Write(Path.Combine(folder, "release.json"), Envelope(release, new byte[384]));
        string report = Path.Combine(temp, "state", "updates", "apply-result.json");
        string plan = Support.Write(Path.Combine(folder, "apply.json"), new JavaScriptSerializer().Serialize(new {
            root = root, installer = installer, manifest = manifest, project = (string)null, report = report, parentPid = 0, parentStarted = 0L
        }));
        // Every entry under temp, sorted, to compare with the tree after the run.
        var before = Directory.GetFileSystemEntries(temp, "*", SearchOption.AllDirectories).OrderBy(p => p).ToArray();

        int exit = Support.RunProgram("StepCam.UpdateHost.exe", "\"" + plan + "\"",
            new Dictionary<string, string> { { "STEP_CAM_DESKTOP_TEST_DIR", temp } });

        // Exit code 1, then a failed report with no backup taken.
        Assert.Equal(1, exit);
        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        Assert.Equal("failed", result["status"]);
        Assert.Equal("공식 업데이트 서명을 확인하지 못했습니다.", result["error"]);
        Assert.Null(result["backup"]);
        // The report is the one entry allowed to appear; every other file must be as before.
        var after = Directory.GetFileSystemEntries(temp, "*", SearchOption.AllDirectories).Where(p => p != report).OrderBy(p => p).ToArray();
        Assert.Equal(before, after);
    }

    [Fact]
    public void Verify_rejects_an_envelope_of_the_wrong_size_or_signature() {
        Assert.Throws<InvalidDataException>(() => Protocol.Verify(""));
        // 256 KiB plus one character, that is 262145, one past the largest size the test lets
        // Verify accept.
        Assert.Throws<InvalidDataException>(() => Protocol.Verify(new string(' ', 256 * 1024 + 1)));
        // Right size and shape but a zero signature, so the error must come from the signature
        // check.
        var error = Assert.Throws<InvalidDataException>(() => Protocol.Verify(Envelope("{\"schema\":1}", new byte[384])));
        Assert.Contains("서명", error.Message);
    }

    [Fact]
    public void VersionOf_takes_three_parts_only() {
        // Three parts give a four-part Version ending in 0. Each text below must throw: null, two
        // or four parts, a prefix, a five-digit part and trailing space.
        Assert.Equal(new Version(1, 20, 300, 0), Protocol.VersionOf("1.20.300"));
        foreach (string text in new[] { null, "1.2", "1.2.3.4", "v1.2.3", "12345.0.0", "1.2.3 " })
            Assert.Throws<InvalidDataException>(() => Protocol.VersionOf(text));
    }

    [Fact]
    public void A_plan_without_its_file_or_with_a_missing_root_ends_failed() {
        string temp = Support.TempDirectory();
        var quiet = new Dictionary<string, string> { { "STEP_CAM_DESKTOP_TEST_DIR", temp } };
        // With no plan argument the host exits with code 1.
        Assert.Equal(1, Support.RunProgram("StepCam.UpdateHost.exe", "", quiet));
        string report = Path.Combine(temp, "updates", "apply-result.json");
        // The plan names a root that does not exist; its report goes under temp/updates.
        string plan = Support.Write(Path.Combine(temp, "apply.json"), new JavaScriptSerializer().Serialize(new {
            root = Path.Combine(temp, "missing"), installer = "x", manifest = "y", report = report }));
        Assert.Equal(1, Support.RunProgram("StepCam.UpdateHost.exe", "\"" + plan + "\"", quiet));
        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        Assert.Equal("failed", result["status"]);
        Assert.Equal("STEP CAM 설치 폴더를 확인하지 못했습니다.", result["error"]);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

// Probes and evidence of the automated check mode (STEP_CAM_DESKTOP_TEST_DIR).
internal static class AppIdentity {
    // True when any of the named probe files lies in the test folder.
    internal static bool OptionalTestProbe(string testDirectory, params string[] names) {
        return !string.IsNullOrEmpty(testDirectory) && names.Any(name => File.Exists(Path.Combine(testDirectory, name)));
    }

    // The screenshots the run has taken, by name.
    internal static string[] SimulationVisualCoverage(string testDirectory) {
        return Directory.Exists(testDirectory)
            ? Directory.GetFiles(testDirectory, "*.png", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray()
            : new string[0];
    }

    internal static string RequiredClipPreviewEvidence() {
        return "results/clip-preview.json";
    }

    internal static string RequiredVCarveEvidence() {
        return "results/vcarve-export.json";
    }
}

internal static class ExternalTestProof {
    // Evidence text as it is recorded: never null.
    internal static string Text(string value) {
        return value ?? "";
    }

    // Makes the evidence folder and removes what an interrupted Write of prefix+name left behind.
    internal static void Clean(string root, string prefix, string name) {
        Directory.CreateDirectory(root);
        foreach (string file in Directory.GetFiles(root, prefix + name + "*.tmp")) File.Delete(file);
    }

    internal static string Read(string path) {
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
    }

    internal static bool ExpectedSignature() {
        return Receipt.SwitchIsSet("--expect-update-signature");
    }

    internal static bool IsRecord(Dictionary<string, object> evidence) {
        return evidence != null && evidence.Count > 0;
    }

    internal static void Write(string path, string text) {
        string temp = path + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    internal static string[] ComparisonSurfaces() {
        return new[] { "results/surface-ui.json" };
    }

    internal static string[] ListDirectory(string path) {
        return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray() : new string[0];
    }

    internal static object Json(string path) {
        string text = Read(path);
        if (text == "") return null;
        try { return new JavaScriptSerializer().DeserializeObject(text); } catch (ArgumentException) { return text; }
    }

    // A rejected run ends the process with exit code 1 and names its evidence on standard error.
    internal static void Reject(string message, string evidence) {
        Console.Error.WriteLine(message + " · " + evidence);
        Environment.ExitCode = 1;
    }
}

/*
 * Small helpers for the desktop app. One ends the engine process, and another keeps the page
 * language and guide setting as one-line files in the state folder. Others build file dialogs,
 * open saved NC files, normalize paths, quote command-line arguments and check command-line
 * switches. STEP_CAM_DESKTOP_TEST_DIR steers dialogs and NC opening toward automated checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Owns the engine process: Dispose ends it if it still runs.
internal sealed class BackendJob : IDisposable {
    private readonly Process process;

    internal BackendJob(Process process) {
        this.process = process;
    }

    /// <summary>
    /// Gives the engine's id while it runs, and an empty array once it exited or when no process is
    /// associated.
    /// </summary>
    internal int[] ProcessIds() {
        try { return process.HasExited ? new int[0] : new[] { process.Id }; }
        catch (InvalidOperationException) { return new int[0]; }
    }

    /// <summary>
    /// Kills a running engine and waits up to 5 s; a process that exits meanwhile or a refused kill
    /// is swallowed so disposal never throws.
    /// </summary>
    public void Dispose() {
        try {
            if (!process.HasExited) {
                process.Kill();
                process.WaitForExit(5000);
            }
        } catch (InvalidOperationException) {
        } catch (System.ComponentModel.Win32Exception) {
        }
    }
}

// The page language (ko or en) and whether the user guide stays hidden at start, kept under the state folder.
internal static class LanguagePreferences {
    /// <summary>
    /// Any content other than en, and a missing or unreadable file, gives ko.
    /// </summary>
    internal static string Read(string state) {
        try {
            string value = File.ReadAllText(Path.Combine(state, "language.txt")).Trim();
            return value == "en" ? "en" : "ko";
        } catch (IOException) { return "ko"; } catch (UnauthorizedAccessException) { return "ko"; }
    }

    /// <summary>
    /// Unknown codes are rejected without writing and return false.
    /// </summary>
    internal static bool Save(string state, string language) {
        return (language == "ko" || language == "en") && Write(state, "language.txt", language);
    }

    /// <summary>
    /// Only a file containing 1 hides the guide; missing or unreadable means shown.
    /// </summary>
    internal static bool ManualHidden(string state) {
        try { return File.ReadAllText(Path.Combine(state, "manual-hidden.txt")).Trim() == "1"; }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    internal static bool SaveManualHidden(string state, bool hidden) {
        return Write(state, "manual-hidden.txt", hidden ? "1" : "0");
    }

    /// <summary>
    /// Creates the state folder if needed and writes UTF-8 without a byte order mark; file errors
    /// return false instead of throwing.
    /// </summary>
    private static bool Write(string state, string name, string value) {
        try {
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, name), value, new UTF8Encoding(false));
            return true;
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
}

internal static class ProjectFileDialogs {
    // In an automated check the dialogs start in the test folder.
    private static string TestDirectory { get { return Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR"); } }

    internal static OpenFileDialog Open(bool hasProject, bool english) {
        var dialog = new OpenFileDialog {
            Title = english ? (hasProject ? "Open another project" : "Open project") : (hasProject ? "다른 작업 파일 열기" : "작업 파일 열기"),
            Filter = english ? "STEP CAM project (*.stepcam)|*.stepcam|All files (*.*)|*.*" : "STEP CAM 작업 파일 (*.stepcam)|*.stepcam|모든 파일 (*.*)|*.*",
            CheckFileExists = true
        };
        if (!string.IsNullOrEmpty(TestDirectory)) dialog.InitialDirectory = TestDirectory;
        return dialog;
    }

    /// <summary>
    /// The filter follows the file's extension, so part.nc gives *.nc|*.nc and a name without one
    /// gets all files; a null title falls back to Save in the chosen language.
    /// </summary>
    internal static SaveFileDialog Save(string filename, string title, bool english) {
        string extension = Path.GetExtension(filename).TrimStart('.');
        var dialog = new SaveFileDialog {
            FileName = filename,
            Title = title ?? (english ? "Save" : "저장"),
            Filter = string.IsNullOrEmpty(extension) ? (english ? "All files (*.*)|*.*" : "모든 파일 (*.*)|*.*") : "*." + extension + "|*." + extension,
            OverwritePrompt = true
        };
        if (!string.IsNullOrEmpty(TestDirectory)) dialog.InitialDirectory = TestDirectory;
        return dialog;
    }
}

internal static class SavedNcFile {
    // Opens a saved NC file with its associated program, or with editor when one is named. In an
    // automated check the proof records the file instead of starting a program.
    internal static void Open(string path, Action<string> proof, string editor) {
        if (!File.Exists(path)) throw new FileNotFoundException("저장한 NC 파일을 찾지 못했습니다.", path);
        if (proof != null) {
            proof(path);
            return;
        }
        // Without an editor the path is shell-executed so its file association picks the program;
        // with one, the editor gets the quoted path. Only the Process object is disposed; the
        // program keeps running.
        using (Process.Start(new ProcessStartInfo(editor ?? path, editor == null ? "" : Splash.Quote(path)) { UseShellExecute = editor == null })) { }
    }
}

internal static class LocalPath {
    /// <summary>
    /// Expands variables, trims and makes the path absolute, then drops a trailing separator except
    /// on a root, so C:\ stays C:\ while C:\Work\ becomes C:\Work.
    /// </summary>
    internal static string Normalize(string path) {
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
        return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
    }
}

internal static class Splash {
    // One command-line argument, quoted for the Windows argument parser.
    internal static string Quote(string value) {
        var quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') { slashes++; continue; }
            // n backslashes become 2n+1 before a quote and stay n before any other character;
            // trailing ones are doubled before the closing quote, so C:\Dir\ becomes "C:\Dir\\".
            quoted.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }
}

internal static class Receipt {
    /// <summary>
    /// Skips the program path and matches whole arguments case-insensitively, so --Foo matches
    /// --foo but --foo=1 does not.
    /// </summary>
    internal static bool SwitchIsSet(string name) {
        return Environment.GetCommandLineArgs().Skip(1).Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}

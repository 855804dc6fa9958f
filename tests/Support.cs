/*
 * Locates the built programs in out/ and gives tests throwaway folders, files and processes around
 * them. Each temporary folder is recorded in one static list, including the install copies CopyOut
 * makes, and a ProcessExit handler deletes those folders at the end of the run. RunProgram starts
 * an out/ program under Mono and turns an overlong run into a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Where the built programs lie, temporary folders, and running a program as its user would.
internal static class Support {
    /// <summary>
    /// Two levels up from the assembly's folder: an assembly in /repo/tests/bin gives
    /// /repo/tests/bin/../../out, which GetFullPath turns into /repo/out.
    /// </summary>
    internal static readonly string Out = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Support).Assembly.Location), "..", "..", "out"));

    private static readonly List<string> temporary = new List<string>();

    static Support() {
        AppDomain.CurrentDomain.ProcessExit += delegate {
            // IO and access errors are ignored per folder, so one locked folder does not stop the
            // others from being deleted.
            foreach (string path in temporary) try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    internal static string TempDirectory() {
        // The "N" form is 32 hex digits without hyphens, so each call gets a fresh name under the
        // system temp folder.
        string path = Path.Combine(Path.GetTempPath(), "stepcam-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        temporary.Add(path);
        return path;
    }

    internal static string Write(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Parent folders are made first; the encoding writes no byte-order mark, so readers see
        // the text from its first byte.
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    internal static string Sha256(string text) {
        // BitConverter gives upper-case pairs like "AB-CD"; dropping hyphens and lower-casing
        // yields the 64-character lower-case hex digest.
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    // A copy of out/ to change, as an install folder of its own.
    internal static string CopyOut() {
        string install = TempDirectory();
        foreach (string file in Directory.GetFiles(Out, "*", SearchOption.AllDirectories)) {
            // Cutting Out and its separator leaves the path relative to out/: /repo/out/runtime/x
            // becomes runtime/x inside the new folder.
            string copy = Path.Combine(install, file.Substring(Out.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        return install;
    }

    // Runs out/<program> under Mono and returns its exit code; fails the test when it outlives the timeout.
    internal static int RunProgram(string program, string arguments, IDictionary<string, string> environment = null, int timeout = 60000) {
        // Only the program path is quoted; callers quote any paths inside arguments themselves.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, program) + "\" " + arguments) { UseShellExecute = false };
        if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        using (var process = Process.Start(start)) {
            if (!process.WaitForExit(timeout)) {
                // Killed first so a hung program does not keep running after the failed test.
                process.Kill();
                throw new TimeoutException(program + " did not finish");
            }
            return process.ExitCode;
        }
    }
}

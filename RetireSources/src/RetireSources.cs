/*
 * Deletes listed Python files from a package folder, but only those whose SHA-256 digest matches
 * the recorded value. Main acts only when the folder holds an install marker whose text begins
 * with the expected installer prefix; otherwise it touches nothing and returns 0. Exit codes are 0
 * when done or skipped, 2 for a wrong argument count or a bad table entry, and 3 for an I/O or
 * access failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Maps each bare file name to the lowercase hex SHA-256 digest that marks that file as removable.
/// </summary>
internal static class RetiredSourceHashes {
    internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>() {
        { "access_guard.py", "498b55e282cac126ea216fbd8556d586b0a14a84e3aea9ec42bee95e32d60a6e" },
        { "app.py", "beb51c5b979f80e1da456926f23b0d0be959736216fa1123f74935c00caa3334" },
        { "appearance_preferences.py", "1eee26e06251ed99551df4ecdb8637563254e7e76be2b121bd9d5b741c0b4478" },
        { "calculation.py", "a0a425b43165dfcee2bab260c0b718ad3927d89361009c2fa67d61ac5dda3fdb" },
        { "cam.py", "2328c2bad9cc386aee31a7c61e96d4aabc0333483525d9307cfff6be21d7d600" },
        { "file_association.py", "ad7563fdc35b913f10463eda7292abc2acd2937647f68117570faffa8cbcffa1" },
        { "geometry_edit.py", "7c44b31ab3eb3397599f5399a5f56d7c28e01f75c2577f9630d56f2babdc1db6" },
        { "path_extension.py", "f03efb2b41e2c7fd15f99f8fbb3c5eeac1c9f9ff94ceb8985ee268c1250f19dc" },
        { "project_file.py", "9a76d56e7bd9788c7555876a2d89e5de9eb17c7caa7efc49ec47350f40077352" },
        { "rough_region.py", "cffe5df012437893d5f7f256b31953d165992bec5bc41644108d11bb09e2f801" },
        { "startup_ui.py", "762b7bf64baf39a678fe78c656a6d9f195eca3d55ed5d195df5d9215f837b094" },
        { "waterline.py", "360acd45babd8c90978b5fa8e0fcdab2688a92afd1ea175ca940291cc3ce0bec" }
    };
}

internal class RetireSources {
    private static int Main(string[] args) {
        try {
            if (args.Length != 1) {
                return 2;
            }
            // GetFullPath resolves a relative argument against the current directory.
            string packageRoot = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            string marker = Path.Combine(packageRoot, "install.marker");
            if (!File.Exists(marker)
                || !File.ReadAllText(marker).StartsWith("STEP CAM installer v1")) {
                return 0;
            }
            foreach (KeyValuePair<string, string> item in RetiredSourceHashes.Values) {
                // Each key must be a bare name ending in ".py", so Combine stays inside the
                // package folder; this check runs per entry, so files matched earlier are already
                // deleted when a bad entry returns 2.
                if (Path.GetFileName(item.Key) != item.Key
                    || !item.Key.EndsWith(".py", StringComparison.Ordinal)) {
                    return 2;
                }
                string path = Path.Combine(packageRoot, item.Key);
                // Missing files and reparse points such as links are skipped, so nothing is hashed
                // or deleted through a link.
                if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                    continue;
                }
                string actual;
                using (FileStream stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    using (SHA256 hash = SHA256.Create()) {
                        // BitConverter yields dash-separated uppercase pairs; stripping dashes and
                        // lowercasing gives the 64-character form stored in the table.
                        actual = BitConverter.ToString(hash.ComputeHash(stream))
                            .Replace("-", "").ToLowerInvariant();
                    }
                }
                // Remove only the historical STEP CAM bytes. Never delete by
                // filename alone, because a user's own script can share it.
                if (actual == item.Value) {
                    File.Delete(path);
                }
            }
            return 0;
        } catch (IOException) {
            return 3;
        } catch (UnauthorizedAccessException) {
            return 3;
        }
    }
}

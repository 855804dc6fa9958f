/*
 * Runs RetireSources in process by calling its private static Main through reflection and reading
 * its exit code, and once as a separate program. Each test adds its own name to the shared
 * RetiredSourceHashes.Values table and removes it in finally, so other tests never see it. The
 * tests expect 0 after a normal run and 2 for a bad call, and expect deletion only of listed files
 * whose hash matches, and only when install.marker carries the installer's line.
 */
extern alias retire;
using System.IO;
using System.Reflection;
using Xunit;
using Hashes = retire::RetiredSourceHashes;

public class RetireSourcesTests {
    private static int Main(params string[] args) {
        var main = typeof(retire::RetireSources).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The whole args array is passed as the one parameter Main takes, hence the wrapping
        // object array.
        return (int)main.Invoke(null, new object[] { args });
    }

    // The shipped list names historical bytes that no test can make; one more listed file stands in for them.
    private static string WithRetiredFile(string root, string name, string text) {
        // The table maps a file name to the SHA-256 of its text, so the file written next matches
        // its entry.
        Hashes.Values[name] = Support.Sha256(text);
        return Support.Write(Path.Combine(root, name), text);
    }

    [Fact]
    public void Deletes_listed_sources_whose_hash_matches_and_keeps_the_users_own() {
        string root = Support.TempDirectory();
        Support.Write(Path.Combine(root, "install.marker"), "STEP CAM installer v1\n0\n1.0.0\n");
        try {
            string retired = WithRetiredFile(root, "retired_module.py", "print('old')\n");
            string own = Support.Write(Path.Combine(root, "app.py"), "print('my own app')\n");
            Assert.Equal(0, Main(root));
            Assert.False(File.Exists(retired));
            Assert.True(File.Exists(own));
        } finally { Hashes.Values.Remove("retired_module.py"); }
    }

    [Fact]
    public void Without_the_installer_marker_nothing_is_deleted() {
        string root = Support.TempDirectory();
        try {
            string retired = WithRetiredFile(root, "retired_module.py", "print('old')\n");
            // Runs once with no marker and once with a foreign one; the listed file survives both.
            Assert.Equal(0, Main(root));
            Support.Write(Path.Combine(root, "install.marker"), "other installer\n");
            Assert.Equal(0, Main(root));
            Assert.True(File.Exists(retired));
        } finally { Hashes.Values.Remove("retired_module.py"); }
    }

    [Fact]
    public void A_listed_name_that_is_not_a_plain_python_file_is_a_bad_call() {
        string root = Support.TempDirectory();
        Support.Write(Path.Combine(root, "install.marker"), "STEP CAM installer v1\n");
        // A name that climbs out of the root is refused as a bad call with exit code 2.
        Hashes.Values["../escape.py"] = Support.Sha256("x");
        try { Assert.Equal(2, Main(root)); }
        finally { Hashes.Values.Remove("../escape.py"); }
    }

    [Fact]
    public void The_program_takes_exactly_one_package_root() {
        string root = Support.TempDirectory();
        Support.Write(Path.Combine(root, "install.marker"), "STEP CAM installer v1\n");
        string own = Support.Write(Path.Combine(root, "app.py"), "print('my own app')\n");
        // No argument and two arguments both give 2; only one root runs, and app.py survives it as
        // an unlisted file.
        Assert.Equal(2, Support.RunProgram("RetireSources.exe", ""));
        Assert.Equal(2, Support.RunProgram("RetireSources.exe", "\"" + root + "\" extra"));
        Assert.Equal(0, Support.RunProgram("RetireSources.exe", "\"" + root + "\""));
        Assert.True(File.Exists(own));
    }
}

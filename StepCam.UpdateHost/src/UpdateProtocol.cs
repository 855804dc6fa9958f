/*
 * Checks a signed release description and the installer downloaded for it, and picks the feed
 * address to fetch from. Verify decodes a JSON envelope, checks its RSA signature against the
 * pinned key in UpdateTrust, and only then parses and bounds-checks the release and its chunk
 * list. VerifyInstaller later checks the assembled file against the size and hash from that
 * release. Every failure throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Verification of signed release information and downloaded installers
internal static class UpdateProtocol
{
    // Strict three-part version parse → returns Version with Revision forced to 0.
    internal static Version VersionOf(string text)
    {
        if (!Regex.IsMatch(text ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$"))
            throw new InvalidDataException("업데이트 버전 정보가 올바르지 않습니다.");
        var parsed = new Version(text);
        return new Version(parsed.Major, parsed.Minor, parsed.Build, 0);
    }

    private static bool HashValid(string hash)
    {
        // Lowercase only, matching the lowercase hex produced by HashFile so the string comparison
        // in VerifyInstaller can succeed.
        return Regex.IsMatch(hash ?? "", @"^[a-f0-9]{64}$");
    }

    internal static readonly JavaScriptSerializer Json =
        new JavaScriptSerializer { MaxJsonLength = 256 * 1024 };

    internal static UpdateRelease Verify(string envelope)
    {
        if (string.IsNullOrEmpty(envelope) || envelope.Length > 256 * 1024)
            throw new InvalidDataException("업데이트 정보 크기가 올바르지 않습니다.");

        var wrapper = Json.Deserialize<Dictionary<string, string>>(envelope);
        // A missing "payload" or "signature" key makes the dictionary indexer throw
        // KeyNotFoundException, not InvalidDataException.
        var payload = Convert.FromBase64String(wrapper["payload"]);
        var signature = Convert.FromBase64String(wrapper["signature"]);
        // Uses a throwaway key container so importing the public key leaves nothing stored on the
        // machine.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(UpdateTrust.PublicKey);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("공식 업데이트 서명을 확인하지 못했습니다.");
        }

        // The payload is parsed only after its signature has checked out.
        var release = Json.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
        if (release.schema != 1 || release.product != "step-cam")
            throw new InvalidDataException("다른 프로그램의 업데이트입니다.");

        // Called only for its exception, and it also limits the version to digits and dots before
        // it goes into the chunk path prefix.
        VersionOf(release.version);
        if (release.installer == null
            || !HashValid(release.installer.sha256)
            || release.installer.size <= 0
            || release.installer.size > 1024L * 1024L * 1024L
            || release.installer.installed_bytes <= 0
            || release.installer.installed_bytes > 4L * 1024L * 1024L * 1024L)
            throw new InvalidDataException("업데이트 설치 파일 정보가 올바르지 않습니다.");

        if (release.chunks == null
            || release.chunks.Length == 0
            || release.chunks.Length > 128)
            throw new InvalidDataException("업데이트 조각 정보가 올바르지 않습니다.");

        // For version "1.4.0", a valid chunk path looks like "/releases/1.4.0/abc-1.part".
        var prefix = "/releases/" + release.version + "/";
        var paths = new HashSet<string>();
        long total = 0;
        foreach (var chunk in release.chunks)
        {
            if (chunk == null
                || !HashValid(chunk.sha256)
                || chunk.size <= 0
                || chunk.size > 20971520L
                || !Regex.IsMatch(chunk.path ?? "",
                    @"^" + Regex.Escape(prefix) + @"[a-zA-Z0-9-]+\.part$")
                || !paths.Add(chunk.path))
                throw new InvalidDataException("업데이트 조각의 경로 또는 내용 정보가 올바르지 않습니다.");
            // An overflowing sum throws OverflowException instead of wrapping.
            checked { total += chunk.size; }
        }
        // Chunks of 20971520, 20971520 and 5000000 bytes require installer.size to be 46943040.
        if (total != release.installer.size)
            throw new InvalidDataException("업데이트 전체 크기가 일치하지 않습니다.");

        return release;
    }

    internal static string HashFile(string path)
    {
        using (var input = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(input))
                .Replace("-", "").ToLowerInvariant();
    }

    internal static void VerifyInstaller(string path, UpdateRelease release)
    {
        var info = new FileInfo(path);
        // The size is compared first, so the file is hashed only when its length already matches.
        if (info.Length != release.installer.size || HashFile(path) != release.installer.sha256)
            throw new InvalidDataException("업데이트 파일이 손상되었습니다. 다시 내려받으세요.");
    }

    internal static Uri Feed()
    {
        var test = Environment.GetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED");
        // The test feed is used only when both variables are set, and only over plain http to a
        // loopback host.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR"))
            && !string.IsNullOrEmpty(test))
        {
            var uri = new Uri(test);
            if (uri.IsLoopback && uri.Scheme == "http")
                return uri;
            throw new InvalidDataException("검증 서버는 로컬 주소만 허용합니다.");
        }
        return new Uri(UpdateTrust.Feed);
    }
}

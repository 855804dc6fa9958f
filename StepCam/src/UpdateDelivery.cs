/*
 * Downloads and validates signed step-cam updates. Feed picks the update server, and Verify checks
 * an RSA-SHA256 signed JSON envelope before it trusts any release field. GetChunkAsync fetches
 * each listed chunk, trying a mirror first for the default feed. VerifyInstaller then checks the
 * assembled installer against the signed size and hash. The lowercase field names of the data
 * classes match the JSON keys that JavaScriptSerializer fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal static class UpdateDelivery
{
    /// <summary>
    /// Returns the response once its headers are read, and the caller disposes it. The mirror is
    /// tried only when the feed is exactly the default update host over https on port 443, and only
    /// for 5 seconds through a linked token. Its reply is kept only if it is 200 and its content
    /// length is either absent or equal to size; otherwise it is disposed and the feed is used.
    /// </summary>
    internal static async Task<HttpResponseMessage> GetChunkAsync(HttpClient http, Uri feed, string path, long size, CancellationToken stop)
    {
        if (feed.Scheme == "https" && feed.Host == "updates.example" && feed.IsDefaultPort)
        {
            try
            {
                using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    limit.CancelAfter(5000);
                    HttpResponseMessage fast = await http.GetAsync(new Uri(new Uri("https://downloads.example/"), path), HttpCompletionOption.ResponseHeadersRead, limit.Token);
                    if (fast.StatusCode == HttpStatusCode.OK && (!fast.Content.Headers.ContentLength.HasValue || fast.Content.Headers.ContentLength.Value == size)) return fast;
                    fast.Dispose();
                }
            }
            catch (Exception)
            {
                // Any mirror failure, including the 5-second timeout, falls through to the feed,
                // but a cancellation by the caller is rethrown here.
                stop.ThrowIfCancellationRequested();
            }
        }
        // Chunk paths start with "/", so they replace any path in the feed URI rather than append
        // to it.
        return await http.GetAsync(new Uri(feed, path), HttpCompletionOption.ResponseHeadersRead, stop);
    }
}
internal sealed class UpdatePart
{
    public string path;
    public long size;
    public string sha256;
}
internal sealed class UpdatePackage
{
    public string sha256;
    public long size;
    public long installed_bytes;
}
internal sealed class UpdatePlan
{
    public string root;
    public string installer;
    public string manifest;
    public string project;
    public string report;
    public string restartTestDirectory;
    public int parentPid;
    public long parentStarted;
}
internal sealed class UpdateRelease
{
    public int schema;
    public string product;
    public string version;
    public string notes;
    public string published_utc;
    public UpdatePackage installer;
    public UpdatePart[] chunks;
}
internal static class UpdateProtocol
{
    /// <summary>
    /// This limit matches the 262144-character envelope cap checked in Verify.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };

    internal static Version VersionOf(string text)
    {
        if (!Regex.IsMatch(text ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new InvalidDataException("업데이트 버전 정보가 올바르지 않습니다.");
        Version value = new Version(text);
        return new Version(value.Major, value.Minor, value.Build, 0);
    }

    private static bool HashValid(string hash)
    {
        // 64 lowercase hex digits, the same form HashFile produces.
        return Regex.IsMatch(hash ?? "", @"^[a-f0-9]{64}$");
    }

    /// <summary>
    /// The envelope is a JSON object whose "payload" and "signature" strings are Base64. The
    /// signature is checked over the raw payload bytes before the payload is parsed, and a missing
    /// key throws KeyNotFoundException.
    /// </summary>
    internal static UpdateRelease Verify(string envelope)
    {
        if (string.IsNullOrEmpty(envelope) || envelope.Length > 262144) throw new InvalidDataException("업데이트 정보 크기가 올바르지 않습니다.");
        Dictionary<string, string> outer = Json.Deserialize<Dictionary<string, string>>(envelope);
        byte[] payload = Convert.FromBase64String(outer["payload"]);
        byte[] signature = Convert.FromBase64String(outer["signature"]);
        // The key lives in an ephemeral container that is not persisted, so no key store is
        // touched.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(UpdateTrust.PublicKey);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("공식 업데이트 서명을 확인하지 못했습니다.");
        }
        UpdateRelease release = Json.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
        if (release.schema != 1 || release.product != "step-cam") throw new InvalidDataException("다른 프로그램의 업데이트입니다.");
        // The result is discarded; the call only rejects a malformed version.
        VersionOf(release.version);
        // Installer size is capped at 1 GiB and installed_bytes at 4 GiB.
        if (release.installer == null || !HashValid(release.installer.sha256) || release.installer.size <= 0 || release.installer.size > 1073741824L || release.installer.installed_bytes <= 0 || release.installer.installed_bytes > 4294967296L) throw new InvalidDataException("업데이트 설치 파일 정보가 올바르지 않습니다.");
        if (release.chunks == null || release.chunks.Length == 0 || release.chunks.Length > 128) throw new InvalidDataException("업데이트 조각 정보가 올바르지 않습니다.");
        HashSet<string> paths = new HashSet<string>();
        long total = 0;
        foreach (UpdatePart part in release.chunks)
        {
            // Each path must be /releases/<escaped version>/<letters, digits or hyphens>.part;
            // HashSet.Add returns false for a repeated path, which rejects duplicates.
            if (part == null || !HashValid(part.sha256) || part.size <= 0 || part.size > 20971520L || !Regex.IsMatch(part.path ?? "", @"^/releases/" + Regex.Escape(release.version) + @"/[a-zA-Z0-9-]+\.part$") || !paths.Add(part.path)) throw new InvalidDataException("업데이트 조각의 경로 또는 내용 정보가 올바르지 않습니다.");
            checked { total += part.size; }
        }
        // The chunks must add up exactly to the installer, for example 20 MiB + 20 MiB + 5 MiB for
        // a 45 MiB installer.
        if (total != release.installer.size) throw new InvalidDataException("업데이트 전체 크기가 일치하지 않습니다.");
        return release;
    }

    internal static string HashFile(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    internal static void VerifyInstaller(string path, UpdateRelease release)
    {
        // The length is compared first, so a file of the wrong size is rejected without being
        // hashed.
        if (new FileInfo(path).Length != release.installer.size || HashFile(path) != release.installer.sha256) throw new InvalidDataException("업데이트 파일이 손상되었습니다. 다시 내려받으세요.");
    }

    internal static Uri Feed()
    {
        // The test feed applies only when both variables are set, and it must be plain http on a
        // loopback host; if only one is set, the production feed is used.
        string testMode = Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR");
        string test = Environment.GetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED");
        if (!string.IsNullOrEmpty(testMode) && !string.IsNullOrEmpty(test))
        {
            Uri testFeed = new Uri(test);
            if (testFeed.IsLoopback && testFeed.Scheme == "http") return testFeed;
            throw new InvalidDataException("검증 서버는 로컬 주소만 허용합니다.");
        }
        return new Uri(UpdateTrust.Feed);
    }
}

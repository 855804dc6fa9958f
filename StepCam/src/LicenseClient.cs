/*
 * Manages a perpetual license tied to one PC. A device id is derived from the machine's registry
 * GUID, and license state and a random device token are kept as DPAPI-encrypted files under the
 * state directory. Activation, export and refresh each hold an exclusive lock file for their whole
 * run: they read the state, post to the license server, check the returned certificate against the
 * embedded RSA public key, and save the state back. Offline checks only read and verify the saved
 * state, without the network or the lock.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LicenseClient : IDisposable
{
    internal const bool RegistrationRequired = false;
    internal const bool ShowRegistrationMenu = false;
    /// <summary>
    /// Extra DPAPI entropy, so the files written here can be unprotected only with these same bytes
    /// and only by the same Windows user, since the scope is CurrentUser.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("STEP CAM license device v1");
    private readonly string directory;
    /// <summary>
    /// Reads the device id from the registry, so construction itself throws when MachineGuid is
    /// missing or blank.
    /// </summary>
    internal LicenseClient(string stateDirectory) : this(stateDirectory, MachineId()) { }
    private readonly string deviceId;
    private readonly HttpClient http;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    private LicenseClient(string stateDirectory, string identity)
    {
        directory = Path.Combine(stateDirectory, "license-v1");
        deviceId = identity;
        // Redirects are not followed, so a 3xx reply reaches Post as a non-success status.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromSeconds(20);
        // Bodies over 64 KB fail to read, which matches the serializer's MaxJsonLength above.
        http.MaxResponseContentBufferSize = 65536;
    }

    /// <summary>
    /// Returns the SHA-256 digest of the UTF-8 text as lowercase hex; the 32-byte digest always
    /// gives 64 characters once the dashes are removed.
    /// </summary>
    internal static string Hash(string value)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
    private static string MachineId()
    {
        // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
        // MachineGuid as a 64-bit one.
        using (RegistryKey x64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = x64.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            string id = key == null ? null : Convert.ToString(key.GetValue("MachineGuid"));
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidDataException("PC 식별 정보를 확인하지 못했습니다.");
            // The GUID is lowercased before hashing with a fixed prefix, so letter case does not
            // change the id that certificates are matched against.
            return Hash("STEP CAM license device\0" + id.ToLowerInvariant());
        }
    }
    private string At(string name) { return Path.Combine(directory, name); }
    /// <summary>
    /// Writes a unique temp file first, then swaps it in with Replace or Move, so a failure during
    /// the write leaves the old file untouched; the finally step removes the temp file if the swap
    /// did not happen.
    /// </summary>
    private void Protect(string name, string contents)
    {
        Directory.CreateDirectory(directory);
        string target = At(name), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(contents), entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private string Read(string name)
    {
        // Throws if the file is missing or was protected by another user or with other entropy.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(At(name)), entropy, DataProtectionScope.CurrentUser));
    }
    private LicenseState State()
    {
        // A missing state file yields an empty LicenseState, which every caller treats as not
        // registered.
        return File.Exists(At("state.dpapi")) ? json.Deserialize<LicenseState>(Read("state.dpapi")) : new LicenseState();
    }
    private void Save(LicenseState state) { Protect("state.dpapi", json.Serialize(state)); }
    /// <summary>
    /// Opening with FileShare.None works as a cross-process mutex, retrying every 100 ms up to 200
    /// times (about 20 seconds) before giving up; the caller releases the lock by disposing the
    /// stream.
    /// </summary>
    private async Task<FileStream> LockRegistration()
    {
        Directory.CreateDirectory(directory);
        for (int attempt = 0; attempt < 200; attempt++)
        {
            try { return new FileStream(At("operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { }
            await Task.Delay(100);
        }
        throw new IOException("다른 창에서 라이선스를 처리 중입니다. 잠시 후 다시 시도하세요.");
    }
    private string DeviceToken()
    {
        // Created once from 32 random bytes (64 hex characters) and reused afterwards; deleting
        // the file makes a new token on the next call.
        if (File.Exists(At("device.dpapi"))) return Read("device.dpapi");
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        string token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        Protect("device.dpapi", token);
        return token;
    }
    internal Dictionary<string, object> VerifyCertificate(string envelope)
    {
        Dictionary<string, object> outer = json.Deserialize<Dictionary<string, object>>(envelope);
        // The envelope carries a base64 payload and signature, and the signature is checked with
        // SHA-256 before the payload is parsed; a missing key throws KeyNotFoundException.
        byte[] payload = Convert.FromBase64String(Convert.ToString(outer["payload"])), sig = Convert.FromBase64String(Convert.ToString(outer["signature"]));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key out of the machine's persistent key containers.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString("<RSAKeyValue><Modulus>1KCYbvgiATWe8cPSQCh0fDTsu8PyPgkDQt/w1Sx4WIY4TIWOGfLsaW99a+yJTaiqtiLtizIJzsP6iBnNEDPu7/ncqiscrmi2pMpNi2/P+V2N/aShuF7h01dbeeLIyXn2zWTrb+4U08Wz5iEJpIt6hoDjFnLK9dI1qvUEQjvGjXdlJ87c//kuDIfN9lp4v5wqqP0nuWFeOqAy/nVSbhirPDEZcxJesQtGSqx6HmqM7UBu+fBUa4nSOPmp1Vgq50JNktMgjFnUbi3tAj2KPmryvVCFjbciqlAG47Oqe5CxYViXI7zxdGJa8Rwk9set/zWKgVgXXJO/mfdMcJ2mUSSrTQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("라이선스 서명이 올바르지 않습니다.");
        }
        Dictionary<string, object> cert = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
        Guid licenseId;
        // The certificate must be schema 1, for this product and this device, perpetual, at
        // generation 1 or higher, and have a parseable GUID license_id; any mismatch throws.
        if (Convert.ToInt32(cert["schema"]) != 1 || Convert.ToString(cert["product"]) != "step-cam-license" || Convert.ToString(cert["device_id"]) != deviceId || !Convert.ToBoolean(cert["perpetual"]) || Convert.ToInt32(cert["generation"]) < 1 || !Guid.TryParse(Convert.ToString(cert["license_id"]), out licenseId)) throw new InvalidDataException("이 PC의 라이선스가 아닙니다.");
        return cert;
    }
    internal bool IsRegisteredOffline()
    {
        try
        {
            LicenseState state = State();
            // A pending release means an export started but was not confirmed, so the license does
            // not count as registered.
            if (state.release_pending || string.IsNullOrEmpty(state.envelope)) return false;
            Dictionary<string, object> cert = VerifyCertificate(state.envelope);
            // The certificate's license id must also match the saved one; any exception, such as
            // bad DPAPI data or a bad signature, yields false.
            return Convert.ToString(cert["license_id"]) == state.license_id;
        }
        catch { return false; }
    }
    internal Dictionary<string, object> AccessRegistration()
    {
        if (!IsRegisteredOffline()) return null;
        LicenseState state = State();
        return new Dictionary<string, object> { { "license_id", state.license_id }, { "device_id", deviceId }, { "activation_token", DeviceToken() } };
    }
    private async Task<Dictionary<string, object>> Post(string route, object body)
    {
        // The body is parsed as JSON before the status is checked, and on failure the server's
        // error field becomes the exception message.
        using (StringContent content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"))
        using (HttpResponseMessage response = await http.PostAsync(new Uri(new Uri("https://license-service.example/"), route), content))
        {
            string text = await response.Content.ReadAsStringAsync();
            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(text);
            if (!response.IsSuccessStatusCode) throw new LicenseApiException((int)response.StatusCode, result.ContainsKey("error") ? Convert.ToString(result["error"]) : "라이선스 서버 연결을 확인하세요.");
            return result;
        }
    }
    internal async Task ActivateAsync(string code)
    {
        using (await LockRegistration())
        {
            if (IsRegisteredOffline()) throw new InvalidOperationException("이미 등록된 PC입니다. PC 이전은 내보내기를 사용하세요.");
            LicenseState existing = State();
            if (existing.release_pending) throw new InvalidOperationException("이전 내보내기 결과를 먼저 확인하세요.");
            Dictionary<string, object> response = await Post("v1/activate", new { key = code, device_id = deviceId, activation_token = DeviceToken() });
            // The certificate object is re-serialized into an envelope string and verified before
            // saving, so an unverifiable reply leaves the previous state on disk.
            string envelope = json.Serialize(response["certificate"]);
            Dictionary<string, object> saved = VerifyCertificate(envelope);
            Save(new LicenseState { key = code, license_id = Convert.ToString(saved["license_id"]), envelope = envelope, release_pending = false });
        }
    }
    internal async Task<string> ExportAsync()
    {
        using (await LockRegistration())
        {
            LicenseState state = State();
            if (string.IsNullOrEmpty(state.license_id)) throw new InvalidOperationException("내보낼 라이선스가 없습니다.");
            // A key with no envelope and nothing pending has already been exported, so the key is
            // returned again without contacting the server.
            if (string.IsNullOrEmpty(state.envelope) && !state.release_pending) return state.key;
            // The pending flag is saved before the request, so if the request throws or the
            // process stops, activation and refresh stay blocked until ExportAsync runs again and
            // resends the release.
            state.release_pending = true; Save(state);
            try { await Post("v1/release", new { license_id = state.license_id, device_id = deviceId, activation_token = DeviceToken() }); }
            catch (LicenseApiException ex) { if (ex.Status != 409) throw; }
            // Only the envelope is cleared; the key and license_id stay so a repeated export can
            // still return the key.
            state.envelope = null; state.release_pending = false; Save(state); return state.key;
        }
    }
    internal async Task RefreshRegistrationAsync()
    {
        using (await LockRegistration())
        {
            LicenseState state = State();
            if (state.release_pending) throw new InvalidOperationException("내보내기 결과를 먼저 확인하세요.");
            if (string.IsNullOrEmpty(state.license_id)) throw new InvalidOperationException("등록된 라이선스가 없습니다.");
            Dictionary<string, object> response = await Post("v1/verify", new { license_id = state.license_id, device_id = deviceId, activation_token = DeviceToken() });
            state.envelope = json.Serialize(response["certificate"]);
            // The new certificate is verified before Save, so a bad certificate throws and leaves
            // the stored state unchanged.
            VerifyCertificate(state.envelope);
            Save(state);
        }
    }
    /// <summary>
    /// Only the HttpClient holds a resource to release here.
    /// </summary>
    public void Dispose() { http.Dispose(); }
}

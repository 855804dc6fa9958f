/*
 * Decides whether the program may run by fetching a signed access lease over HTTP, verifying its
 * RSA signature and fields, and caching the signed envelope in a per-user DPAPI-encrypted state
 * file. CheckAsync drives the flow: it takes an exclusive file lock, reads the stored state and
 * re-verifies the cached envelope. Only when the lease is stale, skewed or forced does it post a
 * fresh nonce, plus any licence registration data, and verify the reply against that nonce.
 * Evaluate turns the lease and stored last-seen time into an AccessResult. The in-memory
 * retryAfter field throttles network attempts across calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class AccessClient : IDisposable
{
    /// <summary>
    /// Extra entropy for every DPAPI Protect and Unprotect call, so state written with other
    /// entropy or under another Windows user cannot be read back.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("STEP CAM access lease v1");
    /// <summary>
    /// directory holds this client's state and lock files under root/access-v1; stateRoot is kept
    /// so the sibling license-v1 folder can be probed.
    /// </summary>
    private readonly string directory, stateRoot;
    private readonly HttpClient http;
    private readonly string publicKey, endpoint;
    private readonly Func<long> now;
    private readonly Action<string> diagnostic;
    /// <summary>
    /// Unix seconds before which a stale check skips the network. It is reset to zero on success
    /// and set to now+30 or now+900 on failure, and lives only in memory, so a new instance starts
    /// without backoff.
    /// </summary>
    private long retryAfter;

    internal AccessClient(string root) : this(root, "<RSAKeyValue><Modulus>1KCYbvgiATWe8cPSQCh0fDTsu8PyPgkDQt/w1Sx4WIY4TIWOGfLsaW99a+yJTaiqtiLtizIJzsP6iBnNEDPu7/ncqiscrmi2pMpNi2/P+V2N/aShuF7h01dbeeLIyXn2zWTrb+4U08Wz5iEJpIt6hoDjFnLK9dI1qvUEQjvGjXdlJ87c//kuDIfN9lp4v5wqqP0nuWFeOqAy/nVSbhirPDEZcxJesQtGSqx6HmqM7UBu+fBUa4nSOPmp1Vgq50JNktMgjFnUbi3tAj2KPmryvVCFjbciqlAG47Oqe5CxYViXI7zxdGJa8Rwk9set/zWKgVgXXJO/mfdMcJ2mUSSrTQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", "https://service.example/v2/access", Utc, null, null) { }
    internal AccessClient(string root, Action<string> log) : this(root, "<RSAKeyValue><Modulus>1KCYbvgiATWe8cPSQCh0fDTsu8PyPgkDQt/w1Sx4WIY4TIWOGfLsaW99a+yJTaiqtiLtizIJzsP6iBnNEDPu7/ncqiscrmi2pMpNi2/P+V2N/aShuF7h01dbeeLIyXn2zWTrb+4U08Wz5iEJpIt6hoDjFnLK9dI1qvUEQjvGjXdlJ87c//kuDIfN9lp4v5wqqP0nuWFeOqAy/nVSbhirPDEZcxJesQtGSqx6HmqM7UBu+fBUa4nSOPmp1Vgq50JNktMgjFnUbi3tAj2KPmryvVCFjbciqlAG47Oqe5CxYViXI7zxdGJa8Rwk9set/zWKgVgXXJO/mfdMcJ2mUSSrTQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", "https://service.example/v2/access", Utc, null, log) { }
    /// <summary>
    /// Without a supplied handler, redirects are disabled so the POST reaches only the configured
    /// endpoint. The 64 KiB response cap matches Verify's 65536-character limit.
    /// </summary>
    private AccessClient(string root, string key, string url, Func<long> clock, HttpMessageHandler handler, Action<string> log)
    { stateRoot = root; directory = Path.Combine(root, "access-v1"); publicKey = key; endpoint = url; now = clock; diagnostic = log; http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler); http.Timeout = TimeSpan.FromSeconds(15); http.MaxResponseContentBufferSize = 65536; }
    /// <summary>
    /// Exceptions from the log callback are swallowed so diagnostics cannot change the outcome of a
    /// check.
    /// </summary>
    private void Report(string reason) { try { if (diagnostic != null) diagnostic("Access check: " + reason); } catch { } }
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// Whole seconds since the Unix epoch, truncated; every lease timestamp is compared in this
    /// unit.
    /// </summary>
    internal static long Utc(){ return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, the exact form Read requires for
    /// installation_id.
    /// </summary>
    internal static string RandomId(){byte[] b=new byte[32]; using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
    private string At(string name){return Path.Combine(directory,name);}
    /// <summary>
    /// A missing file yields a fresh state with a new id. A file that fails DPAPI, JSON or the
    /// range checks throws instead, and callers then substitute a fresh state, dropping the cached
    /// envelope.
    /// </summary>
    private AccessState Read(){ if(!File.Exists(At("state.dpapi")))return new AccessState{installation_id=RandomId()}; var s=json.Deserialize<AccessState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(At("state.dpapi")),entropy,DataProtectionScope.CurrentUser))); if(s==null||s.installation_id==null||!Regex.IsMatch(s.installation_id,"^[a-f0-9]{64}$")||s.revision<0||s.last_seen<0)throw new InvalidDataException("Invalid access state"); return s;}
    /// <summary>
    /// Writes to a uniquely named temp file and then swaps it in, so a reader never sees a
    /// half-written state file; finally removes the temp file if the swap failed.
    /// </summary>
    private void Write(AccessState s){Directory.CreateDirectory(directory);var final=At("state.dpapi");var tmp=final+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(tmp,ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(s)),entropy,DataProtectionScope.CurrentUser));if(File.Exists(final))File.Replace(tmp,final,null);else File.Move(tmp,final);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
    private async Task<FileStream> Lock()
    {
        Directory.CreateDirectory(directory);
        // FileShare.None makes the open stream a cross-process mutex until it is disposed. 60
        // tries at 100 ms give about six seconds before giving up, and Dispose cancels the wait.
        for(int i=0;i<60;i++){
            try{return new FileStream(At("check.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException){}
            await Task.Delay(100,stop.Token);
        }
        throw new IOException("Another window is checking access");
    }
    /// <summary>
    /// Parse failures such as missing keys or bad base64 raise exceptions other than
    /// InvalidDataException; the cached path ignores any failure, while the network path reports
    /// them as local errors.
    /// </summary>
    internal AccessLease Verify(string envelope,string installation,long revision,string nonce)
    {
        if(envelope==null||envelope.Length>65536)throw new InvalidDataException("Invalid access response");
        var wrapper=json.Deserialize<Dictionary<string,object>>(envelope);
        byte[] payload=Convert.FromBase64String(Convert.ToString(wrapper["payload"]));
        byte[] signature=Convert.FromBase64String(Convert.ToString(wrapper["signature"]));
        // The signature is checked over the raw payload bytes before they are parsed, so no field
        // is read from an unverified payload.
        using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Invalid access signature");}
        var p=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
        var lease=new AccessLease
        {
            revision=Convert.ToInt64(p["revision"]),
            issued=Convert.ToInt64(p["issued_at"]),
            expires=Convert.ToInt64(p["expires_at"]),
            checkAfter=Convert.ToInt64(p["check_after"]),
            decision=Convert.ToString(p["decision"])
        };
        // Revision must be at least max(1, stored revision), which rejects older signed leases.
        // Lifetime may be at most 604800 s, and checkAfter must lie in (issued, expires]. Example:
        // issued 1000 and expires 605000 pass, but checkAfter 1000 fails. The nonce is checked
        // only when non-null, which happens only for fresh responses.
        var decisions=new List<string>{"free","licensed","required"};
        if(Convert.ToInt32(p["schema"])!=1||Convert.ToString(p["product"])!="step-cam-access"||Convert.ToString(p["installation_id"])!=installation||
            lease.revision<Math.Max(1,revision)||lease.issued<1||lease.expires<=lease.issued||lease.expires-lease.issued>604800||
            lease.checkAfter<=lease.issued||lease.checkAfter>lease.expires||!decisions.Contains(lease.decision)||
            (nonce!=null&&Convert.ToString(p["nonce"])!=nonce))
            throw new InvalidDataException("Invalid access certificate");
        return lease;
    }
    /// <summary>
    /// Only "required" denies on its own. Rollback is tested before expiry. Example: with last_seen
    /// 10000, time 9600 gives 9900 &lt; 10000, so the result is "clock"; time 9800 gives 10100 and
    /// is tolerated.
    /// </summary>
    private AccessResult Evaluate(AccessState state,AccessLease lease,long time)
    {
        var result=new AccessResult
        {
            allowed=lease.decision!="required",status=lease.decision,expires=lease.expires,certificate=state.envelope,
            installation=state.installation_id,revision=state.revision,lastSeen=state.last_seen
        };
        // Up to five minutes of ordinary time skew is tolerated; anything
        // further back is deliberate rollback and must not extend a lease.
        if(time+300<state.last_seen||time+300<lease.issued){result.status="clock";result.allowed=false;}
        else if(time>=lease.expires){result.status="offline";result.allowed=false;}
        return result;
    }
    /// <summary>
    /// The outer catch turns any failure, including a lock timeout, into an offline denial, so
    /// callers always receive a result.
    /// </summary>
    internal async Task<AccessResult> CheckAsync(bool force)
    {
        try
        {
        using(var locked=await Lock())
        {
        AccessState state;
        // A fresh identity no longer matches the stored envelope, so the old lease is discarded by
        // Verify.
        try{state=Read();}catch{state=new AccessState{installation_id=RandomId()};}
        AccessLease cached=null;long now=this.now();
        // The cached envelope is verified again on every call; any failure leaves cached null,
        // which makes the lease stale.
        try{cached=Verify(state.envelope,state.installation_id,state.revision,null);}catch{}
        // Uses the same 300-second tolerance as Evaluate, so a detected rollback forces a network
        // check.
        bool clock=cached!=null&&(now+300<state.last_seen||now+300<cached.issued);
        bool stale=cached==null||clock||now>=cached.checkAfter;
        // force ignores the retryAfter backoff; otherwise the network is used only when the lease
        // is stale and the backoff has elapsed.
        if(force||(stale&&now>=retryAfter))
        {
        bool ok=false,triedClock=false;string reason="network";
        // At most two attempts; the second runs only after a transient failure and a 500 ms pause.
        for(int attempt=0;attempt<2;attempt++)
        {
            bool transient=false;
            try
            {
                var nonce=RandomId();
                var body=new Dictionary<string,object>{{"installation_id",state.installation_id},{"nonce",nonce}};
                // Each key returned by the licence registration overwrites a same-named key
                // already in the body.
                if(File.Exists(Path.Combine(stateRoot,"license-v1","state.dpapi"))){
                    using(var licenses=new LicenseClient(stateRoot)){
                        var link=licenses.AccessRegistration();if(link!=null)foreach(var item in link)body[item.Key]=item.Value;
                    }
                }
                using(var content=new StringContent(json.Serialize(body),Encoding.UTF8,"application/json"))
                using(var response=await http.PostAsync(endpoint,content,stop.Token))
                {
                    int status=(int)response.StatusCode;
                    if(!response.IsSuccessStatusCode)
                    {
                        reason="http-"+status;
                        // Throttling and access outages are transient. One
                        // bounded retry reduces visible startup latency when a
                        // first-time check loses a packet without retaining
                        // storms of users during a sustained outage.
                        transient=(status==408||status==429||status>=500);
                    }
                    else
                    {
                    string text=await response.Content.ReadAsStringAsync();
                    var outer=json.Deserialize<Dictionary<string,object>>(text);
                    // The certificate object is re-serialized so Verify parses, and the state
                    // stores, a single envelope string.
                    string certificate=json.Serialize(outer["certificate"]);
                    var lease=Verify(certificate,state.installation_id,state.revision,nonce);
                    // A lease issued more than 300 s from the local clock is refused with
                    // triedClock set, so the catch reports "clock" rather than an invalid
                    // certificate.
                    if(Math.Abs(lease.issued-this.now())>300){triedClock=true;throw new InvalidDataException("Check Windows date and time");}
                    // State is persisted only after full verification, with revision advanced to
                    // the lease's value.
                    state.envelope=certificate;state.revision=lease.revision;state.last_seen=this.now();Write(state);
                    cached=lease;retryAfter=0;ok=true;
                    }
                }
            }
            catch(OperationCanceledException){if(stop.IsCancellationRequested)return new AccessResult{status="offline"};reason="timeout";transient=true;}
            catch(HttpRequestException ex){reason="network-"+ex.GetType().Name;transient=true;}
            catch(InvalidDataException){reason=triedClock?"clock":"invalid-certificate";}
            catch(CryptographicException){reason="certificate-verification";}
            catch(Exception ex){reason="local-"+ex.GetType().Name;}
            if(ok)break;
            Report(reason);
            if(!transient||attempt==1)break;
            await Task.Delay(500,stop.Token);
        }
        if(!ok)
        {
            // Backoff is 30 s when no usable lease exists and 900 s when a cached one remains. A
            // clock failure returns without evaluating the cached lease.
            retryAfter=this.now()+(cached==null?30:900);
            if(triedClock)return new AccessResult{status="clock",allowed=false};
        }
        }
        if(cached==null)return new AccessResult{status="offline",allowed=false};
        {
        var result=Evaluate(state,cached,this.now());
        // last_seen only moves forward and is saved on each evaluation, so a later clock rollback
        // of more than 300 s is detected.
        state.last_seen=Math.Max(state.last_seen,this.now());Write(state);
        return result;
        }
        }
        }catch(Exception ex){Report("local-"+ex.GetType().Name);return new AccessResult{status="offline",allowed=false};}
    }
    /// <summary>
    /// Holds the same lock and clears only the envelope, keeping the id and revision. The next
    /// check therefore has no cached lease and needs a fresh one with a revision no lower. Lock
    /// failures propagate to the caller.
    /// </summary>
    internal async Task InvalidateAsync()
    {
        using(var locked=await Lock())
        {
            AccessState state;
            try { state=Read(); }
            catch { state=new AccessState { installation_id=RandomId() }; }
            // This is not a security boundary against local malware. It only
            // makes an already-open second window fail closed by losing its
            // access-specific intervention state after a confirmed release.
            state.envelope=null;
            Write(state);
        }
    }
    // Only a build that needs registration can be without a session: then this PC must hold one.
    internal bool HasSession{get{if(!LicenseClient.RegistrationRequired)return true;try{using(var licenses=new LicenseClient(stateRoot))return licenses.IsRegisteredOffline();}catch{return false;}}}
    // Refreshes this PC's licence registration, when it holds one, at the licence server.
    internal async Task HeartbeatAsyncCore()
    {
        if(!File.Exists(Path.Combine(stateRoot,"license-v1","state.dpapi")))return;
        try{using(var licenses=new LicenseClient(stateRoot)){if(licenses.IsRegisteredOffline())await licenses.RefreshRegistrationAsync();}}
        catch(Exception ex){Report("heartbeat-"+ex.GetType().Name);}
    }
    /// <summary>
    /// Non-forced, so it can answer from the cached lease without any network call.
    /// </summary>
    internal Task<AccessResult> ReadStatusAsync(){return CheckAsync(false);}
    internal void OpenStatus(AccessResult status,bool signup)
    {
        // The wording depends on allowed, and the status string is appended; signup adds a prefix.
        string text=status.allowed?"이용 상태: "+status.status:"이용 확인이 필요합니다: "+status.status;
        System.Windows.Forms.MessageBox.Show(signup?"새 사용자 등록 후 "+text:text,"STEP CAM",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);
    }
    /// <summary>
    /// Cancelling first ends pending lock waits, retry delays and requests, which then yield an
    /// offline result.
    /// </summary>
    public void Dispose(){stop.Cancel();http.Dispose();}
}
/// <summary>
/// Status carries the numeric code alongside the message.
/// </summary>
internal sealed class LicenseApiException:Exception{internal readonly int Status;internal LicenseApiException(int status,string message):base(message){Status=status;}}
/// <summary>
/// Public lowercase fields let JavaScriptSerializer map JSON keys by name.
/// </summary>
internal sealed class LicenseState{public string key,license_id,envelope;public bool release_pending;}

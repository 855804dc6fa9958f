/*
 * Checks a signed release feed for a newer version and, when asked, downloads the installer in
 * chunks into a per-version folder under the app's state directory. Each chunk's size and SHA-256
 * are verified before the chunks are joined and the result is checked again. CheckAsync fills
 * `available`, DownloadAsync turns it into `pending`, and Message reports whichever of those is
 * set, while `busy` keeps a check and a download from overlapping. The verified feed text is kept
 * so the download can store it beside the installer and a copied helper. On the store channel,
 * both entry points hand off to the store.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

// 새 버전을 앱 전용 폴더로만 내려받고 서명까지 검증해 둔다(대기).
// exe 파일을 바꾸거나 프로세스를 끊지 않는다 — 설치는 데스크톱 종료 후 도우미가 한다.
internal sealed class UpdateClient : IDisposable {
    private readonly string directory;
    private readonly Uri feed;
    private readonly Action<object> notify;
    private readonly Action<string> log;
    private readonly HttpClient http;
    /// <summary>
    /// Set by CheckAsync only when the feed's version is newer than the running one; DownloadAsync
    /// does nothing while it is null.
    /// </summary>
    internal UpdateRelease available;
    /// <summary>
    /// Once set, later checks and downloads return early and report the update as ready to install.
    /// </summary>
    internal PendingUpdate pending;
    /// <summary>
    /// Raw feed text from the last check; DownloadAsync writes exactly this text as release.json,
    /// so it has to match `available`.
    /// </summary>
    private string envelope;
    internal bool busy;
    /// <summary>
    /// Lease on the update folder taken at the start of a download; a failed download releases it,
    /// and a successful one keeps it until Dispose.
    /// </summary>
    private FileStream cacheLease;
    /// <summary>
    /// Shared by startup cleanup, the feed fetch and chunk transfers, so cancelling it in Dispose
    /// stops all of them.
    /// </summary>
    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    internal UpdateClient(string state, Action<object> message, Action<string> writeLog) {
        directory = Path.Combine(state, "updates");
        feed = UpdateProtocol.Feed();
        notify = message;
        log = writeLog;
        // With redirects turned off, a redirect status reaches EnsureSuccessStatusCode and fails.
        // The long timeout suits large chunks; the feed fetch adds its own 5-second limit.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(15);
        // 시작을 늦추지 않도록 임시폴더 정리는 백그라운드에서 한다.
        if (!DistributionChannel.IsStore) Task.Run(CleanupAfterStartupAsync);
    }

    private async Task CleanupAfterStartupAsync() {
        // Sweeps after growing delays (about 16 seconds in total) and stops early once a pass is
        // skipped or an ok pass retains nothing.
        int[] waits = new int[] { 500, 1500, 4000, 10000 };
        try {
            for (int i = 0; i < waits.Length; i++) {
                await Task.Delay(waits[i], stop.Token);
                UpdateCache.Result removed = UpdateCache.Sweep(directory, AppDomain.CurrentDomain.BaseDirectory, true);
                if (removed.files > 0) log("업데이트 임시파일 정리: " + removed.files + "개, " + removed.bytes + " bytes");
                if (removed.status == "skipped" || (removed.status == "ok" && removed.retained.Count == 0)) break;
            }
        } catch (OperationCanceledException) {
            // 종료 중 — 다음 시작에 다시 정리한다.
        } catch (Exception ex) {
            log("업데이트 임시파일 정리 보류: " + ex.Message);
        }
    }

    internal async Task CheckAsync(bool manual) {
        if (DistributionChannel.IsStore) {
            if (manual) DistributionChannel.OpenStoreUpdates();
            notify(new { type = "app-update", state = "latest", message = "Microsoft Store에서 업데이트" });
            return;
        }
        // A check or download already in progress makes this call return silently, even for a
        // manual check.
        if (busy) return;
        busy = true;
        try {
            // 이미 받아 둔 것이 있으면 새 다운로드 없이 설치만 안내한다.
            if (pending != null) {
                notify(new { type = "app-update", state = "ready", version = pending.release.version,
                    message = "업데이트 설치" });
                return;
            }
            // Cleared first, so a failed or cancelled check never leaves an older offer behind.
            available = null;
            if (manual) notify(new { type = "app-update", state = "checking", message = "새 버전 확인 중…" });
            try {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                    // The linked source lets either Dispose or the 5-second limit cancel both the
                    // request and the body read.
                    timeout.CancelAfter(5000);
                    using (HttpResponseMessage response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                        response.EnsureSuccessStatusCode();
                        long? declaredLength = response.Content.Headers.ContentLength;
                        // The declared length is only checked first; the loop below enforces the
                        // same 262144-byte cap when the header is missing or wrong.
                        if (declaredLength != null && declaredLength > 262144L)
                            throw new InvalidDataException("업데이트 정보가 너무 큽니다.");
                        using (Stream input = await response.Content.ReadAsStreamAsync()) {
                            using (MemoryStream bytes = new MemoryStream()) {
                                byte[] buffer = new byte[8192];
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0) {
                                    if (bytes.Length + read > 262144L)
                                        throw new InvalidDataException("업데이트 정보가 너무 큽니다.");
                                    bytes.Write(buffer, 0, read);
                                }
                                envelope = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
                            }
                        }
                    }
                }
                // Any verification failure throws into the catch below, so an invalid feed is
                // logged and `available` stays null.
                available = UpdateProtocol.Verify(envelope);
                Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string pretend = Environment.GetEnvironmentVariable("STEP_CAM_UPDATE_TEST_CURRENT");
                // The running version is replaced only when both environment variables are
                // non-empty.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR")) && !string.IsNullOrEmpty(pretend))
                    current = UpdateProtocol.VersionOf(pretend);
                // The comparison is strictly greater, so an equal version is reported as latest.
                if (UpdateProtocol.VersionOf(available.version) > current) {
                    notify(new { type = "app-update", state = "available",
                        version = available.version, message = "업데이트 v" + available.version });
                } else {
                    available = null;
                    if (manual) notify(new { type = "app-update", state = "latest", message = "최신 버전입니다." });
                }
            } catch (Exception ex) {
                log("업데이트 확인: " + ex.Message);
                if (manual) notify(new { type = "app-update", state = "failed", message = "업데이트를 확인하지 못했습니다. 인터넷 연결을 확인하고 다시 시도하세요." });
            }
        } finally {
            busy = false;
        }
    }

    internal async Task<PendingUpdate> DownloadAsync() {
        if (DistributionChannel.IsStore) {
            DistributionChannel.OpenStoreUpdates();
            return null;
        }
        // A finished download is returned even while another operation is busy.
        if (pending != null) return pending;
        if (available == null || busy) return null;
        busy = true;
        try {
            cacheLease = UpdateCache.Lease(directory, 0);
            // A null lease is treated as another update operation holding the folder.
            if (cacheLease == null) throw new IOException("다른 업데이트 작업이 진행 중입니다. 잠시 후 다시 시도하세요.");
            // Chunks from an interrupted attempt stay in this per-version folder, so a retry can
            // reuse them.
            string folder = Path.Combine(directory, available.version);
            Directory.CreateDirectory(folder);
            long done = 0;
            int last = -1;
            foreach (UpdatePart part in available.chunks) {
                // GetFileName keeps only the last path segment of the feed path, so every chunk
                // lands directly in folder.
                string file = Path.Combine(folder, Path.GetFileName(part.path));
                // A chunk already on disk is reused only if both its length and its hash match the
                // feed.
                bool ready = File.Exists(file) && new FileInfo(file).Length == part.size
                    && UpdateProtocol.HashFile(file) == part.sha256;
                if (!ready) {
                    string temp = file + ".partial";
                    using (HttpResponseMessage response = await UpdateDelivery.GetChunkAsync(http, feed, part.path, part.size, stop.Token)) {
                        response.EnsureSuccessStatusCode();
                        // A wrong declared length fails before any bytes are written; the loop
                        // still counts the actual bytes.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != part.size)
                            throw new InvalidDataException("업데이트 조각 크기가 다릅니다.");
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = File.Create(temp)) {
                            byte[] buffer = new byte[65536];
                            long piece = 0;
                            int size;
                            while ((size = await input.ReadAsync(buffer, 0, buffer.Length, stop.Token)) > 0) {
                                piece += size;
                                if (piece > part.size) throw new InvalidDataException("업데이트 조각이 너무 큽니다.");
                                await output.WriteAsync(buffer, 0, size, stop.Token);
                                // Progress is measured against the whole installer, with integer
                                // division. Example: 3,000,000 bytes done plus 1,000,000 of this
                                // piece out of 8,000,000 gives 50; a notice is sent only when the
                                // percentage changes.
                                int now = (int)((done + piece) * 100L / available.installer.size);
                                if (now != last) {
                                    last = now;
                                    notify(new { type = "app-update", state = "downloading",
                                        progress = now, message = "업데이트 다운로드 " + now + "%" });
                                }
                            }
                            // A body that ends early fails here instead of leaving a short chunk.
                            if (piece != part.size)
                                throw new InvalidDataException("업데이트 다운로드가 완료되지 않았습니다.");
                        }
                    }
                    // The hash is checked on the .partial file, so the final chunk name only ever
                    // holds verified data.
                    if (UpdateProtocol.HashFile(temp) != part.sha256) throw new InvalidDataException("업데이트 조각의 검증에 실패했습니다.");
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(temp, file);
                }
                // Reused chunks also count, so progress resumes from the chunks already on disk.
                done += part.size;
            }
            string installer = Path.Combine(folder, "STEP_CAM_Update.exe");
            // Chunks are joined in feed order into a .partial file, which is renamed only after
            // VerifyInstaller succeeds.
            using (FileStream output = File.Create(installer + ".partial"))
                foreach (UpdatePart part in available.chunks)
                    using (FileStream input = File.OpenRead(Path.Combine(folder, Path.GetFileName(part.path))))
                        await input.CopyToAsync(output, 65536, stop.Token);
            UpdateProtocol.VerifyInstaller(installer + ".partial", available);
            if (File.Exists(installer)) File.Delete(installer);
            File.Move(installer + ".partial", installer);
            string manifest = Path.Combine(folder, "release.json");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(manifest, envelope, new System.Text.UTF8Encoding(false));
            string helper = Path.Combine(folder, "StepCam.UpdateHost.exe");
            // The helper from the app folder overwrites any earlier copy next to the installer.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "StepCam.UpdateHost.exe"), helper, true);
            pending = new PendingUpdate { installer = installer,
                manifest = manifest, helper = helper, release = available };
            notify(new { type = "app-update", state = "ready",
                version = available.version, message = "업데이트 설치" });
            return pending;
        } catch (Exception ex) {
            if (cacheLease != null) {
                cacheLease.Dispose();
                cacheLease = null;
            }
            log("업데이트 다운로드: " + ex.Message);
            notify(new { type = "app-update", state = "failed", message = "업데이트를 내려받지 못했습니다. 다시 시도하세요. " + ex.Message });
            return null;
        } finally {
            busy = false;
        }
    }

    // The page's view of the update state right now.
    internal object Message() {
        // Checked in priority order: a ready download, then an available version, then checking or
        // latest depending on `busy`.
        if (pending != null) return new { type = "app-update", state = "ready", version = pending.release.version, message = "업데이트 설치" };
        if (available != null) return new { type = "app-update", state = "available", version = available.version, message = "업데이트 v" + available.version };
        return new { type = "app-update", state = busy ? "checking" : "latest", message = busy ? "새 버전 확인 중…" : "최신 버전입니다." };
    }

    public void Dispose() {
        // Cancelling first lets pending awaits end through cancellation before the client and the
        // token source are disposed.
        stop.Cancel();
        http.Dispose();
        if (cacheLease != null) cacheLease.Dispose();
        stop.Dispose();
    }
}

using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

// Stored access state of this installation (AccessClient keeps it DPAPI-protected).
internal sealed class AccessState {
    public string installation_id;
    public string envelope;
    public long revision;
    public long last_seen;
}

// A verified access certificate.
internal sealed class AccessLease {
    public long revision, issued, expires, checkAfter;
    public string decision;
}

// An access decision for the engine and the page; the engine's guard state uses the same shape.
internal class AccessResult {
    public bool allowed;
    public string status;
    public long expires;
    public string certificate;
    public string installation;
    public long revision;
    public long lastSeen;
    public string guardToken;
    public bool signupRequired;
    public bool monitoringReady;
    public string currentUser;
    public List<string> users;
    public string reason;
}

// The engine's guard state, or a page message of type guard or update with its action.
internal sealed class UpdateStatus : AccessResult {
    public string type;
    public string action;
}

// Tells the user that the engine's guard needs a new user and waits until the notice is closed.
internal sealed class GuardDialog {
    private readonly AccessResult result;
    private readonly int attempt;

    internal GuardDialog(HttpClient http, string state, AccessResult result, int attempt) {
        this.result = result;
        this.attempt = attempt;
    }

    internal Task WaitForNewUserLockAsync() {
        if (result.signupRequired && string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR")))
            MessageBox.Show("새 사용자를 등록해야 작업 화면을 사용할 수 있습니다. (" + attempt + ")", "STEP CAM", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return Task.FromResult(0);
    }
}

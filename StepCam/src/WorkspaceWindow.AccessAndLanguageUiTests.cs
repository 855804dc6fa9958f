/*
 * Runs two UI self-tests of the workspace window through its WebView2 page and its local HTTP
 * endpoints, saving PNG captures and a JSON result into testDirectory. The access test forces an
 * offline restricted state, checks the notice dialog in Korean and English, requires three
 * endpoints to answer 403, requires that a posted allow value still leaves api/nc blocked, then
 * saves the project and restores access. The language test reads STEP_CAM_LANGUAGE_UI_TEST to pick
 * the expected startup language and can switch language and check the stored preference. Each step
 * waits on a JavaScript condition before the next one runs, so the order of steps matters.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class WorkspaceWindow : Form
{
    /// <summary>
    /// Every failed check throws, so access-ui.json is written only when all steps pass; its checks
    /// count of 9 is a fixed literal, not a tally.
    /// </summary>
    private async Task RunAccessUiTestAsync()
    {
        var serializer = new JavaScriptSerializer();
        // Precondition: the status badge is hidden and the dialog is closed before restriction is
        // applied.
        await WaitForUiAsync("document.querySelector('#accessStatus').hidden&&!document.querySelector('#accessDialog').open");
        await ApplyAccessAsync(new AccessResult { allowed = false, status = "offline" });
        await WaitForUiAsync("!document.querySelector('#accessStatus').hidden&&document.body.classList.contains('access-restricted')");
        await view.ExecuteScriptAsync("document.querySelector('#accessStatus').click()");
        await WaitForUiAsync("document.querySelector('#accessDialog').open&&document.querySelector('#accessDialog').textContent.includes('최대 7일')");
        using (var stream = File.Create(Path.Combine(testDirectory, "이용안내_한국어.png")))
        {
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }

        // The change event is dispatched by hand because assigning the select's value does not
        // fire change listeners; the dialog is closed first and then reopened so its text is
        // rebuilt in English.
        await view.ExecuteScriptAsync("document.querySelector('#accessDialog').close();document.querySelector('#languageSelect').value='en';document.querySelector('#languageSelect').dispatchEvent(new Event('change'));document.querySelector('#accessStatus').click()");
        await WaitForUiAsync("document.querySelector('#accessStatus').textContent==='Internet required'&&document.querySelector('#accessDialog').textContent.includes('7 days')");
        using (var stream = File.Create(Path.Combine(testDirectory, "이용안내_영어.png")))
        {
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }

        // Switching back to Korean and reapplying the offline state makes the endpoint checks run
        // while restricted, and lets the later status check expect the Korean text '무료'.
        await view.ExecuteScriptAsync("document.querySelector('#accessDialog').close();document.querySelector('#languageSelect').value='ko';document.querySelector('#languageSelect').dispatchEvent(new Event('change'))");
        await ApplyAccessAsync(new AccessResult { allowed = false, status = "offline" });
        await WaitForUiAsync("document.body.classList.contains('access-restricted')");

        // Only api/nc is sent as GET; the other two are POSTs with an empty JSON body. Any status
        // other than 403 fails the test.
        foreach (var endpoint in new[] { "api/nc", "api/generate", "api/access-state" })
        {
            var method = endpoint == "api/nc" ? HttpMethod.Get : HttpMethod.Post;
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), endpoint)))
            {
                request.Headers.Add("X-CAM-Token", token);
                if (endpoint != "api/nc")
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request))
                {
                    if (response.StatusCode != HttpStatusCode.Forbidden)
                        throw new Exception("Unauthorized access gate: " + endpoint);
                }
            }
        }

        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), "api/access-state")))
        {
            request.Headers.Add("X-CAM-Token", token);
            request.Headers.Add("X-Access-Guard", accessGuardToken);
            // 604800 seconds is 7 × 86400, the seven days shown in the notice. The response is
            // disposed without its status being checked.
            request.Content = new StringContent("{\"allowed\":true,\"seconds\":604800}", Encoding.UTF8, "application/json");
            using (await http.SendAsync(request))
            {
            }
        }

        // Even after the allow POST above, api/nc must still return 403, or the test fails.
        using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), "api/nc")))
        {
            request.Headers.Add("X-CAM-Token", token);
            using (var response = await http.SendAsync(request))
            {
                if (response.StatusCode != HttpStatusCode.Forbidden)
                    throw new Exception("Unsigned allow value unlocked NC output");
            }
        }

        await view.ExecuteScriptAsync("document.querySelector('#saveProject').click()");
        await WaitForUiAsync("document.querySelector('#progressText').textContent.includes('작업 파일 저장 완료')");
        // Access is checked again here, and the page must drop access-restricted and show '무료'
        // before the result is written.
        await CheckAccessAsync(true);
        await WaitForUiAsync("!document.body.classList.contains('access-restricted')&&document.querySelector('#accessStatus').textContent==='무료'");
        File.WriteAllText(Path.Combine(testDirectory, "access-ui.json"), serializer.Serialize(new
        {
            status = "PASS",
            checks = 9,
            offlineRestricted = true,
            koreanNotice = true,
            englishNotice = true,
            restrictedAfterReapply = true,
            endpointsBlocked = true,
            unsignedAllowRejected = true,
            projectSaved = true,
            accessRestored = true
        }));
    }

    private async Task RunLanguageUiTestAsync()
    {
        var mode = Environment.GetEnvironmentVariable("STEP_CAM_LANGUAGE_UI_TEST");
        // The variable must be set, since a null mode throws on StartsWith. A prefix of "en"
        // selects English and anything else Korean, so "en-to-ko" starts in English.
        var language = mode.StartsWith("en") ? "en" : "ko";
        var saveText = language == "en" ? "Save" : "저장";
        var openText = language == "en" ? "Open" : "열기";
        await WaitForUiAsync("document.documentElement.lang==='" + language + "'&&document.querySelector('#saveProject').textContent==='" + saveText + "'&&document.querySelector('#openProject').textContent==='" + openText + "'");

        var subtitle = language == "en" ? "3D machining / mm / Windows" : "3D 가공 / mm / Windows";
        // Serializing the subtitle turns it into a quoted JavaScript string literal;
        // ExecuteScriptAsync returns the result as JSON, so a match comes back as the text "true".
        var matches = await view.ExecuteScriptAsync("document.querySelector('#empty small').textContent===" + new JavaScriptSerializer().Serialize(subtitle));
        if (matches != "true")
            throw new Exception("Startup wording mismatch");
        using (var stream = File.Create(Path.Combine(testDirectory, "language-initial.png")))
        {
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }

        // For "ko-to-en" the target is "en"; a mode with neither suffix gives null, skips the
        // switch, and writes switchedTo as null.
        var target = mode.EndsWith("-to-en") ? "en" : mode.EndsWith("-to-ko") ? "ko" : null;
        if (target != null)
        {
            // The message listener is added before the change event so the reply is not missed;
            // the wait below requires exactly one language-result reply with ok set.
            await view.ExecuteScriptAsync("window.__languageReplies=[];window.chrome.webview.addEventListener('message',e=>{if(e.data?.type==='language-result')window.__languageReplies.push(e.data);});document.querySelector('#languageSelect').value='" + target + "';document.querySelector('#languageSelect').dispatchEvent(new Event('change'))");
            await WaitForUiAsync("document.documentElement.lang==='" + target + "'&&window.__languageReplies.length===1&&window.__languageReplies[0].ok");
            // The stored preference is read back from state and must equal the target language.
            if (LanguagePreferences.Read(state) != target)
                throw new Exception("Language preference was not persisted");
            using (var stream = File.Create(Path.Combine(testDirectory, "language-changed.png")))
            {
                await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            }
        }

        File.WriteAllText(Path.Combine(testDirectory, "language-ui.json"), new JavaScriptSerializer().Serialize(new
        {
            status = "PASS",
            language,
            switchedTo = target,
            baseUrl,
            saveText,
            openText
        }));
    }
}

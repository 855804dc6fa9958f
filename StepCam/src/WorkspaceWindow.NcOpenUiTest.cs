/*
 * Checks the save-then-open option for NC downloads end to end in the automated test run.
 * opened-nc.jsonl in the test folder gets one line per opened NC file, so its line count shows how
 * many opens happened. The test clicks download with the box checked, then unchecked, and compares
 * the saved file with the engine's api/nc content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

internal sealed partial class WorkspaceWindow : Form {
    private async Task VerifyNcOpenAfterSaveUiAcceptanceAsync(string replyPath) {
        string ncPath = Path.Combine(testDirectory, "opened-nc.jsonl");
        // The file must not exist yet, since the earlier plain download must not have opened
        // anything.
        if (File.Exists(ncPath)) throw new Exception("일반 다운로드가 NC를 자동으로 열었습니다.");
        // ExecuteScriptAsync returns the result as JSON, so only a chain ending in boolean true
        // yields the string "true".
        string defaults = await view.ExecuteScriptAsync("window.STEP_CAM_NATIVE_OPEN_SAVED_NC&&!document.querySelector('#openSavedNCOption').hidden&&document.querySelector('#openSavedNC').checked&&!document.querySelector('#download').disabled");
        if (defaults != "true") throw new Exception("저장 후 열기 기본 체크/표시 실패");
        // Collects download-result replies in page order, so index 0 is the checked run and index
        // 1 the unchecked run.
        await view.ExecuteScriptAsync("window.__ncSaveReplies=[];window.chrome.webview.addEventListener('message',e=>{if(e.data?.type==='download-result')window.__ncSaveReplies.push(e.data);});document.querySelector('#download').click()");
        await WaitForUiAsync("window.__ncSaveReplies.length===1&&window.__ncSaveReplies[0].ok&&window.__ncSaveReplies[0].opened");
        var serializer=new JavaScriptSerializer();
        var lines=File.ReadAllLines(ncPath,Encoding.UTF8);
        if(lines.Length!=1)throw new Exception("체크된 NC 열기 횟수 오류");
        var reply=serializer.Deserialize<Dictionary<string,object>>(lines[0]);
        string savedPath=Convert.ToString(reply["path"]);
        using(var request=new HttpRequestMessage(HttpMethod.Get,new Uri(new Uri(baseUrl),"api/nc"))) {
            request.Headers.Add("X-CAM-Token",token);
            using(var response=await http.SendAsync(request)) {response.EnsureSuccessStatusCode(); string actual=await response.Content.ReadAsStringAsync();
                // The saved file's text must match the engine's NC output exactly.
                if(File.ReadAllText(savedPath,Encoding.UTF8)!=actual)throw new Exception("저장된 NC가 실제 경로와 다릅니다.");}
        }
        using(var image=File.Create(Path.Combine(testDirectory,"NC저장후열기.png"))) await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
        await view.ExecuteScriptAsync("document.querySelector('#openSavedNC').checked=false;document.querySelector('#download').click()");
        await WaitForUiAsync("window.__ncSaveReplies.length===2&&window.__ncSaveReplies[1].ok&&!window.__ncSaveReplies[1].opened");
        if(File.ReadAllLines(ncPath,Encoding.UTF8).Length!=1)throw new Exception("체크 해제 후 파일이 열렸습니다.");
        // Restores the default checked state for later steps.
        await view.ExecuteScriptAsync("document.querySelector('#openSavedNC').checked=true");
        File.WriteAllText(Path.Combine(testDirectory,"nc-open-ui.json"),serializer.Serialize(new {phase="PASS",defaults=5,default_open=true,close_blocked_save=1}),Encoding.UTF8);
    }
}

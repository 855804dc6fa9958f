/*
 * Drives the automated UI check and writes its evidence into testDirectory. After the manual
 * signals ready, one of three paths runs: the manual test, the language test, or the main
 * sequence. The main sequence covers access, a screenshot, a native download, optional tests
 * chosen by environment variables, project save and diagnostics export, and ends in ready.json.
 * Any exception writes failure-ui.json and failure.txt and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed partial class WorkspaceWindow : Form {
    async Task TestAndClose() {
        try {
            Directory.CreateDirectory(testDirectory);
            await WaitForUiAsync("window.STEP_CAM_MANUAL_READY===true");
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_MANUAL_UI_TEST")))
                await ManualUiTestAsync();
            else {
                // Closes the manual dialog so it does not cover the controls that later steps
                // click.
                await view.ExecuteScriptAsync("if(document.querySelector('#userManual').open)document.querySelector('#userManual').close()");
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_LANGUAGE_UI_TEST")))
                    await LanguageUiTestAsync();
                else {
                    // Polls up to 400 × 100 ms, about 40 s, for ApplyAccessAsync to set
                    // accessKnown.
                    for (int i = 0; i < 400 && !accessKnown; i++) await Task.Delay(100);
                    if (!accessKnown) throw new Exception("Internet access check did not finish");
                    await WaitForUiAsync("document.querySelector('#accessStatus')?.textContent==='무료'");
                    if(Environment.GetEnvironmentVariable("STEP_CAM_ACCESS_UI_TEST")=="1") await AccessUiTestAsync();
                    var ser = new JavaScriptSerializer();
                    string raw = await view.ExecuteScriptAsync(
                        "JSON.stringify({title:document.title,desktop:window.STEP_CAM_DESKTOP,canvas:!!document.querySelector('canvas'),project:document.querySelector('#projectStatus').textContent,text:document.body.innerText})");
                    // JSON.stringify output comes back from ExecuteScriptAsync wrapped as a JSON
                    // string. Deserializing to string unwraps it to the object's JSON text, which
                    // is parsed again for ready.json.
                    string json = ser.Deserialize<string>(raw);
                    using (FileStream file = File.Create(Path.Combine(testDirectory, "전용창.png")))
                        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                    // Triggers a blob download with an .nc name and revokes the URL after 5 s. The
                    // next loop waits up to 100 × 100 ms for testDownloadFinished.
                    await view.ExecuteScriptAsync("(()=>{const a=document.createElement('a'); const u=URL.createObjectURL(new Blob(['STEP CAM native download\\r\\n'],{type:'text/plain'}));a.href=u;a.download='전용창_저장검증.nc';a.click();setTimeout(()=>URL.revokeObjectURL(u),5000);})()");
                    for (int i = 0; i < 100 && !testDownloadFinished; i++) await Task.Delay(100);
                    if (!testDownloadFinished) throw new Exception("다운로드 완료 대기 시간 초과");
                    // Some tests run only for the value "1", while the surface test runs for any
                    // non-empty value.
                    if (Environment.GetEnvironmentVariable("STEP_CAM_DELETE_UI_TEST")=="1") await DeleteUiTestAsync();
                    if (Environment.GetEnvironmentVariable("STEP_CAM_NC_OPEN_UI_TEST")=="1") await NcOpenUiTestAsync();
                    if (Environment.GetEnvironmentVariable("STEP_CAM_WORKSPACE_UI_TEST")=="1") await WorkspaceUiTestAsync();
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_SURFACE_UI_TEST"))) await SurfaceUiTestAsync();
                    bool projectSaved=false;
                    string saveState=await view.ExecuteScriptAsync("!document.querySelector('#saveProject').disabled");
                    if (saveState=="true") {
                        // Resetting the flag first means only this save's download counts.
                        testDownloadFinished=false;
                        await view.ExecuteScriptAsync("document.querySelector('#saveProject').click()");
                        // Waits up to 150 × 100 ms, about 15 s. Success needs both a finished
                        // download and the completion text in the progress line.
                        for(int i=0;i<150;i++){
                            await Task.Delay(100);
                            if(!testDownloadFinished) continue;
                            if(await view.ExecuteScriptAsync("document.querySelector('#progressText').textContent.includes('작업 파일 저장 완료')")=="true"){ projectSaved=true; break; }
                        }
                        if(!projectSaved) throw new Exception("작업 파일 저장 완료 확인 실패");
                    }
                    bool diagnostics=false;
                    string diagOpen=await view.ExecuteScriptAsync("!document.querySelector('#diagnosticsPanel').hidden");
                    if(diagOpen=="true"){
                        await view.ExecuteScriptAsync("document.querySelector('#saveDiagnostics').click()");
                        string zip=Path.Combine(testDirectory,"diagnostics.zip");
                        // Waits up to about 10 s for diagnostics.zip to appear in the test folder.
                        for(int i=0;i<100&&!File.Exists(zip);i++)await Task.Delay(100);
                        diagnostics=File.Exists(zip); if(!diagnostics) throw new Exception("진단 기록 저장 확인 실패");
                    }
                    var testResult = new Dictionary<string, object>();
                    testResult.Add("ready", true);
                    testResult.Add("backend_pid", backend.Id);
                    testResult.Add("window_handle", Handle.ToInt64());
                    testResult.Add("url", baseUrl);
                    testResult.Add("ui", ser.DeserializeObject(json));
                    testResult.Add("download", true);
                    testResult.Add("project_saved", projectSaved);
                    testResult.Add("diagnostics", diagnostics);
                    File.WriteAllText(Path.Combine(testDirectory, "ready.json"), ser.Serialize(testResult), Encoding.UTF8);
                }
            }
        } catch (Exception ex) {
            log("전용 창 검증: " + ex);
            // Records the page text and every invalid input or select with its validation message.
            // Errors here are ignored so that failure.txt is still written.
            try { string ui=await view.ExecuteScriptAsync("JSON.stringify({text:document.body.innerText,invalid:[...document.querySelectorAll('input,select')].filter(x=>!x.validity.valid).map(x=>({name:x.name,id:x.id,value:x.value,message:x.validationMessage}))})");
              File.WriteAllText(Path.Combine(testDirectory,"failure-ui.json"),ui);
            }catch{}
            File.WriteAllText(Path.Combine(testDirectory, "failure.txt"), ex.ToString());
            Close();
        }
    }
}

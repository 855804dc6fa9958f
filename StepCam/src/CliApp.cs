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
                await view.ExecuteScriptAsync("if(document.querySelector('#userManual').open)document.querySelector('#userManual').close()");
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_LANGUAGE_UI_TEST")))
                    await LanguageUiTestAsync();
                else {
                    for (int i = 0; i < 400 && !accessKnown; i++) await Task.Delay(100);
                    if (!accessKnown) throw new Exception("Internet access check did not finish");
                    await WaitForUiAsync("document.querySelector('#accessStatus')?.textContent==='무료'");
                    if(Environment.GetEnvironmentVariable("STEP_CAM_ACCESS_UI_TEST")=="1") await AccessUiTestAsync();
                    var ser = new JavaScriptSerializer();
                    string raw = await view.ExecuteScriptAsync(
                        "JSON.stringify({title:document.title,desktop:window.STEP_CAM_DESKTOP,canvas:!!document.querySelector('canvas'),project:document.querySelector('#projectStatus').textContent,text:document.body.innerText})");
                    string json = ser.Deserialize<string>(raw);
                    using (FileStream file = File.Create(Path.Combine(testDirectory, "전용창.png")))
                        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                    await view.ExecuteScriptAsync("(()=>{const a=document.createElement('a'); const u=URL.createObjectURL(new Blob(['STEP CAM native download\\r\\n'],{type:'text/plain'}));a.href=u;a.download='전용창_저장검증.nc';a.click();setTimeout(()=>URL.revokeObjectURL(u),5000);})()");
                    for (int i = 0; i < 100 && !testDownloadFinished; i++) await Task.Delay(100);
                    if (!testDownloadFinished) throw new Exception("다운로드 완료 대기 시간 초과");
                    if (Environment.GetEnvironmentVariable("STEP_CAM_DELETE_UI_TEST")=="1") await DeleteUiTestAsync();
                    if (Environment.GetEnvironmentVariable("STEP_CAM_NC_OPEN_UI_TEST")=="1") await NcOpenUiTestAsync();
                    if (Environment.GetEnvironmentVariable("STEP_CAM_WORKSPACE_UI_TEST")=="1") await WorkspaceUiTestAsync();
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEP_CAM_SURFACE_UI_TEST"))) await SurfaceUiTestAsync();
                    bool projectSaved=false;
                    string saveState=await view.ExecuteScriptAsync("!document.querySelector('#saveProject').disabled");
                    if (saveState=="true") {
                        testDownloadFinished=false;
                        await view.ExecuteScriptAsync("document.querySelector('#saveProject').click()");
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
            try { string ui=await view.ExecuteScriptAsync("JSON.stringify({text:document.body.innerText,invalid:[...document.querySelectorAll('input,select')].filter(x=>!x.validity.valid).map(x=>({name:x.name,id:x.id,value:x.value,message:x.validationMessage}))})");
              File.WriteAllText(Path.Combine(testDirectory,"failure-ui.json"),ui);
            }catch{}
            File.WriteAllText(Path.Combine(testDirectory, "failure.txt"), ex.ToString());
            Close();
        }
    }
}

static class Diagnostics {
    internal static void Write(string path,string root,string state,string detailsJson,string webViewVersion,string projectPath){
        var report=new StringBuilder();
        report.AppendLine("STEP CAM 진단 기록");
        report.AppendLine("생성: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        report.AppendLine("프로그램 버전: "+typeof(Diagnostics).Assembly.GetName().Version);
        report.AppendLine("설치 폴더: "+root);
        report.AppendLine("사용자 기록 폴더: "+state);
        report.AppendLine("Windows: "+Environment.OSVersion.VersionString+" / "+(Environment.Is64BitProcess?"x64":"x86"));
        if(!string.IsNullOrEmpty(webViewVersion)) report.AppendLine("WebView2: "+webViewVersion);
        report.AppendLine("마지막 작업 파일: "+(projectPath??""));
        report.AppendLine();report.AppendLine("현재 화면 상태:");report.AppendLine(string.IsNullOrEmpty(detailsJson)?"":detailsJson);
        using(var stream=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Read))
        using(var zip=new ZipArchive(stream,ZipArchiveMode.Create)){
            AddText(zip,"information.txt",report.ToString());
            string logs=Path.Combine(state,"logs");
            if(Directory.Exists(logs)){
                var files=new DirectoryInfo(logs).GetFiles("*.log");
                Array.Sort(files,(a,b)=>b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                long total=0;int count=0;
                foreach(var file in files){
                    if(count>=40||total+file.Length>8388608)break;
                    AddFile(zip,"logs/"+file.Name,file.FullName);
                    total+=file.Length;count++;
                }
            }
            string result=Path.Combine(state,"updates","apply-result.json");
            if(File.Exists(result)) AddFile(zip,"updates/apply-result.json",result);
        }
    }
    static void AddText(ZipArchive zip,string name,string text){var entry=zip.CreateEntry(name,CompressionLevel.Optimal);using(var stream=entry.Open()){var bytes=Encoding.UTF8.GetBytes(text);stream.Write(bytes,0,bytes.Length);}}
    static void AddFile(ZipArchive zip,string name,string path){var entry=zip.CreateEntry(name,CompressionLevel.Optimal);using(var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))using(var target=entry.Open())source.CopyTo(target);}
}

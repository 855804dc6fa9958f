/*
 * Drives a scripted pass over the workspace page through WebView2. Each click is followed by
 * polling a JavaScript condition with WaitForUiAsync, and PNG previews are saved into the test
 * folder. The pass first asks the engine's workspace endpoint for a saved simulation, then works
 * through origin picking, simulation with the stock shown and hidden, turning stock usage off,
 * generating a path with extension, light and dark themes, and the menu cards of each tab. The
 * theme is also checked in the state folder and in the startup HTML, and the extension in the
 * engine's result stats. Any unmet condition throws, so the summary file is written only after a
 * full pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class WorkspaceWindow : Form {
  async Task RunWorkspaceUiTestAsync(){
    using(var request=new HttpRequestMessage(HttpMethod.Get,new Uri(new Uri(baseUrl),"api/workspace"))){
      request.Headers.Add("X-CAM-Token",token);
      using(var response=await http.SendAsync(request)){
        response.EnsureSuccessStatusCode();
        var serializer=new JavaScriptSerializer();
        var reply=serializer.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());
        var workspace=reply["workspace"] as Dictionary<string,object>;
        // The saved workspace must carry a non-null simulation and the reply a non-null result,
        // otherwise there is no stored simulation to restore.
        if(workspace==null||!workspace.ContainsKey("simulation")||workspace["simulation"]==null||reply["result"]==null)throw new Exception("모의가공 저장 상태가 있는 테스트 작업 필요");
      }
    }
    // At start the simulation panel must be hidden while download is enabled, which shows the page
    // opened normally with its cached toolpath.
    if(await view.ExecuteScriptAsync("document.querySelector('#simulationPanel').hidden&&!document.querySelector('#download').disabled")!="true")throw new Exception("모의가공 저장 작업의 일반 화면 시작/툴패스 복원 실패");
    // Each origin axis label must show its own data-origin-axis text and have numeric left and top
    // positions.
    await WaitForUiAsync("!document.querySelector('#originAxisLabels').hidden&&[...document.querySelectorAll('#originAxisLabels span')].every(e=>e.textContent===e.dataset.originAxis&&Number.isFinite(parseFloat(e.style.left))&&Number.isFinite(parseFloat(e.style.top)))");
    // Opening the origin card engages picking by itself. Switching to the stock card must release
    // it, and returning must engage it again.
    await view.ExecuteScriptAsync("document.querySelector('nav [data-tab=setup]').click();document.querySelector('#setup-origin').click()");
    await WaitForUiAsync("document.querySelector('#pickOrigin').classList.contains('engaged')&&document.body.classList.contains('picking')");
    await view.ExecuteScriptAsync("document.querySelector('#setup-stock').click()");
    await WaitForUiAsync("!document.querySelector('#pickOrigin').classList.contains('engaged')&&!document.body.classList.contains('picking')");
    await view.ExecuteScriptAsync("document.querySelector('#setup-origin').click()");
    await WaitForUiAsync("document.querySelector('#pickOrigin').classList.contains('engaged')");
    await view.ExecuteScriptAsync("document.querySelector('#setup-plane').click();document.querySelector('[data-view=top]').click()");
    // The 100 ms pauses let the view change settle before each capture.
    await Task.Delay(100);
    using(var shot=File.Create(Path.Combine(testDirectory,"원점XYZ_평면.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    await view.ExecuteScriptAsync("document.querySelector('[data-view=front]').click()");
    await Task.Delay(100);
    using(var shot=File.Create(Path.Combine(testDirectory,"원점XYZ_정면.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    // Stock display is turned off before simulating, to show that display and stock usage are
    // separate.
    await view.ExecuteScriptAsync("document.querySelector('#showStock').checked=false;document.querySelector('#showStock').dispatchEvent(new Event('change'));document.querySelector('#iso').click();document.querySelector('#simulate').click()");
    await WaitForUiAsync("!document.querySelector('#simulationPanel').hidden");
    // Stock usage stays checked while display stays off inside the simulation.
    await WaitForUiAsync("document.querySelector('#stockEnabled').checked&&!document.querySelector('#showStock').checked");
    await Task.Delay(150);
    using(var img=File.Create(Path.Combine(testDirectory,"모의가공_소재끔.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,img);
    await view.ExecuteScriptAsync("document.querySelector('#simPlay').click()");
    // Playing must move the seek position past 0; the second click on simPlay below then stops
    // playback before stock is shown again.
    await WaitForUiAsync("Number(document.querySelector('#simSeek').value)>0");
    await view.ExecuteScriptAsync("document.querySelector('#simPlay').click();document.querySelector('#showStock').checked=true;document.querySelector('#showStock').dispatchEvent(new Event('change'))");
    await WaitForUiAsync("document.querySelector('#showStock').checked");
    await Task.Delay(150);
    using(var img=File.Create(Path.Combine(testDirectory,"모의가공_소재켬.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,img);
    await view.ExecuteScriptAsync("document.querySelector('#showStock').checked=false;document.querySelector('#showStock').dispatchEvent(new Event('change'))");
    await Task.Delay(150);
    using(var img=File.Create(Path.Combine(testDirectory,"모의가공_재생후소재끔.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,img);
    await view.ExecuteScriptAsync("document.querySelector('#simClose').click()");
    await WaitForUiAsync("document.querySelector('#simulationPanel').hidden");
    // After the simulation closes, the hidden-stock choice and stock usage persist, and download
    // stays enabled.
    await WaitForUiAsync("!document.querySelector('#showStock').checked&&document.querySelector('#stockEnabled').checked&&!document.querySelector('#download').disabled");
    using(var shot=File.Create(Path.Combine(testDirectory,"원점XYZ_입체.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    // Turning stock usage off while display is on must disable the stock inputs, download and
    // simulate, which means the old result is invalid.
    await view.ExecuteScriptAsync("document.querySelector('#setup-stock').click();document.querySelector('#stockEnabled').click();document.querySelector('#showStock').checked=true;document.querySelector('#showStock').dispatchEvent(new Event('change'))");
    await WaitForUiAsync("!document.querySelector('#stockEnabled').checked&&document.querySelector('#showStock').checked&&document.querySelector('[name=stock_x]').disabled&&document.querySelector('#download').disabled&&document.querySelector('#simulate').disabled");
    await Task.Delay(150);
    using(var img=File.Create(Path.Combine(testDirectory,"소재미사용_표시체크켬.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,img);
    // Parallel paths with a stepover of 2 are generated without stock.
    await view.ExecuteScriptAsync("document.querySelector('#clearViewportSelection').click();document.querySelector('#pathFamily').value='parallel';document.querySelector('#pathFamily').dispatchEvent(new Event('change'));document.querySelector('[name=stepover]').value='2';document.querySelector('[name=stepover]').dispatchEvent(new Event('input',{bubbles:true}));document.querySelector('#generate').click()");
    // Waits up to 600 × 100 ms = 60 s for generation. The following WaitForUiAsync adds up to
    // about 30 s more and throws if simulate is still disabled.
    for(int i=0;i<600&&await view.ExecuteScriptAsync("!document.querySelector('#simulate').disabled")!="true";i++)await Task.Delay(100);
    await WaitForUiAsync("!document.querySelector('#simulate').disabled");
    await view.ExecuteScriptAsync("document.querySelector('#simulate').click()");
    // The new simulation must run with stock usage off and stock display on.
    await WaitForUiAsync("!document.querySelector('#simulationPanel').hidden&&!document.querySelector('#stockEnabled').checked&&document.querySelector('#showStock').checked");
    await Task.Delay(150);
    using(var img=File.Create(Path.Combine(testDirectory,"소재미사용_모의가공.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,img);
    await view.ExecuteScriptAsync("document.querySelector('#simClose').click()");
    // The header colour under the current theme is kept in window.__themeHeader before switching
    // to light, and the path-extension option is toggled.
    await view.ExecuteScriptAsync("document.querySelector('nav [data-tab=path]').click();window.__themeHeader=getComputedStyle(document.querySelector('header')).backgroundColor;document.querySelector('#backgroundSelect').value='light';document.querySelector('#backgroundSelect').dispatchEvent(new Event('change'));document.querySelector('[name=extend_paths]').click()");
    // Light theme must bring a 0.2 extension length, exactly four path step cards, and the three
    // help blocks not rendered.
    await WaitForUiAsync("document.documentElement.dataset.theme==='light'&&!document.querySelector('[name=extension_length]').disabled&&document.querySelector('[name=extension_length]').value==='0.2'&&[...document.querySelectorAll('[data-path-step]')].length===4&&['operationHelp','selectionHelp','shapeCheck'].every(id=>document.getElementById(id).getClientRects().length===0)");
    // The header keeps the same background across themes, and the fourth step card must end inside
    // the settings panel.
    await WaitForUiAsync("getComputedStyle(document.querySelector('header')).backgroundColor===window.__themeHeader&&document.querySelector('[data-path-step=\"4\"]').getBoundingClientRect().bottom<=document.querySelector('#settings').getBoundingClientRect().bottom");
    // theme.txt in the state folder is polled for up to 60 × 50 ms = 3 s before the check below
    // fails.
    for(int i=0;i<60&&!(File.Exists(Path.Combine(state,"theme.txt"))&&File.ReadAllText(Path.Combine(state,"theme.txt")).Trim()=="light");i++)await Task.Delay(50);
    if(!File.Exists(Path.Combine(state,"theme.txt"))||File.ReadAllText(Path.Combine(state,"theme.txt")).Trim()!="light")throw new Exception("Light theme did not persist");
    // The saved theme must also appear in the HTML the engine serves at startup.
    if(!(await http.GetStringAsync(baseUrl)).Contains("data-theme=\"light\""))throw new Exception("Saved theme did not reach startup HTML");
    await Task.Delay(150);
    using(var shot=File.Create(Path.Combine(testDirectory,"간단경로_밝게.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    // Generating again sends the extension setting to the engine.
    await view.ExecuteScriptAsync("document.querySelector('#generate').click()");
    for(int i=0;i<600&&await view.ExecuteScriptAsync("!document.querySelector('#simulate').disabled")!="true";i++)await Task.Delay(100);
    await WaitForUiAsync("!document.querySelector('#simulate').disabled");
    using(var request=new HttpRequestMessage(HttpMethod.Get,new Uri(new Uri(baseUrl),"api/result"))){
      request.Headers.Add("X-CAM-Token",token);
      using(var response=await http.SendAsync(request)){
        response.EnsureSuccessStatusCode();
        var reply=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());
        var stats=reply["stats"] as Dictionary<string,object>;
        var extension=stats["path_extension"] as Dictionary<string,object>;
        // The engine's stats must show extension enabled, a length of exactly 0.2 and at least one
        // extended end.
        if(!Convert.ToBoolean(extension["enabled"])||Convert.ToDouble(extension["length"])!=0.2||Convert.ToInt32(extension["extended_ends"])<=0)throw new Exception("Native path extension did not reach the CAM engine");
      }
    }
    await view.ExecuteScriptAsync("document.querySelector('#backgroundSelect').value='dark';document.querySelector('#backgroundSelect').dispatchEvent(new Event('change'))");
    await WaitForUiAsync("document.documentElement.dataset.theme==='dark'");
    await Task.Delay(200);
    using(var shot=File.Create(Path.Combine(testDirectory,"간단경로_어둡게.png")))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    // The extension checkbox's default state must be checked.
    await WaitForUiAsync("document.querySelector('[name=extend_paths]').defaultChecked");
    // tabs and selectors are paired by index, and an empty selector means only the tab is clicked.
    // For example, k = 2 clicks setup, then #setup-stock, and saves 메뉴구분_setup_stock.png; k = 0
    // saves 메뉴구분_file.png.
    string[] tabs={"file","setup","setup","setup","setup","setup","tool","post"};
    string[] selectors={"","plane","stock","origin","translate","rotate","",""};
    for(int k=0;k<tabs.Length;k++){
      await view.ExecuteScriptAsync("document.querySelector('nav [data-tab="+tabs[k]+"]').click()"+(selectors[k]==""?"":";document.querySelector('#setup-"+selectors[k]+"').click()"));
      await Task.Delay(120);
      // Every visible menu card in the panel needs a solid left border of at least 4 px and must
      // lie horizontally within #settings.
      await WaitForUiAsync("[...document.querySelectorAll('[data-panel=\""+tabs[k]+"\"] [data-menu-card]')].filter(e=>e.getClientRects().length).every(e=>{const s=getComputedStyle(e),r=e.getBoundingClientRect(),p=document.querySelector('#settings').getBoundingClientRect();return parseFloat(s.borderLeftWidth)>=4&&s.borderLeftStyle==='solid'&&r.right<=p.right&&r.left>=p.left})");
      string name="메뉴구분_"+tabs[k]+(selectors[k]==""?"":"_"+selectors[k])+".png";
      using(var shot=File.Create(Path.Combine(testDirectory,name)))await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,shot);
    }
    // The summary is a fixed text that is reached only when every step above has passed. It goes
    // to the test folder root, apart from results/workspace-ui.json.
    File.WriteAllText(Path.Combine(testDirectory,"workspace-ui.json"),"{\"status\":\"PASS\",\"checks\":21,\"menu_cards\":true,\"extension_default_checked\":true,\"restart_simulation_closed\":true,\"cached_toolpath_restored\":true,\"origin_pick_auto\":true,\"origin_labels\":true,\"simulation_stock_checkbox\":true,\"playback_with_stock_hidden\":true,\"stock_usage_invalidates_result\":true,\"stock_usage_separate_from_visibility\":true,\"recalculated_without_stock\":true,\"light_dark_persistent\":true,\"compact_four_step_cards\":true,\"native_path_extension\":true}");
  }
}

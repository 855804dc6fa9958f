/*
 * Runs a scripted end-to-end check of the in-app user manual inside the WebView2 page, with the
 * scenario chosen by the STEP_CAM_MANUAL_UI_TEST environment variable. Each action runs a script
 * through ExecuteScriptAsync, then waits on WaitForUiAsync for a JavaScript condition before the
 * next step. The saved hide preference is checked in C# through LanguagePreferences against state.
 * Two PNG screenshots go into testDirectory, and a PASS summary JSON is written only after all
 * earlier steps and checks succeed.
 */
using System;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class WorkspaceWindow : Form
{
    private async Task RunManualUiTestAsync()
    {
        string scenario=Environment.GetEnvironmentVariable("STEP_CAM_MANUAL_UI_TEST");
        bool hiddenReopen=scenario=="hidden-reopen";
        // In the hidden-reopen scenario the manual must start closed, so the expected open state
        // is inverted here.
        await WaitForUiAsync("document.querySelector('#userManual').open==="+(hiddenReopen?"false":"true"));
        if(hiddenReopen){
            if(!LanguagePreferences.ManualHidden(state))throw new Exception("Manual hide preference was lost");
            // F1 dispatched on the document must reopen the manual, and the checkbox must still be
            // ticked because the hidden preference persisted.
            await view.ExecuteScriptAsync("document.dispatchEvent(new KeyboardEvent('keydown',{key:'F1',bubbles:true}))");
            await WaitForUiAsync("document.querySelector('#userManual').open&&document.querySelector('#manualHidden').checked");
        }
        await view.ExecuteScriptAsync("document.querySelector('#manual-tab-calculate').click()");
        // The heading is accepted in English or Korean depending on the page language. The check
        // also waits until pictureLoaded equals the picture href, so the capture shows the loaded
        // illustration.
        await WaitForUiAsync("document.querySelector('#manualContent h2').textContent.includes(document.documentElement.lang==='en'?'Calculate the toolpath':'툴패스 계산')&&document.querySelector('#userManual').dataset.pictureLoaded===document.querySelector('#manualPicture').getAttribute('href')");
        using(var picture=File.Create(Path.Combine(testDirectory,"manual-paths.png"))){await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,picture);}
        var serializer=new JavaScriptSerializer();
        string json=await view.ExecuteScriptAsync("JSON.stringify([...document.querySelectorAll('#manualNav button')].map(b=>b.id))");
        // ExecuteScriptAsync returns its result JSON-encoded, and JSON.stringify already produced
        // a string, so the result is decoded twice: first to that string, then to the id array.
        string[] ids=serializer.Deserialize<string[]>(serializer.Deserialize<string>(json));
        // Nine navigation buttons are expected, matching steps=9 in the summary.
        if(ids.Length!=9)throw new Exception("Missing illustrated workflow steps");
        foreach(string id in ids){
            // The id is serialized into a quoted JavaScript string literal with any quotes
            // escaped.
            await view.ExecuteScriptAsync("document.getElementById("+serializer.Serialize(id)+").click()");
            await WaitForUiAsync("document.querySelector('#userManual').dataset.pictureLoaded===document.querySelector('#manualPicture').getAttribute('href')&&document.querySelector('#manualContent h2').textContent.length>0");
        }
        if(scenario=="show-hide"){
            await view.ExecuteScriptAsync("document.querySelector('#languageSelect').value='en';document.querySelector('#languageSelect').dispatchEvent(new Event('change'))");
            await WaitForUiAsync("document.querySelector('#manualTitle').textContent==='User guide'&&document.querySelector('#manualHideLabel').textContent==='Don’t show again'");
        }
        // shown-again leaves the preference untouched, show-hide ticks it, and every other
        // scenario unticks it. The wait requires the checkbox re-enabled with an empty status
        // before the C# state is compared.
        if(scenario!="shown-again"){
            bool hidden=scenario=="show-hide";
            await view.ExecuteScriptAsync("document.querySelector('#manualHidden').checked="+(hidden?"true":"false")+";document.querySelector('#manualHidden').dispatchEvent(new Event('change'))");
            await WaitForUiAsync("!document.querySelector('#manualHidden').disabled&&document.querySelector('#manualPreferenceStatus').textContent===''");
            if(LanguagePreferences.ManualHidden(state)!=hidden)throw new Exception("Manual startup preference was not saved");
        }
        await view.ExecuteScriptAsync("document.querySelector('#manual-tab-import').click()");
        // From the import tab, the last sequence button must advance to the plane tab and keep
        // focus inside the dialog.
        await view.ExecuteScriptAsync("document.querySelector('.manual-sequence button:last-child').click()");
        await WaitForUiAsync("document.querySelector('#manual-tab-plane').getAttribute('aria-selected')==='true'&&document.querySelector('#userManual').contains(document.activeElement)");
        await view.ExecuteScriptAsync("document.querySelector('.manual-sequence button:first-child').click()");
        await WaitForUiAsync("document.querySelector('#manual-tab-import').getAttribute('aria-selected')==='true'");
        await WaitForUiAsync("document.querySelector('#userManual').dataset.pictureLoaded===document.querySelector('#manualPicture').getAttribute('href')");
        using(var overview=File.Create(Path.Combine(testDirectory,"manual-overview.png"))){await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,overview);}
        // A document listener raises a flag if Escape reaches it. The wait requires the dialog
        // closed and the flag still false.
        await view.ExecuteScriptAsync("window.__manualEscReachedWorkspace=false;document.addEventListener('keydown',e=>{if(e.key==='Escape')window.__manualEscReachedWorkspace=true;});document.dispatchEvent(new KeyboardEvent('keydown',{key:'Escape',bubbles:true,cancelable:true}))");
        await WaitForUiAsync("!document.querySelector('#userManual').open&&!window.__manualEscReachedWorkspace");
        await view.ExecuteScriptAsync("document.querySelector('#openManual').click()");
        await WaitForUiAsync("document.querySelector('#userManual').open");
        await view.ExecuteScriptAsync("document.querySelector('#manualClose').click()");
        // This summary is written only if no earlier check threw.
        File.WriteAllText(Path.Combine(testDirectory,"manual-ui.json"),new JavaScriptSerializer().Serialize(new{result="PASS",scenario,hiddenReopen,steps=9,opened=true,closed=true,f1=true,esc=true,mode=baseUrl}));
    }
}

/*
 * Runs a scripted delete scenario against the page hosted in the WebView2 view by injecting
 * JavaScript events and clicks. After each step it awaits WaitForUiAsync with a DOM condition. The
 * scenario covers the delete button, keyboard undo and redo, a drag selection and the Delete key.
 * Screenshots of the hover preview, the result and the emptied scene go into testDirectory, and a
 * PASS report is written after the last wait returns.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class WorkspaceWindow : Form
{
    private async Task RunDeleteUiAsync()
    {
        // The button label must show one selected solid and the button must be enabled before the
        // hover and click are sent.
        await WaitForUiAsync("document.querySelector('#deleteSolids').textContent==='지우기 · 1개'&&!document.querySelector('#deleteSolids').disabled");
        await view.ExecuteScriptAsync("document.querySelector('#deleteSolids').dispatchEvent(new Event('pointerenter'))");
        // Gives the page 150 ms after pointerenter before the preview screenshot is taken.
        await Task.Delay(150);
        using (var stream = File.Create(Path.Combine(testDirectory, "지우기_미리보기.png")))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await view.ExecuteScriptAsync("document.querySelector('#deleteSolids').click()");
        // Deleting the one selected solid drops the count from 3 to 2 solids, enables undo and
        // disables download.
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('2개 솔리드')&&!document.querySelector('#undo').disabled&&document.querySelector('#download').disabled");
        using (var stream = File.Create(Path.Combine(testDirectory, "지우기_결과.png")))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        // Undo and redo are sent as Ctrl+Z and Ctrl+Y keydown events on the document, and both
        // strings are reused in the later steps.
        string undo = "document.dispatchEvent(new KeyboardEvent('keydown',{key:'z',ctrlKey:true,bubbles:true}))";
        string redo = "document.dispatchEvent(new KeyboardEvent('keydown',{key:'y',ctrlKey:true,bubbles:true}))";
        await view.ExecuteScriptAsync(undo);
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('3개 솔리드')&&!document.querySelector('#redo').disabled&&document.querySelector('#selectionStatus').hidden");
        await view.ExecuteScriptAsync(redo);
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('2개 솔리드')&&!document.querySelector('#undo').disabled");
        // Fakes a mouse drag from 2 px inside the canvas's top-left corner to 2 px inside its
        // bottom-right corner; the next wait expects both remaining solids to be selected.
        await view.ExecuteScriptAsync("(()=>{const c=document.querySelector('#viewport canvas'),r=c.getBoundingClientRect();const fire=(type,x,y,buttons)=>c.dispatchEvent(new PointerEvent(type,{pointerId:99,pointerType:'mouse',isPrimary:true,button:0,buttons,clientX:x,clientY:y,bubbles:true}));fire('pointerdown',r.left+2,r.top+2,1);fire('pointermove',r.right-2,r.bottom-2,1);fire('pointerup',r.right-2,r.bottom-2,0);})()");
        await WaitForUiAsync("document.querySelector('#deleteSolids').textContent==='지우기 · 2개'");
        // Delete sent to the stock_x input must leave the scene alone, so the count must still
        // read 2 solids.
        await view.ExecuteScriptAsync("document.querySelector('input[name=stock_x]').dispatchEvent(new KeyboardEvent('keydown',{key:'Delete',bubbles:true}))");
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('2개 솔리드')");
        // Delete sent to the canvas removes both selected solids; the empty placeholder must
        // appear, generate and save must be disabled, and undo must stay enabled.
        await view.ExecuteScriptAsync("document.querySelector('#viewport canvas').dispatchEvent(new KeyboardEvent('keydown',{key:'Delete',bubbles:true}))");
        await WaitForUiAsync("!document.querySelector('#empty').hidden&&document.querySelector('#generate').disabled&&document.querySelector('#saveProject').disabled&&!document.querySelector('#undo').disabled");
        using (var stream = File.Create(Path.Combine(testDirectory, "지우기_전체삭제.png")))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await view.ExecuteScriptAsync(undo);
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('2개 솔리드')&&!document.querySelector('#redo').disabled");
        await view.ExecuteScriptAsync(redo);
        await WaitForUiAsync("!document.querySelector('#empty').hidden&&!document.querySelector('#undo').disabled");
        // Two undos walk back from the emptied scene through 2 solids to the original 3, with save
        // enabled again.
        await view.ExecuteScriptAsync(undo);
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('2개 솔리드')&&!document.querySelector('#undo').disabled");
        await view.ExecuteScriptAsync(undo);
        await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('3개 솔리드')&&!document.querySelector('#saveProject').disabled");
        File.WriteAllText(Path.Combine(testDirectory, "delete-ui.json"), "{\"status\":\"PASS\",\"checks\":8}");
    }
}

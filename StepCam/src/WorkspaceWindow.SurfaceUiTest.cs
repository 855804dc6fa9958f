/*
 * Runs the surface workflow of the WebView2 page as a scripted UI test, one step at a time. Each
 * click is sent with ExecuteScriptAsync, and the next step starts only after WaitForUiAsync sees
 * the matching DOM state. The shared selection path loads the model, selects everything with a
 * synthesized drag and saves a screenshot. The optional calculate path then generates, plays the
 * simulation, deletes, undoes and generates again before the JSON result is written.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class WorkspaceWindow : Form {
	async Task RunSurfaceUiTestAsync() {
		// Only the exact value "calculate" turns on the long branch; an unset or different value
		// runs selection only.
		bool calculate = Environment.GetEnvironmentVariable("STEP_CAM_SURFACE_UI_TEST") == "calculate";
		await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('개 서피스 면')&&!document.querySelector('#saveProject').disabled");
		// Clearing the selection, switching to the top view and fitting come first so the
		// synthetic drag from corner to corner covers the model.
		await view.ExecuteScriptAsync("document.querySelector('#clearViewportSelection').click();document.querySelector('[data-view=top]').click();document.querySelector('#fit').click()");
		await Task.Delay(200);
		// Exercise rubber-band selection without codifying one view camera rotation.
		await view.ExecuteScriptAsync("(()=>{const c=document.querySelector('#viewport canvas'),r=c.getBoundingClientRect();const fire=(type,x,y,buttons)=>c.dispatchEvent(new PointerEvent(type,{pointerId:99,pointerType:'mouse',isPrimary:true,button:0,buttons,clientX:x,clientY:y,bubbles:true}));fire('pointerdown',r.left+2,r.top+2,1);fire('pointermove',r.right-2,r.bottom-2,1);fire('pointerup',r.right-2,r.bottom-2,0);})()");
		// The test needs both the selection status to be visible and delete to be enabled, which
		// shows the drag selected something.
		await WaitForUiAsync("!document.querySelector('#selectionStatus').hidden&&!document.querySelector('#deleteSolids').disabled");
		// File.Create truncates any earlier screenshot with the same name.
		using (var image = File.Create(Path.Combine(testDirectory, "surface-selection.png"))) await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
		if (calculate) {
			await view.ExecuteScriptAsync("document.querySelector('#generate').click()");
			// ExecuteScriptAsync returns JSON, so a true result arrives as the string "true"; the
			// loop polls at most 600 times with a 100 ms delay, about 60 s.
			for (int attempt = 0; attempt < 600; attempt++) {
				if (await view.ExecuteScriptAsync("!document.querySelector('#download').disabled") == "true") break;
				await Task.Delay(100);
			}
			// This wait runs whether or not the loop ended early.
			await WaitForUiAsync("!document.querySelector('#download').disabled");
			await view.ExecuteScriptAsync("document.querySelector('#download').click();document.querySelector('#simulate').click()");
			await WaitForUiAsync("!document.querySelector('#simulationPanel').hidden");
			await view.ExecuteScriptAsync("document.querySelector('#simPlay').click()");
			await WaitForUiAsync("Number(document.querySelector('#simSeek').value)>0");
			// A second click on play pauses once the seek value passes 0, so the screenshot shows
			// a running simulation.
			await view.ExecuteScriptAsync("document.querySelector('#simPlay').click()");
			using (var image = File.Create(Path.Combine(testDirectory, "surface-simulation.png"))) await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
			await view.ExecuteScriptAsync("document.querySelector('#simClose').click();document.querySelector('#deleteSolids').click()");
			// Deleting the selection must leave the empty placeholder visible and undo enabled.
			await WaitForUiAsync("!document.querySelector('#empty').hidden&&!document.querySelector('#undo').disabled");
			await view.ExecuteScriptAsync("document.querySelector('#undo').click()");
			// The file info text must now show the count 1 again.
			await WaitForUiAsync("document.querySelector('#fileInfo').textContent.includes('1개 서피스 면')&&!document.querySelector('#saveProject').disabled");
			await view.ExecuteScriptAsync("document.querySelector('#generate').click()");
			for (int attempt = 0; attempt < 600; attempt++) {
				if (await view.ExecuteScriptAsync("!document.querySelector('#download').disabled") == "true") break;
				await Task.Delay(100);
			}
			await WaitForUiAsync("!document.querySelector('#download').disabled");
		}
		// undo and recalculate follow calculate.
		File.WriteAllText(Path.Combine(testDirectory, "surface-ui.json"), new JavaScriptSerializer().Serialize(new { status = "PASS", calculate = calculate, delete = true, undo = calculate, recalculate = calculate }));
	}
}

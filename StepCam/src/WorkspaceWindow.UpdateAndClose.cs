/*
 * Covers the shutdown and update side of the window: a delayed test screenshot, downloading an
 * update and then closing, a close handler that checks for unsaved changes before it shuts the
 * engine down and starts the update helper, and a short script poller. The handler and the
 * download path share the closing and requestingClose flags with the rest of the window, so a
 * close runs once and a repeated Close passes straight through.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class WorkspaceWindow : Form
{
	private async void CaptureUpdateScreen()
	{
		// The closing and disposed checks come after the 250 ms pause, because the window may have
		// started closing while it waited.
		await Task.Delay(250);
		if (closing || view.IsDisposed)
		{
			return;
		}
		using (FileStream stream = File.Create(Path.Combine(testDirectory, "업데이트.png")))
		{
			await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
		}
	}

	private async Task DownloadUpdateAsync()
	{
		// Nothing starts while the updater is busy or a close is under way. A downloaded update is
		// stored in pendingUpdate before Close, so the close path can hand it to StartUpdateHost.
		if (updater.busy || requestingClose || closing)
		{
			return;
		}
		pendingUpdate = await updater.DownloadAsync();
		if (pendingUpdate != null)
		{
			Close();
		}
	}

	private async void WorkspaceWindow_FormClosing(object sender, FormClosingEventArgs e)
	{
		if (closing)
		{
			return;
		}
		// e.Cancel is set before the first await, because the form reads it when the handler
		// returns at that await. The close is repeated later, once closing is true.
		e.Cancel = true;
		// A second close that arrives while the first is still awaiting stays cancelled and does
		// nothing else.
		if (requestingClose)
		{
			return;
		}
		requestingClose = true;
		try
		{
			try
			{
				if (!string.IsNullOrEmpty(testDirectory))
				{
					File.WriteAllText(Path.Combine(testDirectory, "processes-before-close.json"), new JavaScriptSerializer().Serialize(job.ProcessIds()));
				}
				if (prepared && string.IsNullOrEmpty(testDirectory))
				{
					string dirty = await view.ExecuteScriptAsync("!!document.querySelector('#projectStatus') && document.querySelector('#projectStatus').dataset.dirty==='true'");
					string language = await view.ExecuteScriptAsync("document.documentElement.lang");
					// ExecuteScriptAsync returns JSON text, so a language of en arrives with its
					// quotes, and the dirty flag arrives as the text true.
					bool english = language == "\"en\"";
					string message = english
						? (pendingUpdate == null ? "There are unsaved changes. Exit without saving?" : "There are unsaved changes. Exit and install the update?")
						: (pendingUpdate == null ? "저장하지 않은 변경 사항이 있습니다. 종료하시겠습니까?" : "저장하지 않은 변경 사항이 있습니다. 종료하고 업데이트할까요?");
					// Declining returns inside the try, and the finally clears requestingClose so
					// a later close can start over.
					if (dirty == "true" && MessageBox.Show(this, message, "STEP CAM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					{
						return;
					}
				}
				Text = "STEP CAM · 종료 중…";
				Enabled = false;
				// The engine is shut down first, then the update helper starts (it does nothing
				// without a pending update), and only then does closing let the form close.
				await ShutdownBackendAsync();
				StartUpdateHost();
				closing = true;
				Close();
			}
			catch (Exception ex)
			{
				// Any failure is logged and the window closes anyway rather than staying open.
				log("창 종료: " + ex);
				closing = true;
				Close();
			}
		}
		finally
		{
			requestingClose = false;
		}
	}

	private async Task WaitForScriptAsync(string expression)
	{
		// 160 tries 50 ms apart give up after about 8 seconds plus script time. Script exceptions
		// are not caught here and go to the caller.
		for (int attempt = 0; attempt < 160; attempt++)
		{
			if (await view.ExecuteScriptAsync(expression) == "true")
			{
				return;
			}
			await Task.Delay(50);
		}
		throw new Exception("삭제 화면 검증 대기 실패: " + expression);
	}
}

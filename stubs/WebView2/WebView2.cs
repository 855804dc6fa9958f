// Stand-in for Microsoft.Web.WebView2: the WinForms WebView2 control. It paints the headless
// Chromium page from a Page.startScreencast stream sized to the client area (kept in step with
// Emulation.setDeviceMetricsOverride) and forwards mouse and keyboard input with
// Input.dispatchMouseEvent and Input.dispatchKeyEvent.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {

public class WebView2 : Control {
    private Task initialization;
    private Bitmap frame;
    private Color defaultBackgroundColor = Color.White;
    private Size viewport;
    private Point? queuedMove;
    private bool moveInFlight;

    public WebView2() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Null until EnsureCoreWebView2Async completes, and again after Dispose.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>Painted before the first frame, and the page background via Emulation.setDefaultBackgroundColorOverride.</summary>
    public Color DefaultBackgroundColor {
        get { return defaultBackgroundColor; }
        set {
            defaultBackgroundColor = value;
            ApplyBackgroundColor();
            Invalidate();
        }
    }

    /// <summary>Starts Chromium (or uses the given environment) once; later calls share that task.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
        if (initialization == null || initialization.IsFaulted || initialization.IsCanceled) {
            initialization = InitializeAsync(environment);
        }
        return initialization;
    }

    private async Task InitializeAsync(CoreWebView2Environment environment) {
        SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
        CoreWebView2 core = await CoreWebView2.CreateAsync(environment, ui);
        if (IsDisposed) {
            core.Close();
            throw new ObjectDisposedException(GetType().Name);
        }
        core.ScreencastFrame += OnFrame;
        CoreWebView2 = core;
        ApplyBackgroundColor();
        ResizeBrowser();
    }

    public Task<string> ExecuteScriptAsync(string script) {
        if (CoreWebView2 == null) throw new InvalidOperationException("Call EnsureCoreWebView2Async before ExecuteScriptAsync.");
        return CoreWebView2.ExecuteScriptAsync(script);
    }

    private Task<Dictionary<string, object>> Send(string method, object parameters = null) {
        return CoreWebView2 == null ? Task.FromResult<Dictionary<string, object>>(null) : CoreWebView2.Connection.SendAsync(method, parameters);
    }

    private void ApplyBackgroundColor() {
        Color color = defaultBackgroundColor;
        Send("Emulation.setDefaultBackgroundColorOverride", new {
            color = new { r = color.R, g = color.G, b = color.B, a = color.A / 255.0 }
        });
    }

    /// <summary>The page viewport and the screencast both follow the client size.</summary>
    private void ResizeBrowser() {
        Size size = ClientSize;
        if (CoreWebView2 == null || size.Width < 1 || size.Height < 1 || size == viewport) return;
        viewport = size;
        // The scale factor is fixed at 1 in this stub, whereas the real control follows the
        // monitor's DPI scaling.
        Send("Emulation.setDeviceMetricsOverride", new { width = size.Width, height = size.Height, deviceScaleFactor = 1, mobile = false });
        Send("Page.stopScreencast");
        Send("Page.startScreencast", new { format = "jpeg", quality = 90, maxWidth = size.Width, maxHeight = size.Height, everyNthFrame = 1 });
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        ResizeBrowser();
    }

    private void OnFrame(Bitmap next) {
        Bitmap old = frame;
        frame = next;
        if (old != null) old.Dispose();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        // OnPaint covers the whole client area.
    }

    /// <summary>
    /// This stub paints JPEG screencast frames itself, whereas the real control shows Chromium in a
    /// hosted child window and never draws page pixels in OnPaint.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(defaultBackgroundColor);
        if (frame != null) e.Graphics.DrawImage(frame, new Rectangle(0, 0, frame.Width, frame.Height));
        base.OnPaint(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        Focus();
        SendMouse("mousePressed", e.Location, ButtonName(e.Button), e.Clicks, 0);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        SendMouse("mouseReleased", e.Location, ButtonName(e.Button), e.Clicks, 0);
    }

    /// <summary>
    /// Only vertical wheel movement reaches the page here, with deltaX always 0; the real control
    /// passes horizontal scrolling to Chromium as well.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        SendMouse("mouseWheel", e.Location, "none", 0, -e.Delta);
    }

    /// <summary>Moves wait for the previous one to be answered; only the latest position is kept.</summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        queuedMove = e.Location;
        if (!moveInFlight) SendMovesAsync();
    }

    private async void SendMovesAsync() {
        moveInFlight = true;
        try {
            while (queuedMove != null && CoreWebView2 != null) {
                Task sent = SendMouse("mouseMoved", queuedMove.Value, ButtonName(MouseButtons), 0, 0);
                await sent;
            }
        } catch (Exception) {
            // The browser is gone.
        }
        moveInFlight = false;
    }

    private Task SendMouse(string type, Point location, string button, int clickCount, int deltaY) {
        if (type != "mouseMoved" && queuedMove != null) SendMouse("mouseMoved", queuedMove.Value, ButtonName(MouseButtons), 0, 0);
        queuedMove = null;
        MouseButtons held = MouseButtons;
        int buttons = ((held & MouseButtons.Left) != 0 ? 1 : 0) | ((held & MouseButtons.Right) != 0 ? 2 : 0) |
            ((held & MouseButtons.Middle) != 0 ? 4 : 0);
        return Send("Input.dispatchMouseEvent", new {
            type, x = location.X, y = location.Y, button, buttons, clickCount,
            modifiers = Modifiers(ModifierKeys), deltaX = 0, deltaY
        });
    }

    private static string ButtonName(MouseButtons button) {
        if ((button & MouseButtons.Left) != 0) return "left";
        if ((button & MouseButtons.Right) != 0) return "right";
        if ((button & MouseButtons.Middle) != 0) return "middle";
        return "none";
    }

    private static int Modifiers(Keys keys) {
        return ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 8 : 0);
    }

    /// <summary>Arrows, Tab and Enter go to the page rather than to dialog navigation.</summary>
    protected override bool IsInputKey(Keys keyData) {
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        SendKey("rawKeyDown", e);
    }

    protected override void OnKeyUp(KeyEventArgs e) {
        base.OnKeyUp(e);
        SendKey("keyUp", e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e) {
        base.OnKeyPress(e);
        if (e.KeyChar < ' ' && e.KeyChar != '\r') return;
        string text = e.KeyChar.ToString();
        Send("Input.dispatchKeyEvent", new { type = "char", text, unmodifiedText = text, modifiers = Modifiers(ModifierKeys) });
    }

    private void SendKey(string type, KeyEventArgs e) {
        var parameters = new Dictionary<string, object> {
            { "type", type },
            { "windowsVirtualKeyCode", (int)e.KeyCode },
            { "modifiers", Modifiers(e.Modifiers) }
        };
        string key, code;
        KeyNames(e.KeyCode, e.Shift, out key, out code);
        if (key != null) parameters["key"] = key;
        if (code != null) parameters["code"] = code;
        Send("Input.dispatchKeyEvent", parameters);
    }

    /// <summary>DOM key and code values for the keys pages usually look at.</summary>
    private static void KeyNames(Keys keyCode, bool shift, out string key, out string code) {
        key = code = null;
        if (keyCode >= Keys.A && keyCode <= Keys.Z) {
            string letter = ((char)keyCode).ToString();
            key = shift ? letter : letter.ToLowerInvariant();
            code = "Key" + letter;
        } else if (keyCode >= Keys.D0 && keyCode <= Keys.D9) {
            string digit = ((char)('0' + (keyCode - Keys.D0))).ToString();
            key = shift ? null : digit;
            code = "Digit" + digit;
        } else if (keyCode >= Keys.F1 && keyCode <= Keys.F12) {
            key = code = "F" + (keyCode - Keys.F1 + 1);
        } else {
            switch (keyCode) {
            case Keys.Enter: key = code = "Enter"; break;
            case Keys.Tab: key = code = "Tab"; break;
            case Keys.Back: key = code = "Backspace"; break;
            case Keys.Escape: key = code = "Escape"; break;
            case Keys.Delete: key = code = "Delete"; break;
            case Keys.Insert: key = code = "Insert"; break;
            case Keys.Home: key = code = "Home"; break;
            case Keys.End: key = code = "End"; break;
            case Keys.PageUp: key = code = "PageUp"; break;
            case Keys.PageDown: key = code = "PageDown"; break;
            case Keys.Left: key = code = "ArrowLeft"; break;
            case Keys.Right: key = code = "ArrowRight"; break;
            case Keys.Up: key = code = "ArrowUp"; break;
            case Keys.Down: key = code = "ArrowDown"; break;
            case Keys.Space: key = " "; code = "Space"; break;
            case Keys.ShiftKey: key = "Shift"; code = "ShiftLeft"; break;
            case Keys.ControlKey: key = "Control"; code = "ControlLeft"; break;
            case Keys.Menu: key = "Alt"; code = "AltLeft"; break;
            }
        }
    }

    /// <summary>Ends Chromium: Browser.close, then a kill if it is still running.</summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            CoreWebView2 core = CoreWebView2;
            CoreWebView2 = null;
            if (core != null) {
                core.ScreencastFrame -= OnFrame;
                core.Close();
            }
            if (frame != null) frame.Dispose();
            frame = null;
        }
        base.Dispose(disposing);
    }
}

}

/*
 * Shows a remote screen in a window and forwards local mouse, keyboard and clipboard input through
 * a ScreenClient built on the given connection. Events from the client are marshalled to the UI
 * thread through Ui before they touch the form. Streaming and the 3-second ping timer start only
 * once the form is shown, which is also when the title is captured for the latency suffix. Closing
 * disposes the timer, then the client, then starts disposing the connection.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using EvroNex.Core.Protocol;
using EvroNex.Viewer.Net;

namespace EvroNex.Viewer.UI;

/// <summary>Uzak ekran penceresi: ekranı ölçekleyerek çizer, fare, klavye ve panoyu iletir.</summary>
internal sealed class ScreenForm : Form
{
    private readonly ViewerConnection _conn;
    private readonly ScreenClient _screen;
    private readonly System.Windows.Forms.Timer _ping = new() { Interval = 3000 };
    /// <summary>
    /// Last clipboard text sent or received, compared on activation so text that came from the
    /// remote side is not echoed back.
    /// </summary>
    private string? _sonPano;
    private string _baslik = "";

    public ScreenForm(ViewerConnection conn)
    {
        _conn = conn;
        _screen = new ScreenClient(conn);
        ClientSize = new Size(1024, 640);
        DoubleBuffered = true;
        KeyPreview = true;
        _screen.FrameUpdated += () => Ui(Invalidate);
        _screen.LatencyUpdated += ms => Ui(() => Text = $"{_baslik} · {ms} ms");
        _screen.ClipboardReceived += t => { if (t.Length > 0) Ui(() => Clipboard.SetText(_sonPano = t)); };
        _screen.Disconnected += reason => Ui(() =>
        {
            if (reason != null) MessageBox.Show(this, reason, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        });
        _ping.Tick += (_, _) => _screen.Ping();
        Shown += (_, _) => { _baslik = Text; _screen.Start(); _ping.Start(); };
        Activated += (_, _) =>
        {
            // Yerel panodaki metin, uzaktan gelen metin değilse gönderilir. Pano başka bir programdayken
            // okunamayabilir (Mono'da SerializationException); o zaman gönderilmez.
            try { if (Clipboard.ContainsText() && Clipboard.GetText() is var t && t != _sonPano) _screen.SendClipboard(_sonPano = t); }
            catch (Exception ex) when (ex is ExternalException or SerializationException) { }
        };
    }

    /// <summary>
    /// Posts the action to the UI thread. It is skipped once the form is disposed, and the
    /// InvalidOperationException that BeginInvoke throws without a window handle is swallowed, so
    /// late events do nothing.
    /// </summary>
    private void Ui(Action a)
    {
        try { if (!IsDisposed) BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    protected override void OnPaint(PaintEventArgs e) => _screen.RenderTo(e.Graphics, ClientRectangle, true);
    /// <summary>
    /// Left empty so the background is not erased before OnPaint draws the frame.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

    private void SendMouse(MouseEventArgs e, short wheel = 0)
    {
        Size s = _screen.ScreenSize;
        // Nothing is sent until the remote size is known, and a zero client size, such as when
        // minimized, would otherwise divide by zero.
        if (s.Width == 0 || ClientSize.Width == 0 || ClientSize.Height == 0) return;
        // Reads the currently pressed buttons rather than e.Button, so on mouse up the released
        // button's bit is already cleared.
        byte buttons = (byte)(((MouseButtons & MouseButtons.Left) != 0 ? 1 : 0) | ((MouseButtons & MouseButtons.Right) != 0 ? 2 : 0)
                              | ((MouseButtons & MouseButtons.Middle) != 0 ? 4 : 0));
        // Scales linearly with truncation: with a 1024-wide client and a 1920-wide remote screen,
        // x=512 becomes 512*1920/1024 = 960.
        _screen.SendMouse(new MouseInput(e.X * s.Width / ClientSize.Width, e.Y * s.Height / ClientSize.Height, buttons, wheel));
    }

    protected override void OnMouseMove(MouseEventArgs e) => SendMouse(e);
    protected override void OnMouseDown(MouseEventArgs e) => SendMouse(e);
    protected override void OnMouseUp(MouseEventArgs e) => SendMouse(e);
    protected override void OnMouseWheel(MouseEventArgs e) => SendMouse(e, (short)e.Delta);

    /// <summary>
    /// Together with IsInputKey, this keeps Tab, arrows and Enter from being used for dialog
    /// navigation, so they reach OnKeyDown.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData) => false;
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.Handled = true;
        // Ctrl+Alt+End uzak bilgisayara Ctrl+Alt+Del gönderir.
        if (e.KeyCode == Keys.End && e.Control && e.Alt) _screen.SendSas();
        else _screen.SendKey(InputMapper.ToKey(e.KeyCode, false));
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        e.Handled = true;
        _screen.SendKey(InputMapper.ToKey(e.KeyCode, true));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _ping.Dispose();
        _screen.Dispose();
        // The connection's async disposal is started but not awaited, so closing the form does not
        // block on it.
        _ = _conn.DisposeAsync().AsTask();
        base.OnFormClosed(e);
    }
}

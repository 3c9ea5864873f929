/*
 * Keeps a local bitmap copy of the remote screen and carries input, clipboard text and latency
 * pings over one connection. A background read loop sends the current options first. It then
 * resizes the bitmap on screen info, draws each frame's decoded tiles, acknowledges every frame
 * and raises events. The read loop and RenderTo share the bitmap under one lock. Outgoing messages
 * go through TrySend, and disconnects are reported only by the read loop.
 */
using System.Drawing;
using System.IO;
using EvroNex.Core.Protocol;

namespace EvroNex.Viewer.Net;

/// <summary>
/// Ekran akışı istemcisi: kare okur, önbellekteki görüntü üzerine
/// değişen parçaları çizer, giriş olaylarını ve panoyu gönderir.
/// </summary>
public sealed class ScreenClient : IDisposable
{
    /// <summary>
    /// Upper bound for any incoming message, which must hold a whole encoded frame. Clipboard text
    /// has its own 1 MiB cap in both directions.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024 * 1024;
    private const int MaxClipboardBytes = 1024 * 1024;

    private readonly ViewerConnection _conn;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _bmpLock = new();
    private Bitmap? _screen;
    private OptionsMsg _options = OptionsMsg.Default;

    public MonitorInfo[] Monitors { get; private set; } = Array.Empty<MonitorInfo>();

    public ScreenClient(ViewerConnection conn)
    {
        _conn = conn;
    }

    /// <summary>Her ekran bilgisi mesajı işlendikten sonra yayılır.</summary>
    public event Action<ScreenInfoMsg>? ScreenInfoReceived;

    /// <summary>Her kare uygulanıp onaylandıktan sonra yayılır.</summary>
    public event Action? FrameUpdated;

    /// <summary>Gidiş-dönüş gecikmesi (ms), ping sonucu olarak.</summary>
    public event Action<int>? LatencyUpdated;

    public event Action<string?>? Disconnected;
    public Size ScreenSize { get; private set; }

    /// <summary>Oturum kontrol yetkisine sahip değilse <c>false</c> döner; giriş ve pano gönderilmez.</summary>
    public bool CanControl => _conn.Auth.GrantedAccess == AccessLevel.Control;

    /// <summary>Kontrol yetkisi ve pano izni varsa <c>true</c> döner.</summary>
    public bool ClipboardEnabled => CanControl && _conn.Auth.Clipboard;

    public event Action<string>? ClipboardReceived;

    public void Start()
    {
        _ = Task.Run(ReadLoopAsync);
    }

    private async Task ReadLoopAsync()
    {
        string? error = null;
        try
        {
            // Options are sent before anything is read, so the current settings, including any set
            // through SetOptions before Start, are the first message this loop writes.
            _conn.Writer.SendJson(MsgType.Options, _options);
            while (!_cts.IsCancellationRequested)
            {
                Msg msg = await _conn.Reader.ReadAsync(MaxMessageBytes, _cts.Token).ConfigureAwait(false);
                switch (msg.Type)
                {
                    case MsgType.ScreenInfo:
                        HandleScreenInfo(msg.Json<ScreenInfoMsg>());
                        break;
                    case MsgType.Frame:
                        HandleFrame(msg);
                        // Every Frame message is acknowledged after HandleFrame returns, even when
                        // no bitmap exists yet and nothing was drawn.
                        _conn.Writer.Send(MsgType.FrameAck);
                        FrameUpdated?.Invoke();
                        break;
                    case MsgType.Pong:
                        // The pong payload is the 8-byte tick count that Ping sent. For example,
                        // sent 1000 and now 1042 gives 42 ms, and the result is clamped to 0
                        // through 9999.
                        if (msg.Length == sizeof(long))
                        {
                            long sent = BitConverter.ToInt64(msg.Span);
                            LatencyUpdated?.Invoke((int)Math.Clamp(Environment.TickCount64 - sent, 0, 9999));
                        }
                        break;
                    case MsgType.Clipboard:
                        if (ClipboardEnabled && msg.Length <= MaxClipboardBytes)
                            ClipboardReceived?.Invoke(System.Text.Encoding.UTF8.GetString(msg.Span));
                        break;
                    case MsgType.Status:
                        // A status message ends the session. Its text becomes the Disconnected
                        // reason, and cancelling stops the loop at the next check.
                        error = msg.Json<StatusMsg>().Text;
                        _cts.Cancel();
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or ProtocolException)
        {
            error ??= "Bağlantı kesildi.";
        }
        finally
        {
            Disconnected?.Invoke(error);
        }
    }

    private void HandleScreenInfo(ScreenInfoMsg info)
    {
        Monitors = info.Monitors;
        using (_bmpLock.EnterScope())
        {
            // The bitmap is recreated only when the size changes, so its content survives repeated
            // screen info. Math.Max keeps a zero size at one pixel, because Bitmap needs positive
            // dimensions.
            if (_screen is null || _screen.Width != info.Width || _screen.Height != info.Height)
            {
                _screen?.Dispose();
                _screen = new Bitmap(Math.Max(1, info.Width), Math.Max(1, info.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using Graphics g = Graphics.FromImage(_screen);
                g.Clear(Color.Black);
            }
            ScreenSize = new Size(info.Width, info.Height);
        }
        ScreenInfoReceived?.Invoke(info);
    }

    private void HandleFrame(Msg msg)
    {
        // Decoding runs outside the lock, so rendering is not held up by it. Each region is an
        // offset and length into the message buffer plus its position.
        List<FrameCodec.Region> regions = FrameCodec.Decode(msg.Span, ScreenSize.Width, ScreenSize.Height);

        using (_bmpLock.EnterScope())
        {
            // A frame that arrives before any screen info has no bitmap to draw on and is skipped.
            if (_screen is null)
                return;
            using Graphics g = Graphics.FromImage(_screen);
            // SourceCopy replaces pixels, alpha included, instead of blending. With
            // nearest-neighbour sampling and a half pixel offset, each tile lands 1:1 on the
            // bitmap.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            foreach (FrameCodec.Region region in regions)
            {
                using MemoryStream ms = new(msg.Buffer, region.Offset, region.Length, writable: false);
                using Image tile = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
                DrawTile(g, tile, region.X, region.Y);
            }
        }
    }

    /// <summary>
    /// Parçayı 1:1 piksel olarak verilen konuma çizer.
    /// </summary>
    public static void DrawTile(Graphics g, Image tile, int x, int y)
    {
        g.DrawImage(tile, new Rectangle(x, y, tile.Width, tile.Height), new Rectangle(0, 0, tile.Width, tile.Height), GraphicsUnit.Pixel);
    }

    /// <summary>Kilit altında ekran görüntüsünü hedef dikdörtgene ölçekleyerek çizer.</summary>
    public void RenderTo(Graphics g, Rectangle dest, bool smooth)
    {
        // The lock keeps the read loop from drawing on or replacing the bitmap during a render.
        // With no bitmap, including after Dispose, the area is painted black.
        using (_bmpLock.EnterScope())
        {
            if (_screen is null)
            {
                g.FillRectangle(Brushes.Black, dest);
                return;
            }
            g.InterpolationMode = smooth
                ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
                : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(_screen, dest, new Rectangle(0, 0, _screen.Width, _screen.Height), GraphicsUnit.Pixel);
        }
    }

    public void SetOptions(OptionsMsg options)
    {
        _options = options.Sanitize();
        TrySend(() => _conn.Writer.SendJson(MsgType.Options, _options));
    }

    public OptionsMsg Options => _options;

    public void RequestRefresh()
    {
        TrySend(() => _conn.Writer.Send(MsgType.Refresh));
    }

    public void SendMouse(in MouseInput m)
    {
        if (!CanControl)
            return;
        byte[] bytes = InputCodec.EncodeMouse(m);
        TrySend(() => _conn.Writer.Send(MsgType.Mouse, bytes));
    }

    public void SendKey(in KeyInput k)
    {
        if (!CanControl)
            return;
        byte[] bytes = InputCodec.EncodeKey(k);
        TrySend(() => _conn.Writer.Send(MsgType.Key, bytes));
    }

    public void SendSas()
    {
        if (!CanControl)
            return;
        TrySend(() => _conn.Writer.Send(MsgType.Sas));
    }

    public void SendClipboard(string text)
    {
        if (!ClipboardEnabled)
            return;
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Text longer than 1 MiB once UTF-8 encoded is silently not sent, which matches the
        // receive limit.
        if (bytes.Length > MaxClipboardBytes)
            return;
        TrySend(() => _conn.Writer.Send(MsgType.Clipboard, bytes));
    }

    public void Ping()
    {
        // The send time travels in the ping and comes back in the pong, so no local record of
        // pending pings is needed.
        TrySend(() => _conn.Writer.Send(MsgType.Ping, BitConverter.GetBytes(Environment.TickCount64)));
    }

    private void TrySend(Action send)
    {
        // Sends are skipped after cancellation. Write errors are swallowed, because a broken
        // connection is reported through the read loop instead.
        if (_cts.IsCancellationRequested)
            return;
        try
        {
            send();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // The bitmap is disposed under the lock, so no frame draw or render is using it at that
        // moment.
        using (_bmpLock.EnterScope())
        {
            _screen?.Dispose();
            _screen = null;
        }
        _cts.Dispose();
    }
}

/*
 * Runs ScreenClient against the host. The first frame shows the background colour, a mouse press
 * comes back as white pixels, and keys, Ctrl+Alt+Del, clipboard and ping reach the host and
 * return. The last test starts a host of its own because interrupting it ends that process.
 */
using System.Drawing;
using System.Windows.Forms;
using EvroNex.Core.Protocol;
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class ScreenTests(HostFixture host) : IClassFixture<HostFixture>
{
    private static Color PixelAt(ScreenClient screen, int x, int y)
    {
        // The bitmap is 320×200, the host's screen size, so pixels map one to one.
        using var bmp = new Bitmap(320, 200);
        using (var g = Graphics.FromImage(bmp)) screen.RenderTo(g, new Rectangle(0, 0, 320, 200), false);
        return bmp.GetPixel(x, y);
    }

    [Fact]
    public async Task ScreenIsDrawnAndMouseKeysAndCtrlAltDelReachHost()
    {
        await using var conn = await host.ConnectAsync();
        using var screen = new ScreenClient(conn);
        var frames = new Signal<bool>();
        screen.FrameUpdated += () => frames.Set(true);
        screen.Start();
        frames.Wait();
        Assert.Equal(Color.FromArgb(0x20, 0x50, 0xA0), PixelAt(screen, 10, 10));

        screen.SendMouse(new MouseInput(100, 50, 1, 0));
        // The host paints a 5×5 white square around the pointer and marks its tile dirty, so a
        // later frame is white at (100, 50).
        host.WaitLine("fare 100 50 1 0");
        frames.Wait();
        Assert.Equal(Color.FromArgb(255, 255, 255), PixelAt(screen, 100, 50));

        screen.SendKey(InputMapper.ToKey(Keys.A, false));
        // The host prints the codes 0x41 and 0x1E as 65 and 30.
        host.WaitLine("tuş 65 30 None");
        screen.SendSas();
        host.WaitLine("ctrl+alt+del");
    }

    [Fact]
    public async Task ClipboardGoesBothWaysAndPingGivesLatency()
    {
        await using var conn = await host.ConnectAsync();
        using var screen = new ScreenClient(conn);
        var clipboard = new Signal<string>();
        var latency = new Signal<int>();
        screen.ClipboardReceived += clipboard.Set;
        screen.LatencyUpdated += latency.Set;
        screen.Start();
        Assert.Equal(HostFixture.RemoteClipboard, clipboard.Wait());
        screen.SendClipboard("yerel pano");
        host.WaitLine("pano: yerel pano");
        screen.Ping();
        Assert.InRange(latency.Wait(), 0, 5000);
    }

    [Fact]
    public async Task HostStatusBecomesDisconnectReason()
    {
        using var own = new HostFixture();
        await using var conn = await own.ConnectAsync();
        using var screen = new ScreenClient(conn);
        var reason = new Signal<string?>();
        screen.Disconnected += reason.Set;
        screen.Start();
        own.Interrupt();
        Assert.Equal("Uzak bilgisayar kapatıldı.", reason.Wait());
    }
}

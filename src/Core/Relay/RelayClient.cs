using System.IO;
using System.Net.WebSockets;

namespace EvroNex.Core.Relay;

/// <summary>Viewer'ın yönlendirme sunucusuna açtığı WebSocket.</summary>
public static class RelayClient
{
    public static ClientWebSocket OlusturViewer(string token, string lisans, string? viewerName)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("X-Token", token);
        ws.Options.SetRequestHeader("X-Lisans", lisans);
        if (!string.IsNullOrEmpty(viewerName)) ws.Options.SetRequestHeader("X-Viewer", Uri.EscapeDataString(viewerName));
        return ws;
    }

    public static Task BaglanAsync(ClientWebSocket ws, string relayUrl, string path, CancellationToken ct)
        => ws.ConnectAsync(new Uri(relayUrl.TrimEnd('/') + path), ct);

    public static string? KapanisMesaji(int? code) => code switch
    {
        RelayProtocol.KimlikYok => "Yönlendirme sunucusu lisans bilgisi olmadan bağlantı kabul etmiyor.",
        RelayProtocol.LisansReddedildi => "Yönlendirme sunucusu lisansı kabul etmedi.",
        RelayProtocol.HedefCevrimdisi => "Bu ID'ye sahip bilgisayar şu anda çevrimiçi değil.",
        _ => null,
    };
}

/// <summary>WebSocket'in ikili mesajları üzerinde bir bayt akışı; kapanış kodunu KapanisKodu'nda tutar.</summary>
public sealed class RelayStream(WebSocket ws) : Stream
{
    public int? KapanisKodu { get; private set; }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        while (KapanisKodu is null)
        {
            WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), ct).ConfigureAwait(false); }
            catch (WebSocketException ex) { throw new IOException(ex.Message, ex); }
            if (r.MessageType == WebSocketMessageType.Close)
                KapanisKodu = (int?)r.CloseStatus ?? 0;
            else if (r.Count > 0)
                return r.Count;
        }
        return 0;
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        try { await ws.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        catch (WebSocketException ex) { throw new IOException(ex.Message, ex); }
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Flush() { }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) ws.Dispose();
        base.Dispose(disposing);
    }
}

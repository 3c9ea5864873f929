// Stand-in, for tries and tests on this machine only, for three servers that can't be had here:
// the service on the remote computer (TLS, the access-code check, a small screen, input, clipboard,
// files under one folder), the relay that joins a viewer to it by ID (a WebSocket on the HTTP port)
// and the licence server (on the same HTTP port; it refuses every check and every sign-out).
// Listens on 127.0.0.1 only. Usage:
//   dotnet Host.dll [--port 3693] [--http 3694] [--kod 123456] [--id 123456789] [--dir .] [--pano text]
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Core.Security;

string Arg(string name, string def) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : def;
int port = int.Parse(Arg("port", "3693")), http = int.Parse(Arg("http", "3694"));
string id = RelayProtocol.NormalizeId(Arg("id", "123456789"));
var salt = RandomNumberGenerator.GetBytes(16);
var host = new HostState(Scram.SaltedPassword(Arg("kod", "123456"), salt, 4096), salt, Path.GetFullPath(Arg("dir", ".")), Arg("pano", ""));

var rsa = RSA.Create(2048);
var cert = new CertificateRequest("CN=BelvaVia Host", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

Console.CancelKeyPress += (_, e) =>
{
    foreach (var s in host.Sessions.Keys) s.Status("Uzak bilgisayar kapatıldı.");
    Console.WriteLine("durdu");
    Environment.Exit(0);
};

var tcp = new TcpListener(IPAddress.Loopback, port);
tcp.Start();
var web = new HttpListener();
web.Prefixes.Add($"http://127.0.0.1:{http}/");
web.Start();
Console.WriteLine($"hazır: tls {port}, http {http}, id {id}, parmak izi {Convert.ToHexString(SHA256.HashData(cert.RawData))}");
_ = Task.Run(async () => { while (true) { var ctx = await web.GetContextAsync(); _ = Task.Run(() => HttpAsync(ctx)); } });
while (true)
{
    var client = await tcp.AcceptTcpClientAsync();
    _ = Task.Run(() => SessionAsync(client.GetStream()));
}

async Task SessionAsync(Stream transport)
{
    try
    {
        await using var ssl = new SslStream(transport);
        await ssl.AuthenticateAsServerAsync(cert);
        await new Session(ssl, host).RunAsync();
    }
    catch (Exception ex) { Console.WriteLine("oturum bitti: " + ex.Message); }
}

async Task HttpAsync(HttpListenerContext ctx)
{
    var path = ctx.Request.Url!.AbsolutePath;
    if (path == "/v2/baglan" && ctx.Request.IsWebSocketRequest)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        int? kapanis = string.IsNullOrEmpty(ctx.Request.Headers["X-Token"]) || string.IsNullOrEmpty(ctx.Request.Headers["X-Lisans"])
            ? RelayProtocol.KimlikYok
            : RelayProtocol.NormalizeId(ctx.Request.QueryString["hedef"] ?? "") != id ? RelayProtocol.HedefCevrimdisi : null;
        Console.WriteLine($"relay: {ctx.Request.QueryString["hedef"]} {(kapanis is { } k ? "kapatıldı " + k : "bağlandı")}");
        if (kapanis is { } kod)
        {
            await ws.CloseOutputAsync((WebSocketCloseStatus)kod, "", CancellationToken.None);
            return;
        }
        await SessionAsync(WebSocketStream.Create(ws, WebSocketMessageType.Binary, ownsWebSocket: true));
        return;
    }
    Console.WriteLine($"lisans: {path} reddedildi");
    var body = Encoding.UTF8.GetBytes(path.EndsWith("/birak") ? "{\"ok\":false}" : "{\"durum\":\"pasif\"}");
    ctx.Response.ContentType = "application/json";
    await ctx.Response.OutputStream.WriteAsync(body);
    ctx.Response.Close();
}

sealed record HostState(byte[] Salted, byte[] Salt, string Dir, string Pano)
{
    public readonly ConcurrentDictionary<Session, bool> Sessions = new();
}

/// <summary>One viewer's session: authentication, then screen, input, clipboard and files.</summary>
sealed class Session(Stream stream, HostState host)
{
    /// <summary>
    /// The screen here is a fixed 320×200 single monitor filled with one colour, not a captured
    /// desktop.
    /// </summary>
    const int W = 320, H = 200, Tile = 64, Columns = (W + Tile - 1) / Tile, Background = 0x2050A0;
    readonly MessageReader _reader = new(stream);
    readonly MessageWriter _writer = new(stream);
    readonly int[] _pixels = Enumerable.Repeat(Background, W * H).ToArray();
    readonly bool[] _dirty = new bool[Columns * ((H + Tile - 1) / Tile)];
    readonly SemaphoreSlim _signal = new(0);
    OptionsMsg _options = OptionsMsg.Default;
    bool _acked = true, _screen;
    FileStream? _upload;
    long _uploadSize;

    public async Task RunAsync()
    {
        var hello = (await _reader.ReadAsync(65536, default)).Json<HelloMsg>();
        var nonce = Scram.Nonce();
        _writer.SendJson(MsgType.Challenge, new ChallengeMsg(Convert.ToBase64String(host.Salt), 4096, nonce));
        var proof = Convert.FromBase64String((await _reader.ReadAsync(65536, default)).Json<ProofMsg>().Proof);
        if (!Scram.VerifyProof(Scram.StoredKey(host.Salted), proof, hello.Nonce, nonce))
        {
            Console.WriteLine($"kod reddedildi: {hello.ViewerName}");
            _writer.SendJson(MsgType.AuthResult, new AuthResultMsg(false, "Erişim kodu hatalı.", AccessLevel.View, false, null));
            return;
        }
        _writer.SendJson(MsgType.AuthResult, new AuthResultMsg(true, null, hello.Access, true,
            Convert.ToBase64String(Scram.ServerSignature(host.Salted, hello.Nonce, nonce))));
        Console.WriteLine($"bağlandı: {hello.ViewerName} {hello.Access}");
        host.Sessions[this] = true;
        try
        {
            if (host.Pano.Length > 0) _writer.Send(MsgType.Clipboard, Encoding.UTF8.GetBytes(host.Pano));
            while (true) Handle(await _reader.ReadAsync(1 << 20, default));
        }
        finally
        {
            host.Sessions.TryRemove(this, out _);
            _upload?.Dispose();
        }
    }

    public void Status(string text)
    {
        try { _writer.SendJson(MsgType.Status, new StatusMsg(text)); } catch (IOException) { }
    }

    void Handle(Msg msg)
    {
        switch (msg.Type)
        {
            case MsgType.Options:
                lock (this) _options = msg.Json<OptionsMsg>().Sanitize();
                if (!_screen)
                {
                    _screen = true;
                    _writer.SendJson(MsgType.ScreenInfo, new ScreenInfoMsg(W, H, [new MonitorInfo(0, 0, W, H, true)]));
                    MarkDirty(0, 0, W, H);
                    _ = PumpAsync();
                }
                break;
            case MsgType.FrameAck:
                lock (this) _acked = true;
                _signal.Release();
                break;
            case MsgType.Refresh:
                MarkDirty(0, 0, W, H);
                break;
            case MsgType.Mouse:
                // Mouse input is only printed and drawn as a white mark on this picture; no real
                // pointer is moved or clicked.
                var m = InputCodec.DecodeMouse(msg.Span);
                Console.WriteLine($"fare {m.X} {m.Y} {m.Buttons} {m.Wheel}");
                lock (this)
                    for (int y = Math.Max(0, m.Y - 2); y <= Math.Min(H - 1, m.Y + 2); y++)
                        for (int x = Math.Max(0, m.X - 2); x <= Math.Min(W - 1, m.X + 2); x++)
                            _pixels[y * W + x] = 0xFFFFFF;
                MarkDirty(m.X - 2, m.Y - 2, 5, 5);
                break;
            case MsgType.Key:
                // Keys and Ctrl+Alt+Del are only printed; nothing is pressed on any computer.
                var k = InputCodec.DecodeKey(msg.Span);
                Console.WriteLine($"tuş {k.Vk} {k.Scan} {k.Flags}");
                break;
            case MsgType.Sas:
                Console.WriteLine("ctrl+alt+del");
                break;
            case MsgType.Clipboard:
                // Clipboard text from the viewer is printed, not placed on a clipboard.
                Console.WriteLine("pano: " + Encoding.UTF8.GetString(msg.Span));
                break;
            case MsgType.Ping:
                _writer.Send(MsgType.Pong, msg.Buffer);
                break;
            case MsgType.FtRequest:
                var q = msg.Json<FtRequestMsg>();
                FtResponseMsg r;
                try { r = Files(q); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { r = new(q.Id, false, ex.Message); }
                _writer.SendJson(MsgType.FtResponse, r);
                break;
            case MsgType.FtData:
                if (FtData.TryParse(msg.Span, out int upId, out var data) && upId == 0) _upload?.Write(data);
                break;
        }
    }

    string PathOf(string? p) => Path.Combine(host.Dir, (p ?? "").TrimStart('/', '\\'));

    static FtEntry[] List(string dir) => new DirectoryInfo(dir).EnumerateFileSystemInfos()
        .Select(i => new FtEntry(i.Name, i is DirectoryInfo, i is FileInfo f ? f.Length : 0, i.LastWriteTimeUtc)).ToArray();

    FtResponseMsg Files(FtRequestMsg q)
    {
        Console.WriteLine($"dosya {q.Op} {q.Path} {q.Path2}");
        string path = PathOf(q.Path);
        switch (q.Op)
        {
            case FtOp.ListDrives: return new(q.Id, true, Entries: List(host.Dir));
            case FtOp.ListDir: return new(q.Id, true, Entries: List(path));
            case FtOp.CreateDir: Directory.CreateDirectory(path); break;
            case FtOp.Delete:
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                else throw new FileNotFoundException("Bulunamadı: " + q.Path);
                break;
            case FtOp.Rename:
                if (Directory.Exists(path)) Directory.Move(path, PathOf(q.Path2));
                else File.Move(path, PathOf(q.Path2));
                break;
            case FtOp.Download:
                using (var file = File.OpenRead(path))
                {
                    _writer.SendJson(MsgType.FtResponse, new FtResponseMsg(q.Id, true, Info: "start"));
                    var buffer = new byte[256 * 1024];
                    for (int n; (n = file.Read(buffer)) > 0;) _writer.Send(MsgType.FtData, FtData.Frame(q.Id, buffer.AsSpan(0, n)));
                }
                return new(q.Id, true, Eof: true);
            case FtOp.Upload:
                _upload?.Dispose();
                _upload = File.Create(path);
                _uploadSize = q.Size;
                break;
            case FtOp.Complete:
                long received = _upload?.Length ?? -1;
                _upload?.Dispose();
                _upload = null;
                if (received != _uploadSize) return new(q.Id, false, $"Eksik veri: {received} / {_uploadSize} bayt.");
                break;
        }
        return new(q.Id, true);
    }

    void MarkDirty(int x, int y, int w, int h)
    {
        lock (this)
            for (int ty = Math.Max(0, y) / Tile; ty <= Math.Min(H - 1, y + h - 1) / Tile; ty++)
                for (int tx = Math.Max(0, x) / Tile; tx <= Math.Min(W - 1, x + w - 1) / Tile; tx++)
                    _dirty[ty * Columns + tx] = true;
        _signal.Release();
    }

    /// <summary>Sends the changed tiles as BMP images, one frame at a time, each after the last one's FrameAck.</summary>
    async Task PumpAsync()
    {
        try
        {
            while (true)
            {
                await _signal.WaitAsync();
                byte[]? frame = null;
                int delay;
                lock (this)
                {
                    delay = 1000 / _options.MaxFps;
                    if (!_acked || !_dirty.Contains(true)) continue;
                    var tiles = new List<(int, int, byte[])>();
                    for (int i = 0; i < _dirty.Length; i++)
                    {
                        if (!_dirty[i]) continue;
                        _dirty[i] = false;
                        int x = i % Columns * Tile, y = i / Columns * Tile;
                        tiles.Add((x, y, Bmp(x, y, Math.Min(Tile, W - x), Math.Min(Tile, H - y))));
                    }
                    frame = FrameCodec.Encode(tiles);
                    _acked = false;
                }
                _writer.Send(MsgType.Frame, frame);
                await Task.Delay(delay);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>A 24-bit bottom-up BMP file of one tile.</summary>
    byte[] Bmp(int x0, int y0, int w, int h)
    {
        int stride = (w * 3 + 3) & ~3;
        var b = new byte[54 + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(2), b.Length);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(18), w);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(22), h);
        b[26] = 1; b[28] = 24;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int p = _pixels[(y0 + y) * W + x0 + x], o = 54 + (h - 1 - y) * stride + x * 3;
                b[o] = (byte)p; b[o + 1] = (byte)(p >> 8); b[o + 2] = (byte)(p >> 16);
            }
        return b;
    }
}

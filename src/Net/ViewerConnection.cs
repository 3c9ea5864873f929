using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Core.Security;

namespace EvroNex.Viewer.Net;

public class ConnectException(string message, bool isAuthError = false)
    : Exception(message)
{
    /// <summary>Kimlik doğrulama hatasıysa true — yeniden bağlanmaya değmez.</summary>
    public bool IsAuthError { get; } = isAuthError;
}

/// <summary>Sunucu kimliği bağlantı sırasında DEĞİŞTİ — kullanıcı doğrulanmadan asla bağlanılmaz.</summary>
internal sealed class FingerprintChangedException(string actual) : ConnectException(
    "Bilgisayarın güvenlik kimliği bağlantı sırasında yeniden değişti. Güvenlik nedeniyle bağlanılmadı.")
{
    public string Actual { get; } = actual;
}

/// <summary>
/// Sunucuya bağlanıp TLS + kimlik doğrulamayı yapan bağlantı.
/// </summary>
public sealed partial class ViewerConnection : IAsyncDisposable
{
    /// <summary>
    /// Throws until the TLS stream exists, so reading it early fails loudly.
    /// </summary>
    public SslStream Stream => _ssl ?? throw new InvalidOperationException("Bağlantı kurulmadı.");
    public MessageReader Reader { get; private set; } = null!;
    public MessageWriter Writer { get; private set; } = null!;
    public string ServerFingerprint { get; private set; } = "";
    public AuthResultMsg? Auth { get; private set; }

    private IDisposable? _transportOwner;   // TcpClient ya da ClientWebSocket
    private Stream? _transport;             // TLS'in altındaki akış — dispose'u da biz taşırız
    private SslStream? _ssl;
    private bool _relay;

    /// <summary>
    /// Sunucuya bağlanır, TLS kurar, kimlik doğrular.
    /// expectedFingerprint verilirse sunucu sertifikası o olmalıdır (TOFU ilk bağlantıda boş geçer).
    /// Uyuşmazlıkta ne yapılacağı onFingerprintChanged ile kullanıcıya sorulur.
    /// </summary>
    public static Task<ViewerConnection> ConnectAsync(
        string host, int port, string? expectedFingerprint,
        string kod, AccessLevel access, string? viewerName,
        Func<string, Task<TrustDecision>> onFingerprintChanged,
        CancellationToken ct)
        => ConnectWithTrustAsync(
            (conn, c) => TcpAcAsync(conn, host, port, c),
            expectedFingerprint, RelayKimlik.Kod(kod), access, viewerName,
            onFingerprintChanged, ct);

    /// <summary>
    /// Yönlendirme sunucusu üzerinden ID ile bağlanır. Sunucu yol boyunca kör bir bayt borusudur;
    /// TLS (sunucu parmak izi doğrulanarak) uçtan uca uzanır.
    /// </summary>
    public static Task<ViewerConnection> ConnectRelayAsync(
        string relayUrl, string token, string lisans,
        string xdeskId, string? expectedFingerprint,
        string kod, AccessLevel access, string? viewerName,
        Func<string, Task<TrustDecision>> onFingerprintChanged,
        CancellationToken ct)
        => ConnectRelayAsync(relayUrl, token, lisans, xdeskId, expectedFingerprint,
            RelayKimlik.Kod(kod), access, viewerName, onFingerprintChanged, ct);

    public static Task<ViewerConnection> ConnectRelayAsync(
        string relayUrl, string token, string lisans,
        string xdeskId, string? expectedFingerprint,
        RelayKimlik kimlik, AccessLevel access, string? viewerName,
        Func<string, Task<TrustDecision>> onFingerprintChanged,
        CancellationToken ct)
        => ConnectWithTrustAsync(
            (conn, c) => RelayAcAsync(conn, relayUrl, token, lisans, xdeskId, viewerName, c),
            expectedFingerprint, kimlik, access, viewerName, onFingerprintChanged, ct);

    private static async Task<ViewerConnection> ConnectWithTrustAsync(
        Func<ViewerConnection, CancellationToken, Task> tasimaAc,
        string? expectedFingerprint, RelayKimlik kimlik,
        AccessLevel access, string? viewerName,
        Func<string, Task<TrustDecision>> onFingerprintChanged,
        CancellationToken ct)
    {
        try
        {
            return await ConnectOnceAsync(tasimaAc, expectedFingerprint, kimlik,
                access, viewerName, ct).ConfigureAwait(false);
        }
        catch (FingerprintChangedException fpe)
        {
            var decision = await onFingerprintChanged(fpe.Actual).ConfigureAwait(false);
            // Every decision other than Reject retries, pinned to the fingerprint the user
            // accepted. If that second attempt also throws FingerprintChangedException, it
            // propagates and the user is not asked again.
            if (decision == TrustDecision.Reject)
                throw new ConnectException("Bağlantı güvenlik nedeniyle iptal edildi.");
            // Yeniden dene: tamamı TAZE (yeni transport + handshake), kabul edilen parmak izi.
            return await ConnectOnceAsync(tasimaAc,
                fpe.Actual, kimlik, access, viewerName, ct).ConfigureAwait(false);
        }
    }

    private static async Task TcpAcAsync(ViewerConnection conn, string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        // Assigned before connecting, so DisposeAsync closes the socket even when connect fails,
        // times out or is cancelled.
        conn._transportOwner = tcp;

        using var tcpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Connect is capped at 10 seconds whatever the caller's token allows; either source
        // cancels it.
        tcpCts.CancelAfter(TimeSpan.FromSeconds(10));
        await tcp.ConnectAsync(host, port, tcpCts.Token).ConfigureAwait(false);

        // The TLS stream is built later, over this stream.
        conn._transport = tcp.GetStream();   // TLS'in üstüne kurulacak
    }

    private static async Task RelayAcAsync(ViewerConnection conn, string relayUrl, string token, string lisans,
        string xdeskId, string? viewerName, CancellationToken ct)
    {
        conn._relay = true;
        var ws = RelayClient.OlusturViewer(token, lisans, viewerName);
        // Same ordering as the TCP path: a failed relay handshake still leaves the WebSocket
        // reachable for disposal.
        conn._transportOwner = ws;   // bağlantı kurulana dek dispose ondan geçer
        await RelayClient.BaglanAsync(ws, relayUrl,
            $"/v2/baglan?hedef={RelayProtocol.NormalizeId(xdeskId)}", ct).ConfigureAwait(false);
        // The relay's close code is later read back from this RelayStream to build a readable
        // message.
        conn._transport = new RelayStream(ws);
        conn._transportOwner = null;   // dispose artık sadece RelayStream'e (kapanış temizliği)
    }

    /// <summary>
    /// Codes not listed here are shown by their enum name.
    /// </summary>
    private static string SocketMessage(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "Bağlantı reddedildi. Karşı bilgisayarda BelvaVia çalışmıyor olabilir.",
        SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable =>
            "Bilgisayara ulaşılamadı. Aynı ağda mı ve açık mı?",
        SocketError.HostNotFound => "Bilgisayar adı çözümlenemedi. IP adresini deneyin.",
        _ => $"Bağlantı hatası: {ex.SocketErrorCode}",
    };

    // Relay'in kapanış kodunu okunur bir mesaja çevirir; relay bağlantısı değilse null.
    string? RelayKapanisMesaji()
        => _transport is RelayStream rs ? RelayClient.KapanisMesaji(rs.KapanisKodu) : null;

    public async ValueTask DisposeAsync()
    {
        // The TLS stream takes precedence; the raw transport is disposed directly only when TLS
        // was never set up. Errors are swallowed so teardown of a half-built connection continues.
        if (_ssl is not null) { try { await _ssl.DisposeAsync(); } catch { } }
        else if (_transport is not null) { try { await _transport.DisposeAsync(); } catch { } }
        // Runs after the streams. For relay connections it is null once RelayStream exists.
        try { _transportOwner?.Dispose(); } catch { }
    }
}

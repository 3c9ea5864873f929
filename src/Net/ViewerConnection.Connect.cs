using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;

namespace EvroNex.Viewer.Net;

public sealed partial class ViewerConnection
{
    /// <summary>Kimlik doğrulama mesajları için üst sınır.</summary>
    private const int MaxAuthBytes = 64 * 1024;

    /// <summary>
    /// Tek deneme: taşımayı açar, TLS kurar, parmak izini denetler ve SCRAM ile kimlik doğrular.
    /// Her hatada yarım kalan bağlantı kapatılıp hata yeniden atılır.
    /// </summary>
    private static async Task<ViewerConnection> ConnectOnceAsync(
        Func<ViewerConnection, CancellationToken, Task> tasimaAc,
        string? expectedFingerprint, RelayKimlik kimlik,
        AccessLevel access, string? viewerName, CancellationToken ct)
    {
        var conn = new ViewerConnection();
        try
        {
            try { await tasimaAc(conn, ct).ConfigureAwait(false); }
            catch (SocketException ex) { throw new ConnectException(SocketMessage(ex)); }
            try
            {
                await conn.HandshakeAsync(expectedFingerprint, kimlik, access, viewerName, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (conn._relay && ex is IOException or AuthenticationException or ProtocolException
                                       && conn.RelayKapanisMesaji() is { } mesaj)
            {
                throw new ConnectException(mesaj);
            }
            return conn;
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task HandshakeAsync(string? expectedFingerprint, RelayKimlik kimlik,
        AccessLevel access, string? viewerName, CancellationToken ct)
    {
        // Sertifika kendinden imzalıdır; güven parmak izinden gelir.
        _ssl = new SslStream(_transport!, false, (_, cert, _, _) => cert is not null);
        await _ssl.AuthenticateAsClientAsync("BelvaVia").ConfigureAwait(false);
        using (var sha = SHA256.Create())
            ServerFingerprint = BitConverter.ToString(sha.ComputeHash(_ssl.RemoteCertificate!.GetRawCertData())).Replace("-", "");
        if (!string.IsNullOrEmpty(expectedFingerprint) &&
            !string.Equals(expectedFingerprint, ServerFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new FingerprintChangedException(ServerFingerprint);

        Reader = new MessageReader(_ssl);
        Writer = new MessageWriter(_ssl);
        var nonce = Scram.Nonce();
        Writer.SendJson(MsgType.Hello, new HelloMsg(viewerName, access, nonce));
        var challenge = await ExpectAsync<ChallengeMsg>(MsgType.Challenge, ct).ConfigureAwait(false);
        var key = kimlik.Turet(challenge.Salt, Convert.FromBase64String(challenge.Salt), challenge.Iterations)
            ?? throw new ConnectException("Kaydedilmiş şifre bu bilgisayar için artık geçerli değil. Şifreyi yeniden girin.", true);
        Writer.SendJson(MsgType.Proof, new ProofMsg(Convert.ToBase64String(Scram.ClientProof(key, nonce, challenge.Nonce))));
        var auth = await ExpectAsync<AuthResultMsg>(MsgType.AuthResult, ct).ConfigureAwait(false);
        if (!auth.Ok)
            throw new ConnectException(auth.Error ?? "Erişim kodu hatalı.", true);
        if (auth.ServerSignature != Convert.ToBase64String(Scram.ServerSignature(key, nonce, challenge.Nonce)))
            throw new ConnectException("Bilgisayarın kimliği doğrulanamadı. Güvenlik nedeniyle bağlanılmadı.");
        Auth = auth;
    }

    private async Task<T> ExpectAsync<T>(MsgType type, CancellationToken ct)
    {
        var msg = await Reader.ReadAsync(MaxAuthBytes, ct).ConfigureAwait(false);
        return msg.Type == type ? msg.Json<T>() : throw new ProtocolException($"{type} beklenirken {msg.Type} geldi.");
    }
}

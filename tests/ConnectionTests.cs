/*
 * Connects to the shared host process directly over TLS and through the relay WebSocket. The tests
 * check the granted access, the fingerprint the viewer reports, and the errors that a wrong code
 * or an unknown ID give.
 */
using EvroNex.Core.Protocol;
using EvroNex.Core.Relay;
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class ConnectionTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task DirectConnectWithRightCodeAndWrongCode()
    {
        await using (var conn = await host.ConnectAsync())
        {
            Assert.Equal(AccessLevel.Control, conn.Auth!.GrantedAccess);
            Assert.Equal(host.Fingerprint, conn.ServerFingerprint);
        }
        // The host answers a wrong code with a failed AuthResult, so the test expects an
        // authentication error rather than a transport failure.
        var ex = await Assert.ThrowsAsync<ConnectException>(() => host.ConnectAsync("654321"));
        Assert.True(ex.IsAuthError);
    }

    [Fact]
    public async Task ChangedFingerprintIsAskedAndRejectRefusesTrustConnects()
    {
        string? asked = null;
        // 00AA never equals the host's fingerprint, so onChanged gets the real one. Reject must
        // abort the connection, while Trust lets the same call connect.
        await Assert.ThrowsAsync<ConnectException>(() => host.ConnectAsync(fingerprint: "00AA",
            onChanged: fp =>
        {
            asked = fp;
            return Task.FromResult(TrustDecision.Reject);
        }));
        Assert.Equal(host.Fingerprint, asked);

        await using var conn = await host.ConnectAsync(fingerprint: "00AA", onChanged: _ => Task.FromResult(TrustDecision.Trust));
        Assert.Equal(host.Fingerprint, conn.ServerFingerprint);
    }

    [Fact]
    public async Task RelayConnectsByIdAndUnknownIdGivesItsMessage()
    {
        Task<ViewerConnection> Relay(string id) => ViewerConnection.ConnectRelayAsync($"ws://127.0.0.1:{host.Http}", "token", "RX-1",
            id, null, HostFixture.Code, AccessLevel.Control, "test", _ => Task.FromResult(TrustDecision.Trust), CancellationToken.None);

        // The spaces and the dash must normalise to the fixture's 123456789. Any other ID makes
        // the relay close with HedefCevrimdisi.
        await using (var conn = await Relay("123 456-789"))
            Assert.True(conn.Auth!.Ok);
        var ex = await Assert.ThrowsAsync<ConnectException>(() => Relay("987654321"));
        Assert.Equal(RelayClient.KapanisMesaji(RelayProtocol.HedefCevrimdisi), ex.Message);
    }
}

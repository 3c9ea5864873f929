/*
 * Unit tests of message framing, the frame codec, the option range and the access-code proof, all
 * run in memory without the host.
 */
using System.Security.Cryptography;
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class ProtocolTests
{
    private static Task<Msg> Read(byte[] bytes, int max) => new MessageReader(new MemoryStream(bytes)).ReadAsync(max, CancellationToken.None);

    [Fact]
    public async Task ReaderRefusesMessageOverLimitAndTruncatedOne()
    {
        var stream = new MemoryStream();
        new MessageWriter(stream).Send(MsgType.Clipboard, new byte[100]);
        var bytes = stream.ToArray();
        // The limit applies to the payload length: 100 bytes pass at a limit of 100 but fail at
        // 99. Cutting the message to 50 bytes ends the stream early.
        Assert.Equal(100, (await Read(bytes, 100)).Length);
        await Assert.ThrowsAsync<ProtocolException>(() => Read(bytes, 99));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read(bytes.Take(50).ToArray(), 100));
    }

    [Fact]
    public void FrameRegionOutsideBufferOrScreenIsRefused()
    {
        var frame = FrameCodec.Encode([(10, 20, new byte[30])]);
        // The test expects the region (10, 20, 16, 30). Decoding must fail when the buffer is one
        // byte short, or when the screen is only 20 high so that y 20 falls outside it.
        var region = Assert.Single(FrameCodec.Decode(frame, 64, 64));
        Assert.Equal(new FrameCodec.Region(10, 20, 16, 30), region);
        Assert.Throws<ProtocolException>(() => FrameCodec.Decode(frame.AsSpan(0, frame.Length - 1), 64, 64));
        Assert.Throws<ProtocolException>(() => FrameCodec.Decode(frame, 64, 20));
    }

    [Fact]
    public void SanitizeBringsOptionsIntoRange()
    {
        Assert.Equal(1, new OptionsMsg(0).Sanitize().MaxFps);
        Assert.Equal(60, new OptionsMsg(500).Sanitize().MaxFps);
    }

    [Fact]
    public void ServerAcceptsProofOfRightCodeOnly()
    {
        // Only the code differs between the two proofs, so VerifyProof must accept 123456 and
        // refuse 123457.
        var salt = new byte[16];
        RandomNumberGenerator.Create().GetBytes(salt);
        var salted = Scram.SaltedPassword("123456", salt, 4096);
        var stored = Scram.StoredKey(salted);
        Assert.True(Scram.VerifyProof(stored, Scram.ClientProof(salted, "c", "s"), "c", "s"));
        Assert.False(Scram.VerifyProof(stored, Scram.ClientProof(Scram.SaltedPassword("123457", salt, 4096), "c", "s"), "c", "s"));
    }
}

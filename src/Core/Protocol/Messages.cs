using System.Buffers.Binary;

namespace EvroNex.Core.Protocol;

public enum MsgType : byte
{
    Hello = 1, Challenge, Proof, AuthResult,
    ScreenInfo = 10, Frame, FrameAck, Options, Refresh,
    Mouse = 20, Key, Sas, Clipboard,
    Ping = 30, Pong, Status,
    FtRequest = 40, FtResponse, FtData,
}

public enum AccessLevel { View, Control }

/// <summary>SCRAM: viewer'ın açılışı, sunucunun sorusu (tuz Base64), viewer'ın kanıtı ve sonuç.</summary>
public sealed record HelloMsg(string? ViewerName, AccessLevel Access, string Nonce);
public sealed record ChallengeMsg(string Salt, int Iterations, string Nonce);
public sealed record ProofMsg(string Proof);
public sealed record AuthResultMsg(bool Ok, string? Error, AccessLevel GrantedAccess, bool Clipboard, string? ServerSignature);

public sealed record MonitorInfo(int X, int Y, int Width, int Height, bool Primary);
public sealed record ScreenInfoMsg(int Width, int Height, MonitorInfo[] Monitors);
public sealed record StatusMsg(string Text);

/// <summary>Ağdaki bir sunucunun kendini duyurduğu kayıt.</summary>
public sealed record AnnounceMsg(string Id, string Name, int Port, string? Ver);

/// <summary>Ekran akışı ayarları; MaxFps saniyedeki en çok kare sayısıdır.</summary>
public sealed record OptionsMsg(int MaxFps)
{
    public static OptionsMsg Default { get; } = new(30);

    public OptionsMsg Sanitize() => new(Math.Clamp(MaxFps, 1, 60));
}

public enum FtOp { ListDrives, ListDir, CreateDir, Delete, Rename, Download, Upload, Complete }

public sealed record FtEntry(string Name, bool IsDir, long Size, DateTime Modified);
public sealed record FtRequestMsg(int Id, FtOp Op, string? Path, string? Path2 = null, long Size = 0);
public sealed record FtResponseMsg(int Id, bool Ok, string? Error = null, string? Info = null, bool Eof = false,
    FtEntry[]? Entries = null);

/// <summary>Dosya verisi çerçevesi: 4 baytlık istek id'si, ardından veri.</summary>
public static class FtData
{
    public static byte[] Frame(int id, ReadOnlySpan<byte> data)
    {
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, id);
        data.CopyTo(frame.AsSpan(4));
        return frame;
    }

    public static bool TryParse(ReadOnlySpan<byte> span, out int id, out ReadOnlySpan<byte> payload)
    {
        id = 0;
        payload = default;
        if (span.Length < 4) return false;
        id = BinaryPrimitives.ReadInt32LittleEndian(span);
        payload = span.Slice(4);
        return true;
    }
}

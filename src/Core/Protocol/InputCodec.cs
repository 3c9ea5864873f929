using System.Buffers.Binary;

namespace EvroNex.Core.Protocol;

[Flags]
public enum KeyFlags : byte { None = 0, KeyUp = 1, Extended = 2 }

public readonly record struct KeyInput(ushort Vk, ushort Scan, KeyFlags Flags);

/// <summary>Uzak ekran pikseli olarak konum; Buttons basılı tuşlar (1 sol, 2 sağ, 4 orta); Wheel tekerlek adımı.</summary>
public readonly record struct MouseInput(int X, int Y, byte Buttons, short Wheel);

public static class InputCodec
{
    public static byte[] EncodeMouse(in MouseInput m)
    {
        var b = new byte[11];
        BinaryPrimitives.WriteInt32LittleEndian(b, m.X);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), m.Y);
        b[8] = m.Buttons;
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(9), m.Wheel);
        return b;
    }

    public static MouseInput DecodeMouse(ReadOnlySpan<byte> s) => s.Length == 11
        ? new(BinaryPrimitives.ReadInt32LittleEndian(s), BinaryPrimitives.ReadInt32LittleEndian(s.Slice(4)),
            s[8], BinaryPrimitives.ReadInt16LittleEndian(s.Slice(9)))
        : throw new ProtocolException("Fare mesajı bozuk.");

    public static byte[] EncodeKey(in KeyInput k)
    {
        var b = new byte[5];
        BinaryPrimitives.WriteUInt16LittleEndian(b, k.Vk);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), k.Scan);
        b[4] = (byte)k.Flags;
        return b;
    }

    public static KeyInput DecodeKey(ReadOnlySpan<byte> s) => s.Length == 5
        ? new(BinaryPrimitives.ReadUInt16LittleEndian(s), BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(2)), (KeyFlags)s[4])
        : throw new ProtocolException("Tuş mesajı bozuk.");
}

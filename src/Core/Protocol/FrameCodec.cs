using System.Buffers.Binary;

namespace EvroNex.Core.Protocol;

/// <summary>
/// Kare: bölge sayısı (4 bayt), sonra her bölge için X, Y, uzunluk (4'er bayt) ve GDI+'nın
/// açabildiği bir görüntü dosyasının baytları.
/// </summary>
public static class FrameCodec
{
    public readonly record struct Region(int X, int Y, int Offset, int Length);

    public static List<Region> Decode(ReadOnlySpan<byte> span, int width, int height)
    {
        if (span.Length < 4) throw new ProtocolException("Kare başlığı eksik.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(span), pos = 4;
        var regions = new List<Region>();
        for (int i = 0; i < count; i++)
        {
            if (span.Length - pos < 12) throw new ProtocolException("Bölge başlığı eksik.");
            int x = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos));
            int y = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos + 4));
            int length = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos + 8));
            pos += 12;
            if (x < 0 || y < 0 || x >= width || y >= height)
                throw new ProtocolException($"Bölge ekran dışında: {x},{y}.");
            if (length < 0 || length > span.Length - pos)
                throw new ProtocolException("Bölge karenin dışına taşıyor.");
            regions.Add(new Region(x, y, pos, length));
            pos += length;
        }
        return regions;
    }

    public static byte[] Encode(IReadOnlyList<(int X, int Y, byte[] Image)> tiles)
    {
        var frame = new byte[4 + tiles.Sum(t => 12 + t.Image.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(frame, tiles.Count);
        int pos = 4;
        foreach (var (x, y, image) in tiles)
        {
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(pos), x);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(pos + 4), y);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(pos + 8), image.Length);
            image.CopyTo(frame, pos + 12);
            pos += 12 + image.Length;
        }
        return frame;
    }
}

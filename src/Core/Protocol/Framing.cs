using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace EvroNex.Core.Protocol;

public sealed class ProtocolException(string message) : Exception(message);

/// <summary>Bir mesaj: türü ve yükü. Yük Buffer'da 0. bayttan başlar.</summary>
public sealed class Msg(MsgType type, byte[] buffer)
{
    public MsgType Type { get; } = type;
    public byte[] Buffer { get; } = buffer;
    public int Length => Buffer.Length;
    public ReadOnlySpan<byte> Span => Buffer;

    public T Json<T>()
    {
        try { return JsonSerializer.Deserialize<T>(Buffer, RxcJson.Options) ?? throw new ProtocolException($"{Type} boş."); }
        catch (JsonException ex) { throw new ProtocolException($"{Type} okunamadı: {ex.Message}"); }
    }
}

/// <summary>Akıştan mesaj okur. Çerçeve: tür (1 bayt), yük uzunluğu (4 bayt, little-endian), yük.</summary>
public sealed class MessageReader(Stream stream)
{
    private readonly byte[] _header = new byte[5];

    public async Task<Msg> ReadAsync(int maxBytes, CancellationToken ct)
    {
        await FillAsync(_header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(_header.AsSpan(1));
        if (length < 0 || length > maxBytes)
            throw new ProtocolException($"Geçersiz mesaj uzunluğu: {length} (sınır {maxBytes}).");
        var buffer = new byte[length];
        await FillAsync(buffer, ct).ConfigureAwait(false);
        return new Msg((MsgType)_header[0], buffer);
    }

    private async Task FillAsync(byte[] buffer, CancellationToken ct)
    {
        for (int done = 0; done < buffer.Length;)
        {
            int n = await stream.ReadAsync(buffer, done, buffer.Length - done, ct).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException("Bağlantı kapandı.");
            done += n;
        }
    }
}

/// <summary>Akışa mesaj yazar; birden çok iş parçacığından aynı anda çağrılabilir.</summary>
public sealed class MessageWriter(Stream stream)
{
    private readonly object _lock = new();

    public void Send(MsgType type) => Send(type, Array.Empty<byte>());

    public void Send(MsgType type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = (byte)type;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame, 5);
        lock (_lock)
        {
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
    }

    public void SendJson<T>(MsgType type, T value)
        => Send(type, JsonSerializer.SerializeToUtf8Bytes(value, RxcJson.Options));
}

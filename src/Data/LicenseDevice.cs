using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using EvroNex.Core.Protocol;

namespace EvroNex.Viewer.Data;

// Lisansa kayıtlı bir makine.
internal sealed record LicenseDevice(string MakineId, string? MakineAdi, DateTime? Son)
{
    /// <summary>Bu kayıt verilen makine ID'sine mi ait (büyük/küçük harf duyarsız)?</summary>
    public bool IsThis(string myId) =>
        string.Equals(MakineId, myId, StringComparison.OrdinalIgnoreCase);
}

using System.Net;
using System.Text.Json.Serialization;

namespace EvroNex.Viewer.Data;

/// <summary>servers.json'daki bir sunucu; canlı durum (Online, LiveAddress, LiveVersion) yazılmaz.</summary>
public sealed class ServerEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>Elle eklendi: keşif adını ve portunu değiştirmez.</summary>
    public bool Manual { get; set; }

    [JsonIgnore] public bool Online { get; set; }
    [JsonIgnore] public IPAddress? LiveAddress { get; set; }
    [JsonIgnore] public string? LiveVersion { get; set; }

    /// <summary>Bağlantının gideceği adres: görüldüğü canlı adres, yoksa Host.</summary>
    [JsonIgnore] public string ConnectTarget => LiveAddress?.ToString() ?? Host;

    /// <summary>Yalnız bu kayıtta boş olan alanları öbüründen doldurur.</summary>
    public void MergeMissingFrom(ServerEntry other)
    {
        if (string.IsNullOrEmpty(Id)) Id = other.Id;
        if (string.IsNullOrWhiteSpace(Name)) Name = other.Name;
        if (string.IsNullOrWhiteSpace(Host)) Host = other.Host;
        if (Port == 0) Port = other.Port;
        LiveAddress ??= other.LiveAddress;
        LiveVersion ??= other.LiveVersion;
        Online |= other.Online;
    }
}

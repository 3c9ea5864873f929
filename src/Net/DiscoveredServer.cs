using System.Net;
using EvroNex.Core.Protocol;

namespace EvroNex.Viewer.Net;

/// <summary>Ağda kendini duyuran bir sunucu: görüldüğü adres ve duyurusu.</summary>
public sealed record DiscoveredServer(IPAddress Address, AnnounceMsg Info);

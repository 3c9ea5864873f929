namespace EvroNex.Core.Relay;

/// <summary>Yönlendirme sunucusunun kimlik biçimi ve kapanış kodları.</summary>
public static class RelayProtocol
{
    public const int KimlikYok = 4001;        // token ya da lisans gönderilmedi
    public const int LisansReddedildi = 4003; // token ya da lisans geçersiz
    public const int HedefCevrimdisi = 4004;  // bu ID'de bağlı bilgisayar yok

    /// <summary>"123 456-789" gibi yazılmış ID'yi boşluk ve tirelerden arındırır.</summary>
    public static string NormalizeId(string id)
        => new(id.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
}

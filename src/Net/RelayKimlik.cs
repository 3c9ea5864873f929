using System.Security.Cryptography;
using EvroNex.Core.Security;

namespace EvroNex.Viewer.Net;

/// <summary>
/// Bir yönlendirme sunucusu için viewer'ın kimliği: kısa KOD ya da ŞİFREYİ bir PBKDF2 ile
/// uzun bir ANAHTARA çevirir — hizmetle aynı iş.
/// </summary>
public sealed class RelayKimlik
{
    private readonly string _duz;            // düz kod ya da şifre (kayıtlı anahtarda null)
    private readonly KayitliAnahtar _kayitli; // önceden türetilip kaydedilmiş anahtar

    RelayKimlik(string düz, KayitliAnahtar kayıtlı, bool şifreIle)
    {
        _duz = düz;
        _kayitli = kayıtlı;
        SifreIle = şifreIle;
    }

    /// <summary>Kısa kodla bağlan: anahtar her seferinde koddan türetilir, saklanmaz.</summary>
    public static RelayKimlik Kod(string kod)
        => new(kod, null, false);

    public static RelayKimlik Sifre(string sifre)
        => new(sifre, null, true);

    /// <summary>
    /// Kayıtlı anahtarla bağlan: düz parola hiç tutulmaz.
    /// </summary>
    public static RelayKimlik Kayitli(KayitliAnahtar anahtar)
        => new(null, anahtar, true);

    /// <summary>
    /// Kimlik bir şifreden ya da kayıtlı anahtardan mı geliyor — türetilen anahtar yalnız bu durumda saklanabilir.
    /// </summary>
    public bool SifreIle { get; }

    /// <summary>Bu bağlantı kaydedilmiş bir anahtarla mı geçiyor?</summary>
    public bool KayitliMi => _kayitli != null;

    /// <summary>
    /// Son türetmede gerçekten kullanılan anahtar kaydı (yalnız şifre ya da kayıtlı anahtarla dolar).
    /// </summary>
    public KayitliAnahtar Turetilen { get; private set; }

    /// <summary>
    /// Returns the key for this salt and round count, or null when none can be produced. tuzB64 is
    /// the same salt in Base64, stored with the key so a saved key can be matched later.
    /// </summary>
    internal byte[] Turet(string tuzB64, byte[] tuz, int tur)
    {
        if (_duz != null)
        {
            var k = Scram.SaltedPassword(_duz, tuz, tur);
            // Only password identities record what they derived; a short code is re-derived on
            // every connect and never kept.
            if (SifreIle) Turetilen = new KayitliAnahtar(tuzB64, tur, Convert.ToBase64String(k));
            return k;
        }

        // Kayıtlı anahtar yalnız aynı tuz ve aynı tur sayısıyla kullanılabilir.
        if (_kayitli is { } y && y.Tuz == tuzB64 && y.Tur == tur)
            try
            {
                var k = Convert.FromBase64String(y.Anahtar);
                // Set only after decoding succeeds, so a corrupt saved key leaves Turetilen
                // unchanged.
                Turetilen = y;
                return k;
            }
            catch (FormatException) { } // bozuk Base64: kimliği kuramadı sayılsın
        // A saved key whose salt or round count differs from the server's gives null.
        return null;
    }
}

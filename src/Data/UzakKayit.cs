/*
 * Keeps a per-user list of remote machines in a JSON file, loaded once into a static cache and
 * rewritten whole after each change. Public methods take Kilit before touching the cache, and
 * Yukle and Yaz expect the caller to already hold it. Keys are JSON-serialized, DPAPI-protected
 * for the current user and stored as base64 in each record.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Viewer.Net;

namespace EvroNex.Viewer.Data;

/// <summary>
/// SifreIle is a plain flag set by Kaydet, while SifreKorumali holds the base64 protected key or
/// null.
/// </summary>
internal sealed record UzakMakine(string Id, string Ad, string ParmakIzi, DateTime SonBaglanti,
                                bool SifreIle = false,
                                string? SifreKorumali = null)
{
    /// <summary>Kaydedilmiş şifre var mı; <see cref="SifreKorumali"/> boş değil mi.</summary>
    public bool SifreKayitli => !string.IsNullOrEmpty(SifreKorumali);
}


internal static class UzakKayit
{
    /// <summary>%AppData%\BelvaVia\Viewer\uzak-bilgisayarlar.json. Şifre (açık metin) hiçbir zaman
    /// buraya yazılmaz — yalnız bir kere şifrelenip <see cref="UzakMakine.SifreKorumali"/>'ye korunmuş hali.</summary>
    private static readonly string Dosya = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BelvaVia", "Viewer", "uzak-bilgisayarlar.json");

    /// <summary>DPAPI sınama terimi; makineden makineye taşınmadığı için yalnız aynı kullanıcı
    /// geri çözebilir — dosyayı çalmak tek başına işe yaramaz.</summary>
    private static readonly byte[] Entropy = "BelvaVia.Viewer.UzakSifre.v1"u8.ToArray();

    private static readonly Lock Kilit = new();
    /// <summary>
    /// Shared cache that stays null until the first Yukle, after which the file is never reread.
    /// </summary>
    private static List<UzakMakine>? _liste;

    /// <summary>
    /// Returns a copy, so callers may change it without affecting the cache.
    /// </summary>
    public static List<UzakMakine> Tumu()
    {
        using var _ = Kilit.EnterScope();
        return Yukle().ToList();
    }

    public static UzakMakine? Bul(string id)
    {
        using var _ = Kilit.EnterScope();
        return Yukle().FirstOrDefault(m => m.Id == id);
    }

    /// <summary>
    /// Replaces every entry with this id by one entry at the end of the list, stamped with local
    /// time and keeping any saved key.
    /// </summary>
    public static void Kaydet(string id, string ad, string parmakIzi, bool sifreIle)
    {
        using var _ = Kilit.EnterScope();
        var l = Yukle();
        var eski = l.FirstOrDefault(m => m.Id == id);
        l.RemoveAll(m => m.Id == id);
        l.Add(new UzakMakine(id, ad, parmakIzi, DateTime.Now, sifreIle, eski?.SifreKorumali));
        Yaz(l);
    }

    /// <summary>
    /// Reads under the lock, then decrypts outside it, since decryption does not touch the cache.
    /// </summary>
    public static KayitliAnahtar? KayitliSifre(string id)
    {
        string? korunmus;
        using (var _ = Kilit.EnterScope())
            korunmus = Yukle().FirstOrDefault(m => m.Id == id)?.SifreKorumali;

        if (string.IsNullOrEmpty(korunmus))
            return null;

        try
        {
            var cozulmus = ProtectedData.Unprotect(Convert.FromBase64String(korunmus), Entropy,
                                              DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<KayitliAnahtar>(cozulmus);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            // Bad base64, a blob protected for another user, or malformed JSON yields null instead
            // of throwing.
            return null;
        }
    }

    /// <summary>
    /// Does nothing when the id is unknown, and a null anahtar clears the saved key.
    /// </summary>
    public static void SifreKaydet(string id, KayitliAnahtar anahtar)
    {
        using var _ = Kilit.EnterScope();
        var l = Yukle();
        var i = l.FindIndex(m => m.Id == id);
        if (i < 0)
            return;

        string? korunmus = null;
        if (anahtar is not null)
        {
            try
            {
                korunmus = Convert.ToBase64String(ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(anahtar), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException ex)
            {
                // On failure korunmus stays null, so the record's saved key is cleared below.
                RxcLog.Warn("Uzak bilgisayar şifresi kaydedilemedi: " + ex.Message);
            }
        }

        // Skips the disk write when nothing changed, such as clearing an absent key.
        if (l[i].SifreKorumali == korunmus)
            return;
        l[i] = l[i] with { SifreKorumali = korunmus };
        Yaz(l);
    }

    public static void Sil(string id)
    {
        using var _ = Kilit.EnterScope();
        var l = Yukle();
        if (l.RemoveAll(m => m.Id == id) > 0)
            Yaz(l);
    }

    /// <summary>
    /// Caller must hold Kilit, and callers change the returned cached list in place before calling
    /// Yaz.
    /// </summary>
    private static List<UzakMakine> Yukle()
    {
        if (_liste is not null)
            return _liste;
        try
        {
            _liste = File.Exists(Dosya)
                ? JsonSerializer.Deserialize<List<UzakMakine>>(File.ReadAllText(Dosya))
                  ?? new List<UzakMakine>()
                : new List<UzakMakine>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Read or parse failures also cache an empty list, which later writes persist.
            _liste = new List<UzakMakine>();
        }
        return _liste;
    }

    private static void Yaz(List<UzakMakine> l)
    {
        try
        {
            // Creates the folder first so the first save on a new profile succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
            File.WriteAllText(Dosya, JsonSerializer.Serialize(l));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Bellek listesi kalır; kaydın diske yazılamayışı uygulamayı düşürmemeli.
            RxcLog.Warn("Uzak bilgisayar listesi yazılamadı: " + ex.Message);
        }
    }
}

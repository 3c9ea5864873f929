using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvroNex.Core;

namespace EvroNex.Viewer.Data;

/// <summary>
/// Bu bilgisayarın lisansı: kayıtlı token ve anahtar, son onay zamanı ve makine ID'si
/// (%AppData%\BelvaVia\Viewer\lisans.json). Onayı yalnız lisans sunucusu verir.
/// </summary>
internal sealed class LicenseManager
{
    private static readonly string Dosya = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelvaVia", "Viewer", "lisans.json");

    /// <summary>Sunucuya ulaşılamazken son onaydan sonra çalışmaya izin verilen süre.</summary>
    public static TimeSpan OfflineGrace { get; } = TimeSpan.FromDays(7);
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static LicenseManager Current { get; } = Load();

    private Kayit _kayit;
    private (string Token, string Lisans) _deneme;

    private LicenseManager(Kayit kayit) => _kayit = kayit;

    /// <summary>Lisans sunucusunun adresi (App.config: LisansSunucu).</summary>
    internal string Sunucu { get; set; } = ConfigurationManager.AppSettings["LisansSunucu"] ?? "";

    public string Token => _kayit.Token;
    public string Lisans => _kayit.Lisans;
    public string MakineId => _kayit.MakineId;
    public int MaxCihaz { get; private set; }
    public List<LicenseDevice> Devices { get; private set; } = new();
    /// <summary>Son Unreachable sunucunun hata cevabından mı geldi (yoksa hiç cevap yok mu)?</summary>
    public bool LastWasServerError { get; private set; }

    public bool HasCreds => Token.Length > 0 && Lisans.Length > 0;
    public bool OfflineValid => !_kayit.Gecersiz && Gecen() is { } g && g < OfflineGrace;
    public bool NeedsRecheck => _kayit.Gecersiz || Gecen() is not { } g || g > RecheckInterval;

    // İleri tarihli bir onay (geri alınmış saat) hiç onay yokmuş sayılır.
    private TimeSpan? Gecen() => _kayit.SonOnay is { } t && DateTime.UtcNow - t is var g && g >= TimeSpan.Zero ? g : null;

    public async Task<LicenseResult> DogrulaAsync(string token, string lisans)
    {
        _deneme = (token, lisans);
        var c = await PostAsync("dogrula", new { token, lisans, makineId = MakineId, makineAdi = Environment.MachineName })
            .ConfigureAwait(false);
        switch (c?.Durum)
        {
            case null:
                return LicenseResult.Unreachable;
            case "aktif":
                Devices = new();
                _kayit = _kayit with { Token = token, Lisans = lisans, SonOnay = DateTime.UtcNow, Gecersiz = false };
                Save();
                return LicenseResult.Active;
            case "limit":
                MaxCihaz = c.MaxCihaz;
                Devices = c.Cihazlar ?? new();
                return LicenseResult.LimitReached;
            default:
                return LicenseResult.Inactive;
        }
    }

    /// <summary>Verilen makineyi lisanstan çıkarır; yalnız sunucu onaylarsa true.</summary>
    public async Task<bool> BirakAsync(string makineId)
    {
        var c = await PostAsync("birak", new { token = _deneme.Token, lisans = _deneme.Lisans, makineId })
            .ConfigureAwait(false);
        return c?.Ok == true;
    }

    /// <summary>Çevrimdışı kullanımı bitirir ve yeniden denetim ister.</summary>
    public void Invalidate()
    {
        _kayit = _kayit with { Gecersiz = true };
        Save();
    }

    private async Task<Cevap?> PostAsync(string yol, object govde)
    {
        LastWasServerError = false;
        HttpResponseMessage r;
        try
        {
            r = await Http.PostAsync(Sunucu.TrimEnd('/') + "/" + yol, new StringContent(
                JsonSerializer.Serialize(govde, RxcJson.Options), Encoding.UTF8, "application/json")).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
        using (r)
        {
            try
            {
                if (r.IsSuccessStatusCode)
                    return JsonSerializer.Deserialize<Cevap>(await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false), RxcJson.Options);
            }
            catch (JsonException) { }
            LastWasServerError = true;
            return null;
        }
    }

    private static LicenseManager Load()
    {
        Kayit? k = null;
        try
        {
            if (File.Exists(Dosya)) k = JsonSerializer.Deserialize<Kayit>(File.ReadAllBytes(Dosya), RxcJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { RxcLog.Warn("Lisans dosyası okunamadı: " + ex.Message); }
        var lic = new LicenseManager(k is { MakineId.Length: > 0 } ? k : new Kayit("", "", Guid.NewGuid().ToString("N"), null, false));
        if (k != lic._kayit) lic.Save();
        return lic;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
            File.WriteAllBytes(Dosya, JsonSerializer.SerializeToUtf8Bytes(_kayit, RxcJson.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { RxcLog.Warn("Lisans dosyası yazılamadı: " + ex.Message); }
    }

    private sealed record Kayit(string Token, string Lisans, string MakineId, DateTime? SonOnay, bool Gecersiz);

    /// <summary>Lisans sunucusunun cevabı: Durum aktif, pasif ya da limit; bırakmada Ok.</summary>
    private sealed record Cevap(string? Durum, int MaxCihaz, List<LicenseDevice>? Cihazlar, bool Ok);
}

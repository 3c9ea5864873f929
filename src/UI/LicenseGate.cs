using EvroNex.Viewer.Data;
using System.Windows.Forms;

namespace EvroNex.Viewer.UI;

/// <summary>Viewer açılışındaki lisans kapısı: önbellekte geçerli lisans varsa penceresiz devam eder,
/// yoksa/geçersizse giriş penceresi açılır.</summary>
internal static class LicenseGate
{
    public static bool EnsureAtStartup()
    {
        var lic = LicenseManager.Current;
        // With stored credentials, no recheck requested and the offline period still valid,
        // startup continues without network access or a window.
        if (lic.HasCreds && !lic.NeedsRecheck && lic.OfflineValid) return true;

        string? reason = null;
        if (lic.HasCreds)
        {
            // Kaydedilmiş bilgilerle sessizce doğrula.
            var r = lic.DogrulaAsync(lic.Token, lic.Lisans).GetAwaiter().GetResult();
            if (Allowed(lic, r, out reason)) return true;
        }

        // A failed silent check passes its reason into the dialog's error line.
        using var dlg = new LicenseDialog(lic, reason);
        return dlg.ShowDialog() == DialogResult.OK;
    }

    /// <summary>Bir lisans işleminden önce (bağlan / Tam Kontrol'e geçerken) çağrılır; yeniden denetim gerekiyorsa sessizce
    /// doğrulama dener, izin çıkmazsa penceresini açar. <c>true</c> → devam edilebilir, <c>false</c> → iptal.</summary>
    public static async Task<bool> EnsureFreshAsync(IWin32Window? owner)
    {
        var lic = LicenseManager.Current;
        // Without a recheck request the operation continues with no network call.
        if (!lic.NeedsRecheck) return true;

        string? reason = null;
        if (lic.HasCreds)
        {
            var r = await lic.DogrulaAsync(lic.Token, lic.Lisans);
            if (Allowed(lic, r, out reason)) return true;
        }

        using var dlg = new LicenseDialog(lic, reason);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Doğrulama sonucunu devam iznine ve gerekirse kullanıcıya gösterilecek gerekçeye çevirir.</summary>
    private static bool Allowed(LicenseManager lic, LicenseResult r, out string? reason)
    {
        reason = null;
        switch (r)
        {
            case LicenseResult.Active:
                return true;
            case LicenseResult.LimitReached:
                reason = $"Bu lisans zaten {lic.MaxCihaz} bilgisayarda kullanılıyor.";
                return false;
            case LicenseResult.Unreachable:
                // An unreachable server is tolerated while the offline grace period lasts.
                if (lic.OfflineValid) return true;
                reason = "Lisans sunucusuna ulaşılamadı ve çevrimdışı kullanım süresi " +
                         $"({LicenseManager.OfflineGrace.TotalDays:0} gün) doldu. " +
                         "İnternet bağlantısını kontrol edin.";
                return false;
            default:
                // Any other result is treated as a rejected licence, and the manager is
                // invalidated before the dialog opens.
                lic.Invalidate();
                reason = "Şube kodunuz artık aktif değil. Yönetim panelinden işletmenin durumunu kontrol edin " +
                         "veya geçerli bir şube kodu girin.";
                return false;
        }
    }
}

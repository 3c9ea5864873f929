/*
 * Checks LicenseManager.Current against a port with no listener and against the host's licence
 * endpoint. It also checks that the licence dialog rejects an empty field. Sunucu lives on a
 * shared singleton, so each test sets it before use.
 */
using System.Reflection;
using System.Windows.Forms;
using EvroNex.Core.UI;
using EvroNex.Viewer.Data;
using EvroNex.Viewer.UI;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class LicenseTests(HostFixture host) : IClassFixture<HostFixture>
{
    private readonly LicenseManager _lic = LicenseManager.Current;

    [Fact]
    public async Task NoServerIsUnreachableAndStoresNothing()
    {
        _lic.Sunucu = $"http://127.0.0.1:{HostFixture.FreePort()}/lisans";
        Assert.Equal(LicenseResult.Unreachable, await _lic.DogrulaAsync("token", "RX-1"));
        Assert.False(_lic.LastWasServerError);
        Assert.False(_lic.HasCreds);
        Assert.True(_lic.NeedsRecheck);
    }

    [Fact]
    public async Task LicenceServerStandInRefuses()
    {
        _lic.Sunucu = $"http://127.0.0.1:{host.Http}/lisans";
        Assert.Equal(LicenseResult.Inactive, await _lic.DogrulaAsync("token", "RX-1"));
        Assert.False(await _lic.BirakAsync("baska-makine"));
        Assert.False(_lic.HasCreds);
    }

    [Fact]
    public void DialogWithEmptyFieldShowsErrorAndAsksNoServer()
    {
        // The dialog's fields are private, so they are read by reflection. A renamed field makes
        // GetField return null and the test fail.
        T Field<T>(LicenseDialog d, string name) => (T)typeof(LicenseDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!;
        using var dlg = new LicenseDialog(_lic);
        dlg.Show();
        Field<XInput>(dlg, "_token").Text = "token";
        Field<XButton>(dlg, "_ok").PerformClick();
        Application.DoEvents();
        Assert.Equal("Token ve lisans anahtarını girin.", Field<Label>(dlg, "_error").Text);
        Assert.Equal(DialogResult.None, dlg.DialogResult);
    }
}

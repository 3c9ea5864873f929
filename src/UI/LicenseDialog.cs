/*
 * Collects a token and a license key, prefilled from the LicenseManager, and checks them with the
 * manager's DogrulaAsync; an Active result closes the dialog with DialogResult.OK. When the device
 * limit is reached, a hidden second panel lists the other registered machines. The user can pick
 * one of them, call BirakAsync on it, and have verification retried automatically. Both async
 * paths use SetBusy to lock the inputs during a request and pass every outcome to HandleResult.
 * HandleResult closes the dialog, opens the device panel, or writes a message into the shared
 * error label.
 */
using EvroNex.Core.UI;
using EvroNex.Viewer.Data;
using System.Drawing;
using System.Windows.Forms;

namespace EvroNex.Viewer.UI;

/// <summary>Lisans penceresi — token ve lisans anahtarı girişi.</summary>
internal sealed class LicenseDialog : Form
{
    private readonly LicenseManager _lic;
    private readonly XInput _token, _lisans;
    private readonly Label _error;
    private readonly XButton _ok;

    // 3-cihaz sınırı durumunda gösterilen ikinci panel.
    private readonly Label _limitInfo;
    private readonly ListBox _deviceList;
    private readonly XButton _release;

    /// <summary>
    /// An optional reason becomes the initial error text. Every control is placed at fixed
    /// coordinates inside the fixed 490×566 client area.
    /// </summary>
    public LicenseDialog(LicenseManager lic, string? reason = null)
    {
        _lic = lic;
        _token = XForms.TextBox(300);
        _lisans = XForms.TextBox(300);
        _deviceList = new ListBox();
        // Layout is suspended while controls are created and added, and resumed without a forced
        // pass at the end of the constructor.
        SuspendLayout();
        XForms.ApplyFormDefaults(this);
        Text = "BelvaVia · Lisans";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(490, 566);

        // Any exception from the icon lookup is swallowed, so a missing or unreadable executable
        // leaves the default icon instead of failing the dialog.
        try
        {
            // Pencere simgesi çalışan programın dosyasından alınır.
            var exe = Environment.ProcessPath;
            if (exe != null) Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { }

        var header = new XHeader { Title = "Lisans", Subtitle = "BelvaVia Viewer'ı etkinleştirin", Height = 70 };

        var info = new Label
        {
            Text = "İşletmenize verilen token ve lisans anahtarını girin. " +
                   "Bir lisans en fazla 3 bilgisayarda kullanılabilir.",
            Font = XTheme.Font(9F), ForeColor = XTheme.Gray600,
            Location = new Point(28, 88), Size = new Size(434, 40), UseMnemonic = false,
        };

        var tLabel = XForms.FieldLabel("Token");
        tLabel.Location = new Point(28, 136);
        _token.Location = new Point(30, 158); _token.Width = 430;
        _token.MaxLength = 128;
        // Saved credentials are prefilled so a returning user normally only has to press the
        // button.
        if (!string.IsNullOrEmpty(lic.Token)) _token.Text = lic.Token;

        var lLabel = XForms.FieldLabel("Lisans anahtarı");
        lLabel.Location = new Point(28, 210);
        _lisans.Location = new Point(30, 232); _lisans.Width = 430;
        _lisans.MaxLength = 40;
        // Typed keys are forced to upper case. The offline check in HandleResult compares keys
        // case-insensitively anyway.
        _lisans.Kutu.CharacterCasing = CharacterCasing.Upper;
        _lisans.PlaceholderText = "RX-XXXXX-XXXXX-XXXXX-XXXXX";
        if (!string.IsNullOrEmpty(lic.Lisans)) _lisans.Text = lic.Lisans;

        _error = new Label
        {
            Text = reason ?? "", Font = XTheme.Font(9F), ForeColor = XTheme.Danger,
            Location = new Point(28, 278), Size = new Size(434, 36), UseMnemonic = false,
        };

        _limitInfo = new Label
        {
            Text = "Bu lisans zaten 3 bilgisayarda kullanılıyor. Bu bilgisayarı eklemek için " +
                   "aşağıdakilerden birini seçip çıkış yaptırın:",
            Font = XTheme.Font(9F), ForeColor = XTheme.Gray800,
            Location = new Point(28, 316), Size = new Size(434, 38), UseMnemonic = false,
            Visible = false,
        };
        _deviceList.Location = new Point(30, 358); _deviceList.Size = new Size(430, 88);
        _deviceList.Font = XTheme.Font(9.5F);
        _deviceList.BorderStyle = BorderStyle.None;
        _deviceList.BackColor = XTheme.Gray100;
        _deviceList.IntegralHeight = false;
        _deviceList.Visible = false;

        _release = XButton.Create("Seçili bilgisayardan çıkış yap ve buraya geç", XButtonKind.Ghost, 430);
        _release.Location = new Point(30, 454);
        _release.Visible = false;
        _release.Enabled = false;
        // The click handlers are async lambdas, so the UI thread keeps pumping messages while the
        // server call is awaited.
        _release.Click += async (_, _) => await ReleaseAndRetryAsync();
        // Release is only clickable with a selected row. SetBusy applies the same rule when it
        // re-enables controls.
        _deviceList.SelectedIndexChanged += (_, _) =>
            _release.Enabled = _deviceList.SelectedIndex >= 0;

        _ok = XButton.Create("Doğrula ve başlat", XButtonKind.Primary, 170);
        _ok.Location = new Point(292, 514);
        _ok.Click += async (_, _) => await VerifyAsync();
        var cancel = XButton.Create("Çıkış", XButtonKind.Secondary, 100);
        cancel.Location = new Point(182, 514);
        cancel.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[]
        { info, tLabel, _token, lLabel, _lisans, _error,
          _limitInfo, _deviceList, _release, _ok, cancel, header });
        // Enter runs verification, and Escape acts as the Çıkış button, closing with
        // DialogResult.Cancel.
        AcceptButton = _ok;
        CancelButton = cancel;
        ResumeLayout(false);

        // Focus goes to the token box only when it is empty, otherwise to the key box. If the
        // manager already holds device entries, the limit panel opens at once.
        Shown += (_, _) =>
        {
            (string.IsNullOrEmpty(_token.Text) ? _token : _lisans).Focus();
            if (_lic.Devices.Count > 0) ShowDeviceLimit();
        };
    }

    /// <summary>
    /// The busy text reuses the error label in a muted colour. Leaving busy mode does not clear it;
    /// the following result handling overwrites it.
    /// </summary>
    private void SetBusy(bool busy, string? busyText = null)
    {
        _ok.Enabled = !busy;
        _release.Enabled = !busy && _deviceList.SelectedIndex >= 0;
        _token.Enabled = _lisans.Enabled = !busy;
        _deviceList.Enabled = !busy;
        if (busy && busyText != null) { _error.ForeColor = XTheme.Muted; _error.Text = busyText; }
    }

    private async Task VerifyAsync()
    {
        var token = _token.Text.Trim();
        var lisans = _lisans.Text.Trim();
        // Values are trimmed first, so input consisting only of spaces counts as empty and no
        // request is sent.
        if (token.Length == 0 || lisans.Length == 0)
        {
            _error.ForeColor = XTheme.Danger;
            _error.Text = "Token ve lisans anahtarını girin.";
            return;
        }
        SetBusy(true, "Lisans sunucusuna bağlanılıyor…");
        try
        {
            HandleResult(await _lic.DogrulaAsync(token, lisans), token, lisans);
        }
        finally { if (!IsDisposed && DialogResult != DialogResult.OK) SetBusy(false); }
    }

    private async Task ReleaseAndRetryAsync()
    {
        // Pressing the button with no DeviceItem selected does nothing.
        if (_deviceList.SelectedItem is not DeviceItem item) return;
        SetBusy(true, "Seçili bilgisayardan çıkış yapılıyor…");
        try
        {
            // On failure the device panel stays visible, so the user can try again or pick another
            // machine.
            if (!await _lic.BirakAsync(item.Id))
            {
                _error.ForeColor = XTheme.Danger;
                _error.Text = "Çıkış yapılamadı. İnternet bağlantısını kontrol edip tekrar deneyin.";
                return;
            }
            _error.ForeColor = XTheme.Muted;
            _error.Text = "Yeniden doğrulanıyor…";
            // The retry reads the current text boxes again, so edits made while the panel was open
            // are used.
            HandleResult(await _lic.DogrulaAsync(_token.Text.Trim(), _lisans.Text.Trim()),
                _token.Text.Trim(), _lisans.Text.Trim());
        }
        finally { if (!IsDisposed && DialogResult != DialogResult.OK) SetBusy(false); }
    }

    /// <summary>
    /// Maps a verification result to the dialog's next state. Only Active, or Unreachable with a
    /// still-valid offline license for the same key, ends the dialog with OK.
    /// </summary>
    private void HandleResult(LicenseResult r, string token, string lisans)
    {
        switch (r)
        {
            case LicenseResult.Active:
                DialogResult = DialogResult.OK;
                Close();
                return;
            case LicenseResult.LimitReached:
                ShowDeviceLimit();
                return;
            case LicenseResult.Unreachable:
                // An unreachable server is tolerated only when offline validity holds and the
                // entered key matches the stored one, ignoring case. Otherwise the message
                // distinguishes a server error from a connection failure.
                if (_lic.OfflineValid && string.Equals(_lic.Lisans, lisans, StringComparison.OrdinalIgnoreCase))
                { DialogResult = DialogResult.OK; Close(); return; }
                HideDeviceLimit();
                _error.ForeColor = XTheme.Danger;
                _error.Text = _lic.LastWasServerError
                    ? "Lisans sunucusunda geçici bir hata oluştu. Biraz sonra tekrar deneyin; " +
                      "sürerse destek ekibine bildirin."
                    : "Lisans sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin.";
                return;
            // Any other result is treated as an invalid license.
            default:
                HideDeviceLimit();
                _error.ForeColor = XTheme.Danger;
                _error.Text = "Lisans geçerli değil (token/anahtar hatalı, pasif veya süresi dolmuş). " +
                              "Yönetim panelinden lisansın durumunu kontrol edin.";
                return;
        }
    }

    private void ShowDeviceLimit()
    {
        _error.Text = "";
        _deviceList.Items.Clear();
        // This machine is filtered out via IsThis so it cannot release itself. The last-use time,
        // when present, is appended in local time as dd.MM.yyyy HH:mm.
        foreach (var d in _lic.Devices.Where(d => !d.IsThis(_lic.MakineId)))
        {
            var kullanim = d.Son is { } son ? $"  ·  son: {son.ToLocalTime():dd.MM.yyyy HH:mm}" : "";
            _deviceList.Items.Add(new DeviceItem(d.MakineId, d.MakineAdi + kullanim));
        }
        _limitInfo.Visible = _deviceList.Visible = _release.Visible = true;
        // The list was just rebuilt with no selection, so release stays disabled until a row is
        // picked.
        _release.Enabled = false;
    }

    private void HideDeviceLimit()
        => _deviceList.Visible = _release.Visible = _limitInfo.Visible = false;

    /// <summary>Listedeki bir satır — ToString yalnızca ad+kullanım bilgisini gösterir.</summary>
    private sealed record DeviceItem(string Id, string Label)
    {
        /// <summary>
        /// The ListBox shows items via ToString, so rows show only the label while Id is kept for
        /// BirakAsync.
        /// </summary>
        public override string ToString() => Label;
    }
}

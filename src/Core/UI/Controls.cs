using System.Drawing;
using System.Windows.Forms;

namespace EvroNex.Core.UI;

/// <summary>Ortak yazı tipi ve renkler.</summary>
public static class XTheme
{
    public static readonly Color Primary = Color.FromArgb(37, 99, 235);
    public static readonly Color Gray100 = Color.FromArgb(243, 244, 246);
    public static readonly Color Gray300 = Color.FromArgb(209, 213, 219);
    public static readonly Color Gray600 = Color.FromArgb(75, 85, 99);
    public static readonly Color Gray800 = Color.FromArgb(31, 41, 55);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);
    public static readonly Color Muted = Color.FromArgb(107, 114, 128);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);
}

public static class XForms
{
    public static XInput TextBox(int width) => new() { Width = width };

    public static Label FieldLabel(string text)
        => new() { Text = text, AutoSize = true, Font = XTheme.Font(9F, FontStyle.Bold), ForeColor = XTheme.Gray800 };

    public static void ApplyFormDefaults(Form form)
    {
        form.Font = XTheme.Font(9F);
        form.BackColor = Color.White;
        form.AutoScaleMode = AutoScaleMode.Font;
    }
}

/// <summary>Çerçeveli metin kutusu; boşken PlaceholderText'i soluk gösterir.</summary>
public sealed class XInput : Panel
{
    private readonly Label _placeholder;

    public XInput()
    {
        Height = 32;
        Padding = new Padding(8, 7, 8, 5);
        BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Kutu = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = XTheme.Font(10F) };
        _placeholder = new Label { Dock = DockStyle.Fill, Font = Kutu.Font, ForeColor = XTheme.Muted, BackColor = Color.White };
        _placeholder.Click += (_, _) => Kutu.Focus();
        Kutu.TextChanged += (_, _) => _placeholder.Visible = Kutu.TextLength == 0;
        Controls.Add(Kutu);
        Controls.Add(_placeholder);
        _placeholder.BringToFront();
    }

    public TextBox Kutu { get; }

    public override string Text { get => Kutu.Text; set => Kutu.Text = value; }
    public int MaxLength { get => Kutu.MaxLength; set => Kutu.MaxLength = value; }
    public string PlaceholderText { get => _placeholder.Text; set => _placeholder.Text = value; }

    public new bool Focus() => Kutu.Focus();
}

public enum XButtonKind { Primary, Secondary, Ghost }

public sealed class XButton : Button
{
    public static XButton Create(string text, XButtonKind kind, int width)
    {
        var b = new XButton { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, Font = XTheme.Font(9.5F) };
        b.FlatAppearance.BorderColor = kind == XButtonKind.Secondary ? XTheme.Gray300 : XTheme.Primary;
        b.BackColor = kind == XButtonKind.Primary ? XTheme.Primary : Color.White;
        b.ForeColor = kind == XButtonKind.Primary ? Color.White : kind == XButtonKind.Ghost ? XTheme.Primary : XTheme.Gray800;
        return b;
    }
}

/// <summary>Pencerenin üstünde başlık ve alt başlık bandı.</summary>
public sealed class XHeader : Control
{
    public XHeader()
    {
        Dock = DockStyle.Top;
        BackColor = XTheme.Gray100;
        DoubleBuffered = true;
    }

    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";

    protected override void OnPaint(PaintEventArgs e)
    {
        using var title = XTheme.Font(14F, FontStyle.Bold);
        using var sub = XTheme.Font(9F);
        TextRenderer.DrawText(e.Graphics, Title, title, new Point(24, 12), XTheme.Gray800);
        TextRenderer.DrawText(e.Graphics, Subtitle, sub, new Point(26, 42), XTheme.Gray600);
    }
}

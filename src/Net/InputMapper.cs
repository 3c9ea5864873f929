using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvroNex.Core.Protocol;

namespace EvroNex.Viewer.Net;

/// <summary>
/// Yerel tuş olaylarını uzak cihaza gönderilecek <see cref="KeyInput"/> birimlerine çevirir.
/// Tarama kodu yerel klavye düzenine göre MapVirtualKey ile üretilir.
/// </summary>
internal static class InputMapper
{
    /// <summary>VK kodundan tarama kodu üretir (MAPVK_VK_TO_VSC ile).</summary>
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    /// <summary>
    /// MapVirtualKey returns 0 when a key has no scan code translation.
    /// </summary>
    private const uint MAPVK_VK_TO_VSC = 0u;

    /// <summary>
    /// These keys are sent with the Extended flag.
    /// </summary>
    private static readonly HashSet<Keys> Extended = new()
    {
        Keys.RMenu, Keys.RControlKey, Keys.Insert, Keys.Delete, Keys.Home, Keys.End,
        Keys.PageUp, Keys.PageDown, Keys.Left, Keys.Right, Keys.Up, Keys.Down,
        Keys.NumLock, Keys.PrintScreen, Keys.Divide, Keys.LWin, Keys.RWin, Keys.Apps
    };

    public static KeyInput ToKey(Keys keyCode, bool up)
    {
        // Casting to ushort keeps the low 16 bits, which drops modifier bits such as Keys.Shift
        // (0x10000).
        ushort vk = (ushort)keyCode;
        ushort sc = (ushort)MapVirtualKeyW(vk, MAPVK_VK_TO_VSC);
        KeyFlags f = up ? KeyFlags.KeyUp : KeyFlags.None;
        if (Extended.Contains(keyCode))
            f |= KeyFlags.Extended;
        return new KeyInput(vk, sc, f);
    }

    /// <summary>
    /// Ham VK kodu ve extended bilgisinden tuş girişi üretir; tarama kodunu yerel düzene göre çevirir.
    /// </summary>
    public static KeyInput ToKey(ushort vk, bool up, bool extended = false)
    {
        ushort sc = (ushort)MapVirtualKeyW(vk, MAPVK_VK_TO_VSC);
        KeyFlags f = up ? KeyFlags.KeyUp : KeyFlags.None;
        if (extended)
            f |= KeyFlags.Extended;
        return new KeyInput(vk, sc, f);
    }
}

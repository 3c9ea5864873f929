/*
 * Checks that InputMapper gives virtual-key code, scan code and flags, ignoring Shift and marking
 * Left and the requested key as extended.
 */
using System.Windows.Forms;
using EvroNex.Core.Protocol;
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class InputMapperTests
{
    [Fact]
    public void ScanCodesAndExtendedFlag()
    {
        Assert.Equal(new KeyInput(0x41, 0x1E, KeyFlags.None), InputMapper.ToKey(Keys.A | Keys.Shift, false));
        Assert.Equal(new KeyInput(0x25, 0x4B, KeyFlags.KeyUp | KeyFlags.Extended), InputMapper.ToKey(Keys.Left, true));
        Assert.Equal(new KeyInput(0x0D, 0x1C, KeyFlags.Extended), InputMapper.ToKey(0x0D, false, extended: true));
    }
}

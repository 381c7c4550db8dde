/*
 * Checks VcpCodeLookup: the supported codes 16, 18 and 98 (0x10, 0x12, 0x62) take indexes 0, 1 and
 * 2, an unsupported code sorts after them, only unknown codes use the caller's fallback label, and
 * 0x62 counts as volume.
 */
using App.Desktop;

namespace PrideRen.Tests.App;

public class VcpCodeLookupTests
{
    [Theory]
    [InlineData(16, true, 0)]
    [InlineData(18, true, 1)]
    [InlineData(98, true, 2)]
    [InlineData(22, false, 25)]
    public void SupportedCodesSortFirstInTheirOwnOrder(byte code, bool supported, int index)
    {
        Assert.Equal(supported, VcpCodeLookup.IsSupportedCode(code));
        Assert.Equal(index, VcpCodeLookup.GetCodeIndex(code));
    }

    [Fact]
    public void OnlyUnknownCodesTakeTheFallbackLabel()
    {
        Assert.Equal("custom", VcpCodeLookup.GetCodeLabel(0xDC, "custom"));
        Assert.NotEqual("custom", VcpCodeLookup.GetCodeLabel(16, "custom"));
        Assert.NotEqual(VcpCodeLookup.GetCodeLabel(16, null), VcpCodeLookup.GetCodeLabel(18, null));
        Assert.True(VcpCodeLookup.IsVolumeCode(0x62));
        Assert.False(VcpCodeLookup.IsVolumeCode(null));
    }
}

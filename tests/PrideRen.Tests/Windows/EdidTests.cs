/*
 * Tests EDID parsing on synthetic blocks built by Edid. Each has a 128-byte base block with a
 * manufacturer, a name descriptor and an optional text serial, plus an optional extension block
 * that the parser should read as HDR support.
 */
using System.Text;
using Brightness.Backends;

namespace PrideRen.Tests.Windows;

public class EdidTests
{
    private static byte[] Edid(uint numericSerial, string? textSerial, bool hdrBlock)
    {
        var edid = new byte[hdrBlock ? 256 : 128];
        edid[8] = 0x10; edid[9] = 0xAC;          // "DEL"
        edid[10] = 0xB1; edid[11] = 0xA0;
        // Writes the numeric serial in machine byte order. The parser falls back to it only when
        // there is no text serial.
        BitConverter.GetBytes(numericSerial).CopyTo(edid, 12);
        Descriptor(edid, 54, 0xFC, "U2720Q");
        if (textSerial is not null)
            Descriptor(edid, 72, 0xFF, textSerial);
        if (hdrBlock)
        {
            // Announces one extension block. The bytes from 128 on form that block, holding one
            // data block that the test expects to mean HDR support.
            edid[126] = 1;
            edid[128] = 0x02; edid[130] = 8;
            edid[132] = (7 << 5) | 3; edid[133] = 6; edid[134] = 0x05;
        }
        return edid;
    }

    private static void Descriptor(byte[] edid, int offset, byte tag, string text)
    {
        edid[offset + 3] = tag;
        // The text ends with a newline and is padded with spaces to 13 bytes; the parser must
        // return it without them.
        Encoding.ASCII.GetBytes((text + "\n").PadRight(13)).CopyTo(edid, offset + 5);
    }

    [Fact]
    public void ParsesManufacturerNameTextSerialAndHdrMetadata()
    {
        var identity = MonitorCatalog.ParseEdid(Edid(12345, "ABC123", hdrBlock: true));

        Assert.NotNull(identity);
        Assert.Equal("DEL", identity.ManufacturerId);
        Assert.Equal("U2720Q", identity.ModelName);
        Assert.Equal("ABC123", identity.SerialNumber);
        Assert.True(identity.SupportsHdr);
    }

    [Theory]
    [InlineData(12345u, "12345")]
    [InlineData(0u, "")]
    [InlineData(uint.MaxValue, "")]
    public void NumericSerialIsUsedWithoutTextSerialAndZeroOrAllOnesIsAbsent(uint serial, string expected)
    {
        var identity = MonitorCatalog.ParseEdid(Edid(serial, null, hdrBlock: false));

        Assert.Equal(expected, identity!.SerialNumber);
        Assert.False(identity.SupportsHdr);
    }

    [Fact]
    public void ShortEdidIsRejected() => Assert.Null(MonitorCatalog.ParseEdid(new byte[127]));
}

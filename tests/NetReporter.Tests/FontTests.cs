/*
 * Parses an installed regular font, registers it through the sandbox, and checks that each kind of
 * structural damage to its tables makes parsing fail with a message naming the part at fault.
 */
using System.Buffers.Binary;
using NetReporter.Rendering.Fonts;
using NetReporter.Resources;
using QuestPDF.Drawing;
using Xunit;

namespace NetReporter.Tests;

public class FontTests
{
    /// <summary>
    /// These tests need this font installed on the machine running them.
    /// </summary>
    private static byte[] Lato() => File.ReadAllBytes("/usr/share/fonts/truetype/lato/Lato-Regular.ttf");

    [Fact]
    public void Font_passes_the_sandbox_and_registers_under_its_hashed_family()
    {
        Assert.True(SfntFont.TryParse(Lato(), out var font, out _));
        var registry = new FontRegistry { Sandbox = new FontSandbox() };

        Assert.True(registry.TryRegister([font!], out var family, out var error), error);
        Assert.StartsWith(FontRegistry.FamilyPrefix, family);
        // Registration reaches the drawing library's font manager under the generated family name.
        Assert.Contains(FontManager.GetRegisteredFonts(), f => f.FamilyName == family);
    }

    [Theory]
    [InlineData("truncated", "mimo soubor")]
    [InlineData("head", "head")]
    [InlineData("hhea", "hhea")]
    [InlineData("cmap", "cmap")]
    [InlineData("glyf", "loca")]
    public void Damaged_font_is_rejected(string damage, string reason)
    {
        var data = Lato();
        if (damage == "truncated") data = data[..(data.Length / 2)];
        else
        {
            // The sfnt header keeps the table count at offset 4, and the directory starts at 12
            // with 16-byte entries: tag, checksum, table offset at +8, length at +12.
            var entry = Enumerable.Range(0, BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4)))
                .Select(i => 12 + 16 * i).First(at => System.Text.Encoding.ASCII.GetString(data, at, 4) == damage);
            var table = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(entry + 8));
            switch (damage)
            {
                case "head": data[table + 12] ^= 0xFF; break;                                        // magic number
                // numberOfHMetrics sits at +34 in hhea.
                case "hhea": BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(table + 34), 0xFFFF); break; // more metrics than hmtx holds
                // At +8 is the subtable offset of cmap's first encoding record.
                case "cmap": BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(table + 8), 0xFFFFFF00); break; // subtable outside cmap
                // This shrinks the glyf length in the directory, not the table itself.
                case "glyf": BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(entry + 12), 16); break; // loca points past glyf
            }
        }

        Assert.False(SfntFont.TryParse(data, out _, out var error));
        Assert.Contains(reason, error);
    }

    [Fact]
    public void Sandbox_refuses_bytes_that_are_no_font_for_good()
    {
        // One unreadable buffer makes the whole probe fail even though the first font is valid,
        // and the rejection is final rather than transient.
        var result = new FontSandbox().Probe([Lato(), new byte[4096]]);

        Assert.Equal(FontProbeStatus.Rejected, result.Status);
        Assert.False(result.IsUsable);
        Assert.False(result.IsTransient);
    }
}

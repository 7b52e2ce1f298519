using System.Buffers.Binary;

namespace NetReporter.Rendering.Fonts;

/// <summary>
/// Kontrola vnitřní stavby písma SFNT, než se předá k registraci: hlavičky head, maxp, hhea,
/// hmtx, cmap a u TrueType i loca a glyf musí sedět na délky svých tabulek.
/// </summary>
internal static class SfntValidator
{
    /// <summary>Tabulky, které se do přejmenovaného písma nepřenášejí: podpis DSIG přepsáním
    /// tabulky name přestává platit.</summary>
    public static IReadOnlySet<uint> DroppedTables { get; } = new HashSet<uint> { Tag("DSIG") };

    /// <summary>Vrátí popis vady, nebo null, když je stavba písma v pořádku. Adresář tabulek už
    /// prošel kontrolou v <see cref="SfntFont.TryParse"/>.</summary>
    public static string? Validate(byte[] data)
    {
        var tables = new Dictionary<uint, ReadOnlyMemory<byte>>();
        for (var i = 0; i < U16(data, 4); i++)
        {
            var at = 12 + 16 * i;
            tables.TryAdd(U32(data, at), data.AsMemory((int)U32(data, at + 8), (int)U32(data, at + 12)));
        }
        ReadOnlySpan<byte> Table(string tag) => tables.TryGetValue(Tag(tag), out var t) ? t.Span : default;

        var head = Table("head");
        if (head.Length < 54 || U32(head, 12) != 0x5F0F3CF5 || U16(head, 18) is < 16 or > 16384 || U16(head, 50) > 1)
            return "písmo je poškozené (tabulka head)";
        var maxp = Table("maxp");
        if (maxp.Length < 6 || U16(maxp, 4) == 0)
            return "písmo je poškozené (tabulka maxp)";
        var glyphs = U16(maxp, 4);
        var hhea = Table("hhea");
        if (hhea.Length < 36 || U16(hhea, 34) == 0 || Table("hmtx").Length < 4 * U16(hhea, 34))
            return "písmo je poškozené (metriky hhea/hmtx)";

        var cmap = Table("cmap");
        if (cmap.Length < 4 || cmap.Length < 4 + 8 * U16(cmap, 2))
            return "písmo je poškozené (tabulka cmap)";
        for (var i = 0; i < U16(cmap, 2); i++)
        {
            var offset = U32(cmap, 4 + 8 * i + 4);
            if (offset > cmap.Length - 8 || SubtableLength(cmap[(int)offset..]) > cmap.Length - offset)
                return "písmo je poškozené (tabulka cmap)";
        }

        if (!tables.ContainsKey(Tag("glyf"))) return null;
        var loca = Table("loca");
        var glyfLength = Table("glyf").Length;
        // Short offsets (indexToLocFormat 0) are stored halved.
        var longOffsets = U16(head, 50) == 1;
        if (loca.Length < (glyphs + 1) * (longOffsets ? 4 : 2))
            return "písmo je poškozené (tabulka loca)";
        var previous = 0u;
        for (var i = 0; i <= glyphs; i++)
        {
            var offset = longOffsets ? U32(loca, 4 * i) : 2u * U16(loca, 2 * i);
            if (offset < previous || offset > glyfLength)
                return "písmo je poškozené (tabulka loca)";
            previous = offset;
        }
        return null;
    }

    // Formats 0-6 store a 16-bit length after the format, 8-13 a 32-bit one after a reserved
    // word, and 14 a 32-bit one right after the format.
    private static uint SubtableLength(ReadOnlySpan<byte> subtable) => U16(subtable, 0) switch
    {
        < 8 => U16(subtable, 2),
        14 => U32(subtable, 2),
        _ => U32(subtable, 4),
    };

    private static uint Tag(string tag) => BinaryPrimitives.ReadUInt32BigEndian(System.Text.Encoding.ASCII.GetBytes(tag));

    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));

    private static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
}

/*
 * Parses an SFNT font from a byte array and can rebuild it with a new family name. TryParse, the
 * only path to an instance, checks the leading tag, table directory bounds and required tables,
 * then reads family and subfamily names and weight and italic style. The parsed TableRecord
 * entries index into the retained buffer, and WithFamily later copies table bytes out of it.
 * WithFamily builds a new file without the old name table or any tag in
 * SfntValidator.DroppedTables, then writes the directory fields, per-table checksums and the head
 * checkSumAdjustment. All multibyte values are big-endian.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace NetReporter.Rendering.Fonts;

/// <summary>Text font v kontejneru SFNT (verze 1.0 nebo OpenType/CFF).</summary>
/// <remarks>
/// TrueType kolekce (TTC), WOFF ani WOFF2 se nepodporují.
/// </remarks>
internal sealed partial class SfntFont
{
    private const uint TrueTypeVersion = 0x00010000;      // TrueType (klasický i Mac)
    private const uint TrueTag = 0x74727565;              // 'true'

    private const uint OpenTypeCffTag = 0x4F54544F;       // 'OTTO' — OpenType s CFF
    private const uint CollectionTag = 0x74746366;        // 'ttcf' — kolekce, neumíme je rozkládat
    private const uint Woff1Tag = 0x774F4646;             // 'wOFF'
    private const uint Woff2Tag = 0x774F4632;             // 'wOF2'

    /// <summary>
    /// WithFamily sets head checkSumAdjustment so that the checksum of the whole file comes out
    /// equal to this constant.
    /// </summary>
    private const uint ChecksumMagic = 0xB1B0AFBA;
    private const int MaxTables = 128;                    // reálné fonty mají desítky tabulek

    /// <summary>
    /// Tags are packed big-endian from four characters, so they compare directly with tag words
    /// read from the table directory.
    /// </summary>
    private static readonly uint HeadTag = TagOf("head");
    private static readonly uint NameTag = TagOf("name");
    private static readonly uint Os2Tag = TagOf("OS/2");
    private static readonly uint CmapTag = TagOf("cmap");

    /// <summary>
    /// The input array is stored by reference, not copied, and every TableRecord offset points into
    /// it.
    /// </summary>
    private readonly byte[] _data;
    private readonly TableRecord[] _tables;

    private SfntFont(byte[] data, TableRecord[] tables, string family, string subfamily, int weight, bool italic)
    {
        _data = data;
        _tables = tables;
        FamilyName = family;
        SubfamilyName = subfamily;
        Weight = weight;
        Italic = italic;
        // Lowercase hex digest of the whole input buffer.
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(data));
    }

    public string FamilyName { get; }

    public string SubfamilyName { get; }

    public int Weight { get; }

    public bool Italic { get; }

    public string Sha256 { get; }

    public int Length => _data.Length;

    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>OpenType s obrysy CFF.</summary>
    public bool IsOpenTypeCff => ReadU32(_data, 0) == OpenTypeCffTag;

    /// <summary>
    /// Načte písmo; odmítne vše, co není SFNT: TrueType kolekce (<c>ttcf</c>), WOFF a WOFF2.
    /// </summary>
    public static bool TryParse(byte[] data, out SfntFont? font, out string? error)
    {
        font = null;
        error = null;
        // Twelve bytes is the size of the offset table header: version, numTables, searchRange,
        // entrySelector and rangeShift.
        if (data.Length < 12)
        {
            error = "obsah není písmo TTF ani OTF";
            return false;
        }

        // The first four bytes select the case, and only the last case accepts the font.
        switch (ReadU32(data, 0))
        {
            case CollectionTag:
                error = "kolekce písem (TTC) se nepodporují, použijte TTF nebo OTF";
                return false;
            case Woff1Tag or Woff2Tag:
                error = "písmo WOFF se nepodporuje, použijte TTF nebo OTF";
                return false;
            default:
                error = "obsah není písmo TTF ani OTF";
                return false;
            case TrueTypeVersion or OpenTypeCffTag or TrueTag:
                var tableCount = ReadU16(data, 4);
                // Each directory entry is 16 bytes after the 12-byte header, so 10 tables need at
                // least 172 bytes. The cap of 128 keeps the allocation small.
                if (tableCount > MaxTables || tableCount == 0
                    || data.Length < 12 + 16 * tableCount)
                {
                    error = "písmo je poškozené (hlavička tabulek)";
                    return false;
                }

                var tables = new TableRecord[tableCount];
                for (var i = 0; i < tableCount; i++)
                {
                    var at = 12 + 16 * i;
                    var offset = ReadU32(data, at + 8);
                    var length = ReadU32(data, at + 12);
                    // Offset is checked first, so data.Length - offset cannot go negative. A table
                    // may end exactly at the end of the file.
                    if (offset > data.Length || length > data.Length - offset)
                    {
                        error = "písmo je poškozené (tabulka mimo soubor)";
                        return false;
                    }

                    // The entry's checksum field at at + 4 is not read or verified.
                    tables[i] = new TableRecord(ReadU32(data, at), offset, length);
                }

                // head and cmap are always required. CFF-flavoured fonts also need CFF or CFF2,
                // and all others need both glyf and loca.
                if (!Has(tables, HeadTag) || !Has(tables, CmapTag)
                    || !(ReadU32(data, 0) == OpenTypeCffTag
                        ? Has(tables, TagOf("CFF ")) || Has(tables, TagOf("CFF2"))
                        : Has(tables, TagOf("glyf")) && Has(tables, TagOf("loca"))))
                {
                    error = "písmo je neúplné (chybí povinné tabulky)";
                    return false;
                }

                // A null result means the structure passed, and any other value is returned as the
                // error.
                var structural = SfntValidator.Validate(data);
                if (structural != null)
                {
                    error = structural;
                    return false;
                }

                (string? Family, string? Sub) names = ReadNames(data, Find(tables, NameTag));
                (int Weight, bool Italic) style = ReadStyle(data, Find(tables, Os2Tag), Find(tables, HeadTag));
                // Missing names fall back to "Font" and "Regular".
                font = new SfntFont(data, tables, names.Family ?? "Font", names.Sub ?? "Regular",
                    style.Weight, style.Italic);
                return true;
        }
    }

    /// <summary>Kopie písma s přepsaným jménem rodiny.</summary>
    public byte[] WithFamily(string family)
    {
        var subfamily = SubfamilyName.Length == 0 ? "Regular" : SubfamilyName;
        // Only the subfamily is filtered to ASCII letters and digits, so family "Report Sans" with
        // "Bold Italic" gives "Report Sans-BoldItalic".
        var ps = family + "-" + new string(subfamily.Where(char.IsAsciiLetterOrDigit).ToArray());
        // Name IDs 1, 2, 3, 4 and 6 are family, subfamily, unique identifier, full name and
        // PostScript name. The unique identifier reuses the PostScript string.
        var name = BuildNameTable([
            (1, family),
            (2, subfamily),
            (3, ps),
            (4, family + " " + subfamily),
            (6, ps),
        ]);

        var tables = new List<(uint Tag, byte[] Data)>(_tables.Length + 1);
        foreach (var table in _tables)
        {
            if (table.Tag == NameTag || SfntValidator.DroppedTables.Contains(table.Tag))
            {
                continue;
            }

            // TryParse already bounds-checked these offsets, so the int casts and the slice stay
            // inside _data.
            tables.Add((table.Tag, _data.AsSpan((int)table.Offset, (int)table.Length).ToArray()));
        }

        tables.Add((NameTag, name));
        // Directory entries must be in ascending tag order. Sorting the list keeps table data
        // order the same as directory order.
        tables.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        var count = tables.Count;
        // Each table is padded to a 4-byte boundary. The padding bytes stay zero because the array
        // is freshly allocated.
        var headerSize = 12 + 16 * count;
        var total = headerSize;
        foreach (var (_, data) in tables)
        {
            total += Align4(data.Length);
        }

        var sfnt = new byte[total];
        // The original sfnt version word is kept, so CFF and TrueType flavours stay as they were.
        WriteU32(sfnt, 0, ReadU32(_data, 0));
        WriteU16(sfnt, 4, count);
        // entrySelector is floor(log2(count)). For 13 tables it is 3, searchRange is 128 and
        // rangeShift is 208 - 128 = 80.
        var entrySelector = 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)count);
        var searchRange = (1 << entrySelector) * 16;
        WriteU16(sfnt, 6, searchRange);
        WriteU16(sfnt, 8, entrySelector);
        WriteU16(sfnt, 10, count * 16 - searchRange);

        var position = headerSize;
        var headEntry = -1;
        for (var i = 0; i < count; i++)
        {
            var (tag, data) = tables[i];
            data.CopyTo(sfnt, position);
            if (tag == HeadTag && data.Length >= 12)
            {
                headEntry = position;
                WriteU32(sfnt, position + 8, 0); // checkSumAdjustment se musí vynulovat před sumou celého souboru
            }

            var entry = 12 + 16 * i;
            WriteU32(sfnt, entry, tag);
            // The checksum covers the padded length, including the trailing zero bytes.
            WriteU32(sfnt, entry + 4, Checksum(sfnt.AsSpan(position, Align4(data.Length))));
            WriteU32(sfnt, entry + 8, (uint)position);
            WriteU32(sfnt, entry + 12, (uint)data.Length);
            position += Align4(data.Length);
        }

        if (headEntry >= 0)
        {
            // uint subtraction wraps, so the result is correct even when the file sum exceeds the
            // constant.
            WriteU32(sfnt, headEntry + 8, ChecksumMagic - Checksum(sfnt));
        }

        return sfnt;
    }

    // ---- name -------------------------------------------------------------------------

    private static byte[] BuildNameTable((int NameId, string Value)[] names)
    {
        // Strings are appended one after another, and each record's offset is relative to the
        // start of this storage block.
        var stored = new MemoryStream();
        var records = new List<(int NameId, int Offset, int Length)>(names.Length);
        foreach (var (id, value) in names)
        {
            var raw = Encoding.BigEndianUnicode.GetBytes(value);
            records.Add((id, (int)stored.Length, raw.Length));
            stored.Write(raw);
        }

        // The format 0 header is 6 bytes, plus 12 bytes per name record.
        var headerSize = 6 + 12 * records.Count;
        var table = new byte[headerSize + stored.Length];
        WriteU16(table, 0, 0);
        WriteU16(table, 2, records.Count);
        WriteU16(table, 4, headerSize);
        // Records are written in the order the caller passes them.
        for (var i = 0; i < records.Count; i++)
        {
            var at = 6 + 12 * i;
            WriteU16(table, at, 3);      // Windows
            WriteU16(table, at + 2, 1);  // Unicode BMP
            // Windows language ID for US English.
            WriteU16(table, at + 4, 0x0409);
            WriteU16(table, at + 6, records[i].NameId);
            WriteU16(table, at + 8, records[i].Length);
            WriteU16(table, at + 10, records[i].Offset);
        }

        // Storage follows the records directly, which matches the stringOffset written at byte 4.
        stored.ToArray().CopyTo(table, headerSize);
        return table;
    }

    /// <summary>Vybere jméno rodiny a podrodiny z tabulky name. Preferuje záznamy v UTF-16 (platforma 3).</summary>
    private static (string? Family, string? Subfamily) ReadNames(byte[] data, TableRecord? name)
    {
        // A table shorter than 6 bytes has no count or stringOffset, so both names are reported as
        // missing.
        if (name is not { Length: >= 6 } table)
        {
            return (null, null);
        }

        var span = data.AsSpan((int)table.Offset, (int)table.Length);
        var count = ReadU16(span, 2);
        var stringOffset = ReadU16(span, 4);

        // Podle ID se bere nejlepší z dostupných kódování: Windows před Unicode před Mac.
        var best = new Dictionary<int, (int Score, string Value)>();
        for (var i = 0; i < count; i++)
        {
            var r = 6 + 12 * i;
            // Parsing stops at the first record that runs past the table, and earlier results are
            // kept.
            if (r + 12 > span.Length)
            {
                break;
            }

            var platform = ReadU16(span, r);
            var language = ReadU16(span, r + 4);
            var id = ReadU16(span, r + 6);
            // IDs 1 and 2 are the legacy family and subfamily, and 16 and 17 are the typographic
            // ones. Platforms are 0 (Unicode), 1 (Macintosh) and 3 (Windows).
            if ((id is not (1 or 2 or 16 or 17)) ||
                platform is not (0 or 1 or 3))
            {
                continue;
            }

            var length = ReadU16(span, r + 8);
            var offset = stringOffset + ReadU16(span, r + 10);
            // Strings outside the table or of zero length are skipped.
            if (offset < 0 || offset + length > span.Length || length == 0)
            {
                continue;
            }

            var bytes = span.Slice(offset, length);
            string value;
            int score;
            switch (platform)
            {
                case 3:
                    value = Encoding.BigEndianUnicode.GetString(bytes);
                    // Scores rank Windows English 3, any other Windows language or the Unicode
                    // platform 2, and Mac language 0 decoded as Latin-1 1. Mac records in other
                    // languages are skipped, and the encoding ID is not checked.
                    score = language == 0x0409 ? 3 : 2;
                    break;
                case 0:
                    value = Encoding.BigEndianUnicode.GetString(bytes);
                    score = 2;
                    break;
                default:
                    if (language != 0)
                    {
                        continue;
                    }

                    value = Encoding.Latin1.GetString(bytes);
                    score = 1;
                    break;
            }

            value = value.Trim().Trim('\0');
            // Only a strictly higher score replaces an entry, so among equal scores the first
            // record wins.
            if (value.Length > 0 && (!best.TryGetValue(id, out var previous) || score > previous.Score))
            {
                best[id] = (score, value);
            }
        }

        return (
            Pick(16, 1),
            Pick(17, 2));

        // A typographic name (16 or 17) is preferred over the legacy one (1 or 2) whatever their
        // scores.
        string? Pick(int preferred, int fallback)
        {
            if (best.TryGetValue(preferred, out var value))
            {
                return value.Value;
            }

            return best.TryGetValue(fallback, out value) ? value.Value : null;
        }
    }

    private static (int Weight, bool Italic) ReadStyle(byte[] data, TableRecord? os2, TableRecord? head)
    {
        var weight = 0;
        var italic = false;
        var bold = false;
        // head macStyle sits at offset 44, with bit 0 for bold and bit 1 for italic.
        if (head is { Length: >= 46 } h)
        {
            var macStyle = ReadU16(data.AsSpan((int)h.Offset, (int)h.Length), 44);
            bold = (macStyle & 0x0001) != 0;
            italic = (macStyle & 0x0002) != 0;
        }

        // OS/2 usWeightClass is at offset 4 and fsSelection at 62. When OS/2 is present, its
        // italic flag replaces head's, while bold is combined from both.
        if (os2 is { Length: >= 64 } o)
        {
            var t = data.AsSpan((int)o.Offset, (int)o.Length);
            weight = ReadU16(t, 4);
            var selection = ReadU16(t, 62);
            italic = (selection & 0x0001) != 0 || (selection & 0x0200) != 0; // ITALIC nebo OBLIQUE
            bold = bold || (selection & 0x0020) != 0; // BOLD
        }

        // A weight outside 1–1000, including 0 when OS/2 is absent or short, becomes 700 if bold
        // and 400 otherwise. Bold is used only for this fallback.
        if (weight is < 1 or > 1000)
        {
            weight = bold ? 700 : 400;
        }

        return (weight, italic);
    }

    // ---- nízkoúrovňové utility ---------------------------------------------------------

    private static TableRecord? Find(TableRecord[] tables, uint tag)
    {
        // Returns the first record with the tag, or null when the tag is absent.
        foreach (var t in tables)
        {
            if (t.Tag == tag)
            {
                return t;
            }
        }

        return null;
    }

    private static uint TagOf(string tag) =>
        (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];

    /// <summary>
    /// Rounds up to a multiple of 4, so 5 gives 8 and 8 stays 8.
    /// </summary>
    private static int Align4(int length) => (length + 3) & ~3;

    /// <summary>
    /// Adds big-endian 32-bit words with unsigned wraparound, as the SFNT table checksum requires.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i, 4));
        }

        // The 1 to 3 trailing bytes become the high-order bytes of a final word, so bytes 01 02
        // add 0x01020000.
        if (i < data.Length) // nuly do celého slova
        {
            Span<byte> tail = stackalloc byte[4];
            data[i..].CopyTo(tail);
            sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
        }

        return sum;
    }

    /// <summary>
    /// Slice throws when fewer than four bytes remain past the offset.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));

    private static ushort ReadU16(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));

    private static void WriteU32(byte[] data, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset, 4), value);

    /// <summary>
    /// The value is truncated to 16 bits, and callers pass only counts and offsets that fit.
    /// </summary>
    private static void WriteU16(byte[] data, int offset, int value) =>
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset, 2), (ushort)value);

    /// <summary>
    /// Holds the tag, offset and length from one directory entry. The entry's checksum is not
    /// stored.
    /// </summary>
    private readonly record struct TableRecord(uint Tag, uint Offset, uint Length);
}

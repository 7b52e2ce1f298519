using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace NetReporter.Icons;

/// <summary>
/// The emoji pack wire format: a compact, deterministic archive of SVGs keyed by a stable codepoint
/// slug. Stream I/O only, with no file or process access.
/// </summary>
/// <remarks>
/// <para>
/// The byte stream (after the outer GZIP) is: a 5-byte magic/version tag (<c>NREP1</c>), an
/// <c>Int32</c> entry count, then per entry a <c>UInt16</c>-length-prefixed ASCII key and an
/// <c>Int32</c>-length-prefixed UTF-8 SVG body. Gzip supplies the compression.
/// </para>
/// </remarks>
public sealed class EmojiPack
{
    /// <summary>
    /// These bytes must open every decompressed pack. Changing them makes Load reject all existing
    /// packs.
    /// </summary>
    private static readonly byte[] Magic = "NREP1"u8.ToArray();

    private readonly byte[] _data;
    /// <summary>
    /// Each entry maps a key to the offset and length of its UTF-8 body inside _data. Bodies are
    /// decoded only on lookup.
    /// </summary>
    private readonly Dictionary<string, (int Offset, int Length)> _index;

    private EmojiPack(byte[] data, Dictionary<string, (int, int)> index)
    {
        _data = data;
        _index = index;
    }

    /// <summary>The number of emoji in the pack.</summary>
    public int Count => _index.Count;

    /// <summary>The pack's emoji keys.</summary>
    public IEnumerable<string> Keys => _index.Keys;

    /// <summary>Looks up the SVG body for a codepoint <see cref="EmojiKey"/>; <c>false</c> when absent.</summary>
    public bool TryGetSvg(string key, out string svg)
    {
        if (_index.TryGetValue(key, out (int Offset, int Length) entry))
        {
            svg = Encoding.UTF8.GetString(_data, entry.Offset, entry.Length);
            return true;
        }

        svg = string.Empty;
        return false;
    }

    /// <summary>
    /// Looks up an already-normalized key, retrying without U+FE0F selectors when serialization changed
    /// only the variation-selector evidence but not the emoji identity.
    /// </summary>
    public bool TryGetSvgForKey(string key, out string svg)
    {
        if (TryGetSvg(key, out svg))
        {
            return true;
        }

        // Every "fe0f" codepoint part is dropped, so "2764-fe0f" is retried as "2764".
        string withoutVs16 = string.Join('-', key.Split('-').Where(part => part != "fe0f"));
        // The retry happens only when something was actually removed, so a miss costs one extra
        // lookup at most.
        return withoutVs16 != key && TryGetSvg(withoutVs16, out svg);
    }

    /// <summary>Looks up an authored emoji directly, trying each of its key candidates in turn.</summary>
    public bool TryGetEmojiSvg(string emoji, out string svg)
    {
        foreach (string candidate in EmojiKey.Candidates(emoji))
        {
            if (TryGetSvg(candidate, out svg))
            {
                return true;
            }
        }

        svg = string.Empty;
        return false;
    }

    /// <summary>Writes an emoji pack to <paramref name="output"/> (left open).</summary>
    /// <param name="output">Destination stream; not closed.</param>
    /// <param name="entries">Key → SVG body pairs; written in ordinal key order for determinism.</param>
    public static void Write(Stream output, IEnumerable<KeyValuePair<string, string>> entries)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(entries);

        // Ordinal ordering makes the same entries always produce the same entry order. With
        // duplicate keys, both are written, and Load keeps the later one.
        List<KeyValuePair<string, string>> ordered = [.. entries.OrderBy(e => e.Key, StringComparer.Ordinal)];
        using GZipStream gzip = new(output, CompressionLevel.SmallestSize, leaveOpen: true);
        gzip.Write(Magic);
        Span<byte> intBuffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(intBuffer, ordered.Count);
        gzip.Write(intBuffer);
        foreach ((string key, string body) in ordered)
        {
            byte[] keyBytes = Encoding.ASCII.GetBytes(key);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            // The 4-byte buffer is reused for the 2-byte key length. Explicit little-endian keeps
            // packs readable on any machine byte order.
            BinaryPrimitives.WriteUInt16LittleEndian(intBuffer[..2], (ushort)keyBytes.Length);
            gzip.Write(intBuffer[..2]);
            gzip.Write(keyBytes);
            BinaryPrimitives.WriteInt32LittleEndian(intBuffer, bodyBytes.Length);
            gzip.Write(intBuffer);
            gzip.Write(bodyBytes);
        }
    }

    /// <summary>Loads an emoji pack from a stream.</summary>
    /// <exception cref="InvalidDataException">The stream is not a valid NetReporter emoji pack.</exception>
    public static EmojiPack Load(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        byte[] all;
        try
        {
            using GZipStream gzip = new(input, CompressionMode.Decompress, leaveOpen: true);
            using MemoryStream buffer = new();
            // The whole decompressed pack is kept in memory, and index offsets point into this
            // array.
            gzip.CopyTo(buffer);
            all = buffer.ToArray();
        }
        catch (InvalidDataException inner)
        {
            // Corrupt gzip data is rethrown as a pack error, with the original exception kept as
            // the inner one.
            throw new InvalidDataException("Soubor není platná sada emoji.", inner);
        }

        // The stream must hold at least the magic tag plus the Int32 entry count.
        if (all.Length < Magic.Length + 4 || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("Soubor není sada emoji nebo má nepodporovaný formát.");
        }

        int offset = Magic.Length;
        int count = BinaryPrimitives.ReadInt32LittleEndian(all.AsSpan(offset));
        offset += 4;
        // A negative count is rejected before it is used as the dictionary capacity.
        if (count < 0)
        {
            throw new InvalidDataException("Sada emoji je poškozená.");
        }

        Dictionary<string, (int Offset, int Length)> index = new(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            // Each bounds check comes before its read, so truncated data throws
            // InvalidDataException instead of an out-of-range error.
            if (offset + 2 > all.Length)
            {
                throw new InvalidDataException("Sada emoji je poškozená.");
            }

            ushort keyLength = BinaryPrimitives.ReadUInt16LittleEndian(all.AsSpan(offset));
            offset += 2;
            // This checks the key bytes and the following Int32 body length in one test.
            if (offset + keyLength + 4 > all.Length)
            {
                throw new InvalidDataException("Sada emoji je poškozená.");
            }

            string key = Encoding.ASCII.GetString(all, offset, keyLength);
            offset += keyLength;
            int bodyLength = BinaryPrimitives.ReadInt32LittleEndian(all.AsSpan(offset));
            offset += 4;
            if (bodyLength < 0 || offset + bodyLength > all.Length)
            {
                throw new InvalidDataException("Sada emoji je poškozená.");
            }

            // A repeated key overwrites the earlier entry, so the last occurrence wins.
            index[key] = (offset, bodyLength);
            offset += bodyLength;
        }

        return new EmojiPack(all, index);
    }
}

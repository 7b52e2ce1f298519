// Minimal image-type detection and dimension probing from file headers.
// Supports PNG, JPEG (baseline/progressive/arithmetic SOF marker search), GIF, BMP, and WebP (VP8X/VP8L/
// VP8).
//
// Image limit: maximum pixel budget (maximum width × height), passed in by the caller.
using System.Buffers.Binary;
using System.Globalization;

namespace NetReporter.Resources;

/// <summary>Minimal image-type detection and dimension probing for source bitmaps.</summary>
public static class ImageFileCheck
{
    /// <summary>Upper bound on JPEG segments scanned while hunting for the SOF marker of a corrupt file.</summary>
    private const int MaxJpegSegments = 4096;

    /// <summary>Header bytes large enough for the PNG, GIF and WebP signatures plus their size fields.</summary>
    private const int HeadLength = 32;

    /// <summary>Bitmap file format recognised from its signature.</summary>
    private enum Format
    {
        None,
        Png,
        Jpeg,
        Gif,
        WebP,
        Bmp,
    }

    /// <summary>PNG file signature (89 50 4E 47 0D 0A 1A 0A).</summary>
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Reads the pixel dimensions of a bitmap held in memory, or returns <c>false</c> when the data is not
    /// a supported bitmap or its dimensions cannot be determined.
    /// </summary>
    public static bool TryReadSize(byte[] data, out long width, out long height)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var stream = new MemoryStream(data, writable: false);
        return TryReadSize(stream, out width, out height);
    }

    /// <summary>
    /// Reads the pixel dimensions of a bitmap from a seekable stream. The stream is read from its
    /// beginning, so the size is always that of the complete file.
    /// </summary>
    public static bool TryReadSize(Stream stream, out long width, out long height)
    {
        ArgumentNullException.ThrowIfNull(stream);
        width = 0;
        height = 0;
        if (!stream.CanSeek)
        {
            return false;
        }
        // Rewind so the header read always starts at the signature, even if the caller has already
        // moved the stream.
        stream.Position = 0;

        Span<byte> head = stackalloc byte[HeadLength];
        // A file shorter than 32 bytes gives a short span instead of an exception, and each format
        // reader checks its own minimum length.
        int read = stream.ReadAtLeast(head, HeadLength, throwOnEndOfStream: false);
        head = head[..read];

        // JPEG is the only format whose size may lie beyond the first 32 bytes, so it alone gets
        // the stream instead of the header.
        Format format = Detect(head);
        bool ok = format switch
        {
            Format.Png => TryReadPng(head, out width, out height),
            Format.Gif => TryReadGif(head, out width, out height),
            Format.Bmp => TryReadBmp(head, out width, out height),
            Format.WebP => TryReadWebP(head, out width, out height),
            Format.Jpeg => TryReadJpeg(stream, out width, out height),
            _ => false,
        };
        // Zero sizes and sizes above int.MaxValue count as unreadable, so callers can cast either
        // value to int without checking again.
        if (ok && (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue))
        {
            ok = false;
        }
        // On any failure both outputs are 0, never a half-read size.
        if (!ok)
        {
            width = 0;
            height = 0;
        }
        return ok;
    }

    /// <summary>True when the leading bytes identify PNG, JPEG, GIF, BMP, or WebP.</summary>
    public static bool IsRaster(ReadOnlySpan<byte> head) => Detect(head) != Format.None;

    /// <summary>
    /// Checks whether a bitmap stays within the pixel budget. When the limit is exceeded,
    /// <paramref name="reason"/> receives a short description of the problem. Data that is not a supported
    /// bitmap is accepted.
    /// </summary>
    public static bool TryValidate(byte[] data, long maxPixels, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var stream = new MemoryStream(data, writable: false);
        return TryValidate(stream, maxPixels, out reason);
    }

    /// <summary>
    /// Checks whether a bitmap in the stream stays within the pixel budget.
    /// </summary>
    public static bool TryValidate(Stream stream, long maxPixels, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(stream);
        reason = null;
        if (!stream.CanSeek)
        {
            reason = "obrázek nelze zkontrolovat";
            return false;
        }
        stream.Position = 0;

        Span<byte> head = stackalloc byte[HeadLength];
        int read = stream.ReadAtLeast(head, HeadLength, throwOnEndOfStream: false);
        // Data that is not a recognised bitmap, such as SVG, passes; only bitmaps are held to the
        // pixel budget.
        if (!IsRaster(head[..read]))
        {
            return true;
        }
        // TryReadSize rewinds the stream itself, so the header bytes consumed above do not matter.
        if (!TryReadSize(stream, out long width, out long height))
        {
            reason = "rozměry obrázku nelze přečíst";
            return false;
        }
        // Both sides are at most int.MaxValue here, so the product fits in a long: (2^31 − 1)² ≈
        // 4.6e18, below long.MaxValue ≈ 9.2e18. A count equal to the limit passes.
        if (width * height > maxPixels)
        {
            reason = $"obrázek má {width} × {height} bodů ({FormatMegapixels(width * height)}), " +
                     $"povoleno je nejvýš {FormatMegapixels(maxPixels)}";
            return false;
        }
        return true;
    }

    /// <summary>Formats a pixel count in megapixels.</summary>
    public static string FormatMegapixels(long pixels)
    {
        double mpx = pixels / 1_000_000.0;
        // Examples: 12 345 678 px gives "12 Mpx", and 2 500 000 px gives "2,5 Mpx" with the
        // decimal comma used in the messages. Math.Round rounds halves to even, so 12.5 shows as
        // 12.
        string value = mpx >= 10
            ? Math.Round(mpx).ToString("0", CultureInfo.InvariantCulture)
            : mpx.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        return value + " Mpx";
    }

    /// <summary>Identifies the bitmap format from its leading signature bytes.</summary>
    private static Format Detect(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 8 && head[..8].SequenceEqual(PngSignature))
        {
            return Format.Png;
        }
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        {
            return Format.Jpeg;
        }
        if (head.Length >= 6 && (head[..6].SequenceEqual("GIF87a"u8) || head[..6].SequenceEqual("GIF89a"u8)))
        {
            return Format.Gif;
        }
        if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8))
        {
            return Format.WebP;
        }
        // Two letters alone are common at the start of text, so the four bytes at offset 6 must
        // also be zero.
        if (head.Length >= 14 && head[0] == (byte)'B' && head[1] == (byte)'M' &&
            head[6] == 0 && head[7] == 0 && head[8] == 0 && head[9] == 0)
        {
            return Format.Bmp;
        }
        return Format.None;
    }

    /// <summary>Reads width and height from the PNG IHDR chunk.</summary>
    private static bool TryReadPng(ReadOnlySpan<byte> head, out long width, out long height)
    {
        // 8 B signature, 4 B chunk length, 4 B "IHDR", then width and height.
        width = 0;
        height = 0;
        // If the first chunk is not a 13-byte IHDR, the file is rejected rather than searched
        // further.
        if (head.Length < 24 || BinaryPrimitives.ReadUInt32BigEndian(head[8..]) != 13 ||
            !head[12..16].SequenceEqual("IHDR"u8))
        {
            return false;
        }
        // Unsigned values up to 4 294 967 295 fit in the long outputs; TryReadSize rejects
        // anything above int.MaxValue.
        width = BinaryPrimitives.ReadUInt32BigEndian(head[16..]);
        height = BinaryPrimitives.ReadUInt32BigEndian(head[20..]);
        return true;
    }

    /// <summary>Reads the logical screen dimensions from the GIF header.</summary>
    private static bool TryReadGif(ReadOnlySpan<byte> head, out long width, out long height)
    {
        width = 0;
        height = 0;
        if (head.Length < 10)
        {
            return false;
        }
        width = BinaryPrimitives.ReadUInt16LittleEndian(head[6..]);
        height = BinaryPrimitives.ReadUInt16LittleEndian(head[8..]);
        return true;
    }

    /// <summary>Reads dimensions from the BMP core (OS/2) or info header; height may be negative (top-down).</summary>
    private static bool TryReadBmp(ReadOnlySpan<byte> head, out long width, out long height)
    {
        width = 0;
        height = 0;
        if (head.Length < 26)
        {
            return false;
        }
        uint dibSize = BinaryPrimitives.ReadUInt32LittleEndian(head[14..]);
        // A 12-byte header has 16-bit unsigned sizes. A header of 40 bytes or more has signed
        // 32-bit sizes. Sizes from 13 to 39 are rejected.
        if (dibSize == 12)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(head[18..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(head[20..]);
            return true;
        }
        if (dibSize < 40)
        {
            return false;
        }
        // Widening to long before Math.Abs avoids the OverflowException that
        // Math.Abs(int.MinValue) would throw.
        width = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(head[18..]));
        height = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(head[22..]));
        return true;
    }

    /// <summary>Reads dimensions from the first WebP chunk (VP8X, VP8L, or VP8).</summary>
    private static bool TryReadWebP(ReadOnlySpan<byte> head, out long width, out long height)
    {
        width = 0;
        height = 0;
        if (head.Length < 30)
        {
            return false;
        }
        ReadOnlySpan<byte> chunk = head[12..16];
        if (chunk.SequenceEqual("VP8X"u8))
        {
            // Both values are stored minus one as 24-bit little-endian numbers; for example, the
            // bytes FF 00 00 give 256.
            width = 1 + (head[24] | (head[25] << 8) | (head[26] << 16));
            height = 1 + (head[27] | (head[28] << 8) | (head[29] << 16));
            return true;
        }
        if (chunk.SequenceEqual("VP8L"u8))
        {
            // After the 0x2F signature byte, bits 0–13 hold width − 1 and bits 14–27 hold height −
            // 1, so 0x3FFF in the low bits gives a width of 16 384.
            if (head[20] != 0x2F)
            {
                return false;
            }
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(head[21..]);
            width = (bits & 0x3FFF) + 1;
            height = ((bits >> 14) & 0x3FFF) + 1;
            return true;
        }
        if (chunk.SequenceEqual("VP8 "u8))
        {
            // Lossy keyframe: frame tag, a 9D 01 2A sync code, then 14-bit width and height.
            if (head[23] != 0x9D || head[24] != 0x01 || head[25] != 0x2A)
            {
                return false;
            }
            // The top two bits of each 16-bit field are a scale code and are masked off. A result
            // of 0 is rejected by the caller.
            width = BinaryPrimitives.ReadUInt16LittleEndian(head[26..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(head[28..]) & 0x3FFF;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Walks JPEG marker segments from the start of the stream until a start-of-frame marker (any SOF
    /// variant) is found, and reads the dimensions from it.
    /// </summary>
    private static bool TryReadJpeg(Stream stream, out long width, out long height)
    {
        width = 0;
        height = 0;
        // Offset 2 is just past the FF D8 already matched by Detect.
        stream.Position = 2; // Skip the SOI marker.
        Span<byte> buffer = stackalloc byte[5];

        for (int segments = 0; segments < MaxJpegSegments; segments++)
        {
            int b = stream.ReadByte();
            while (b >= 0 && b != 0xFF)
            {
                b = stream.ReadByte();
            }
            if (b < 0)
            {
                return false;
            }
            // Repeated FF bytes are padding; the first byte that is not FF is the marker code.
            do
            {
                b = stream.ReadByte();
            }
            while (b == 0xFF);
            if (b < 0)
            {
                return false;
            }
            int marker = b;

            // Stand-alone markers carry no segment length.
            if (marker == 0x00 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
            {
                continue;
            }
            // After SOS, entropy-coded data follows, so segment walking cannot reach a frame
            // header.
            if (marker is 0xD9 or 0xDA)
            {
                return false; // EOI or SOS: no start-of-frame marker found.
            }

            if (stream.ReadAtLeast(buffer[..2], 2, throwOnEndOfStream: false) < 2)
            {
                return false;
            }
            ushort segmentLength = BinaryPrimitives.ReadUInt16BigEndian(buffer);
            // The length includes its own two bytes, so a value below 2 would make the skip below
            // move backwards.
            if (segmentLength < 2)
            {
                return false;
            }

            // C4, C8 and CC fall in the C0–CF range but are not frame headers.
            bool isStartOfFrame = marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC;
            if (isStartOfFrame)
            {
                // The frame header holds a 1-byte precision, then height, then width. A length of
                // at least 8 guarantees these 5 bytes belong to the segment.
                if (segmentLength < 8 || stream.ReadAtLeast(buffer, 5, throwOnEndOfStream: false) < 5)
                {
                    return false;
                }
                height = BinaryPrimitives.ReadUInt16BigEndian(buffer[1..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(buffer[3..]);
                return true;
            }

            // A segment that claims to run past the end of the file is treated as truncated rather
            // than skipped.
            if (stream.Position + segmentLength - 2 > stream.Length)
            {
                return false;
            }
            stream.Seek(segmentLength - 2, SeekOrigin.Current);
        }
        return false;
    }
}

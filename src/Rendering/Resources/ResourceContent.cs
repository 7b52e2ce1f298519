using System.Text;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// Detekce SVG a obsahu zdroje — sdílená všemi renderery.
/// </summary>
internal static class ResourceContent
{
    /// <summary>
    /// Any content type containing "svg" is accepted outright. Other types that are neither XML,
    /// text nor octet-stream are rejected without reading the bytes. A null or blank type always
    /// goes to the sniff.
    /// </summary>
    public static bool IsSvg(string? contentType, ReadOnlySpan<byte> data)
    {
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            if (contentType.Contains("svg", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // SVG často přijde jako text/xml, application/xml nebo application/octet-stream;
            // u těchto typů rozhodne krátký sniff obsahu níže.
            if (!contentType.Contains("xml", StringComparison.OrdinalIgnoreCase)
                && !contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                && !contentType.Contains("octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Only the first 1024 bytes are decoded, so the svg root must start within them. A leading
        // UTF-8 BOM is skipped first.
        var sample = data.Slice(0, Math.Min(data.Length, 1024));
        if (sample.Length >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
        {
            sample = sample.Slice(3);
        }

        // Leading whitespace is ignored. An XML declaration counts only when an svg tag follows it
        // inside the sample.
        var head = Encoding.UTF8.GetString(sample).TrimStart();
        return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
                && head.Contains("<svg", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Content type obrázku podle magic bytes. Null, když to není formát, který umíme rozpoznat.
    /// </summary>
    public static string? GuessImageContentType(ReadOnlySpan<byte> data)
    {
        // Only the leading signature bytes are checked. Data too short for a check skips it
        // instead of failing.
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            return "image/png";
        }

        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "image/jpeg";
        }

        if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
        {
            return "image/gif";
        }

        if (data.Length >= 12
            && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
            && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
        {
            return "image/webp";
        }

        // Anything without a known signature gets the same sniff as IsSvg with no content type.
        return IsSvg(null, data) ? "image/svg+xml" : null;
    }

    /// <summary>
    /// Dekóduje bajty jako UTF-8 (BOM vynechán) — pro SVG embed v HTML šabloně.
    /// </summary>
    public static string ReadSvgText(byte[] data)
    {
        // A UTF-16 or UTF-32 BOM switches the decoding. Without a BOM the bytes are read as UTF-8.
        using var stream = new MemoryStream(data);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}

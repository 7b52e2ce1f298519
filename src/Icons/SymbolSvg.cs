namespace NetReporter.Icons;

using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Builds an SVG document from the catalog glyph (embedded as a data URI in reports),
/// and parses an optional color (#RRGGBB / #AARRGGBB / #RGB / #ARGB or a color name).
/// Primary layers are at full opacity, secondary at 40 %; a color with an alpha channel lowers the opacity
/// of the whole glyph.
/// </summary>
internal static partial class SymbolSvg
{
    private const double SecondaryOpacity = 0.4;
    private const string DefaultColor = "#000000";

    /// <summary>SVG document for a glyph, colored <paramref name="color"/> (null = black).</summary>
    public static string BuildIcon(IconShape shape, string? color)
    {
        (var fill, var alpha) = ParseColor(color);
        // Invariant culture keeps '.' as the decimal separator in SVG numbers. "0.###" rounds to
        // three places and drops trailing zeros: 24.0 becomes "24" and 0.4 becomes "0.4".
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        _ = sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
              .Append(shape.Width.ToString("0.###", inv)).Append(' ')
              .Append(shape.Height.ToString("0.###", inv)).Append("\">");
        foreach (var p in shape.Paths)
        {
            // Channel alpha and layer opacity multiply: alpha 0.5 on a secondary path gives 0.2.
            var opacity = alpha * (p.Secondary ? SecondaryOpacity : 1.0);
            _ = sb.Append("<path fill=\"").Append(fill).Append('"');
            // The attribute is written only below full opacity, so an opaque primary path carries
            // fill alone.
            if (opacity < 1.0)
            {
                _ = sb.Append(" fill-opacity=\"").Append(opacity.ToString("0.###", inv)).Append('"');
            }
            _ = sb.Append(" d=\"").Append(p.D).Append("\"/>");
        }
        _ = sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Normalizes a color to an upper-case <c>#RRGGBB</c> or <c>#RGB</c> plus an opacity:
    /// 4-digit <c>#ARGB</c> takes the first digit as the alpha, 8-digit <c>#AARRGGBB</c>
    /// takes the first two digits as the alpha (parsing is culture-invariant);
    /// letter-only color names are returned in lower case.
    /// A missing, empty, or unparseable color falls back to black.
    /// </summary>
    public static (string Fill, double Alpha) ParseColor(string? color)
    {
        var text = color?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return (DefaultColor, 1.0);
        }
        var hex = text.StartsWith('#') ? text[1..] : text;
        // The hex test runs before the name test, and '#' is optional. A letter-only name of
        // length 3, 4, 6 or 8 made only of a–f (for example "beef") is therefore read as hex, not
        // as a name.
        if (hex.Length is 3 or 4 or 6 or 8 && hex.All(System.Uri.IsHexDigit))
        {
            // Multiplying by 17 widens one hex digit to a full byte: F gives 255 and 8 gives 136,
            // so "#8F00" has alpha 136/255 ≈ 0.533.
            static int Nibble(char digit) => int.Parse(digit.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture) * 17;
            return hex.Length switch
            {
                3 => ("#" + hex.ToUpperInvariant(), 1.0),
                4 => ("#" + hex[1..].ToUpperInvariant(), Nibble(hex[0]) / 255.0),
                6 => ("#" + hex.ToUpperInvariant(), 1.0),
                _ => ("#" + hex[2..].ToUpperInvariant(), int.Parse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0),
            };
        }
        if (NamedColorRegex().IsMatch(text))
        {
            return (text.ToLowerInvariant(), 1.0);
        }
        return (DefaultColor, 1.0);
    }

    /// <summary>Data URI for the SVG.</summary>
    public static string ToDataUri(string svg)
        => "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));

    // Color names: letters only.
    [GeneratedRegex("^[A-Za-z]{3,30}$", RegexOptions.CultureInvariant)]
    private static partial Regex NamedColorRegex();
}

/*
 * Rewrites hex color strings into CSS form, reading four- and eight-digit values with alpha first:
 * Normalize checks and splits the digits, Nibble and HexByte turn them into 0–255 channels, and
 * Rgba emits either an opaque #hex or an rgba() call.
 */
using System;
using System.Globalization;
using System.Linq;

namespace NetReporter.Rendering.Html;

internal static class CssColor
{
    public static string Normalize(string color)
    {
        // Doubles one hex digit into a byte, so 'F' gives 15*17 = 255 and '8' gives 136.
        static int Nibble(char digit) => int.Parse(digit.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture) * 17;

        if (string.IsNullOrWhiteSpace(color))
        {
            return color;
        }

        var trimmed = color.Trim();
        var hex = trimmed.StartsWith('#') ? trimmed[1..] : trimmed;
        // Anything other than 3, 4, 6 or 8 hex digits comes back trimmed but otherwise unchanged.
        if (hex.Length is not (3 or 4 or 6 or 8) || !hex.All(Uri.IsHexDigit))
        {
            return trimmed;
        }

        return hex.Length switch
        {
            3 => "#" + hex,
            4 => Rgba(Nibble(hex[0]), Nibble(hex[1]), Nibble(hex[2]), Nibble(hex[3]), hex[1..]),
            6 => "#" + hex,
            8 => Rgba(HexByte(hex, 0), HexByte(hex, 2), HexByte(hex, 4), HexByte(hex, 6), hex[2..]),
            _ => "#" + hex
        };
    }

    internal static int HexByte(string source, int start) =>
        int.Parse(source.AsSpan(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    internal static string Rgba(int alpha, int red, int green, int blue, string opaqueHex)
    {
        // Full alpha keeps only the color digits, so "FF00FF00" becomes "#00FF00".
        if (alpha == 255)
        {
            return "#" + opaqueHex;
        }

        // An alpha of 128 gives 0.502, so "#8000FF00" becomes rgba(0,255,0,0.502).
        var alphaText = Math.Round(alpha / 255d, 3).ToString("0.###", CultureInfo.InvariantCulture);
        return $"rgba({red},{green},{blue},{alphaText})";
    }
}

using System.Globalization;
using OxyPlot;

namespace NetReporter.Rendering.Charts;

/// <summary>Chart colors: hex strings with a leading <c>#</c> as OxyPlot colors.</summary>
internal static class ChartColors
{
    /// <summary>Reads <c>#RGB</c>, <c>#RRGGBB</c> or <c>#AARRGGBB</c>; anything else gives false.</summary>
    internal static bool TryParse(string? value, out OxyColor color)
    {
        color = OxyColors.Undefined;
        var hex = value?.Trim();
        if (hex is not { Length: 4 or 7 or 9 } || hex[0] != '#'
            || !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            return false;

        if (hex.Length == 4)
        {
            // Each digit is doubled: #abc is #aabbcc.
            color = OxyColor.FromRgb((byte)(((v >> 8) & 0xF) * 17), (byte)(((v >> 4) & 0xF) * 17), (byte)((v & 0xF) * 17));
            return true;
        }

        color = OxyColor.FromUInt32(hex.Length == 7 ? 0xFF000000 | v : v);
        return true;
    }
}

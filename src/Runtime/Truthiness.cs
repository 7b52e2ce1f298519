using System.Globalization;

namespace NetReporter.Runtime;

/// <summary>
/// Decides whether a rendered value counts as true. Anything not listed as false, not an empty
/// collection and not zero is true.
/// </summary>
internal static class Truthiness
{
    // Texty, které znamenají false.
    private static readonly HashSet<string> FalseWords = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "false", "ne", "no", "n", "off", "null",
    };

    /// <summary>
    /// Null or blank input is false. The current culture is tried before the invariant one, so
    /// "1,5" is 1.5 under a comma-decimal culture.
    /// </summary>
    public static bool IsTruthy(string value, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var s = value.Trim();
        if (FalseWords.Contains(s))
        {
            return false;
        }

        // Prázdná kolekce ([] nebo {}) je false.
        if (IsEmptyCollection(s))
        {
            return false;
        }

        // Číslo se čte podle kultury, jinak invariantně; nula je false, text, který není číslo, je true.
        const NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
        // Text that fails both parses is true: "abc" gives true, "0.0" and "-0" give false.
        return (!decimal.TryParse(s, styles, culture, out var n)
            && !decimal.TryParse(s, styles, CultureInfo.InvariantCulture, out n))
            || n != 0m;
    }

    // Text v hranatých nebo složených závorkách, uvnitř jen mezery.
    private static bool IsEmptyCollection(string text)
    {
        // Both brackets are required, so a lone "[" is ordinary text and counts as true.
        if (text.Length < 2)
        {
            return false;
        }

        var closes = (text[0] == '[' && text[^1] == ']') || (text[0] == '{' && text[^1] == '}');
        return closes && string.IsNullOrWhiteSpace(text[1..^1]);
    }
}

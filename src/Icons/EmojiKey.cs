using System.Globalization;
using System.Text;

namespace NetReporter.Icons;

/// <summary>
/// The stable key of an emoji in codepoint form: lowercase hex codepoints joined by <c>-</c>, with the
/// variation-selector-16 (U+FE0F) presentation evidence dropped unless the sequence is a ZWJ sequence,
/// so the same emoji authored with and without the selector keys the same.
/// </summary>
public static class EmojiKey
{
    private const int ZeroWidthJoiner = 0x200D;
    private const int VariationSelector16 = 0xFE0F;

    /// <summary>
    /// Normalizes a codepoint slug: lowercase, codepoints separated by <c>-</c>, U+FE0F removed unless
    /// the sequence contains a ZWJ (U+200D). Empty input yields an empty key.
    /// </summary>
    public static string FromText(string emoji)
    {
        List<int> points = CodePoints(emoji);
        return points.Count == 0
            ? string.Empty
            : Join(points.Contains(ZeroWidthJoiner) ? points : points.Where(p => p != VariationSelector16));
    }

    /// <summary>
    /// The key candidates for an authored emoji, preferred first: the normalized key, then the full
    /// codepoint form, then the form without any U+FE0F. Duplicates collapse.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string emoji)
    {
        List<int> points = CodePoints(emoji);
        if (points.Count == 0)
        {
            return [];
        }

        // Without a ZWJ, the first and third forms match. With a ZWJ, the first and second match.
        // So there are at most two distinct candidates.
        List<string> candidates =
        [
            Join(points.Contains(ZeroWidthJoiner) ? points : points.Where(p => p != VariationSelector16)),
            Join(points),
            Join(points.Where(p => p != VariationSelector16)),
        ];
        return [.. candidates.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Whether <paramref name="text"/> is a single visible emoji grapheme. ZWJ/skin-tone sequences are
    /// counted as one grapheme; multiple emoji strings are intentionally not valid icon names.
    /// </summary>
    public static bool IsSingleGrapheme(string? text)
    {
        string? value = text?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Text elements follow .NET's grapheme rules, so a ZWJ or skin-tone sequence counts as one
        // element.
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(value);
        if (!elements.MoveNext())
        {
            return false;
        }

        return !elements.MoveNext();
    }

    private static List<int> CodePoints(string emoji)
    {
        List<int> points = [];
        string? trimmed = emoji?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return points;
        }

        // A surrogate pair becomes one codepoint. An ill-formed sequence yields U+FFFD.
        foreach (System.Text.Rune rune in trimmed.EnumerateRunes())
        {
            points.Add(rune.Value);
        }

        return points;
    }

    private static string Join(IEnumerable<int> points)
    {
        StringBuilder builder = new();
        foreach (int point in points)
        {
            if (builder.Length > 0)
            {
                builder.Append('-');
            }

            // Hex is lowercase and not zero-padded, so U+00A9 keys as "a9".
            builder.Append(point.ToString("x", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }
}

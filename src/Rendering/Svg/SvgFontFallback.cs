using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NetReporter.Rendering.Svg;

/// <summary>
/// Extends the font-family declarations of an SVG document with fallbacks.
/// <para/>
/// A host that lacks a declared face would otherwise fall back to an arbitrary default face.
/// Every family an author wrote is kept. A metric-compatible substitute for each known
/// proprietary family is appended after it, and a generic family comes last. Where the
/// author's face is present it renders unchanged, because a named family always beats the
/// ones that follow it.
/// </summary>
internal static class SvgFontFallback
{
    /// <summary>
    /// Matches a <c>font-family="…"</c> attribute and captures its value.
    /// </summary>
    private static readonly Regex FontFamilyAttrRegex =
        new(@"\bfont-family=""(?<v>[^""]*)""", RegexOptions.Compiled);

    /// <summary>
    /// Generic family names. A list that already names one of them is left unchanged.
    /// </summary>
    private static readonly HashSet<string> GenericFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "serif", "sans-serif", "monospace", "cursive", "fantasy",
        "system-ui", "ui-serif", "ui-sans-serif", "ui-monospace", "ui-rounded", "math", "emoji", "fangsong"
    };

    // Metric-compatible open substitutes for common proprietary families, in the order they
    // are appended.
    private static readonly Dictionary<string, string[]> CompatibleFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Calibri"] = new[] { "Carlito" },
        ["Cambria"] = new[] { "Caladea" },
        ["Arial"] = new[] { "Liberation Sans", "Arimo" },
        ["Helvetica"] = new[] { "Liberation Sans", "Arimo" },
        ["Times New Roman"] = new[] { "Liberation Serif", "Tinos" },
        ["Times"] = new[] { "Liberation Serif", "Tinos" },
        ["Courier New"] = new[] { "Liberation Mono", "Cousine" },
        ["Courier"] = new[] { "Liberation Mono", "Cousine" }
    };

    /// <summary>
    /// Families whose generic class is serif. Matching is by the whole name only, so a family
    /// does not become serif just because its name contains a word of that class.
    /// </summary>
    private static readonly HashSet<string> SerifFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Times New Roman", "Times", "Georgia", "Cambria", "Caladea", "Garamond",
        "Book Antiqua", "Palatino", "Palatino Linotype", "Constantia",
        "Liberation Serif", "Tinos", "Noto Serif", "DejaVu Serif", "PT Serif",
        "Merriweather", "Source Serif Pro", "Libre Baskerville"
    };

    /// <summary>
    /// Matched by the whole name only, like the serif families, so a name that merely contains
    /// "Mono" falls through to sans-serif.
    /// </summary>
    private static readonly HashSet<string> MonospaceFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Consolas", "Courier New", "Courier", "Lucida Console", "Cascadia Code", "Cascadia Mono",
        "Liberation Mono", "Cousine", "DejaVu Sans Mono", "Noto Sans Mono", "Source Code Pro",
        "Roboto Mono", "JetBrains Mono", "Fira Code", "Fira Mono", "Menlo", "Monaco", "Ubuntu Mono"
    };

    /// <summary>
    /// Rewrites every <c>font-family="…"</c> attribute to the original list followed by its
    /// substitutes and a generic family.
    /// </summary>
    /// <remarks>
    /// The original declaration stays first, so a host that has the author's own face sees no
    /// change at all.
    /// </remarks>
    public static string Apply(string svg)
    {
        // Only double-quoted attributes match, so a single-quoted font-family passes through
        // unchanged.
        return FontFamilyAttrRegex.Replace(svg, m => "font-family=\"" + ExtendFamilyList(m.Groups["v"].Value) + "\"");
    }

    /// <summary>
    /// The family list with its fallback chain appended. Kept apart from the attribute
    /// rewriting so the chain can be asserted on directly, without building an SVG around it.
    /// </summary>
    internal static string ExtendFamilyList(string value)
    {
        // Empty entries are dropped, so "Arial,,Georgia" yields two families. Entries keep their
        // original quotes, and the output is re-joined with ", ".
        var original = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // Quotes are presentation, so "Times New Roman" and Times New Roman are the
        // same request.
        var requested = original.Select(Unquote).ToList();

        // An empty list, or one that already names a generic family, is returned verbatim. This
        // also makes a second pass a no-op, because the first pass always ends the list with a
        // generic family.
        if (requested.Count == 0 || requested.Any(GenericFamilies.Contains))
        {
            return value;
        }

        // Seeded with the author's families, so a substitute the author already named is not
        // repeated. For example, "Arial, Helvetica" gains Liberation Sans and Arimo once, not
        // twice.
        var seen = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);

        foreach (var family in requested)
        {
            if (CompatibleFamilies.TryGetValue(family, out var compatible))
            {
                foreach (var substitute in compatible)
                {
                    if (seen.Add(substitute))
                    {
                        original.Add(substitute);
                    }
                }
            }
        }

        // The generic class follows the first family only. For example, "Consolas, Arial" gets
        // Liberation Sans and Arimo, then ends with monospace.
        original.Add(GetGenericFamily(requested[0]));
        return string.Join(", ", original);
    }

    /// <summary>
    /// The generic class of a family, decided by its exact name. A family that is neither a
    /// known monospace nor a known serif family is treated as sans-serif.
    /// </summary>
    private static string GetGenericFamily(string family)
    {
        return MonospaceFamilies.Contains(family) ? "monospace"
            : SerifFamilies.Contains(family) ? "serif"
            : "sans-serif";
    }

    private static string Unquote(string family)
    {
        // Only a matching pair of quotes is stripped. A lone quote character or "'Arial" is kept
        // as written.
        return family.Length >= 2
            && (family[0] == '\'' || family[0] == '"')
            && family[^1] == family[0]
                ? family[1..^1]
                : family;
    }
}

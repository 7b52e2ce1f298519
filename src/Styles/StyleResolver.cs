/*
 * Works out the final style for template nodes and table parts. Each starts from the "base" style,
 * layers named styles and then inline style through StyleMerger, and passes the result through
 * EnsureBorderPadding. ApplyPalette then swaps palette color names and font-family aliases for
 * their mapped values. Results for whole nodes are cached under a string key built from the node's
 * type, its known style names and every inline property. Table cell overlays are cached under a
 * tuple key. Other table parts are rebuilt on each call. Paragraph spans start from their
 * paragraph's cached result.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using NetReporter.Template.Ast;

namespace NetReporter.Styles;

public sealed partial class StyleResolver : IStyleResolver
{
    private static readonly decimal DefaultBorderPaddingMm = 1m;

    /// <summary>
    /// Keeps the caller's own key comparer, so the "base" lookup in the constructor may be
    /// case-sensitive, while named lookups go through _rawStyles.
    /// </summary>
    private readonly IReadOnlyDictionary<string, StyleNode> _styles;
    /// <summary>
    /// The "base" style, already padded and palette-resolved. Every resolve method starts from it.
    /// </summary>
    private readonly ResolvedStyle _base;
    private readonly IReadOnlyDictionary<string, string> _palette;
    private readonly IReadOnlyDictionary<string, string>? _fontFamilies;
    /// <summary>
    /// Case-insensitive copy of _styles. If the source holds keys that differ only by case, the one
    /// enumerated last wins.
    /// </summary>
    private readonly Dictionary<string, StyleNode> _rawStyles;
    /// <summary>
    /// Concurrent callers can both miss, compute and store the same key. The indexer write means
    /// the last store wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResolvedStyle> _nodeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Tuple members are compared with their default equality. An unknown style name is stored as
    /// null, so it shares an entry with passing no name.
    /// </summary>
    private readonly ConcurrentDictionary<(ResolvedStyle Base, string? RowRef, string? CellRef, StyleNode? CellStyle), ResolvedStyle> _tableCellOverlayCache = new();

    public StyleResolver(
        IReadOnlyDictionary<string, StyleNode>? styles,
        IReadOnlyDictionary<string, string>? palette = null,
        IReadOnlyDictionary<string, string>? fontFamilies = null)
    {
        // An empty map is stored as null, which lets ResolveFont and ResolveFontFallbacks skip
        // their lookups entirely.
        _fontFamilies = fontFamilies is { Count: > 0 }
            ? new Dictionary<string, string>(fontFamilies, StringComparer.OrdinalIgnoreCase)
            : null;
        _styles = styles ?? new Dictionary<string, StyleNode>();
        _palette = palette == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(palette, StringComparer.OrdinalIgnoreCase);
        // When no "base" entry exists, styleNode stays null and FromStyleNode receives null.
        _styles.TryGetValue("base", out var styleNode);
        _base = ApplyPalette(EnsureBorderPadding(StyleMerger.FromStyleNode(styleNode)));
        _rawStyles = new Dictionary<string, StyleNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in _styles)
        {
            _rawStyles[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Layers styles in this order: base, then StyleRef, then each name in the Styles list of a
    /// TextNode or HttpLinkNode, then the inline Style. Later layers are merged on top of earlier
    /// ones, and palette resolution runs last.
    /// </summary>
    public ResolvedStyle ResolveForNode(Node node)
    {
        var cacheKey = BuildCacheKey(node);
        if (_nodeCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(node.StyleRef))
        {
            resolved = ApplyNamedStyle(resolved, node.StyleRef!);
        }

        // Only these two node types carry a Styles list. Blank entries are skipped, matching
        // AppendNamedStyleKey, which also leaves them out of the cache key.
        if (node is TextNode textNode && textNode.Styles is { Count: > 0 })
        {
            foreach (var styleName in textNode.Styles)
            {
                if (!string.IsNullOrWhiteSpace(styleName))
                {
                    resolved = ApplyNamedStyle(resolved, styleName);
                }
            }
        }
        else if (node is HttpLinkNode linkNode && linkNode.Styles is { Count: > 0 })
        {
            foreach (var styleName in linkNode.Styles)
            {
                if (!string.IsNullOrWhiteSpace(styleName))
                {
                    resolved = ApplyNamedStyle(resolved, styleName);
                }
            }
        }

        resolved = StyleMerger.Merge(resolved, node.Style);
        // Palette and font aliases are resolved once, after all layers are merged, so a named or
        // inline style may give a palette name as its color.
        resolved = ApplyPalette(EnsureBorderPadding(resolved));
        _nodeCache[cacheKey] = resolved;
        return resolved;
    }

    /// <summary>
    /// Table header, cell, summary and group results are not cached. Each call merges the named
    /// styles again.
    /// </summary>
    public ResolvedStyle ResolveForTableHeader(TableNode table)
    {
        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(table.HeaderStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.HeaderStyleRef!);
        }

        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    public ResolvedStyle ResolveForTableCell(TableNode table)
    {
        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(table.CellStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.CellStyleRef!);
        }

        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    /// <summary>
    /// The table's cell style is layered first and the total-summary style on top, so the summary
    /// inherits whatever it does not override.
    /// </summary>
    public ResolvedStyle ResolveForTableTotalSummary(TableNode table)
    {
        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(table.CellStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.CellStyleRef!);
        }

        if (!string.IsNullOrWhiteSpace(table.TotalSummaryStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.TotalSummaryStyleRef!);
        }

        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    /// <summary>
    /// Layers the table's cell style and then the group's header style on top.
    /// </summary>
    public ResolvedStyle ResolveForTableGroupHeader(TableNode table, TableGroupNode group)
    {
        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(table.CellStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.CellStyleRef!);
        }

        if (!string.IsNullOrWhiteSpace(group.HeaderStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, group.HeaderStyleRef!);
        }

        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    public ResolvedStyle ResolveForTableGroupSummary(TableNode table, TableGroupNode group)
    {
        var resolved = _base;
        if (!string.IsNullOrWhiteSpace(table.CellStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, table.CellStyleRef!);
        }

        if (!string.IsNullOrWhiteSpace(group.SummaryStyleRef))
        {
            resolved = ApplyNamedStyle(resolved, group.SummaryStyleRef!);
        }

        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    /// <summary>
    /// Blank input is returned as is. A name missing from the case-insensitive palette passes
    /// through unchanged. For example, "#ff0000" stays "#ff0000", while "Primary" becomes the value
    /// stored under "primary".
    /// </summary>
    public string? ResolveColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return color;
        }

        return _palette.TryGetValue(color, out var resolved)
            ? resolved
            : color;
    }

    /// <summary>
    /// An unknown or blank name returns the input style untouched, so a misspelled reference
    /// silently adds nothing.
    /// </summary>
    private ResolvedStyle ApplyNamedStyle(ResolvedStyle style, string name)
    {
        var styleNode = GetRawStyle(name);

        if (styleNode == null)
        {
            return style;
        }

        return EnsureBorderPadding(StyleMerger.Merge(style, styleNode));
    }

    private StyleNode? GetRawStyle(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Names are trimmed before lookup, so " header " finds "header".
        return _rawStyles.TryGetValue(name.Trim(), out var styleNode)
            ? styleNode
            : null;
    }

    /// <summary>
    /// Two nodes that map to the same key receive the same cached ResolvedStyle, so every input
    /// that affects ResolveForNode must appear in this key.
    /// </summary>
    private string BuildCacheKey(Node node)
    {
        var style = node.Style;
        // Numbers are formatted with the invariant culture, so the key does not change with the
        // thread's culture. A missing value becomes an empty field between '|' separators, which
        // keeps each property in a fixed position.
        var inlineKey = style == null
            ? ""
            : string.Join(
                '|',
                style.Font ?? "",
                style.FontFallbacks == null ? "" : string.Join(',', style.FontFallbacks),
                style.FontSize?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.FontWeight ?? "",
                style.Bold?.ToString() ?? "",
                style.Italic?.ToString() ?? "",
                style.Underline?.ToString() ?? "",
                style.Overline?.ToString() ?? "",
                style.Strikethrough?.ToString() ?? "",
                style.DecorationStyle ?? "",
                style.DecorationColor ?? "",
                style.DecorationThickness?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.Color ?? "",
                style.Background ?? "",
                style.Align ?? "",
                style.AlignVertical ?? "",
                style.SelfAlign ?? "",
                style.SelfAlignVertical ?? "",
                style.LineHeight?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.LetterSpacing?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.WordSpacing?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.RotateDeg?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.Subscript?.ToString() ?? "",
                style.Superscript?.ToString() ?? "",
                style.FontFeatures == null ? "" : string.Join(',', style.FontFeatures),
                style.PaddingMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.PaddingTopMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.PaddingRightMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.PaddingBottomMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.PaddingLeftMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.MarginMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.MarginTopMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.MarginRightMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.MarginBottomMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.MarginLeftMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                AppendBorder(style.Border),
                AppendBorder(style.BorderTop),
                AppendBorder(style.BorderRight),
                AppendBorder(style.BorderBottom),
                AppendBorder(style.BorderLeft),
                style.BorderRadiusMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.Shadow == null
                    ? ""
                    : string.Join(
                        ',',
                        style.Shadow.Color ?? "",
                        style.Shadow.Blur?.ToString(CultureInfo.InvariantCulture) ?? "",
                        style.Shadow.Spread?.ToString(CultureInfo.InvariantCulture) ?? "",
                        style.Shadow.OffsetX?.ToString(CultureInfo.InvariantCulture) ?? "",
                        style.Shadow.OffsetY?.ToString(CultureInfo.InvariantCulture) ?? ""),
                style.Opacity?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.ImageFit ?? "",
                style.ImageAlign ?? "",
                style.CellPaddingMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.CellPaddingTopMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.CellPaddingRightMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.CellPaddingBottomMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.CellPaddingLeftMm?.ToString(CultureInfo.InvariantCulture) ?? "",
                style.CellVerticalAlign ?? "",
                style.RowMinHeightMm?.ToString(CultureInfo.InvariantCulture) ?? "");

        var sb = new StringBuilder();
        // Produces a key such as "Text||ref:7:heading||tstyles:4:bold||inline:" for a node with
        // StyleRef " heading ", Styles ["bold","nope"] and no inline style. Here "nope" is not a
        // known style.
        sb.Append(node.Type).Append("||ref:");
        AppendNamedStyleKey(sb, node.StyleRef);
        sb.Append("||tstyles:");
        if (node is TextNode textNode && textNode.Styles is { Count: > 0 })
        {
            foreach (var styleName in textNode.Styles)
            {
                AppendNamedStyleKey(sb, styleName);
            }
        }
        else if (node is HttpLinkNode linkNode && linkNode.Styles is { Count: > 0 })
        {
            foreach (var styleName in linkNode.Styles)
            {
                AppendNamedStyleKey(sb, styleName);
            }
        }

        sb.Append("||inline:").Append(inlineKey);
        return sb.ToString();
    }

    /// <summary>
    /// The length prefix keeps concatenated names distinct. For example, "ab" followed by "c" gives
    /// "2:ab1:c", while "a" followed by "bc" gives "1:a2:bc". Unknown names are left out because
    /// ApplyNamedStyle ignores them too. Names keep their written case, so "Bold" and "bold"
    /// produce separate entries that resolve the same way.
    /// </summary>
    private void AppendNamedStyleKey(StringBuilder key, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var trimmedName = name.Trim();
        if (!_rawStyles.ContainsKey(trimmedName))
        {
            return;
        }

        key.Append(trimmedName.Length).Append(':').Append(trimmedName);
    }

    /// <summary>
    /// Starts from the paragraph's own cached result. The span's named style and then its inline
    /// style are layered on top.
    /// </summary>
    public ResolvedStyle ResolveForParagraphSpan(ParagraphNode paragraph, ParagraphSpanNode span)
    {
        var resolved = ResolveForNode(paragraph);
        if (!string.IsNullOrWhiteSpace(span.StyleRef))
        {
            resolved = ApplyNamedStyle(resolved, span.StyleRef!);
        }

        resolved = StyleMerger.Merge(resolved, span.Style);
        return ApplyPalette(EnsureBorderPadding(resolved));
    }

    /// <summary>
    /// Adds row and cell styling on top of an already resolved cell style. The layer order is row
    /// style, then named cell style, then the inline cell style.
    /// </summary>
    public ResolvedStyle ResolveTableCellOverlay(
        ResolvedStyle baseStyle,
        string? rowStyleRef,
        string? cellStyleRef,
        StyleNode? cellStyle)
    {
        // With nothing to add, baseStyle is returned as is, without merging or palette resolution,
        // and nothing is cached.
        if (string.IsNullOrWhiteSpace(rowStyleRef)
            && string.IsNullOrWhiteSpace(cellStyleRef)
            && cellStyle == null)
        {
            return baseStyle;
        }

        var rowStyle = GetRawStyle(rowStyleRef);
        var namedCellStyle = GetRawStyle(cellStyleRef);
        var cacheKey = (
            baseStyle,
            rowStyle == null ? null : rowStyleRef,
            namedCellStyle == null ? null : cellStyleRef,
            cellStyle);
        if (_tableCellOverlayCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var resolved = StyleMerger.Merge(baseStyle, rowStyle);
        resolved = StyleMerger.Merge(resolved, namedCellStyle);
        resolved = StyleMerger.Merge(resolved, cellStyle);
        resolved = ApplyPalette(EnsureBorderPadding(resolved));
        _tableCellOverlayCache[cacheKey] = resolved;
        return resolved;
    }

    /// <summary>
    /// Maps color fields, the color of each border side, the shadow color, the font and the font
    /// fallbacks. All other properties are copied unchanged by the with expression.
    /// </summary>
    private ResolvedStyle ApplyPalette(ResolvedStyle style)
    {
        var border = ResolveBorderColor(style.Border);
        var borderTop = ResolveBorderColor(style.BorderTop);
        var borderRight = ResolveBorderColor(style.BorderRight);
        var borderBottom = ResolveBorderColor(style.BorderBottom);
        var borderLeft = ResolveBorderColor(style.BorderLeft);
        var shadow = ResolveShadow(style.Shadow);

        return style with
        {
            Color = ResolveColor(style.Color),
            Background = ResolveColor(style.Background),
            DecorationColor = ResolveColor(style.DecorationColor),
            Border = border,
            BorderTop = borderTop,
            BorderRight = borderRight,
            BorderBottom = borderBottom,
            BorderLeft = borderLeft,
            Shadow = shadow,
            Font = ResolveFont(style.Font),
            FontFallbacks = ResolveFontFallbacks(style.FontFallbacks)
        };
    }

    /// <summary>
    /// A font name is trimmed only for the lookup. When no alias matches, the original string
    /// instance is returned, which ResolveFontFallbacks relies on.
    /// </summary>
    private string? ResolveFont(string? font)
    {
        return _fontFamilies != null
            && font != null
            && _fontFamilies.TryGetValue(font.Trim(), out var resolved)
                ? resolved
                : font;
    }

    private IReadOnlyList<string>? ResolveFontFallbacks(IReadOnlyList<string>? fallbacks)
    {
        if (_fontFamilies == null || fallbacks == null || fallbacks.Count == 0)
        {
            return fallbacks;
        }

        // Any alias hit yields a new array. Otherwise the original list instance is returned, so
        // no new list is allocated when nothing maps.
        var changed = false;
        var resolved = new string[fallbacks.Count];
        for (var index = 0; index < resolved.Length; index++)
        {
            resolved[index] = ResolveFont(fallbacks[index])!;
            changed |= !ReferenceEquals(resolved[index], fallbacks[index]);
        }

        return changed ? resolved : fallbacks;
    }

    /// <summary>
    /// The color is replaced only when the palette gives a different, non-blank value. A palette
    /// entry with a blank value leaves the border's color as written.
    /// </summary>
    private BorderNode? ResolveBorderColor(BorderNode? border)
    {
        if (border == null)
        {
            return null;
        }

        var resolved = ResolveColor(border.Color);
        return resolved != border.Color && !string.IsNullOrWhiteSpace(resolved)
            ? border with { Color = resolved }
            : border;
    }

    /// <summary>
    /// Unlike borders, the shadow takes any value that differs, including a blank one.
    /// </summary>
    private ShadowNode? ResolveShadow(ShadowNode? shadow)
    {
        if (shadow == null)
        {
            return null;
        }

        var resolved = ResolveColor(shadow.Color);
        return resolved != shadow.Color
            ? shadow with { Color = resolved }
            : shadow;
    }

    /// <summary>
    /// Renders width, color and line style joined by commas, with the width in invariant culture.
    /// For example, width 0.5 and color "accent" give "0.5,accent,...". A null border gives an
    /// empty string. Used for the border fields of the node cache key.
    /// </summary>
    internal static string AppendBorder(BorderNode? border)
    {
        return border == null
            ? ""
            : $"{border.Width.ToString(CultureInfo.InvariantCulture)},{border.Color},{border.LineStyle}";
    }
}

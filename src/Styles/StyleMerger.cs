/*
 * Builds the effective style of a report element by layering style values. Both Merge overloads
 * start from a base ResolvedStyle and lay an override on top, property by property: a non-null
 * override value wins, and a null one keeps the base value. One overload takes the parsed
 * StyleNode from the template AST and the other takes another ResolvedStyle, so resolved results
 * can be chained. FromStyleNode turns a single StyleNode into a ResolvedStyle with no base. The
 * three methods repeat the same property list, so a property added to the style types must be
 * added to all three lists.
 */
using NetReporter.Template.Ast;

namespace NetReporter.Styles;

/// <summary>
/// Merges a <see cref="StyleNode"/> onto an existing <see cref="ResolvedStyle"/>.
/// Non-null fields of the overriding style replace those of the base style.
/// </summary>
public static class StyleMerger
{
    /// <summary>
    /// Lays a template StyleNode over a base style, with the override winning on each listed
    /// property it sets. Calls can be chained, and the outermost call wins. For example,
    /// Merge(Merge(page, table), cell) gives the cell's FontSize if it has one, else the table's,
    /// else the page's. With left FontSize 10 and Bold null, and right FontSize null and Bold true,
    /// the result has FontSize 10 and Bold true. A null on the right can never clear a value set on
    /// the left, because the coalescing always falls back to left.
    /// </summary>
    public static ResolvedStyle Merge(ResolvedStyle left, StyleNode? right)
    {
        // With no override, the base instance itself is returned rather than a new one, so callers
        // get back the very object they passed in.
        if (right is null) return left;

        // Copy base, then overlay non-null fields from the AST node.
        return left with
        {
            Font = right.Font ?? left.Font,
            FontFallbacks = right.FontFallbacks ?? left.FontFallbacks,
            FontSize = right.FontSize ?? left.FontSize,
            FontWeight = right.FontWeight ?? left.FontWeight,
            Bold = right.Bold ?? left.Bold,
            Italic = right.Italic ?? left.Italic,
            Underline = right.Underline ?? left.Underline,
            Overline = right.Overline ?? left.Overline,
            Strikethrough = right.Strikethrough ?? left.Strikethrough,
            DecorationStyle = right.DecorationStyle ?? left.DecorationStyle,
            DecorationColor = right.DecorationColor ?? left.DecorationColor,
            DecorationThickness = right.DecorationThickness ?? left.DecorationThickness,
            Color = right.Color ?? left.Color,
            Background = right.Background ?? left.Background,
            Align = right.Align ?? left.Align,
            LineHeight = right.LineHeight ?? left.LineHeight,
            LetterSpacing = right.LetterSpacing ?? left.LetterSpacing,
            WordSpacing = right.WordSpacing ?? left.WordSpacing,
            RotateDeg = right.RotateDeg ?? left.RotateDeg,
            AlignVertical = right.AlignVertical ?? left.AlignVertical,
            SelfAlign = right.SelfAlign ?? left.SelfAlign,
            SelfAlignVertical = right.SelfAlignVertical ?? left.SelfAlignVertical,
            Subscript = right.Subscript ?? left.Subscript,
            Superscript = right.Superscript ?? left.Superscript,
            FontFeatures = right.FontFeatures ?? left.FontFeatures,
            PaddingMm = right.PaddingMm ?? left.PaddingMm,
            PaddingTopMm = right.PaddingTopMm ?? left.PaddingTopMm,
            PaddingRightMm = right.PaddingRightMm ?? left.PaddingRightMm,
            PaddingBottomMm = right.PaddingBottomMm ?? left.PaddingBottomMm,
            PaddingLeftMm = right.PaddingLeftMm ?? left.PaddingLeftMm,
            MarginMm = right.MarginMm ?? left.MarginMm,
            MarginTopMm = right.MarginTopMm ?? left.MarginTopMm,
            MarginRightMm = right.MarginRightMm ?? left.MarginRightMm,
            MarginBottomMm = right.MarginBottomMm ?? left.MarginBottomMm,
            MarginLeftMm = right.MarginLeftMm ?? left.MarginLeftMm,
            Border = right.Border ?? left.Border,
            BorderTop = right.BorderTop ?? left.BorderTop,
            BorderRight = right.BorderRight ?? left.BorderRight,
            BorderBottom = right.BorderBottom ?? left.BorderBottom,
            BorderLeft = right.BorderLeft ?? left.BorderLeft,
            BorderRadiusMm = right.BorderRadiusMm ?? left.BorderRadiusMm,
            Shadow = right.Shadow ?? left.Shadow,
            Opacity = right.Opacity ?? left.Opacity,
            ImageFit = right.ImageFit ?? left.ImageFit,
            ImageAlign = right.ImageAlign ?? left.ImageAlign,
            CellPaddingMm = right.CellPaddingMm ?? left.CellPaddingMm,
            CellPaddingTopMm = right.CellPaddingTopMm ?? left.CellPaddingTopMm,
            CellPaddingRightMm = right.CellPaddingRightMm ?? left.CellPaddingRightMm,
            CellPaddingBottomMm = right.CellPaddingBottomMm ?? left.CellPaddingBottomMm,
            CellPaddingLeftMm = right.CellPaddingLeftMm ?? left.CellPaddingLeftMm,
            CellVerticalAlign = right.CellVerticalAlign ?? left.CellVerticalAlign,
            RowMinHeightMm = right.RowMinHeightMm ?? left.RowMinHeightMm,
        };
    }

    /// <summary>
    /// Same overlay as the StyleNode overload, but the override is an already resolved style. This
    /// lets partial results be combined, for example merging a cached table style into a row style.
    /// The rule is the same: each non-null property of right replaces the one in left, and each
    /// null property leaves left's value in place.
    /// </summary>
    public static ResolvedStyle Merge(ResolvedStyle left, ResolvedStyle? right)
    {
        // A missing override returns left unchanged and uncopied, the same as the StyleNode
        // overload.
        if (right is null) return left;
        // The with expression starts from a copy of left, so any ResolvedStyle property that is
        // not named in this list always keeps left's value, whatever right holds. A new property
        // has to be listed here, and in the other two methods, before overrides can affect it.
        return left with
        {
            Font = right.Font ?? left.Font,
            FontFallbacks = right.FontFallbacks ?? left.FontFallbacks,
            FontSize = right.FontSize ?? left.FontSize,
            FontWeight = right.FontWeight ?? left.FontWeight,
            Bold = right.Bold ?? left.Bold,
            Italic = right.Italic ?? left.Italic,
            Underline = right.Underline ?? left.Underline,
            Overline = right.Overline ?? left.Overline,
            Strikethrough = right.Strikethrough ?? left.Strikethrough,
            DecorationStyle = right.DecorationStyle ?? left.DecorationStyle,
            DecorationColor = right.DecorationColor ?? left.DecorationColor,
            DecorationThickness = right.DecorationThickness ?? left.DecorationThickness,
            Color = right.Color ?? left.Color,
            Background = right.Background ?? left.Background,
            Align = right.Align ?? left.Align,
            LineHeight = right.LineHeight ?? left.LineHeight,
            LetterSpacing = right.LetterSpacing ?? left.LetterSpacing,
            WordSpacing = right.WordSpacing ?? left.WordSpacing,
            RotateDeg = right.RotateDeg ?? left.RotateDeg,
            AlignVertical = right.AlignVertical ?? left.AlignVertical,
            SelfAlign = right.SelfAlign ?? left.SelfAlign,
            SelfAlignVertical = right.SelfAlignVertical ?? left.SelfAlignVertical,
            Subscript = right.Subscript ?? left.Subscript,
            Superscript = right.Superscript ?? left.Superscript,
            FontFeatures = right.FontFeatures ?? left.FontFeatures,
            PaddingMm = right.PaddingMm ?? left.PaddingMm,
            PaddingTopMm = right.PaddingTopMm ?? left.PaddingTopMm,
            PaddingRightMm = right.PaddingRightMm ?? left.PaddingRightMm,
            PaddingBottomMm = right.PaddingBottomMm ?? left.PaddingBottomMm,
            PaddingLeftMm = right.PaddingLeftMm ?? left.PaddingLeftMm,
            MarginMm = right.MarginMm ?? left.MarginMm,
            MarginTopMm = right.MarginTopMm ?? left.MarginTopMm,
            MarginRightMm = right.MarginRightMm ?? left.MarginRightMm,
            MarginBottomMm = right.MarginBottomMm ?? left.MarginBottomMm,
            MarginLeftMm = right.MarginLeftMm ?? left.MarginLeftMm,
            Border = right.Border ?? left.Border,
            BorderTop = right.BorderTop ?? left.BorderTop,
            BorderRight = right.BorderRight ?? left.BorderRight,
            BorderBottom = right.BorderBottom ?? left.BorderBottom,
            BorderLeft = right.BorderLeft ?? left.BorderLeft,
            BorderRadiusMm = right.BorderRadiusMm ?? left.BorderRadiusMm,
            Shadow = right.Shadow ?? left.Shadow,
            Opacity = right.Opacity ?? left.Opacity,
            ImageFit = right.ImageFit ?? left.ImageFit,
            ImageAlign = right.ImageAlign ?? left.ImageAlign,
            CellPaddingMm = right.CellPaddingMm ?? left.CellPaddingMm,
            CellPaddingTopMm = right.CellPaddingTopMm ?? left.CellPaddingTopMm,
            CellPaddingRightMm = right.CellPaddingRightMm ?? left.CellPaddingRightMm,
            CellPaddingBottomMm = right.CellPaddingBottomMm ?? left.CellPaddingBottomMm,
            CellPaddingLeftMm = right.CellPaddingLeftMm ?? left.CellPaddingLeftMm,
            CellVerticalAlign = right.CellVerticalAlign ?? left.CellVerticalAlign,
            RowMinHeightMm = right.RowMinHeightMm ?? left.RowMinHeightMm,
        };
    }

    /// <summary>
    /// Converts a StyleNode into a ResolvedStyle with no base, copying each listed property as it
    /// is, nulls included, so a property the node leaves unset stays null in the result. A null
    /// node gives a fresh ResolvedStyle with its own defaults. ResolvedStyle properties that are
    /// not listed also keep their defaults. The result can then serve as the left side of Merge for
    /// further overrides.
    /// </summary>
    public static ResolvedStyle FromStyleNode(StyleNode s) =>
        s is null ? new ResolvedStyle()
        : new ResolvedStyle
        {
            Font = s.Font,
            FontFallbacks = s.FontFallbacks,
            FontSize = s.FontSize,
            FontWeight = s.FontWeight,
            Bold = s.Bold,
            Italic = s.Italic,
            Underline = s.Underline,
            Overline = s.Overline,
            Strikethrough = s.Strikethrough,
            DecorationStyle = s.DecorationStyle,
            DecorationColor = s.DecorationColor,
            DecorationThickness = s.DecorationThickness,
            Color = s.Color,
            Background = s.Background,
            Align = s.Align,
            LineHeight = s.LineHeight,
            LetterSpacing = s.LetterSpacing,
            WordSpacing = s.WordSpacing,
            RotateDeg = s.RotateDeg,
            AlignVertical = s.AlignVertical,
            SelfAlign = s.SelfAlign,
            SelfAlignVertical = s.SelfAlignVertical,
            Subscript = s.Subscript,
            Superscript = s.Superscript,
            FontFeatures = s.FontFeatures,
            PaddingMm = s.PaddingMm,
            PaddingTopMm = s.PaddingTopMm,
            PaddingRightMm = s.PaddingRightMm,
            PaddingBottomMm = s.PaddingBottomMm,
            PaddingLeftMm = s.PaddingLeftMm,
            MarginMm = s.MarginMm,
            MarginTopMm = s.MarginTopMm,
            MarginRightMm = s.MarginRightMm,
            MarginBottomMm = s.MarginBottomMm,
            MarginLeftMm = s.MarginLeftMm,
            Border = s.Border,
            BorderTop = s.BorderTop,
            BorderRight = s.BorderRight,
            BorderBottom = s.BorderBottom,
            BorderLeft = s.BorderLeft,
            BorderRadiusMm = s.BorderRadiusMm,
            Shadow = s.Shadow,
            Opacity = s.Opacity,
            ImageFit = s.ImageFit,
            ImageAlign = s.ImageAlign,
            CellPaddingMm = s.CellPaddingMm,
            CellPaddingTopMm = s.CellPaddingTopMm,
            CellPaddingRightMm = s.CellPaddingRightMm,
            CellPaddingBottomMm = s.CellPaddingBottomMm,
            CellPaddingLeftMm = s.CellPaddingLeftMm,
            CellVerticalAlign = s.CellVerticalAlign,
            RowMinHeightMm = s.RowMinHeightMm,
        };
}

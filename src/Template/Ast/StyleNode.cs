using System.Collections.Generic;

namespace NetReporter.Template.Ast;

/// <summary>
/// Carries the use-site's text / box / rotation / border / shadow /
/// image / table-cell property bag. Every field is nullable
/// so partial bags behave correctly when cascaded by the binder.
/// </summary>
public sealed record StyleNode
{
    /// <summary>Font family name.</summary>
    public string Font { get; init; }

    /// <summary>Ordered fallback families; tried when Font is missing.</summary>
    public IReadOnlyList<string> FontFallbacks { get; init; }

    /// <summary>Point size override.</summary>
    public decimal? FontSize { get; init; }

    /// <summary>One of "Thin"/"ExtraLight"/"Light"/"Normal"/"Medium"/"SemiBold"/"Bold"/"ExtraBold"/"Black".</summary>
    public string FontWeight { get; init; }

    /// <summary>Shortcut for FontWeight=Bold.</summary>
    public bool? Bold { get; init; }

    /// <summary>Italic flag.</summary>
    public bool? Italic { get; init; }

    /// <summary>Underline flag.</summary>
    public bool? Underline { get; init; }

    /// <summary>Overline flag.</summary>
    public bool? Overline { get; init; }

    /// <summary>Strike-through flag.</summary>
    public bool? Strikethrough { get; init; }

    /// <summary>One of "Solid"/"Double"/"Wavy"/"Dotted"/"Dashed".</summary>
    public string DecorationStyle { get; init; }

    /// <summary>CSS hex color for decoration lines (#RRGGBB or #AARRGGBB).</summary>
    public string DecorationColor { get; init; }

    /// <summary>Decoration line thickness in mm.</summary>
    public decimal? DecorationThickness { get; init; }

    /// <summary>CSS hex color (#RRGGBB or #AARRGGBB).</summary>
    public string Color { get; init; }

    /// <summary>CSS hex color for cell background.</summary>
    public string Background { get; init; }

    /// <summary>One of "Left"/"Center"/"Right"/"Justify".</summary>
    public string Align { get; init; }

    /// <summary>Line-height multiplier.</summary>
    public decimal? LineHeight { get; init; }

    /// <summary>Tracking between characters in mm.</summary>
    public decimal? LetterSpacing { get; init; }

    /// <summary>Word gap multiplier.</summary>
    public decimal? WordSpacing { get; init; }

    /// <summary>Element rotation in degrees (positive = CCW).</summary>
    public decimal? RotateDeg { get; init; }

    /// <summary>One of "Top"/"Center"/"Bottom" (cell content alignment).</summary>
    public string AlignVertical { get; init; }

    /// <summary>One of "Auto"/"Start"/"Center"/"End" (container flex position).</summary>
    public string SelfAlign { get; init; }

    /// <summary>One of "Auto"/"Start"/"Center"/"End" (container flex position).</summary>
    public string SelfAlignVertical { get; init; }

    /// <summary>Subscript flag.</summary>
    public bool? Subscript { get; init; }

    /// <summary>Superscript flag.</summary>
    public bool? Superscript { get; init; }

    /// <summary>OpenType feature tags (e.g. "liga", "kern").</summary>
    public IReadOnlyList<string> FontFeatures { get; init; }

    /// <summary>Uniform padding in mm. Per-side overrides (e.g. <see cref="PaddingTopMm"/>) win.</summary>
    public decimal? PaddingMm { get; init; }

    /// <summary>Top padding in mm.</summary>
    public decimal? PaddingTopMm { get; init; }

    /// <summary>Right padding in mm.</summary>
    public decimal? PaddingRightMm { get; init; }

    /// <summary>Bottom padding in mm.</summary>
    public decimal? PaddingBottomMm { get; init; }

    /// <summary>Left padding in mm.</summary>
    public decimal? PaddingLeftMm { get; init; }

    /// <summary>Uniform margin in mm. Per-side overrides win.</summary>
    public decimal? MarginMm { get; init; }

    /// <summary>Top margin in mm.</summary>
    public decimal? MarginTopMm { get; init; }

    /// <summary>Right margin in mm.</summary>
    public decimal? MarginRightMm { get; init; }

    /// <summary>Bottom margin in mm.</summary>
    public decimal? MarginBottomMm { get; init; }

    /// <summary>Left margin in mm.</summary>
    public decimal? MarginLeftMm { get; init; }

    /// <summary>Full-border shorthand. Sets any unset per-side borders.</summary>
    public BorderNode Border { get; init; }

    /// <summary>Top border override (Inherit | None | ColorOnly | Full).</summary>
    public BorderNode BorderTop { get; init; }

    /// <summary>Right border override (Inherit | None | ColorOnly | Full).</summary>
    public BorderNode BorderRight { get; init; }

    /// <summary>Bottom border override (Inherit | None | ColorOnly | Full).</summary>
    public BorderNode BorderBottom { get; init; }

    /// <summary>Left border override (Inherit | None | ColorOnly | Full).</summary>
    public BorderNode BorderLeft { get; init; }

    /// <summary>Corner radius in mm.</summary>
    public decimal? BorderRadiusMm { get; init; }

    /// <summary>Drop-shadow parameters.</summary>
    public ShadowNode Shadow { get; init; }

    /// <summary>Element opacity 0.0–1.0.</summary>
    public decimal? Opacity { get; init; }

    /// <summary>One of "Original"/"Stretch"/"Contain"/"Cover".</summary>
    public string ImageFit { get; init; }

    /// <summary>One of "Left"/"Center"/"Right" — paired with vertical align.</summary>
    public string ImageAlign { get; init; }

    /// <summary>
    /// Uniform inset between a <c>&lt;cell&gt;</c>'s border and its
    /// content. Applied INSIDE the cell border on each side. Per-side
    /// overrides (<see cref="CellPaddingTopMm"/> etc.) win.
    /// </summary>
    public decimal? CellPaddingMm { get; init; }

    /// <summary>Top cell content padding in mm.</summary>
    public decimal? CellPaddingTopMm { get; init; }

    /// <summary>Right cell content padding in mm.</summary>
    public decimal? CellPaddingRightMm { get; init; }

    /// <summary>Bottom cell content padding in mm.</summary>
    public decimal? CellPaddingBottomMm { get; init; }

    /// <summary>Left cell content padding in mm.</summary>
    public decimal? CellPaddingLeftMm { get; init; }

    /// <summary>One of "Top"/"Center"/"Bottom". Default content alignment.</summary>
    public string CellVerticalAlign { get; init; }

    /// <summary>
    /// Minimum height for the whole <c>&lt;row&gt;</c>, in mm.
    /// </summary>
    public decimal? RowMinHeightMm { get; init; }
}

using System.Collections.Generic;
using NetReporter.Template.Ast;

namespace NetReporter.Styles;

/// <summary>
/// The cascade-resolved value of a style for one element.
/// <para>
/// Each property carries either a value or <c>null</c>, field by field. A property declared in
/// no scope at all stays <c>null</c>, and rendering falls back to its own defaults.
/// </para>
/// <para>
/// These are normalised values, one step on from the <c>style=""</c> attribute string: numbers read
/// out of CSS units, colors normalised to <c>#rrggbb</c>, alignment resolved to a keyword,
/// booleans distinguishing "set to false" from "not declared". Converting them into renderer
/// input is the renderer's job.
/// </para>
/// </summary>
public sealed record ResolvedStyle
{
    /// <summary>The font family, verbatim - the primary face, unchanged.</summary>
    public string? Font { get; init; }

    /// <summary>
    /// The <b>additional</b> font-family members - the resolved cascade value minus
    /// <see cref="Font"/>, in declaration order, null when empty.
    /// </summary>
    public IReadOnlyList<string>? FontFallbacks { get; init; }

    /// <summary><c>font-size</c> in points - normalised from any CSS length unit.</summary>
    public decimal? FontSize { get; init; }

    /// <summary>The raw <c>font-weight</c> keyword or number as written (<c>bold</c>, <c>600</c>, ...).</summary>
    public string? FontWeight { get; init; }

    /// <summary>Resolved bold; <c>null</c> when not declared.</summary>
    public bool? Bold { get; init; }

    /// <summary>Resolved italic; <c>null</c> when not declared.</summary>
    public bool? Italic { get; init; }

    /// <summary>Resolved <c>text-decoration: underline</c>; <c>null</c> when not declared.</summary>
    public bool? Underline { get; init; }

    /// <summary>
    /// Resolved <c>text-decoration: overline</c> - the line above the text. <c>null</c> when not
    /// declared; independent of <see cref="Underline"/> and <see cref="Strikethrough"/>.
    /// </summary>
    public bool? Overline { get; init; }

    /// <summary>
    /// Resolved <c>text-decoration: line-through</c> - the line through the text, independent
    /// of <see cref="Underline"/>/<see cref="Overline"/>. <c>null</c> when not declared.
    /// </summary>
    public bool? Strikethrough { get; init; }

    /// <summary>
    /// Resolved <c>text-decoration-style</c> keyword: <c>solid</c> | <c>double</c> |
    /// <c>dotted</c> | <c>dashed</c> | <c>wavy</c>. <c>null</c> when not declared.
    /// </summary>
    public string? DecorationStyle { get; init; }

    /// <summary>
    /// Resolved <c>text-decoration-color</c> - a normalised <c>#rrggbb</c> hex string,
    /// <c>null</c> when not declared.
    /// </summary>
    public string? DecorationColor { get; init; }

    /// <summary>
    /// Resolved <c>text-decoration-thickness</c> in points; <c>null</c> when not declared.
    /// </summary>
    public decimal? DecorationThickness { get; init; }

    /// <summary>Resolved <c>color</c> - a normalised <c>#rrggbb</c> hex string, null when not declared.</summary>
    public string? Color { get; init; }

    /// <summary><c>background-color</c> - a normalised <c>#rrggbb</c> hex string, null when not declared.</summary>
    public string? Background { get; init; }

    /// <summary>
    /// Resolved horizontal text alignment keyword: <c>left</c> | <c>center</c> | <c>right</c>.
    /// </summary>
    public string? Align { get; init; }

    /// <summary>
    /// Resolved <c>line-height</c> as a line-box-height-to-font-size ratio; <c>null</c> when not declared.
    /// </summary>
    public decimal? LineHeight { get; init; }

    /// <summary>
    /// Resolved <c>letter-spacing</c> in points; negative values are kept.
    /// </summary>
    public decimal? LetterSpacing { get; init; }

    /// <summary>
    /// Resolved <c>word-spacing</c> in points - extra (or, negative, reduced) advance applied at
    /// each inter-word space.
    /// </summary>
    public decimal? WordSpacing { get; init; }

    /// <summary>
    /// Normalised <c>transform: rotate(...)</c> value in degrees; <c>null</c>
    /// when the <c>transform</c> property was absent.
    /// </summary>
    public decimal? RotateDeg { get; init; }

    /// <summary>Resolved vertical alignment keyword: <c>top</c> | <c>middle</c> | <c>bottom</c>; <c>null</c> when not declared.</summary>
    public string? AlignVertical { get; init; }

    /// <summary>Resolved <c>align-self</c> keyword: <c>start</c> | <c>center</c> | <c>end</c> | <c>stretch</c>; <c>null</c> when not declared.</summary>
    public string? SelfAlign { get; init; }

    /// <summary>Resolved <c>align-self</c> keyword for the Y axis - same vocabulary <see cref="SelfAlign"/> uses for X; <c>null</c> when not declared.</summary>
    public string? SelfAlignVertical { get; init; }

    /// <summary>
    /// Resolved subscript - text rendered below the baseline at a reduced size; <c>null</c> when not declared.
    /// </summary>
    public bool? Subscript { get; init; }

    /// <summary>
    /// Resolved superscript - text raised above the baseline at a reduced size; <c>null</c> when not declared.
    /// </summary>
    public bool? Superscript { get; init; }

    /// <summary>
    /// Resolved <c>font-feature-settings</c> - an ordered list of OpenType feature
    /// tags (<c>"liga"</c>, <c>"tnum"</c>, <c>"smcp"</c>, ...); <c>null</c> when not declared.
    /// </summary>
    public IReadOnlyList<string>? FontFeatures { get; init; }

    /// <summary>
    /// Normalised uniform <c>padding</c> in mm; <c>null</c> when the property was not declared.
    /// </summary>
    public decimal? PaddingMm { get; init; }
    /// <summary>
    /// Per-side padding in mm, clockwise from the top as in the CSS shorthand. Each side is null on
    /// its own when undeclared, and it can be set alongside PaddingMm. This record does not merge
    /// the uniform and per-side values, so the reader decides how they relate. Values arrive
    /// already converted from CSS units: for example, 10pt becomes about 3.53 mm (10 × 25.4 / 72).
    /// Do not treat them as points the way FontSize is.
    /// </summary>
    public decimal? PaddingTopMm { get; init; }
    public decimal? PaddingRightMm { get; init; }
    public decimal? PaddingBottomMm { get; init; }
    public decimal? PaddingLeftMm { get; init; }

    /// <summary>Normalised uniform <c>margin</c> in mm; <c>null</c> when not declared (see <see cref="PaddingMm"/>).</summary>
    public decimal? MarginMm { get; init; }
    /// <summary>
    /// Per-side margins in mm, clockwise from the top. Each side is nullable and kept apart from
    /// MarginMm, the same way the padding sides are.
    /// </summary>
    public decimal? MarginTopMm { get; init; }
    public decimal? MarginRightMm { get; init; }
    public decimal? MarginBottomMm { get; init; }
    public decimal? MarginLeftMm { get; init; }

    /// <summary>Resolved <c>border</c> (uniform, all four sides) - color normalised to hex, width normalised to mm, style carried through as a keyword; <c>null</c> when <c>border</c> was not declared.</summary>
    public BorderNode? Border { get; init; }
    /// <summary>
    /// Per-side borders, clockwise from the top, each null when that side was not declared. They
    /// sit next to Border without being merged into it, so a consumer must check both. Equality of
    /// the whole record depends on BorderNode's own equality, because the synthesized record
    /// comparison calls Equals on each of these members.
    /// </summary>
    public BorderNode? BorderTop { get; init; }
    public BorderNode? BorderRight { get; init; }
    public BorderNode? BorderBottom { get; init; }
    public BorderNode? BorderLeft { get; init; }

    /// <summary>Resolved <c>border-radius</c> in mm; <c>null</c> when not declared.</summary>
    public decimal? BorderRadiusMm { get; init; }

    /// <summary>
    /// Resolved <c>shadow</c> - the value of the last declared <c>shadow</c> specification,
    /// <c>null</c> when not declared.
    /// </summary>
    public ShadowNode? Shadow { get; init; }

    /// <summary>Resolved <c>opacity</c>; <c>null</c> when not declared.</summary>
    public decimal? Opacity { get; init; }

    /// <summary>
    /// <c>object-fit</c> keyword for an <c>image</c> element: <c>fill</c> | <c>contain</c> | <c>cover</c> | <c>none</c> | <c>scale-down</c>; <c>null</c> when not declared.
    /// </summary>
    public string? ImageFit { get; init; }

    /// <summary>
    /// <c>object-position</c> keyword pair for an <c>image</c> element, e.g. <c>center</c> or <c>left top</c>;
    /// <c>null</c> when not declared.
    /// </summary>
    public string? ImageAlign { get; init; }

    /// <summary>
    /// Normalised <c>cell-padding</c> in mm; <c>null</c> when not declared.
    /// </summary>
    public decimal? CellPaddingMm { get; init; }
    /// <summary>
    /// Per-side cell padding in mm, in the same clockwise top, right, bottom, left order as the
    /// element padding. This is a separate set of properties from PaddingTopMm and the others, so a
    /// cell style and an element style never share a field. Each side stays null when undeclared,
    /// apart from CellPaddingMm.
    /// </summary>
    public decimal? CellPaddingTopMm { get; init; }
    public decimal? CellPaddingRightMm { get; init; }
    public decimal? CellPaddingBottomMm { get; init; }
    public decimal? CellPaddingLeftMm { get; init; }

    /// <summary>
    /// <c>cell-vertical-align</c> keyword: <c>top</c> | <c>middle</c> | <c>bottom</c>;
    /// <c>null</c> when not declared.
    /// </summary>
    public string? CellVerticalAlign { get; init; }

    /// <summary>
    /// Minimum height in mm for a <c>row</c> element; <c>null</c> when not declared.
    /// </summary>
    public decimal? RowMinHeightMm { get; init; }
}

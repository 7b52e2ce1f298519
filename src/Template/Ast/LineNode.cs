/*
 * Describes a divider as a Node with optional orientation, colour, style and thickness; unset
 * values stay null.
 */
namespace NetReporter.Template.Ast;

/// <summary>
/// Element <c>&lt;Line&gt;</c> — decorative divider.
/// </summary>
public sealed record LineNode : Node
{
    public string? Orientation { get; init; }
    /// <summary>
    /// Thickness is in millimetres, as a decimal.
    /// </summary>
    public decimal? ThicknessMm { get; init; }
    public string? Color { get; init; }
    public string? LineStyle { get; init; }
}

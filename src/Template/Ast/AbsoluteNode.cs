/*
 * Immutable template node that places one optional child at fixed millimetre coordinates, with
 * optional size, stacking order and opacity.
 */
namespace NetReporter.Template.Ast;

public sealed record AbsoluteNode : Node {
    public decimal XMm { get; init; }
    public decimal YMm { get; init; }
    public decimal? WidthMm { get; init; }
    public decimal? HeightMm { get; init; }
    public int? ZIndex { get; init; }
    public decimal? Opacity { get; init; }
    public Node? Child { get; init; }
}

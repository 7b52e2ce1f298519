/*
 * Immutable border settings for width, colour and line style; this record is not a Node.
 */
namespace NetReporter.Template.Ast;

public sealed record BorderNode {
    public decimal Width { get; init; }
    public string Color { get; init; }
    public string LineStyle { get; init; }
}

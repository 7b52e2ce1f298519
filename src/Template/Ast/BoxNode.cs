/*
 * Immutable template node that wraps at most one child node, which may be null.
 */
namespace NetReporter.Template.Ast;

public sealed record BoxNode : Node
{
    public Node? Child { get; init; }
}

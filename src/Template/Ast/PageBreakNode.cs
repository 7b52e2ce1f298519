namespace NetReporter.Template.Ast;

/// <summary>Starts a new page; carries nothing beyond the common node properties.</summary>
public sealed record PageBreakNode : Node;

using System;

namespace NetReporter.Template.Ast;

/*
 * Base record for ALL nodes in the tree.
 */
public abstract record Node
{
    /// <summary>
    /// Id takes part in record equality, so otherwise identical nodes with different Ids compare
    /// unequal.
    /// </summary>
    public Guid Id { get; init; }

    public string Type { get; init; }

    public string? StyleRef { get; init; }

    public StyleNode? Style { get; init; }

    public RepeatNode? Repeat { get; init; }

    public bool? KeepTogether { get; init; }

    public string? VisibleIf { get; init; }
}

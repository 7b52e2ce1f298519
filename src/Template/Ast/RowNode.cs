using System.Collections.Generic;

namespace NetReporter.Template.Ast;

public sealed record RowNode : Node
{
    /// <summary>
    /// Horizontal gap between cells in mm.
    /// </summary>
    public decimal? GapMm { get; init; }

    /// <summary>
    /// Explicit column widths in mm. Order corresponds to Items.
    /// </summary>
    public IReadOnlyList<decimal> Columns { get; init; } = [];

    /// <summary>
    /// Nothing here ties the number of Columns to the number of Items; they may differ.
    /// </summary>
    public IReadOnlyList<Node> Items { get; init; }
        = [];
}

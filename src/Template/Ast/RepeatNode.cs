namespace NetReporter.Template.Ast;

/// <summary>
/// Does not derive from Node, so it cannot appear in RowNode.Items or other Node lists.
/// </summary>
public sealed record RepeatNode
{
    /// <summary>
    /// Source path, e.g. "Model.Items".
    /// </summary>
    public string Source { get; init; }

    /// <summary>
    /// Loop variable name, e.g. "item".
    /// </summary>
    public string As { get; init; }

    /// <summary>Optional filter expression.</summary>
    public string? Filter { get; init; }

    /// <summary>Optional sort key expression.</summary>
    public string? SortBy { get; init; }
}

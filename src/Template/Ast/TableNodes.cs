/*
 * Immutable records for a table in the template syntax tree: a TableNode holds its columns, an
 * optional rows definition, pagination and total summary, and the rows node holds cells by key
 * plus an optional group. Most values are nullable strings kept as unparsed text.
 */
namespace NetReporter.Template.Ast;

public sealed record TableNode : Node
{
    /// <summary>
    /// Defaults to an empty list, so a table without columns has zero columns rather than null.
    /// </summary>
    public IReadOnlyList<TableColumnNode> Columns { get; init; } = [];
    public string? HeaderStyleRef { get; init; }
    public string? CellStyleRef { get; init; }
    public string? TotalSummaryStyleRef { get; init; }
    public TableRowsNode? Rows { get; init; }
    public TablePaginationNode? Pagination { get; init; }
    public TableSummaryNode? TotalSummary { get; init; }
}

public sealed record TableColumnNode
{
    public string? Key { get; init; }
    public string? Header { get; init; }
    public string? Width { get; init; }
    public string? Align { get; init; }
    public string? VisibleIf { get; init; }
    public string? Format { get; init; }
    public string? HeaderGroup { get; init; }
    /// <summary>
    /// Plain bool, so it is false when unset, unlike the nullable fields around it.
    /// </summary>
    public bool MergeEqual { get; init; }
}

public sealed record TableRowsNode
{
    public string? Source { get; init; }
    public string? As { get; init; }
    public string? Filter { get; init; }
    public string? SortBy { get; init; }
    /// <summary>
    /// The default empty dictionary compares string keys case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<string, TableCellNode> Cells { get; init; } = new Dictionary<string, TableCellNode>();
    public TableGroupNode? Group { get; init; }
    public string? StyleRef { get; init; }
}

public sealed record TableCellNode
{
    public string? Text { get; init; }
    public string? StyleRef { get; init; }
    public StyleNode? Style { get; init; }
    public string? Format { get; init; }
    /// <summary>
    /// Held as text, not a number, so it is not validated here.
    /// </summary>
    public string? ColSpan { get; init; }
}

public sealed record TableGroupNode
{
    public string? By { get; init; }
    public string? HeaderText { get; init; }
    public string? HeaderStyleRef { get; init; }
    public string? SummaryStyleRef { get; init; }
    public TableSummaryNode? Summary { get; init; }
}

public sealed record TablePaginationNode
{
    /// <summary>
    /// Nullable, so it has three states: true, false, or null when unset.
    /// </summary>
    public bool? RepeatHeaderEveryPage { get; init; }
}

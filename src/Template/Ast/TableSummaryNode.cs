using System.Collections.Generic;

namespace NetReporter.Template.Ast
{
    /// <summary>
    /// Ersetzt dynamisches JObject für Table.Summary.
    /// Map vom Spaltenbezeichner (Field oder explizite ColumnId) zur Zelle, die unter der Tabelle ausgegeben wird.
    /// </summary>
    public sealed record TableSummaryNode
    {
        /// <summary>
        /// Starts empty, so a summary created without cells enumerates without null checks.
        /// </summary>
        public IReadOnlyDictionary<string, TableCellNode> Cells { get; init; } = new Dictionary<string, TableCellNode>();
    }
}

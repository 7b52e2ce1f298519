using NetReporter.Template.Ast;

namespace NetReporter.Styles;

/// <summary>
/// Style-Resolver: liefert für jede Stelle im Baum den aufgelösten Stil.
/// </summary>
public interface IStyleResolver
{
    /// <summary>Blatt-/Container-Knoten außerhalb spezieller Slots (z.B. TextNode, TableGroupNode, MetaNode).</summary>
    ResolvedStyle ResolveForNode(Node node);

    /// <summary>Table-Header-Slot.</summary>
    ResolvedStyle ResolveForTableHeader(TableNode table);

    /// <summary>Default-Stil einer Tabellenzelle.</summary>
    ResolvedStyle ResolveForTableCell(TableNode table);

    /// <summary>Table-Group-Header-Slot (groups[].header).</summary>
    ResolvedStyle ResolveForTableGroupHeader(TableNode table, TableGroupNode group);

    /// <summary>Table-Group-Summary-Slot (groups[].summary).</summary>
    ResolvedStyle ResolveForTableGroupSummary(TableNode table, TableGroupNode group);

    /// <summary>Table-Total-Summary-Slot (TableNode.summary).</summary>
    ResolvedStyle ResolveForTableTotalSummary(TableNode table);

    /// <summary>Span-Slot innerhalb eines Paragraphen.</summary>
    ResolvedStyle ResolveForParagraphSpan(ParagraphNode paragraph, ParagraphSpanNode span);

    /// <summary>Farbangabe auflösen.</summary>
    string? ResolveColor(string? color);

    /// <summary>
    /// Tabellen-Zelle-Overlay aus Zeilen- und Zellen-Style-Referenz.
    /// Die Default-Implementierung liefert den Basis-Stil unverändert.
    /// </summary>
    ResolvedStyle ResolveTableCellOverlay(
        ResolvedStyle baseStyle,
        string? rowStyleRef,
        string? cellStyleRef,
        StyleNode? cellStyle)
        => baseStyle;
}

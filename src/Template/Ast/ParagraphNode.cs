using System.Collections.Generic;

namespace NetReporter.Template.Ast;

public sealed record ParagraphNode : Node
{
    /// <summary>
    /// Defaults to an empty list rather than null when no spans are given.
    /// </summary>
    public IReadOnlyList<ParagraphSpanNode> Spans { get; init; }
        = [];

    /// <summary>
    /// Optional first-line indentation applied to this paragraph.
    /// </summary>
    public decimal? FirstLineIndentationMm { get; init; }

    /// <summary>
    /// Optional max lines.
    /// </summary>
    public int? MaxLines { get; init; }
}

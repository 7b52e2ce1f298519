using System;
using System.Collections.Generic;

namespace NetReporter.Template.Ast
{
    /// <summary>
    /// As a record, two nodes with equal property values compare equal, but Styles is compared by
    /// list reference, not by its content.
    /// </summary>
    public sealed record TextNode : Node
    {
        public string Text { get; init; }

        /// <summary>Textausrichtung der Zelle (nur sinnvoll, wenn sie direkt in einer Tabellenzelle steht).</summary>
        public string? Align { get; init; }

        // Optional:
        // z.B. { "bold", "italic", "size:20", "color:#FF0000", "font:Arial", "align:right", "spacerAfter:10" }
        public IReadOnlyList<string> Styles { get; init; }

        // Optional: per-node override for max lines (expand:false)
        public int? MaxLines { get; init; }

        // Optional: "Short" "Date" "Time" "DateTime"
        public string? Format { get; init; }
    }
}

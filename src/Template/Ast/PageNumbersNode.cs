/*
 * Holds page-numbering settings as a template node, adding mode, total display, section,
 * separator, format, prefix and suffix to the shared Node properties, with no behaviour of its
 * own.
 */
using System;

namespace NetReporter.Template.Ast
{
    /// <summary>
    /// Page-numbering AST node (wire type "pagenumbers").
    /// </summary>
    public sealed record PageNumbersNode : Node, IEquatable<PageNumbersNode>
    {
        public string Mode { get; init; }

        public bool? ShowTotal { get; init; }

        public string? Section { get; init; }

        public string? Separator { get; init; }

        public string? Format { get; init; }

        public string? Prefix { get; init; }

        public string? Suffix { get; init; }
    }
}

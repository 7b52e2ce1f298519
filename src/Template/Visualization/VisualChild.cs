/*
 * Pairs a template AST node with an optional label and a path segment.
 */
using NetReporter.Template.Ast;

namespace NetReporter.Template.Visualization;

internal readonly record struct VisualChild(Node Node, string? Label, string PathSegment);

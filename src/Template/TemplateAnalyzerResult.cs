/*
 * Pairs the outcome of parsing a template document with an optional visual tree.
 */
using NetReporter.Template.Parsing;
using NetReporter.Template.Visualization;

namespace NetReporter.Template;

public sealed record TemplateAnalyzerResult(
    ParseResult<TemplateDocument> ParseResult,
    TemplateVisualTree? VisualTree);

using Microsoft.Extensions.DependencyInjection;
using NetReporter.Template.Parsing;
using NetReporter.Template.Visualization;

namespace NetReporter.Template;

/// <summary>
/// Wraps a schema parser and a visual tree builder so callers can parse template JSON, build its
/// visual tree, or do both in one call.
/// </summary>
public sealed class TemplateAnalyzer
{
    private readonly TemplateSchemaParser _parser;

    private readonly VisualTreeBuilder _visualTreeBuilder;

    /// <summary>
    /// The attribute makes ActivatorUtilities pick this constructor, and the optional parameters
    /// also let callers construct it without DI.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public TemplateAnalyzer(TemplateSchemaParser? parser = null, VisualTreeBuilder? visualTreeBuilder = null)
    {
        // Fall back to an unconfigured parser when DI did not supply one.
        _parser = parser ?? new TemplateSchemaParser();
        _visualTreeBuilder = visualTreeBuilder ?? new();
    }

    public ParseResult<TemplateDocument> Parse(string templateJson, CancellationToken cancellationToken = default)
    {
        return _parser.Parse(templateJson, cancellationToken);
    }

    public TemplateVisualTree? BuildVisualTree(ParseResult<TemplateDocument> parseResult)
    {
        // A parse result without a value gets no tree; null is returned instead of calling the
        // builder.
        if (parseResult.Value is null)
        {
            return null;
        }

        return _visualTreeBuilder.Build(parseResult.Value);
    }

    public TemplateAnalyzerResult Analyze(string templateJson, CancellationToken cancellationToken = default)
    {
        var parseResult = Parse(templateJson, cancellationToken);
        // The tree is null whenever parsing yielded no value, but the parse result is still
        // returned for the caller to inspect.
        var visualTree = BuildVisualTree(parseResult);

        return new(parseResult, visualTree);
    }
}

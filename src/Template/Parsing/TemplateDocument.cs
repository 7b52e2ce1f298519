/*
 * Immutable record of a parsed template: the format version, optional metadata, page settings,
 * named styles, optional page and report sections, and watermarks. Page, Styles and Watermarks
 * default to empty instances, so readers need no null checks for them, while sections that are
 * absent stay null.
 */
using NetReporter.Template.Ast;

namespace NetReporter.Template.Parsing;

public sealed record TemplateDocument
{
    public string Version { get; init; } = string.Empty;

    public MetaNode? Meta { get; init; }

    public PageNode Page { get; init; } = new();

    public IReadOnlyDictionary<string, StyleNode> Styles { get; init; } = new Dictionary<string, StyleNode>();

    public SectionNode? PageBackground { get; init; }

    public SectionNode? PageHeader { get; init; }

    public SectionNode? ReportHeader { get; init; }

    public SectionNode? Content { get; init; }

    public SectionNode? ReportFooter { get; init; }

    public SectionNode? FirstPageFooter { get; init; }

    public SectionNode? PageFooter { get; init; }

    public SectionNode? PageOverlay { get; init; }

    public IReadOnlyList<WatermarkNode> Watermarks { get; init; } = [];
}

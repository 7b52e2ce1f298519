using NetReporter.Common;
using NetReporter.Template.Parsing;

namespace NetReporter.Template.DataContract;

/// <summary>
/// Works out the data contract of a template: walks it as the renderer would and turns the shape of
/// everything it reads into a tree of <see cref="DataField"/>s.
/// </summary>
public sealed class TemplateDataContractAnalyzer
{
    /// <summary>Parses the template JSON and analyzes it; parser diagnostics become the contract's
    /// <see cref="TemplateDataContract.TemplateDiagnostics"/>.</summary>
    public TemplateDataContract Analyze(string json, CancellationToken cancellationToken = default)
    {
        ParseResult<TemplateDocument> parsed = new TemplateSchemaParser(validationMode: ParserValidationMode.Auto).Parse(json, cancellationToken);
        // Without a document there is nothing to walk, so the contract is an empty root object.
        return parsed.Value is null
            ? new TemplateDataContract(new DataField("$", "$", DataFieldKind.Object, DataFieldKindSource.Default), [], parsed.Diagnostics)
            : Analyze(parsed.Value, parsed.Diagnostics);
    }

    /// <summary>Analyzes an already parsed template.</summary>
    public TemplateDataContract Analyze(TemplateDocument template) => Analyze(template, []);

    private static TemplateDataContract Analyze(TemplateDocument template, IReadOnlyList<Diagnostic> templateDiagnostics)
    {
        var walker = new BindingUsageWalker(template);
        walker.Walk();
        // The data itself is always an object, even when the template reads nothing from it.
        DataField root = ToField(walker.Root) with { Kind = DataFieldKind.Object, KindSource = DataFieldKindSource.Usage };
        return new TemplateDataContract(root, walker.Issues, templateDiagnostics)
        {
            TemplateName = template.Meta?.Name,
            Culture = template.Meta?.Culture,
            CSharpExpressions = walker.CSharpExpressions,
        };
    }

    private static DataField ToField(ShapeNode node)
    {
        KindEvidence kind = ResolveKind(node);
        return new DataField(node.Name, node.Path, kind.Kind, kind.Source)
        {
            Hint = node.Hint,
            Format = node.Format,
            ExampleValues = [.. node.ExampleValues],
            Usages = [.. node.Usages],
            Properties = [.. node.Properties.Select(ToField)],
            Items = node.Items is null ? null : ToField(node.Items),
        };
    }

    /// <summary>
    /// The structure decides first (items make an array, properties an object); then how the
    /// template uses the value, then its format, then its name; text is the fallback.
    /// </summary>
    private static KindEvidence ResolveKind(ShapeNode node)
    {
        if (node.Items is not null)
        {
            return new KindEvidence(DataFieldKind.Array, DataFieldKindSource.Usage);
        }

        if (node.IsObject)
        {
            return new KindEvidence(DataFieldKind.Object, DataFieldKindSource.Usage);
        }

        DataFieldKind byName = FieldNameHeuristics.InferKind(node.Name);
        return Strongest(node, DataFieldKindSource.Usage)
            ?? Strongest(node, DataFieldKindSource.Format)
            ?? (byName == DataFieldKind.Unknown ? new KindEvidence(DataFieldKind.String, DataFieldKindSource.Default) : new KindEvidence(byName, DataFieldKindSource.Name));
    }

    /// <summary>
    /// Any value can be shown as text and a number or date can be tested for truth, so text
    /// evidence yields to boolean and boolean to any other kind; among equals the first recorded wins.
    /// </summary>
    private static KindEvidence? Strongest(ShapeNode node, DataFieldKindSource source)
    {
        KindEvidence? best = null;
        foreach (KindEvidence evidence in node.Evidence)
        {
            if (evidence.Source == source && evidence.Kind != DataFieldKind.Unknown
                && (best is null || Rank(evidence.Kind) > Rank(best.Value.Kind)))
            {
                best = evidence;
            }
        }

        return best;
    }

    private static int Rank(DataFieldKind kind) => kind switch
    {
        DataFieldKind.String => 0,
        DataFieldKind.Boolean => 1,
        _ => 2,
    };
}

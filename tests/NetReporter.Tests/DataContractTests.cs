/*
 * Checks how a template's bindings become a data contract: field paths and kinds are inferred from
 * where each binding is used, then turned into a JSON schema, sample data and a note listing C#
 * expressions. Sample data is rendered back through the template to prove it fits, and broken or
 * misspelled templates are checked to degrade to warnings or an empty contract rather than
 * throwing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Template.DataContract;
using Xunit;

namespace NetReporter.Tests;

public class DataContractTests
{
    /// <summary>
    /// Each binding role appears: an image source, plain text, a text with a date format, a nested
    /// object, a table over an array with an item alias, a formatted price column, and a C# Sum
    /// over the items.
    /// </summary>
    private const string Invoice = """
        {
          "version": "1.0",
          "meta": { "name": "Faktura", "culture": "cs-CZ" },
          "page": { "size": "A4", "orientation": "Portrait", "marginsMm": { "top": 15, "right": 15, "bottom": 15, "left": 15 } },
          "styles": { "base": {} },
          "content": {
            "root": {
              "type": "Stack",
              "items": [
                { "type": "Image", "src": "{{$.LogoUrl}}" },
                { "type": "Text", "text": "Faktura {{$.Number}}" },
                { "type": "Text", "text": "{{$.IssueDate}}", "format": "dd.MM.yyyy" },
                { "type": "Text", "text": "{{$.Customer.Name}}" },
                {
                  "type": "Table",
                  "columns": [
                    { "key": "name", "header": "Položka" },
                    { "key": "qty", "header": "Množství" },
                    { "key": "price", "header": "Cena", "format": "N2" }
                  ],
                  "rows": {
                    "source": "$.Items",
                    "as": "item",
                    "cells": {
                      "name": { "text": "{{item.Name}}" },
                      "qty": { "text": "{{item.Quantity}}" },
                      "price": { "text": "{{item.Price}}" }
                    }
                  }
                },
                { "type": "Text", "text": "Celkem: {{# Sum(root.Items, \"Price\") }}" }
              ]
            }
          }
        }
        """;

    /// <summary>A link, a barcode, a bound style, a visibility flag, C# lambdas, a grouped table with colSpan and totals.</summary>
    private const string Roles = """
        {
          "version": "1.0",
          "meta": { "name": "More", "culture": "en-GB", "document": { "language": "{{$.Lang}}" } },
          "page": { "size": "A4", "orientation": "Portrait", "marginsMm": { "top": 15, "right": 15, "bottom": 15, "left": 15 } },
          "styles": { "base": {} },
          "content": {
            "root": {
              "type": "Stack",
              "items": [
                { "type": "HttpLink", "text": "web", "url": "{{$.Web}}" },
                { "type": "Barcode", "value": "{{$.Ean}}" },
                { "type": "Text", "text": "x", "styleRef": "{{$.Variant}}", "visibleIf": "{{$.ShowX}}" },
                { "type": "Text", "text": "{{# root.Lines.Where(l => l.Done).Count() }}" },
                { "type": "Text", "text": "{{# root.Lines.Where((l, i) => l.Hours > 2).Count() }}" },
                {
                  "type": "Table",
                  "columns": [ { "key": "name", "header": "Name" }, { "key": "amount", "header": "Amount" } ],
                  "rows": {
                    "source": "$.Lines", "as": "line",
                    "group": { "by": "{{line.Category}}", "headerText": "{{group}}" },
                    "cells": { "name": { "text": "{{line.Name}}", "colSpan": "{{line.Span}}" }, "amount": { "text": "{{line.Amount}}" } }
                  },
                  "totalSummary": { "cells": { "amount": { "text": "{{totalSums.Amount}}" } } }
                }
              ]
            }
          }
        }
        """;

    /// <summary>
    /// The TemplateTools methods read streams, so template and data text are handed over as UTF-8
    /// bytes.
    /// </summary>
    private static MemoryStream Utf8(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task InvoiceContract_GivesKindsJsonSchemaAndCSharpNote()
    {
        TemplateDataContract contract = await new TemplateTools().GetDataContractAsync(Utf8(Invoice));

        // ToDictionary throws on a repeated key, so this also asserts each path occurs once; array
        // items appear under the path ending in [*].
        var fields = contract.EnumerateFields().ToDictionary(f => f.Path);
        // Kinds follow usage: the dd.MM.yyyy format makes IssueDate a date, the Image src gives
        // LogoUrl its image hint, and the N2 column makes Price decimal.
        Assert.Equal(DataFieldKind.String, fields["$.Number"].Kind);
        Assert.Equal(DataFieldKind.Date, fields["$.IssueDate"].Kind);
        Assert.Equal(DataFieldHint.ImageSource, fields["$.LogoUrl"].Hint);
        Assert.Equal(DataFieldKind.Object, fields["$.Customer"].Kind);
        Assert.Equal(DataFieldKind.Array, fields["$.Items"].Kind);
        Assert.Equal(DataFieldKind.Integer, fields["$.Items[*].Quantity"].Kind);
        Assert.Equal(DataFieldKind.Decimal, fields["$.Items[*].Price"].Kind);
        // Item properties keep the order in which the row cells name them.
        Assert.Equal(["Name", "Quantity", "Price"], fields["$.Items[*]"].Properties.Select(p => p.Name));

        // The schema mirrors the kinds: a Date field gets format "date", a Decimal one type
        // "number".
        JsonNode schema = contract.ToJsonSchemaNode();
        Assert.Equal("date", (string?)schema["properties"]!["IssueDate"]!["format"]);
        Assert.Equal("number", (string?)schema["properties"]!["Items"]!["items"]!["properties"]!["Price"]!["type"]);

        // The recorded code is the expression body, without the braces and the # marker.
        Assert.Equal("Sum(root.Items, \"Price\")", Assert.Single(contract.CSharpExpressions).Code);
        Assert.Contains("Sum(root.Items", contract.CreateCSharpExpressionsNote()!.Message);
    }

    [Fact]
    public async Task InvoiceSampleData_HasEveryFieldAndRendersWithoutBindingErrors()
    {
        var tools = new TemplateTools();
        // A fixed reference date makes generated dates repeatable, which is why IssueDate below
        // equals it in ISO form.
        TemplateSampleDataResult sample = await tools.GenerateSampleDataAsync(Utf8(Invoice), new SampleDataOptions { ReferenceDate = new DateOnly(2026, 1, 15) });

        JsonNode data = JsonNode.Parse(sample.JsonData)!;
        // The logo gets an inline SVG data URI, so the Image node renders without fetching
        // anything.
        Assert.StartsWith("data:image/svg+xml;base64,", (string?)data["LogoUrl"]);
        Assert.Equal("2026-01-15", (string?)data["IssueDate"]);
        Assert.Equal(JsonValueKind.String, data["Number"]!.GetValueKind());
        Assert.Equal(JsonValueKind.String, data["Customer"]!["Name"]!.GetValueKind());
        JsonArray items = data["Items"]!.AsArray();
        Assert.Equal(3, items.Count);
        Assert.All(items, item =>
        {
            Assert.Equal(JsonValueKind.String, item!["Name"]!.GetValueKind());
            Assert.Equal(JsonValueKind.Number, item["Quantity"]!.GetValueKind());
            Assert.Equal(JsonValueKind.Number, item["Price"]!.GetValueKind());
        });

        // Validation renders the template with the generated data; the Error text is shown if it
        // fails.
        TemplateDataValidationResult render = await tools.ValidateDataAsync(Utf8(Invoice), Utf8(sample.JsonData));
        Assert.True(render.IsValid, render.Error);
        // Severities compare by order, so this excludes warnings and anything graver.
        Assert.DoesNotContain(render.BindingDiagnostics, d => d.Severity >= BindingDiagSeverity.Warning);
    }

    [Fact]
    public void RolesAndKinds_ReachTheSampleValues()
    {
        // Analyze takes template text directly, without a stream.
        TemplateDataContract contract = new TemplateDataContractAnalyzer().Analyze(Roles);
        var fields = contract.EnumerateFields().ToDictionary(f => f.Path);
        // visibleIf reads a flag; the C# lambda parameters bind to the line items.
        Assert.Equal(DataFieldKind.Boolean, fields["$.ShowX"].Kind);
        Assert.Equal(DataFieldKind.Boolean, fields["$.Lines[*].Done"].Kind);
        Assert.Equal(DataFieldKind.Decimal, fields["$.Lines[*].Hours"].Kind);
        // Totals sum the row field; colSpan is read as a number but keeps its count role.
        Assert.Equal(DataFieldKind.Decimal, fields["$.Lines[*].Amount"].Kind);
        Assert.Equal(DataFieldHint.CountValue, fields["$.Lines[*].Span"].Hint);

        // Values are picked by role: a language code, a link, a barcode digit string, an existing
        // style name, true for a visibility flag, 1 for a span and a group label for the grouping
        // key.
        JsonNode data = JsonNode.Parse(new TemplateSampleDataGenerator().GenerateJson(contract))!;
        Assert.Equal("en-US", (string?)data["Lang"]);
        Assert.Equal("https://www.example.com", (string?)data["Web"]);
        Assert.Equal("5901234123457", (string?)data["Ean"]);
        Assert.Equal("base", (string?)data["Variant"]);
        Assert.Equal(JsonValueKind.True, data["ShowX"]!.GetValueKind());
        JsonNode line = data["Lines"]![0]!;
        Assert.Equal(1, (int)line["Span"]!);
        Assert.Equal("Group A", (string?)line["Category"]);
        Assert.Equal(JsonValueKind.Number, line["Hours"]!.GetValueKind());
    }

    [Fact]
    public void UnknownProperty_IsAWarningAndTheContractStaysComplete()
    {
        // Inserts the misspelled property "styleRf" into the first Text node.
        TemplateDataContract contract = new TemplateDataContractAnalyzer().Analyze(Invoice.Replace("\"type\": \"Text\", \"text\": \"Faktura", "\"type\": \"Text\", \"styleRf\": \"muted\", \"text\": \"Faktura"));

        Assert.True(contract.IsComplete);
        Assert.Contains(contract.EnumerateFields(), f => f.Path == "$.Number");
        // The unknown property is only warning NRP012, so analysis still finishes and keeps every
        // field.
        Assert.Contains(contract.TemplateDiagnostics, d => d.Code == "NRP012" && d.Severity == DiagnosticSeverity.Warning);
    }

    [Fact]
    public void TemplateWithoutExpressionsOrUnparsable_GivesNoNoteAndAnEmptyContract()
    {
        var analyzer = new TemplateDataContractAnalyzer();
        // The raw template writes the Sum arguments with JSON escapes, so the search text needs
        // \\\" to match them; with the only C# expression removed, no note is made.
        Assert.Null(analyzer.Analyze(Invoice.Replace("{{# Sum(root.Items, \\\"Price\\\") }}", "")).CreateCSharpExpressionsNote());

        // Text that is not JSON gives an incomplete contract with no fields, and the generator
        // answers with an empty object.
        TemplateDataContract broken = analyzer.Analyze("{ not json");
        Assert.False(broken.IsComplete);
        Assert.Empty(broken.EnumerateFields());
        Assert.Equal("{}", new TemplateSampleDataGenerator().GenerateJson(broken));
    }
}

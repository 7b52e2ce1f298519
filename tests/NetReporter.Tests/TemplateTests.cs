/*
 * Tests for template analysis, the fix provider, schema validation modes, style resolution and
 * chart colour parsing. Most tests start from one invoice template read from disk, or from a copy
 * changed by a string replacement, so each diagnostic is caused by exactly the edited text. They
 * assert diagnostic codes, severities and JSON paths, and whether the parse succeeded.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using NetReporter.Common;
using NetReporter.Rendering.Charts;
using NetReporter.Styles;
using NetReporter.Template;
using NetReporter.Template.Ast;
using NetReporter.Template.Fixes;
using NetReporter.Template.Parsing;
using Xunit;

namespace NetReporter.Tests;

public class TemplateTests
{
    /// <summary>
    /// The fixture is found next to this source file rather than relative to the working directory,
    /// so the tests do not depend on where the runner starts.
    /// </summary>
    private static readonly string Invoice = File.ReadAllText(
        Path.Combine(Path.GetDirectoryName(SourcePath())!, "Templates", "invoice.json"));

    /// <summary>
    /// The compiler fills in the path of this source file at the call site, because the argument is
    /// left out.
    /// </summary>
    private static string SourcePath([CallerFilePath] string path = "") => path;

    /// <summary>
    /// Replace changes every "gapMm" key, and the tests expect exactly one resulting diagnostic, at
    /// $.content.root.gapMn.
    /// </summary>
    private static string Misspelled => Invoice.Replace("\"gapMm\"", "\"gapMn\"");

    [Fact]
    public void Analyze_ValidTemplate_ParsesCleanAndTreeFollowsTemplate()
    {
        var result = new TemplateAnalyzer().Analyze(Invoice);

        Assert.True(result.ParseResult.Success);
        Assert.Empty(result.ParseResult.Diagnostics);
        // VisualTree is only dereferenced after a successful parse. Its root's children are the
        // content root followed by the page footer, each carrying the JSON path it came from.
        var sections = result.VisualTree!.Root.Children;
        Assert.Equal(["Stack", "PageNumbers"], sections.Select(s => s.Type));
        Assert.Equal(["Text", "Table"], sections[0].Children.Select(c => c.Type));
        Assert.Equal("$.content.root.items[1]", sections[0].Children[1].Path);
        Assert.Equal("$.pageFooter.root", sections[1].Path);
    }

    [Fact]
    public void Analyze_MisspelledPropertyAndMissingContent_ReportAtTheirPaths()
    {
        var misspelled = new TemplateAnalyzer().Analyze(Misspelled).ParseResult;
        var typo = Assert.Single(misspelled.Diagnostics);
        // The diagnostic points at the misspelled key itself, and its message ends by suggesting
        // the closest known name.
        Assert.Equal(("NRP012", "$.content.root.gapMn"), (typo.Code, typo.JsonPath));
        Assert.EndsWith("Myslíte 'gapMm'?", typo.Message);

        // Renaming "content" to "body" removes the required section. The diagnostic is reported at
        // $.content, where the section is expected, not at the unknown key, and no visual tree is
        // built.
        var noContent = new TemplateAnalyzer().Analyze(Invoice.Replace("\"content\"", "\"body\""));
        Assert.False(noContent.ParseResult.Success);
        Assert.Null(noContent.VisualTree);
        Assert.Contains(noContent.ParseResult.Diagnostics, d => d.Code == "NRP005" && d.JsonPath == "$.content");
    }

    [Fact]
    public void ApplyFixes_RenamesMisspelledProperty_AndFixedJsonParsesClean()
    {
        var root = JsonNode.Parse(Misspelled)!;
        var diagnostics = new TemplateAnalyzer().Parse(Misspelled).Diagnostics;

        // ApplyFixes edits the passed node in place, which is why the test reserializes root
        // rather than the original string.
        var report = DiagnosticFixProvider.ApplyFixes(root, diagnostics);

        Assert.Equal("rename-property", Assert.Single(report.Applied).Kind);
        var reparsed = new TemplateAnalyzer().Parse(root.ToJsonString());
        Assert.True(reparsed.Success);
        Assert.Empty(reparsed.Diagnostics);
    }

    [Fact]
    public void ApplyFixes_UnsafeFix_SkippedOnlyWhenSafeOnly()
    {
        // Swapping the title Text for a Paragraph whose span style has paddingMm produces the only
        // diagnostic, NRP030, whose fix is not marked safe.
        var json = Invoice.Replace(
            "{ \"type\": \"Text\", \"id\": \"title\", \"styleRef\": \"title\", \"text\": \"Invoice {{$.number}}\" }",
            "{ \"type\": \"Paragraph\", \"spans\": [ { \"text\": \"x\", \"style\": { \"paddingMm\": 1 } } ] }");
        var diagnostics = new TemplateAnalyzer().Parse(json).Diagnostics;
        var spanWarning = Assert.Single(diagnostics);
        Assert.Equal("NRP030", spanWarning.Code);

        // The default call applies only safe fixes, so the fix is reported as skipped with
        // NotSafe. A fresh node is parsed for the second call, so it starts from the unmodified
        // tree.
        var safeOnly = DiagnosticFixProvider.ApplyFixes(JsonNode.Parse(json)!, diagnostics);
        Assert.Empty(safeOnly.Applied);
        Assert.Equal(QuickFixSkipReason.NotSafe, Assert.Single(safeOnly.Skipped).Reason);

        var root = JsonNode.Parse(json)!;
        Assert.Single(DiagnosticFixProvider.ApplyFixes(root, diagnostics, safeOnly: false).Applied);
        Assert.Null(root["content"]!["root"]!["items"]![0]!["spans"]![0]!["style"]!["paddingMm"]);
    }

    [Theory]
    [InlineData(ParserValidationMode.Compat, DiagnosticSeverity.Warning, true)]
    [InlineData(ParserValidationMode.Strict, DiagnosticSeverity.Error, false)]
    public void Parse_UnknownProperty_WarningInCompatModeErrorInStrict(ParserValidationMode mode, DiagnosticSeverity severity, bool success)
    {
        // An unknown node property, style property and table cell property all follow the mode.
        var json = Misspelled
            .Replace("\"fontSize\": 10", "\"fontSise\": 10")
            .Replace("{ \"text\": \"{{line.qty}}\" }", "{ \"text\": \"{{line.qty}}\", \"colspan\": 2 }");

        // The three edits give NRP012 for gapMn and NRP013 twice, once for fontSise in a style and
        // once for colspan in a table cell. The codes are sorted because the order is not part of
        // the contract.
        var result = new TemplateSchemaParser(validationMode: mode).Parse(json);

        Assert.Equal(success, result.Success);
        Assert.Equal(["NRP012", "NRP013", "NRP013"], result.Diagnostics.Select(d => d.Code).Order());
        Assert.All(result.Diagnostics, d => Assert.Equal(severity, d.Severity));
    }

    [Fact]
    public void Parse_NodeIdsFromTemplateIdAreStableAcrossParses()
    {
        // Each call parses the template again, so equality shows that the id of the node declared
        // with id "title" is derived, not random per parse.
        Guid IdOfTitle() => ((StackNode)new TemplateSchemaParser().Parse(Invoice).Value!.Content.Root).Items[0].Id;

        Assert.Equal(IdOfTitle(), IdOfTitle());
        Assert.NotEqual(Guid.Empty, IdOfTitle());
    }

    [Fact]
    public void StyleResolver_BorderWithoutPaddingGetsDefaultPadding_DeclaredPaddingKept()
    {
        // "framed" has a full border and no padding, so the resolver supplies a 1 mm padding.
        // "tight" declares a left padding of 0, which keeps PaddingMm null.
        var border = new BorderNode { Width = 1, Color = "#000000" };
        var resolver = new StyleResolver(new Dictionary<string, StyleNode>
        {
            ["framed"] = new() { Border = border },
            ["tight"] = new() { BorderBottom = border, PaddingLeftMm = 0 },
        });

        Assert.Equal(1m, resolver.ResolveForNode(new BoxNode { Type = "Box", StyleRef = "framed" }).PaddingMm);
        var tight = resolver.ResolveForNode(new BoxNode { Type = "Box", StyleRef = "tight" });
        Assert.Null(tight.PaddingMm);
        Assert.Equal(0m, tight.PaddingLeftMm);
    }

    /// <summary>
    /// Short form doubles each digit (f80 gives FF 88 00). Six digits give an opaque colour, and
    /// eight digits put alpha first.
    /// </summary>
    [Theory]
    [InlineData("#f80", 0xFF, 0xFF, 0x88, 0x00)]
    [InlineData("#336699", 0xFF, 0x33, 0x66, 0x99)]
    [InlineData("#80336699", 0x80, 0x33, 0x66, 0x99)]
    public void ChartColors_ParsesHexForms(string text, byte a, byte r, byte g, byte b)
    {
        Assert.True(ChartColors.TryParse(text, out var color));
        Assert.Equal((a, r, g, b), (color.A, color.R, color.G, color.B));
    }

    /// <summary>
    /// Rejected: a missing '#', five digits, a non-hex digit and null.
    /// </summary>
    [Theory]
    [InlineData("336699")]
    [InlineData("#33669")]
    [InlineData("#33669g")]
    [InlineData(null)]
    public void ChartColors_RejectsOtherForms(string? text) => Assert.False(ChartColors.TryParse(text, out _));
}

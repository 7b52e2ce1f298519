/*
 * Checks icon and emoji lookup in the default catalog, in one loaded from a folder of packs and in
 * a hand-built one, then renders Icon and Emoji nodes to HTML and PDF. Lookups report exact,
 * approximated or missing, and rendering turns anything inexact into a warning carrying the node's
 * JSON path, in document order.
 */
using System.Text;
using NetReporter.Bindings;
using NetReporter.Icons;
using NetReporter.Template;
using Xunit;

namespace NetReporter.Tests;

public class IconTests
{
    /// <summary>
    /// Every pack built here has edition "pro".
    /// </summary>
    private static IconPack Pack(string version, params IconDefinition[] icons) => new("pro", version, icons);

    /// <summary>
    /// Each named variant gets the same 640 by 512 shape with one path; with no variants the icon
    /// has nothing to draw.
    /// </summary>
    private static IconDefinition Icon(string name, params string[] variants) =>
        new(name, name, null, [], [], variants.ToDictionary(v => v, _ => new IconShape(640, 512, [new IconPath("M0 0h640v512z", false)])));

    [Fact]
    public void DefaultFindsIconsByNameAndVariant()
    {
        var plain = IconCatalog.Default.FindIcon("house");
        // The "fa-" prefix is dropped, so the glyph's name is "star".
        var regular = IconCatalog.Default.FindIcon("fa-star", "regular");
        var unknown = IconCatalog.Default.FindIcon("no-such-icon");

        // Without a variant, lookup picks solid from the free edition.
        Assert.Equal((IconLookupStatus.Exact, "solid", "free"), (plain.Status, plain.Glyph!.Variant, plain.Glyph.Edition));
        Assert.Equal((IconLookupStatus.Exact, "star", "regular"), (regular.Status, regular.Glyph!.Name, regular.Glyph.Variant));
        Assert.Equal(IconLookupStatus.Missing, unknown.Status);
        Assert.Null(unknown.Glyph);
    }

    [Fact]
    public void DefaultGivesEmojiSvg()
    {
        Assert.True(IconCatalog.Default.TryGetEmojiSvg("❤️", out var svg));
        Assert.StartsWith("<svg", svg);
        Assert.False(IconCatalog.Default.TryGetEmojiSvg("x", out _));
    }

    private const string Template = """
        { "version": "1.0", "page": { "size": "A4", "orientation": "Portrait", "marginsMm": { "top": 10, "right": 10, "bottom": 10, "left": 10 } },
          "styles": { "base": { "fontSize": 10 } },
          "content": { "root": { "type": "Stack", "items": [ ITEMS ] } } }
        """;

    /// <summary>
    /// Binding diagnostics are collected through the callback; the data supplies "star" for the
    /// bound icon name.
    /// </summary>
    private static async Task<(string Output, List<BindingDiagnostic> Warnings)> Render(string items, RenderFormat format, IIconCatalog? icons = null)
    {
        var warnings = new List<BindingDiagnostic>();
        var options = new RenderOptions { Format = format, Icons = icons, OnBindingDiagnostics = (found, _) => warnings.AddRange(found) };
        await using var output = await new ReportRenderer().RenderAsync(
            new MemoryStream(Encoding.UTF8.GetBytes(Template.Replace("ITEMS", items))), new MemoryStream("{ \"icon\": \"star\" }"u8.ToArray()), options);
        // Latin-1 maps every byte to one char, so PDF bytes read without decoding errors and the
        // %PDF header can be checked as text.
        return (new StreamReader(output, Encoding.Latin1).ReadToEnd(), warnings);
    }

    /// <summary>
    /// Builds the base64 data URI form the HTML output embeds, so expected markup can be matched
    /// exactly.
    /// </summary>
    private static string DataUri(string svg) => "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));

    [Fact]
    public async Task IconAndEmojiNodesRenderAsSvgWithWarningsForWhatIsMissing()
    {
        const string items = """
            { "type": "Icon", "name": "house" }, { "type": "Icon", "name": "{{$.icon}}", "variant": "regular" },
            { "type": "Icon", "name": "bell", "variant": "thin" }, { "type": "Icon", "name": "no-such-icon" },
            { "type": "Emoji", "emoji": "❤️" }, { "type": "Emoji", "emoji": "ab" }
            """;

        var (html, htmlWarnings) = await Render(items, RenderFormat.Html);
        var (pdf, pdfWarnings) = await Render(items, RenderFormat.Pdf);

        Assert.Contains(DataUri(IconCatalog.Default.FindIcon("house").Glyph!.ToSvg()), html);
        Assert.Contains(DataUri(IconCatalog.Default.FindIcon("star", "regular").Glyph!.ToSvg()), html);
        Assert.True(IconCatalog.Default.TryGetEmojiSvg("❤️", out var heart));
        Assert.Contains(DataUri(heart), html);
        // Only items 2, 3 and 5 warn: a thin variant the default catalog lacks, an unknown name,
        // and "ab", which is no emoji; the bound name resolves to star regular without a warning.
        Assert.Equal(["NRP041", "NRP040", "NRP039"], htmlWarnings.Select(w => w.Code));
        Assert.Equal(["$.content.root.items[2].variant", "$.content.root.items[3].name", "$.content.root.items[5].emoji"], htmlWarnings.Select(w => w.JsonPath));
        // The bad emoji is literal, so template analysis reports it too; the icon problems show
        // only when rendering.
        Assert.Contains(new TemplateAnalyzer().Parse(Template.Replace("ITEMS", items)).Diagnostics, d => d.Code == "NRP039" && d.JsonPath == "$.content.root.items[5].emoji");
        Assert.StartsWith("%PDF", pdf);
        // PDF rendering reports the same warnings as HTML.
        Assert.Equal(htmlWarnings.Select(w => w.Code), pdfWarnings.Select(w => w.Code));
    }

    [Fact]
    public async Task RenderOptionsIconsFromCreateFindsAnIconOnlyItsFolderPackHas()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var pack = Pack("99.0.0", Icon("only-in-folder", "thin"));
            using (var file = File.Create(Path.Combine(folder, "fa-pro-99.0.0.pack.gz")))
            {
                // Writes the pack into the folder that IconCatalog.Create reads below.
                pack.Save(file);
            }
            const string items = """{ "type": "Icon", "name": "only-in-folder", "variant": "thin" }""";

            var (html, warnings) = await Render(items, RenderFormat.Html, IconCatalog.Create(folder));
            var (_, withoutFolder) = await Render(items, RenderFormat.Html);

            Assert.Empty(warnings);
            // The HTML embeds the pack's own shape drawn in black.
            Assert.Contains(DataUri(SymbolSvg.BuildIcon(pack.Icons.Single().Variants["thin"], "#000000")), html);
            // Without the folder, the default catalog does not know the icon.
            Assert.Equal("NRP040", Assert.Single(withoutFolder).Code);
        }
        finally
        {
            // Removes the temporary folder even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SubstitutesAreApproximatedAndIconsWithoutVariantsAreMissing()
    {
        var catalog = new IconCatalog([Pack("1.0.0", Icon("bell", "regular"), Icon("empty"))]);

        // Only regular exists, so a request for light falls back to it as an approximation.
        var light = catalog.FindIcon("bell", "light");
        // Version "2" is not in the catalog; the 1.0.0 glyph is returned approximated, with a
        // message.
        var otherVersion = catalog.FindIcon("bell", null, "2");

        Assert.Equal((IconLookupStatus.Approximated, "regular"), (light.Status, light.Glyph!.Variant));
        Assert.Equal((IconLookupStatus.Approximated, "1.0.0"), (otherVersion.Status, otherVersion.Glyph!.Version));
        Assert.NotNull(otherVersion.Message);
        Assert.Equal(IconLookupStatus.Missing, catalog.FindIcon("empty").Status);
    }
}

/*
 * Renders the example invoice to PDF, SVG and raster images and reads the results back with the
 * command-line tools pdfinfo, pdftotext, pdfdetach and pdffonts, so these must be on PATH. Invoice
 * builds the template and data JSON, Render runs them through ReportRenderer.RenderAsync into a
 * byte array, and RenderFile writes that array into this instance's temporary folder, which
 * Dispose deletes. Run returns a tool's stdout followed by its stderr, so assertions can match
 * messages from either stream.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using NetReporter.Bindings;
using NetReporter.Rendering;
using NetReporter.Runtime;
using NetReporter.Runtime.Abstractions;
using NetReporter.Styles;
using Xunit;

namespace NetReporter.Tests;

/// <summary>PDF, SVG and image output and the PDF post-processing, read back with poppler's and qpdf's programs.</summary>
public sealed class PdfOutputTests : IDisposable
{
    /// <summary>
    /// Built from this source file's compile-time path (see Source): two folders up, then
    /// examples/Render. The source tree must therefore be present where the tests run.
    /// </summary>
    private static readonly string ExampleDir = Path.Combine(Path.GetDirectoryName(Source())!, "..", "..", "examples", "Render");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nr-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The example invoice on A5 with margins 20/10/25/30 mm, a page header and a footer with page numbers,
    /// and data with <paramref name="items"/> table rows; <paramref name="edit"/> changes the template.
    /// </summary>
    private static (string Template, string Data) Invoice(int items = 3, Action<JsonNode>? edit = null)
    {
        // The template file is parsed, edited as a JsonNode and serialized again, so each test
        // starts from the same example file.
        var template = JsonNode.Parse(File.ReadAllText(Path.Combine(ExampleDir, "invoice.json")))!;
        // A5 portrait is 420 x 595 pt; the three-page test measures word positions against these
        // margins.
        template["page"] = JsonNode.Parse("""{ "size": "A5", "orientation": "Portrait", "marginsMm": { "top": 20, "right": 10, "bottom": 25, "left": 30 } }""");
        template["pageHeader"] = JsonNode.Parse("""{ "root": { "type": "Text", "text": "Hlavička {{$.Number}}" } }""");
        template["pageFooter"] = JsonNode.Parse("""
            { "root": { "type": "Row", "items": [ { "type": "Text", "text": "Patička" },
              { "type": "PageNumbers", "mode": "Current", "showTotal": true, "separator": "/" } ] } }
            """);
        // This node is the example's image, which is given the absolute logo path so the render
        // does not depend on the working directory.
        template["content"]!["root"]!["items"]![0]!["items"]![1]!["src"] = Path.Combine(ExampleDir, "logo.png");
        // edit runs after the fixed page, header and footer settings, so it can change or replace
        // any of them.
        edit?.Invoke(template);
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(ExampleDir, "invoice-data.json")))!;
        // Row i has Quantity i and Price i*100; with the default 3 rows the quantity times price
        // sum is 100 + 400 + 900 = 1400.
        data["Items"] = new JsonArray(Enumerable.Range(1, items)
            .Select(i => (JsonNode)new JsonObject { ["Name"] = $"Položka {i}", ["Quantity"] = i, ["Price"] = i * 100 }).ToArray());
        return (template.ToJsonString(), data.ToJsonString());
    }

    private static async Task<byte[]> Render((string Template, string Data) input, RenderOptions? options = null, IReportPipelineObserver? observer = null)
    {
        // With no options given, a fresh RenderOptions is used; its default format produces the
        // PDFs the other tests read.
        await using var output = await new ReportRenderer().RenderAsync(Stream(input.Template), Stream(input.Data), observer, options ?? new RenderOptions());
        // The output is copied before `await using` disposes the renderer's stream.
        using var copy = new MemoryStream();
        await output.CopyToAsync(copy);
        return copy.ToArray();
    }

    /// <summary>Renders <paramref name="input"/> to a PDF file in the test folder and returns its path.</summary>
    private async Task<string> RenderFile((string Template, string Data) input, RenderOptions? options = null)
    {
        // A Guid file name keeps several renders in one test from overwriting each other.
        var path = Path.Combine(_dir, Guid.NewGuid() + ".pdf");
        await File.WriteAllBytesAsync(path, await Render(input, options));
        return path;
    }

    /// <summary>A one-page PDF whose only text is <paramref name="word"/>.</summary>
    private Task<string> WordPdf(string word) => RenderFile(("""
        { "version": "1.0", "page": { "size": "A5", "orientation": "Portrait", "marginsMm": { "top": 5, "right": 5, "bottom": 5, "left": 5 } },
          "styles": { "base": { "fontSize": 10 } }, "content": { "root": { "type": "Text", "text": "{{$.Word}}" } } }
        """, $$"""{ "Word": "{{word}}" }"""));

    private static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    private static string Run(string program, params string[] args)
    {
        // Both streams are redirected so that messages such as pdfinfo's password error end up in
        // the returned text.
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// -layout keeps table columns on one line separated by spaces, which the \s+ patterns below
    /// rely on.
    /// </summary>
    private static string PageText(string pdf, int page) => Run("pdftotext", "-f", $"{page}", "-l", $"{page}", "-layout", pdf, "-");

    [Fact]
    public async Task Pdf_invoice_has_bound_texts_and_a_three_page_table_with_header_footer_and_page_numbers()
    {
        // 70 rows need exactly three A5 pages with these margins and the header and footer.
        var pdf = await RenderFile(Invoice(70));

        Assert.Contains("Pages:           3", Run("pdfinfo", pdf));
        Assert.Contains("Page size:       420 x 595 pts (A5)", Run("pdfinfo", pdf));
        var pages = Enumerable.Range(1, 3).Select(p => PageText(pdf, p)).ToArray();
        for (var p = 0; p < 3; p++)
        {
            // On every page the header binding, the repeated table header and the footer "p/3"
            // page number must all be present.
            Assert.Contains("Hlavička 2026001", pages[p]);
            Assert.Matches(@"Položka\s+Množství\s+Cena", pages[p]);
            Assert.Matches($@"Patička\s+{p + 1}/3", pages[p]);
        }

        Assert.Matches(@"Faktura\s+2026001", pages[0]);
        Assert.Contains("Odběratel: Jana Nováková, Brno", pages[0]);
        Assert.Matches(@"Položka 1\s+1\s+100", pages[0]);
        Assert.Matches(@"Položka 70\s+70\s+7000", pages[2]);
        Assert.Matches(@"Celkem\s+9000 CZK", pages[2]);
        // Margins 30 mm left (85.04 pt), 10 mm right (391.65 pt), 20 mm top (56.69 pt), 25 mm bottom (524.13 pt).
        var words = Run("pdftotext", "-bbox", "-f", "1", "-l", "1", pdf, "-").Split('\n');
        // Edge takes the first bbox line that holds the word and reads the value between edge="
        // and the next quote. For example, `<word xMin="85.04" ...>Hlavička</word>` gives 85.04.
        double Edge(string word, string edge) => double.Parse(words.First(l => l.Contains($">{word}<")).Split(edge + "=\"")[1].Split('"')[0], CultureInfo.InvariantCulture);
        Assert.InRange(Edge("Hlavička", "xMin"), 85.03, 85.05);
        // The top of the text may sit below the 56.69 pt margin because of line spacing, so a
        // range up to 60 is accepted.
        Assert.InRange(Edge("Hlavička", "yMin"), 56.69, 60);
        // The right margin edge is 420 − 28.35 = 391.65 pt, and the last column ends at or just
        // inside it.
        Assert.InRange(Edge("Cena", "xMax"), 390, 391.65);
        Assert.InRange(Edge("Patička", "yMax"), 515, 524.13);
    }

    [Fact]
    public async Task MaxPages_below_the_page_count_fails_with_the_page_limit_code()
    {
        var observer = new ErrorObserver();
        // Three pages against MaxPages 2 throws, and OnError receives exactly one code.
        await Assert.ThrowsAsync<RenderPageLimitExceededException>(() => Render(Invoice(70), new RenderOptions { MaxPages = 2 }, observer));
        Assert.Equal(["NRP-PIPE-RENDER-PAGE-LIMIT"], observer.Codes);
        Assert.NotEmpty(await Render(Invoice(70), new RenderOptions { MaxPages = 3 })); // as many pages as allowed
    }

    [Fact]
    public async Task Letterhead_for_the_first_page_lies_under_page_one_only()
    {
        var letterhead = await WordPdf("HLAVICKOVY PAPIR");
        // "First" limits the letterhead to page one; the same 70 rows give three pages.
        var pdf = await RenderFile(Invoice(70, t => t["page"]!["letterhead"] = new JsonObject { ["src"] = letterhead, ["pages"] = "First" }));

        Assert.Contains("HLAVICKOVY PAPIR", PageText(pdf, 1));
        Assert.Matches(@"Faktura\s+2026001", PageText(pdf, 1));
        Assert.DoesNotContain("HLAVICKOVY", PageText(pdf, 2) + PageText(pdf, 3));
    }

    [Theory]
    [InlineData(false, "%PDF-")] // refused when loaded
    [InlineData(true, "trailer")] // starts like a PDF, so qpdf fails and the operation runs again without it
    public async Task Letterhead_that_is_not_a_pdf_gives_a_diagnostic_and_the_plain_report(bool pdfHeader, string reason)
    {
        var letterhead = Path.Combine(_dir, Guid.NewGuid() + ".pdf");
        await File.WriteAllTextAsync(letterhead, pdfHeader ? "%PDF-1.4\ngarbage\n" : "plain text");
        IReadOnlyList<BindingDiagnostic> diagnostics = [];
        // The render still succeeds; OnBindingDiagnostics replaces the list with what the render
        // reports.
        var pdf = await Render(Invoice(edit: t => t["page"]!["letterhead"] = new JsonObject { ["src"] = letterhead }),
            new RenderOptions { OnBindingDiagnostics = (found, _) => diagnostics = found });

        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        // In both cases the NRP036 diagnostic points at the letterhead src and names the reason.
        Assert.Contains(diagnostics, d => d.JsonPath == "$.page.letterhead.src" && d.Code == "NRP036" && d.Message.Contains(reason));
    }

    [Fact]
    public async Task Appended_pdfs_follow_the_report_pages()
    {
        string[] append = [await WordPdf("PRILOHA JEDNA"), await WordPdf("PRILOHA DVA")];
        // Both appended PDFs are listed in meta.document.append in this order.
        var pdf = await RenderFile(Invoice(edit: t => t["meta"]!["document"] = new JsonObject { ["append"] = new JsonArray(append.Select(a => (JsonNode)a!).ToArray()) }));

        // Reads the page count from the text after "Pages:" up to the line end; int.Parse accepts
        // the padding spaces.
        var pages = int.Parse(Run("pdfinfo", pdf).Split("Pages:")[1].Split('\n')[0]);
        // The last report page comes before the two one-page attachments, which follow in array
        // order.
        Assert.Contains("Patička", PageText(pdf, pages - 2));
        Assert.Contains("PRILOHA JEDNA", PageText(pdf, pages - 1));
        Assert.Contains("PRILOHA DVA", PageText(pdf, pages));
    }

    [Fact]
    public async Task Caller_attachment_is_attached()
    {
        var pdf = await RenderFile(Invoice(), new RenderOptions { Attachments = [new PdfAttachment { FileName = "note.txt", Content = "hello"u8.ToArray() }] });

        Assert.Contains("1: note.txt", Run("pdfdetach", "-list", pdf));
        // Saving to /dev/stdout lets Run capture the attachment's content, which ties the test to
        // Unix-like systems.
        Assert.Equal("hello", Run("pdfdetach", "-save", "1", "-o", "/dev/stdout", pdf));
    }

    [Fact]
    public async Task EmbedData_attaches_the_input_json()
    {
        var input = Invoice(edit: t => t["meta"]!["document"] = new JsonObject { ["embedData"] = true });
        var pdf = await RenderFile(input);

        Assert.Contains("1: data.json", Run("pdfdetach", "-list", pdf));
        // The attachment equals the data JSON string passed to the renderer.
        Assert.Equal(input.Data, Run("pdfdetach", "-save", "1", "-o", "/dev/stdout", pdf));
    }

    [Fact]
    public async Task Isdoc_section_attaches_the_invoice_xml_built_from_the_data()
    {
        // The isdoc fields are bindings evaluated against the data, and lines repeats once for
        // each element of $.Items, bound as item.
        var pdf = await RenderFile(Invoice(edit: t => t["meta"]!["document"] = JsonNode.Parse("""
            { "isdoc": { "number": "{{$.Number}}", "issueDate": "{{$.IssueDate}}", "supplier": { "name": "Dodavatel s.r.o." },
              "customer": { "name": "{{$.Customer.Name}}" },
              "lines": { "source": "$.Items", "as": "item", "description": "{{item.Name}}", "quantity": "{{item.Quantity}}", "unitPrice": "{{item.Price}}", "vatRate": "21" } } }
            """)));

        Assert.Contains("1: 2026001.isdoc", Run("pdfdetach", "-list", pdf));
        var xml = Run("pdfdetach", "-save", "1", "-o", "/dev/stdout", pdf);
        Assert.Contains("<ID>2026001</ID>", xml);
        Assert.Contains("Jana Nováková", xml);
        // Splitting on the tag gives one more part than there are lines, so 3 lines means 3
        // default rows.
        Assert.Equal(3, xml.Split("<InvoiceLine>").Length - 1);
        Assert.Contains("<PayableAmount>1694.00</PayableAmount>", xml); // (100 + 400 + 900) * 1.21
    }

    [Fact]
    public async Task Encrypted_pdf_asks_for_the_password()
    {
        // Encryption is requested only through RenderOptions; the template is left unchanged.
        var pdf = await RenderFile(Invoice(), new RenderOptions { Encryption = new PdfEncryption { UserPassword = "user", OwnerPassword = "owner" } });

        // Without a password pdfinfo fails, and its stderr message is part of Run's output.
        Assert.Contains("Incorrect password", Run("pdfinfo", pdf));
        Assert.Contains("AES-256", Run("pdfinfo", "-upw", "user", pdf));
        Assert.Matches(@"Faktura\s+2026001", Run("pdftotext", "-upw", "user", pdf, "-"));
    }

    [Theory]
    [InlineData(PdfConformance.PdfA3B, "3")]
    [InlineData(PdfConformance.PdfA2B, "2")] // PDF/A-2b allows no attachments, so the data stays out with a warning
    public async Task PdfA_marks_its_part_and_conformance_b_and_embeds_data_only_in_part_3(PdfConformance conformance, string part)
    {
        IReadOnlyList<BindingDiagnostic> diagnostics = [];
        var pdf = await RenderFile(Invoice(), new RenderOptions
        {
            PdfConformance = conformance,
            EmbedData = true,
            OnBindingDiagnostics = (found, _) => diagnostics = found,
        });

        // -meta prints the XMP metadata, where PDF/A records its part and conformance level.
        var xmp = Run("pdfinfo", "-meta", pdf);
        Assert.Contains($"<pdfaid:part>{part}</pdfaid:part>", xmp);
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xmp);
        Assert.Equal(part == "3", Run("pdfdetach", "-list", pdf).Contains("1: data.json"));
        // The NRP037 warning appears only for PDF/A-2b, where EmbedData cannot be honoured.
        Assert.Equal(part == "2", diagnostics.Any(d => d.Code == "NRP037"));
    }

    [Fact]
    public async Task Svg_is_one_document_of_all_pages_or_one_per_page()
    {
        // A single SVG holds all pages; three pages give four "<svg" openings, and data-pages
        // gives the count.
        var all = Encoding.UTF8.GetString(await Render(Invoice(70), new RenderOptions { Format = RenderFormat.Svg }));
        Assert.Contains("data-pages=\"3\"", all);
        Assert.Equal(4, all.Split("<svg").Length - 1);

        var input = Invoice(70);
        // RenderSvgPagesAsync returns one SVG string per page, each with its own header.
        var pages = await new ReportRenderer().RenderSvgPagesAsync(Stream(input.Template), Stream(input.Data));
        Assert.Equal(3, pages.Count);
        Assert.All(pages, page => Assert.Contains("Hlavička 2026001", page));
        Assert.Contains("Položka 70", pages[2]);
    }

    [Fact]
    public async Task Images_are_the_first_page_or_one_per_page_and_grow_with_the_dpi()
    {
        // In a PNG file the IHDR width and height are stored big-endian at bytes 16 and 20.
        static (int Width, int Height) PngSize(byte[] png) =>
            (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

        var png = await Render(Invoice(70), new RenderOptions { Format = RenderFormat.Png });
        Assert.Equal((840, 1191), PngSize(png)); // A5 at 144 dpi
        // 216 dpi is 1.5 times 144 dpi, so each side grows by about 1.5.
        Assert.Equal((1259, 1786), PngSize(await Render(Invoice(70), new RenderOptions { Format = RenderFormat.Png, ImageDpi = 216 })));
        // A JPEG starts with FF D8, and WebP stores "WEBP" at bytes 8 to 11 after the RIFF header.
        Assert.Equal([0xFF, 0xD8], (await Render(Invoice(70), new RenderOptions { Format = RenderFormat.Jpeg }))[..2]);
        Assert.Equal("WEBP", Encoding.ASCII.GetString(await Render(Invoice(70), new RenderOptions { Format = RenderFormat.Webp }), 8, 4));

        var input = Invoice(70);
        var renderer = new ReportRenderer();
        var pngs = await renderer.RenderPngPagesAsync(Stream(input.Template), Stream(input.Data));
        Assert.Equal(3, pngs.Count);
        // The first-page PNG from the per-page call matches the single-image render byte for byte.
        Assert.Equal(png, pngs[0]);
        Assert.All(await renderer.RenderJpegPagesAsync(Stream(input.Template), Stream(input.Data)), jpeg => Assert.Equal(0xD8, jpeg[1]));
        Assert.Equal(3, (await renderer.RenderWebpPagesAsync(Stream(input.Template), Stream(input.Data))).Count);
    }

    [Fact]
    public async Task Font_from_meta_fonts_is_embedded_for_the_text_it_styles()
    {
        var pdf = await RenderFile(Invoice(edit: t =>
        {
            // This is a system font path, so the test needs the DejaVu fonts installed.
            t["meta"]!["fonts"] = new JsonObject { ["Serif"] = "/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf" };
            t["styles"]!["title"]!["font"] = "Serif";
        }));

        // Registered fonts are renamed nrf-<hash>; the title is the only text in that face.
        Assert.Matches(@"\+nrf-[0-9a-f]+-Book\s", Run("pdffonts", pdf));
        Assert.Matches(@"Faktura\s+2026001", PageText(pdf, 1));
    }

    [Fact]
    public void Chart_value_labels_fit_left_of_the_plot()
    {
        // With a largest value of 4500, the axis gets a tick labelled 4000, which is the label
        // measured below.
        var chart = new ResolvedChart { Categories = ["A", "B", "C"], Series = [new ResolvedChartSeries("Cena", "#1F77B4", [3000m, 1500m, 4500m])] };
        var svg = XDocument.Parse(RenderSinkBase.RenderChartSvg(chart, new ResolvedStyle { FontSize = 10 }, 340, 170)).Root!;

        // A right-aligned label ends at its x; four digits at 10 pt are at least 22 pt wide in any sans face.
        var label = svg.Descendants().First(e => e.Name.LocalName == "text" && e.Value == "4000");
        Assert.Equal("end", label.Attribute("text-anchor")!.Value);
        // The transform's first number after "(" is the label's x, where the right-aligned text
        // ends.
        var x = double.Parse(label.Attribute("transform")!.Value.Split('(', ',')[1], CultureInfo.InvariantCulture);
        Assert.True(x >= 22, $"The label ends at {x} pt.");
    }

    /// <summary>
    /// Records only the codes passed to OnError and ignores the other stages.
    /// </summary>
    private sealed class ErrorObserver : IReportPipelineObserver
    {
        public List<string> Codes { get; } = [];
        public void OnPipelineStarted(ReportPipelineContext context) { }
        public void OnParseStarted(ReportPipelineContext context) { }
        public void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext result) { }
        public void OnRenderStarted(ReportPipelineContext context) { }
        public void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext result) { }
        public void OnError(ReportPipelineContext context, PipelineError error) => Codes.Add(error.Code);
    }

    /// <summary>
    /// CallerFilePath fills path at compile time with this file's path.
    /// </summary>
    private static string Source([CallerFilePath] string path = "") => path;
}

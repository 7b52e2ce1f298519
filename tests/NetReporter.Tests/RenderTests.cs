/*
 * Runs ReportRenderer end to end on the example invoice. It covers HTML and JSON output, the order
 * of pipeline observer events, refusal of bad templates and options, and the rules for loading
 * images from the network and local files. RenderText streams a template and data through
 * RenderAsync and returns the output as text for the assertions. The example folder is located
 * once by FindExampleDir, and the static fields read the template path and data from it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetReporter.Bindings;
using NetReporter.Runtime.Abstractions;
using Xunit;

namespace NetReporter.Tests;

public class RenderTests
{
    /// <summary>
    /// Static initializers run in textual order, so this must come before LogoPath and InvoiceData,
    /// which use it.
    /// </summary>
    private static readonly string ExampleDir = FindExampleDir();
    private static readonly string LogoPath = Path.Combine(ExampleDir, "logo.png");

    /// <summary>The example invoice with its logo given by an absolute path, so the working directory does not matter.</summary>
    private static string InvoiceTemplate(string? logoSrc = null) =>
        File.ReadAllText(Path.Combine(ExampleDir, "invoice.json")).Replace("\"logo.png\"", JsonSerializer.Serialize(logoSrc ?? LogoPath));

    private static readonly string InvoiceData = File.ReadAllText(Path.Combine(ExampleDir, "invoice-data.json"));

    private static async Task<string> RenderText(string template, string data, RenderOptions options, IReportPipelineObserver? observer = null)
    {
        await using var output = await new ReportRenderer().RenderAsync(Stream(template), Stream(data), observer, options);
        // StreamReader reads the output as UTF-8 by default, which keeps the Czech text intact.
        return new StreamReader(output).ReadToEnd();
    }

    private static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Html_invoice_has_bound_values_rows_inline_svgs_watermark_and_missing_field_diagnostic()
    {
        IReadOnlyList<BindingDiagnostic> diagnostics = [];
        // The chart reads an array the data lacks.
        var template = JsonNode.Parse(InvoiceTemplate())!;
        // Index 4 is the chart node; the diagnostic's JsonPath asserted below repeats this index.
        template["content"]!["root"]!["items"]![4]!["source"] = "$.NoSuchItems";
        var html = await RenderText(template.ToJsonString(), InvoiceData, new RenderOptions
        {
            Format = RenderFormat.Html,
            Watermark = "KOPIE",
            OnBindingDiagnostics = (found, _) => diagnostics = found,
        });

        Assert.StartsWith("<!DOCTYPE html>", html);
        foreach (var text in new[] { "Faktura 2026001", "Jana Nováková, Brno", "Konzultace", "Licence", "Školení", "Celkem", "9000 CZK", "KOPIE" })
        {
            Assert.Contains(text, html);
        }

        Assert.Equal(5, html.Split("<tr").Length - 1); // header, three items, total
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(LogoPath)), html);
        // Chart, barcode, payment QR and checkbox are inline SVG images.
        Assert.True(html.Split("data:image/svg+xml;base64,").Length - 1 >= 4);
        // Without DebugMode no debug markup is emitted.
        Assert.DoesNotContain("html-debug", html);
        Assert.Contains(diagnostics, d => d.JsonPath == "$.content.root.items[4].source" && d.Message.Contains("$.NoSuchItems"));

        // DebugMode adds labels, a script and data-nr-type attributes that name each node's type.
        var debug = await RenderText(InvoiceTemplate(), InvoiceData, new RenderOptions { Format = RenderFormat.Html, DebugMode = true });
        Assert.Contains("nr-debug-label", debug);
        Assert.Contains("<script>", debug);
        Assert.Contains("data-nr-type=\"Text\"", debug);
    }

    [Fact]
    public async Task Json_invoice_is_the_render_tree_with_sections_and_nodes()
    {
        using var doc = JsonDocument.Parse(await RenderText(InvoiceTemplate(), InvoiceData, new RenderOptions { Format = RenderFormat.Json }));
        var content = doc.RootElement.GetProperty("sections").GetProperty("content");
        var strings = new List<string>();
        Collect(content, strings);
        foreach (var text in new[] { "Faktura 2026001", "Konzultace", "Školení", "Table", "Chart", "Barcode", "PaymentQr", "Checkbox", "file-exists" })
        {
            Assert.Contains(text, strings);
        }

        // Collects every string value at any depth, so type names such as "Table" and codes such
        // as "file-exists" count like text. Property names, numbers and booleans are skipped.
        static void Collect(JsonElement element, List<string> into)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String: into.Add(element.GetString()!); break;
                case JsonValueKind.Array: foreach (var item in element.EnumerateArray()) Collect(item, into); break;
                case JsonValueKind.Object: foreach (var property in element.EnumerateObject()) Collect(property.Value, into); break;
            }
        }
    }

    [Fact]
    public async Task Observer_sees_the_stages_in_order_parse_errors_and_refused_options()
    {
        var observer = new RecordingObserver();
        await RenderText(InvoiceTemplate(), InvoiceData, new RenderOptions { Format = RenderFormat.Json }, observer);
        // On success each stage reports its start and end, in pipeline order.
        Assert.Equal(["started", "parse", "parsed", "render", "rendered"], observer.Events);

        observer = new RecordingObserver();
        // A template with only a version fails validation, so parsing reports an error and no
        // parsed or render events follow.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RenderText("{\"version\":\"1.0\"}", "{}", new RenderOptions(), observer));
        Assert.Equal(["started", "parse", "error:NRP-PIPE-PARSE-VALIDATION"], observer.Events);

        observer = new RecordingObserver();
        // MaxPages 0 is refused before the pipeline starts, so there are no events at all.
        // ThrowsAnyAsync also accepts derived types such as ArgumentOutOfRangeException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => RenderText(InvoiceTemplate(), InvoiceData, new RenderOptions { MaxPages = 0 }, observer));
        Assert.Empty(observer.Events);
    }

    [Fact]
    public async Task Default_options_refuse_a_bad_colour_at_parse()
    {
        const string template = """
            { "version": "1.0", "page": { "size": "A4", "orientation": "Portrait", "marginsMm": { "top": 15, "right": 15, "bottom": 15, "left": 15 } },
              "styles": { "base": {} }, "content": { "root": { "type": "Text", "text": "x", "style": { "color": "bluish" } } } }
            """;
        var observer = new RecordingObserver();
        // The validation message quotes the rejected colour value.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RenderText(template, "{}", new RenderOptions(), observer));
        Assert.Contains("'bluish'", error.Message);
        Assert.Equal(["started", "parse", "error:NRP-PIPE-PARSE-VALIDATION"], observer.Events);
    }

    [Theory]
    [InlineData(PdfConformance.PdfA3B, true, false)]
    [InlineData(PdfConformance.PdfA2B, false, true)]
    public async Task Validator_refuses_pdf_options_pdfa_forbids(PdfConformance conformance, bool encrypt, bool attach)
    {
        // One case per row: PDF/A-3b with encryption, and PDF/A-2b with an attachment. Each is
        // refused with ArgumentException.
        var options = new RenderOptions
        {
            PdfConformance = conformance,
            Encryption = encrypt ? new PdfEncryption { OwnerPassword = "owner" } : null,
            Attachments = attach ? [new PdfAttachment { FileName = "a.txt", Content = new byte[] { 1 } }] : null,
        };
        await Assert.ThrowsAsync<ArgumentException>(() => RenderText(InvoiceTemplate(), InvoiceData, options));
    }

    [Fact]
    public async Task Http_image_on_this_machine_is_inlined_only_when_allowed_and_refused_local_file_falls_back()
    {
        var png = File.ReadAllBytes(LogoPath);
        using var server = new TinyServer(png);
        var template = InvoiceTemplate(server.Url);

        // The logo src is the loopback URL of TinyServer, which is fetched only when private
        // network sources are allowed.
        var allowed = await RenderText(template, InvoiceData, new RenderOptions { Format = RenderFormat.Html, AllowPrivateNetworkSources = true });
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(png), allowed);

        // Without the setting only public addresses are fetched, so the loopback image is the fallback.
        var guarded = await RenderText(template, InvoiceData, new RenderOptions { Format = RenderFormat.Html });
        Assert.DoesNotContain(Convert.ToBase64String(png), guarded);
        // The fallback text replaces an image that is not loaded.
        Assert.Contains("Obrázek nenalezen", guarded);

        var noLocal = new RenderOptions { Format = RenderFormat.Html, AllowLocalImageSources = false };
        var html = await RenderText(InvoiceTemplate(), InvoiceData, noLocal);
        Assert.DoesNotContain(Convert.ToBase64String(png), html);
        Assert.Contains("Obrázek nenalezen", html);
        // JSON output carries the reason code for the refused local file.
        var json = await RenderText(InvoiceTemplate(), InvoiceData, new RenderOptions { Format = RenderFormat.Json, AllowLocalImageSources = false });
        Assert.Contains("local-sources-disabled", json);
    }

    /// <summary>
    /// Records each callback as a short tag, and errors with their code, so tests can compare the
    /// whole sequence.
    /// </summary>
    private sealed class RecordingObserver : IReportPipelineObserver
    {
        public List<string> Events { get; } = [];
        public void OnPipelineStarted(ReportPipelineContext context) => Events.Add("started");
        public void OnParseStarted(ReportPipelineContext context) => Events.Add("parse");
        public void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext result) => Events.Add("parsed");
        public void OnRenderStarted(ReportPipelineContext context) => Events.Add("render");
        public void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext result) => Events.Add("rendered");
        public void OnError(ReportPipelineContext context, PipelineError error) => Events.Add("error:" + error.Code);
    }

    /// <summary>Serves one PNG over HTTP on 127.0.0.1 at a free port.</summary>
    private sealed class TinyServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public TinyServer(byte[] body)
        {
            // Port 0 makes the OS choose a free port; the probe then releases it for HttpListener
            // to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/logo.png";
            // HttpListener prefixes must end with "/".
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Serves the same PNG for any path until Dispose closes the listener, which ends the
            // loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    context.Response.ContentType = "image/png";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>examples/Render, found from this source file's path or above the test output directory.</summary>
    private static string FindExampleDir([CallerFilePath] string sourceFile = "")
    {
        // Tries the source file's folder first, then the test output folder, and walks up to the
        // root from each.
        foreach (var start in new[] { Path.GetDirectoryName(sourceFile), AppContext.BaseDirectory })
        {
            for (var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "examples", "Render");
                if (File.Exists(Path.Combine(candidate, "invoice.json")))
                {
                    return candidate;
                }
            }
        }

        // Reached only when neither walk finds invoice.json.
        throw new DirectoryNotFoundException("examples/Render not found.");
    }
}

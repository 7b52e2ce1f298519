/*
 * Implements the template tools: validating a template, validating data by a full PDF render,
 * deriving the data contract, generating sample data, and composing an ISDOC attachment. Four of
 * the five operations read their streams to text through ReadTextAsync, which rewinds seekable
 * streams and leaves them open for the caller. Templates are parsed with TemplateSchemaParser.
 * Binding diagnostics come either from a render callback or directly from the ISDOC builder, and
 * are returned inside the result objects. Cancellation always propagates as an exception instead
 * of becoming an invalid result.
 */
using System.Text;
using System.Text.Json;
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Runtime.Abstractions;
using NetReporter.Runtime.Session;
using NetReporter.Template.Parsing;
using NetReporter.Template.Schema;
using NetReporter.Template.DataContract;

namespace NetReporter;

/// <inheritdoc cref="ITemplateTools"/>
public sealed class TemplateTools : ITemplateTools
{
    // Vracíme jen přiměřený počet diagnostik bindingů, ať výsledek neroste s každým elementem.
    private const int MaxIsdocDiagnostics = 50;

    /// <summary>
    /// Held for the lifetime of this instance and reused by every call; the constructor substitutes
    /// default instances for nulls.
    /// </summary>
    private readonly ReportRenderer _renderer;
    private readonly TemplateDataContractAnalyzer _analyzer;
    private readonly TemplateSampleDataGenerator _generator;
    private readonly int _maxCSharpExpressions;

    /// <summary>
    /// Vytvoří nástroje nad dodaným rendererem, analyzátorem a generátorem.
    /// Chybějící závislosti se vytvoří s výchozím nastavením.
    /// </summary>
    /// <param name="maxCSharpExpressions">
    /// Strop C# výrazů v šabloně při validaci dat (viz <see cref="RenderOptions.MaxCSharpExpressions"/>).
    /// </param>
    public TemplateTools(
        ReportRenderer? renderer = null,
        TemplateDataContractAnalyzer? analyzer = null,
        TemplateSampleDataGenerator? generator = null,
        int maxCSharpExpressions = CSharpExpressionEvaluator.DefaultMaxCachedExpressions)
    {
        _renderer = renderer ?? new ReportRenderer();
        _analyzer = analyzer ?? new TemplateDataContractAnalyzer();
        _generator = generator ?? new TemplateSampleDataGenerator();
        _maxCSharpExpressions = maxCSharpExpressions;
    }

    /// <inheritdoc/>
    public async Task<TemplateValidationResult> ValidateTemplateAsync(Stream templateStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default)
    {
        // A null templateStream is rejected inside ReadTextAsync with ArgumentNullException.
        var json = await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false);
        var parser = new TemplateSchemaParser(validationMode: validationMode);
        var parseResult = parser.Parse(json, cancellationToken);

        // Kept as a separate variable so that the expressions note can be appended without
        // changing parseResult.Diagnostics.
        IReadOnlyList<Diagnostic> diagnostics = parseResult.Diagnostics;
        var document = parseResult.Value;

        // Poznámka o C# výrazech v šabloně se přidává k diagnostikám parseru.
        if (document is not null)
        {
            var dataContract = _analyzer.Analyze(document);
            if (dataContract.CreateCSharpExpressionsNote() is { } expressionsNote)
            {
                // The collection expression builds a new list with the note as its last entry.
                diagnostics = [.. diagnostics, expressionsNote];
            }
        }

        var errorCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Error);
        var warningCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Warning);

        // IsValid follows the parser alone, so the appended expressions note changes the counts
        // but never the validity.
        return new TemplateValidationResult(
            IsValid: parseResult.Success,
            ErrorCount: errorCount,
            WarningCount: warningCount,
            Diagnostics: diagnostics);
    }

    /// <inheritdoc/>
    public async Task<TemplateDataValidationResult> ValidateDataAsync(Stream templateStream, Stream dataStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(templateStream);
        ArgumentNullException.ThrowIfNull(dataStream);

        // Diagnostiky bindingů zachytí callback renderu; k dispozici jsou i ve větvi s výjimkou.
        IReadOnlyList<BindingDiagnostic> diagnostics = [];
        // Both locals are written only by the OnBindingDiagnostics callback. If the render fails
        // before invoking it, they stay empty and zero.
        var omitted = 0;
        // The PDF render is only a vehicle for exercising bindings; local PDF and image sources
        // are turned off for it.
        var options = new RenderOptions
        {
            Format = RenderFormat.Pdf,
            ValidationMode = validationMode,
            MaxCSharpExpressions = _maxCSharpExpressions,
            AllowLocalPdfSources = false,
            AllowLocalImageSources = false,
            OnBindingDiagnostics = (captured, omittedCount) =>
            {
                diagnostics = captured;
                omitted = omittedCount;
            },
        };
        try
        {
            // The output is disposed when the try block ends; only its Length is read, for
            // BytesProduced.
            await using var output = await _renderer.RenderAsync(
                    templateStream, dataStream, SilentObserver.Instance, options, cancellationToken)
                .ConfigureAwait(false);

            // Only binding errors make the data invalid; warnings are still returned in
            // BindingDiagnostics.
            var errorCount = diagnostics.Count(d => d.Severity == BindingDiagSeverity.Error);
            return new TemplateDataValidationResult(
                IsValid: errorCount == 0,
                BytesProduced: output.Length,
                Error: errorCount == 0 ? null : $"Render vytvořil {errorCount} chyb bindingů; JSON cesty jsou v BindingDiagnostics.",
                BindingDiagnostics: diagnostics)
            { OmittedBindingDiagnostics = omitted };
        }
        catch (OperationCanceledException)
        {
            // Zrušení nemá variantu „nevalidní data" — volající dostane OperationCanceledException.
            throw;
        }
        catch (Exception ex)
        {
            // BytesProduced is null here, and the result carries whatever diagnostics the callback
            // had captured before the failure.
            return new TemplateDataValidationResult(false, null, ex.Message, diagnostics)
            { OmittedBindingDiagnostics = omitted };
        }
    }

    /// <inheritdoc/>
    public async Task<TemplateDataContract> GetDataContractAsync(Stream templateStream,
        CancellationToken cancellationToken = default)
    {
        // Parsing, analysis and their failure reporting are delegated entirely to the analyzer's
        // string overload.
        var json = await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false);
        return _analyzer.Analyze(json, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<TemplateSampleDataResult> GenerateSampleDataAsync(Stream templateStream,
        SampleDataOptions? options = null, CancellationToken cancellationToken = default)
    {
        var json = await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false);
        var dataContract = _analyzer.Analyze(json, cancellationToken);
        // The sample JSON is generated even when the contract is incomplete; IsComplete and Issues
        // tell the caller how far to trust it.
        var sampleJson = _generator.GenerateJson(dataContract, options);

        return new TemplateSampleDataResult(
            IsComplete: dataContract.IsComplete,
            JsonData: sampleJson,
            Issues: dataContract.Issues,
            TemplateDiagnostics: dataContract.TemplateDiagnostics);
    }

    /// <inheritdoc/>
    public async Task<TemplateIsdocResult> ComposeIsdocAsync(Stream templateStream, Stream dataStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default)
    {
        // templateStream is checked later, by ReadTextAsync. Both streams are read in full before
        // the template is parsed, so both are consumed even when parsing fails.
        ArgumentNullException.ThrowIfNull(dataStream);

        var templateJson = await ReadTextAsync(templateStream, cancellationToken).ConfigureAwait(false);
        var dataJson = await ReadTextAsync(dataStream, cancellationToken).ConfigureAwait(false);

        var parseResult = new TemplateSchemaParser(validationMode: validationMode)
            .Parse(templateJson, cancellationToken);
        // The ISDOC is composed only from a template that parsed successfully. Otherwise the
        // parser diagnostics are returned through Fail, with no binding diagnostics.
        if (!parseResult.Success || parseResult.Value is null)
        {
            return Fail("Šablona má chyby, ISDOC z ní nejde složit.", parseResult.Diagnostics);
        }

        var isdocNode = parseResult.Value.Meta?.Document?.Isdoc;
        if (isdocNode is null)
        {
            return Fail("Šablona nemá sekci meta.document.isdoc.", parseResult.Diagnostics);
        }

        var bindingDiagnostics = new List<BindingDiagnostic>();
        PdfAttachment? attachment;
        try
        {
            // Empty or whitespace-only data is replaced by "{}", so bindings see an empty object
            // instead of failing to parse. The session is disposed at the end of the try block,
            // after the attachment has been built.
            using var session = new RenderSession(
                string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson,
                parseResult.Value.Meta?.Assets,
                ReportRenderer.GetTemplateCulture(parseResult.Value.Meta?.Culture));
            var runtime = new BindingRuntime(new BindingEvaluator());
            // The builder appends its binding problems to bindingDiagnostics and yields null when
            // the attachment cannot be composed.
            attachment = NetReporter.Isdoc.IsdocTemplateBuilder.CreateAttachment(
                isdocNode, runtime, session.RootContext, bindingDiagnostics);
        }
        catch (JsonException ex)
        {
            // Only JsonException is turned into a failed result; any other exception from the
            // session or the builder propagates to the caller.
            return Fail("Vstupní data nejsou platný JSON: " + ex.Message, parseResult.Diagnostics);
        }

        // Rozumný strop diagnostik na jeden výsledek (zbytek drží OmittedBindingDiagnostics).
        var omitted = Math.Max(0, bindingDiagnostics.Count - MaxIsdocDiagnostics);
        // Example: with 73 diagnostics, the first 50 are shown and OmittedBindingDiagnostics is
        // 23; with 10, all are shown and 0 are omitted.
        var shownDiagnostics = bindingDiagnostics.Take(MaxIsdocDiagnostics).ToList();

        // A null attachment is reported with the truncated binding diagnostics, which explain why
        // composition failed.
        if (attachment is null)
        {
            return new TemplateIsdocResult(
                IsValid: false,
                FileName: null,
                Content: null,
                Error: "ISDOC se z dat nepodařilo složit; důvody jsou v diagnostikách bindingů (NRP042) s JSON cestou hodnoty.",
                TemplateDiagnostics: parseResult.Diagnostics,
                BindingDiagnostics: shownDiagnostics)
            { OmittedBindingDiagnostics = omitted };
        }

        // Bajty jsou předané kopií výsledku složení.
        return new TemplateIsdocResult(
            IsValid: true,
            FileName: attachment.FileName,
            Content: attachment.Content.ToArray(),
            Error: null,
            TemplateDiagnostics: parseResult.Diagnostics,
            BindingDiagnostics: shownDiagnostics)
        { OmittedBindingDiagnostics = omitted };
    }

    /// <summary>
    /// Seekable streams are rewound so that content already read by the caller is still read in
    /// full. Non-seekable streams are read from their current position. BOM detection can override
    /// the UTF-8 default, and leaveOpen keeps the stream owned by the caller.
    /// </summary>
    private static async Task<string> ReadTextAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: 4096, leaveOpen: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Neúspěšný výsledek ISDOC bez složené přílohy — u chyb šablony je nesou template diagnostiky.</summary>
    internal static TemplateIsdocResult Fail(string error,
        IReadOnlyList<Diagnostic> templateDiagnostics) =>
        new(false, null, null, error, templateDiagnostics, []);

    /// <summary>
    /// Observer bez efektu: `ValidateDataAsync` skládá PDF čistě kvůli diagnostikám bindingů.
    /// Všechny hooky jsou prázdné.
    /// </summary>
    private sealed class SilentObserver : IReportPipelineObserver
    {
        /// <summary>
        /// The class has no state, so one shared instance serves every call.
        /// </summary>
        public static readonly SilentObserver Instance = new();

        public void OnPipelineStarted(ReportPipelineContext context)
        {
        }

        public void OnParseStarted(ReportPipelineContext context)
        {
        }

        public void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext result)
        {
        }

        public void OnRenderStarted(ReportPipelineContext context)
        {
        }

        public void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext result)
        {
        }

        public void OnError(ReportPipelineContext context, PipelineError error)
        {
        }
    }
}

/*
 * Turns a template stream and a JSON data stream into a rendered report as PDF, HTML, SVG, JSON,
 * or PNG/JPEG/WebP images. Every public entry point funnels into RunPipelineAsync. It reads both
 * streams, parses the template and builds a RenderSession, resources, fonts and a StyleResolver.
 * It packs these into a RenderInputs record, calls a format-specific render delegate, and then
 * runs a post-processing delegate if one is given. PDF, SVG and image output go through
 * QuestPdfTemplateDocument and share QuestPDF settings applied once per process. HTML and JSON
 * output drive TemplateRuntimeEngine straight into a sink as a single page. Stage timing, binding
 * diagnostics and failures go to an optional observer, the logger and the OnBindingDiagnostics
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Rendering.Html;
using NetReporter.Rendering.Pdf;
using NetReporter.Rendering.Json;
using NetReporter.Rendering.Svg;
using NetReporter.Rendering.Fonts;
using NetReporter.Rendering.QuestPdf;
using NetReporter.Rendering.Resources;
using NetReporter.Runtime;
using NetReporter.Runtime.Abstractions;
using NetReporter.Runtime.Session;
using NetReporter.Styles;
using NetReporter.Template.Parsing;
using NetReporter.Template.Ast;
using NetReporter.Template.Schema;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NetReporter;

/// <summary>
/// Hlavní orchestrátor: spojuje schéma šablony, JSON data, layout engine a renderery.
/// </summary>
public sealed class ReportRenderer : IReportRenderer
{
    // Tichý výchozí logger – renderer nevypisuje nic, kdo chce logy/trace,
    // předá vlastní (ILogger) nebo observer.
    private static readonly object LicenseLock = new();
    /// <summary>
    /// Set only after all QuestPDF settings are written inside LicenseLock. It is volatile so that
    /// the unlocked first check in EnsureQuestPdfSettings sees a write made by another thread.
    /// </summary>
    private static volatile bool _licenseInitialized;

    /// <summary>
    /// Default observer. A per-call observer that is null falls back to this one in
    /// RunPipelineAsync, so passing null to an overload never silences it.
    /// </summary>
    private readonly IReportPipelineObserver? _observer;
    /// <summary>
    /// Never null, because the constructor substitutes NullLogger when no logger is given.
    /// </summary>
    private readonly ILogger<ReportRenderer> _logger;
    /// <summary>
    /// Optional. When it is null, every component logger created from it (parser, session, engine,
    /// PDF document) is null as well.
    /// </summary>
    private readonly ILoggerFactory? _loggerFactory;

    /// <summary>
    /// Počet dosud zkompilovaných C# výrazů šablon v bindingu (zůstává po dobu životního cyklu procesu).
    /// </summary>
    public static int CompiledCSharpExpressionCount => CSharpExpressionEvaluator.CachedExpressionCount;

    /// <summary>Adresář pro dočasné soubory pdf post-processingu; null znamená systémový TEMP.</summary>
    internal string? PdfTempDirectory { get; init; }

    /// <summary>
    /// All three dependencies are optional. With none given, the renderer logs nothing and reports
    /// to no observer.
    /// </summary>
    public ReportRenderer(
        IReportPipelineObserver? observer = null,
        ILogger<ReportRenderer>? logger = null,
        ILoggerFactory? loggerFactory = null)
    {
        _observer = observer;
        _logger = logger ?? NullLogger<ReportRenderer>.Instance;
        _loggerFactory = loggerFactory;
    }

    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        CancellationToken cancellationToken = default)
    {
        // Passes null options, which the four-argument overload replaces with a new RenderOptions,
        // so the format is whatever RenderOptions defaults to.
        return RenderAsync(templateStream, dataStream, _observer, null, cancellationToken);
    }

    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions options,
        CancellationToken cancellationToken = default)
    {
        // Uses the instance observer together with the caller's options.
        return RenderAsync(templateStream, dataStream, _observer, options, cancellationToken);
    }

    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        CancellationToken cancellationToken = default)
    {
        // An explicit null observer still ends up as the instance observer through the fallback in
        // RunPipelineAsync.
        return RenderAsync(templateStream, dataStream, observer, null, cancellationToken);
    }

    public Task<Stream> RenderAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options,
        CancellationToken cancellationToken = default)
    {
        // Null options become a new RenderOptions. The format is read once here and captured by
        // both delegates passed below.
        options ??= new RenderOptions();
        var format = options.Format;

        // Only PDF gets a post-processing step. The reported size is the stream length measured
        // after that step.
        return RunPipelineAsync(
            templateStream,
            dataStream,
            observer,
            options,
            format,
            inputs =>
            {
                // HTML and JSON receive the inputs unpacked, while the other formats receive the
                // whole record. Any format value not listed, Pdf included, falls to the PDF
                // renderer.
                Stream output = format switch
                {
                    RenderFormat.Html => RenderHtmlDocument(
                        inputs.Template, inputs.Styles, inputs.Bindings, inputs.Session, inputs.EngineLogger,
                        inputs.Options, inputs.Resources, inputs.Fonts, inputs.Diagnostics, inputs.CancellationToken),
                    RenderFormat.Svg => RenderSvgDocument(inputs),
                    RenderFormat.Png => RenderImageDocument(inputs, ImageFormat.Png),
                    RenderFormat.Jpeg => RenderImageDocument(inputs, ImageFormat.Jpeg),
                    RenderFormat.Webp => RenderImageDocument(inputs, ImageFormat.Webp),
                    RenderFormat.Json => RenderJsonDocument(
                        inputs.Template, inputs.Styles, inputs.Bindings, inputs.Session, inputs.EngineLogger,
                        inputs.Resources, inputs.Diagnostics, inputs.CancellationToken),
                    _ => RenderPdfDocument(inputs)
                };
                // Rewinds the stream, because the PDF MemoryStream is left at its end after
                // generation. The post-processing step that runs next and the caller both get it
                // at position zero.
                output.Position = 0;
                return output;
            },
            format == RenderFormat.Pdf
                ? (inputs, generated) => PostProcessPdf(inputs, generated)
                : null,
            output => output.Length,
            cancellationToken);
    }

    /// <summary>
    /// Renderuje výsledné SVG po stránkách (každá stránka jako samostatný SVG dokument).
    /// </summary>
    public Task<IReadOnlyList<string>> RenderSvgPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the overload below using the instance observer.
        return RenderSvgPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);
    }

    public Task<IReadOnlyList<string>> RenderSvgPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Always renders as RenderFormat.Svg whatever options.Format says. The size reported to
        // the observer is the summed UTF-8 byte count of all pages; for example, pages of 1,200
        // and 3,400 bytes report 4,600.
        return RunPipelineAsync(
            templateStream,
            dataStream,
            observer,
            options ?? new RenderOptions(),
            RenderFormat.Svg,
            inputs => RenderSvgPages(inputs),
            postProcess: null,
            measureOutput: pages => pages.Sum(p => (long)Encoding.UTF8.GetByteCount(p)),
            cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the overload below using the instance observer.
        return RenderWebpPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Fixes both the pipeline format used for validation and the QuestPDF image format to
        // WebP.
        return RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Webp, ImageFormat.Webp, cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the overload below using the instance observer.
        return RenderPngPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Fixes both the pipeline format used for validation and the QuestPDF image format to PNG.
        return RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Png, ImageFormat.Png, cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(
        Stream templateStream,
        Stream dataStream,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the overload below using the instance observer.
        return RenderJpegPagesAsync(templateStream, dataStream, _observer, options, cancellationToken);
    }

    public Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Fixes both the pipeline format used for validation and the QuestPDF image format to
        // JPEG.
        return RenderImagePagesAsync(templateStream, dataStream, observer, options, RenderFormat.Jpeg, ImageFormat.Jpeg, cancellationToken);
    }

    private Task<IReadOnlyList<byte[]>> RenderImagePagesAsync(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions? options,
        RenderFormat format,
        ImageFormat imageFormat,
        CancellationToken cancellationToken)
    {
        // Shared by the three image page methods. The size reported to the observer is the sum of
        // the page byte lengths, e.g. 10,000 and 12,500 give 22,500.
        return RunPipelineAsync(
            templateStream,
            dataStream,
            observer,
            options ?? new RenderOptions(),
            format,
            inputs => RenderImagePages(inputs, imageFormat),
            postProcess: null,
            measureOutput: pages => pages.Sum(p => (long)p.Length),
            cancellationToken);
    }

    /// <summary>
    /// Runs one render job end to end and returns what the render delegate produced, or what
    /// postProcess made of it. currentStage tracks Parse, Render or PostProcess so the catch block
    /// can pick the right stopwatch and error code. Any failure inside the try block is reported to
    /// the observer, the logger and the diagnostics callback, then rethrown unchanged.
    /// </summary>
    private async Task<T> RunPipelineAsync<T>(
        Stream templateStream,
        Stream dataStream,
        IReportPipelineObserver? observer,
        RenderOptions options,
        RenderFormat format,
        Func<RenderInputs, T> render,
        Func<RenderInputs, T, T>? postProcess,
        Func<T, long> measureOutput,
        CancellationToken cancellationToken)
    {
        // These checks and the options validation run before OnPipelineStarted and outside the try
        // block. A failure here therefore reaches neither the observer's OnError nor the
        // diagnostics callback.
        ArgumentNullException.ThrowIfNull(templateStream);
        ArgumentNullException.ThrowIfNull(dataStream);
        RenderOptionsValidator.Validate(options, format);
        var effectiveObserver = observer ?? _observer;

        var startedUtc = DateTimeOffset.UtcNow;
        // A fresh 32-character hex id (format N, no hyphens) is made for each call. It is used for
        // the JobId logging scope and the observer context.
        var jobId = Guid.NewGuid().ToString("N");
        // Template name, version and culture are unknown until parsing. They are filled in later
        // on a copy of this record.
        var context = new ReportPipelineContext(jobId, null, null, null, startedUtc);
        effectiveObserver?.OnPipelineStarted(context);

        using var jobScope = _logger.BeginScope(new Dictionary<string, object?>
        {
            ["JobId"] = context.JobId
        });

        _logger.LogInformation("Render job started");

        // Both stay null until their stage begins. The catch block reports the elapsed time of
        // whichever stage was running.
        Stopwatch? parseStopwatch = null;
        Stopwatch? renderStopwatch = null;
        var currentStage = "Init";
        // Declared outside the try so the catch block can still snapshot the binding diagnostics
        // collected before a failure.
        BindingDiagnosticCollector? diagnostics = null;

        try
        {
            currentStage = "Parse";
            parseStopwatch = Stopwatch.StartNew();
            effectiveObserver?.OnParseStarted(context);

            // The template is read fully before the data. Each stream is rewound first when it is
            // seekable and is left open for the caller.
            var templateJson = await ReadStreamAsync(templateStream, cancellationToken);
            var dataJson = await ReadStreamAsync(dataStream, cancellationToken);

            var parser = new TemplateSchemaParser(
                null,
                _loggerFactory?.CreateLogger<TemplateSchemaParser>(),
                options.ValidationMode);

            var parseResult = parser.Parse(templateJson, cancellationToken);
            parseStopwatch.Stop();
            // A failed parse becomes an InvalidOperationException thrown inside the try. It is
            // therefore classified in stage Parse as Template with code NRP-PIPE-PARSE-VALIDATION.
            if (!parseResult.Success || parseResult.Value is null)
            {
                var parseError = "Parse šablony selhal.";
                if (parseResult.Diagnostics.Count > 0)
                {
                    // The diagnostics are joined into the message, e.g. "Error: msg @ $.content;
                    // Warning: msg @ $.page".
                    parseError += " Diagnostiky: " + FormatDiagnostics(parseResult.Diagnostics);
                }

                _logger.LogError("Template parse failed after {DurationMs} ms, diags={DiagCount}",
                    parseStopwatch.ElapsedMilliseconds, parseResult.Diagnostics.Count);
                throw new InvalidOperationException(parseError);
            }

            var template = parseResult.Value;
            // A non-blank options.Watermark is appended after the template's own watermarks. The
            // with expression works on a copy of the template record, so the parsed value is left
            // as it was.
            if (!string.IsNullOrWhiteSpace(options.Watermark))
            {
                template = template with
                {
                    Watermarks = [.. template.Watermarks, WatermarkNode.ForText(options.Watermark)]
                };
            }

            // In Compat mode a template with diagnostics still succeeds, and the diagnostics are
            // only logged as a warning.
            if (options.ValidationMode == ParserValidationMode.Compat && parseResult.Diagnostics.Count > 0)
            {
                _logger.LogWarning("Template parsed in Compat validation mode with {DiagCount} diagnostics: {Diagnostics}",
                    parseResult.Diagnostics.Count, FormatDiagnostics(parseResult.Diagnostics));
            }

            // Observer calls from here on see the template name, version and culture.
            // OnPipelineStarted and OnParseStarted received the null values.
            context = context with
            {
                TemplateName = template.Meta?.Name,
                TemplateVersion = template.Version,
                TemplateCulture = template.Meta?.Culture
            };
            effectiveObserver?.OnParseCompleted(context, new ParseCompletedContext(parseStopwatch.Elapsed, parseResult.Diagnostics.Count)
            {
                Diagnostics = parseResult.Diagnostics
            });

            var bindings = new BindingRuntime(
                options.RenderBindingsAsExpressions,
                options.MaxCSharpExpressions);
            // The process-wide cache count is taken before rendering so the job can report how
            // many new expressions it compiled.
            var compiledExpressionsBefore = CSharpExpressionEvaluator.CachedExpressionCount;
            // An unknown or blank culture name yields null instead of failing the job.
            var culture = GetTemplateCulture(template.Meta?.Culture);
            // Null asset values become empty strings. A template without assets passes null.
            Dictionary<string, string>? assets = template.Meta?.Assets is not null
                ? template.Meta.Assets.ToDictionary(kvp => kvp.Key, kvp => kvp.Value ?? string.Empty)
                : null;
            var session = new RenderSession(
                dataJson,
                assets,
                culture,
                _loggerFactory?.CreateLogger<RenderSession>())
            {
                Icons = options.Icons
            };
            // The inner try/finally ties the session's lifetime to the render stage. The session
            // is disposed on success and on failure, before the outer catch runs.
            try
            {
                var engineLogger = _loggerFactory?.CreateLogger<TemplateRuntimeEngine>();

                currentStage = "Render";
                renderStopwatch = Stopwatch.StartNew();
                effectiveObserver?.OnRenderStarted(context);

                _logger.LogInformation("Render started, template={TemplateName}, format={Format}",
                    context.TemplateName ?? "<unknown>", format);

                // A limit of zero or less disables collection. Every Report call then gets a null
                // collector, and all snapshots are empty with an omitted count of 0.
                diagnostics = options.MaxBindingDiagnostics > 0
                    ? new BindingDiagnosticCollector(options.MaxBindingDiagnostics)
                    : null;
                // Runs before any rendering, so warnings about PDF-only features are already
                // collected even if rendering later fails.
                ReportPdfOnlyFeatures(template, format, diagnostics);
                var resources = RenderResourceContext.Create(options, _logger, cancellationToken);
                // Prefetch happens only when a resolver is configured. It scans the raw template
                // and data JSON, and its diagnostics join the shared collector.
                if (resources.HasResolver)
                {
                    var prefetchDiag = new List<BindingDiagnostic>();
                    await resources.PrefetchAsync(templateJson, dataJson, prefetchDiag, cancellationToken);
                    BindingDiagnosticCollector.Report(diagnostics, prefetchDiag, 0, _logger);
                }
                var fontDiagnostics = new List<BindingDiagnostic>();
                // forHtml is true only for HTML output. Fonts go through the process-wide shared
                // FontRegistry.
                var fonts = RenderFonts.Load(
                    template.Meta,
                    resources,
                    fontDiagnostics,
                    forHtml: format == RenderFormat.Html,
                    registry: FontRegistry.Shared,
                    logger: _logger,
                    cancellationToken: cancellationToken);
                if (fontDiagnostics.Count > 0)
                {
                    BindingDiagnosticCollector.Report(diagnostics, fontDiagnostics, 0, _logger);
                }
                // The resolver is built from the template styles, the palette and the font
                // families that were actually loaded.
                var styles = new StyleResolver(template.Styles, template.Meta?.Palette, fonts.Families);
                // Bundles everything a render delegate or the post-processing step needs.
                // DataJson, PageCounter and StartedUtc are read only on the PDF path, by
                // RenderPdfDocument and PostProcessPdf.
                var inputs = new RenderInputs(
                    template,
                    styles,
                    bindings,
                    session,
                    engineLogger,
                    options,
                    diagnostics,
                    dataJson,
                    new RenderPageCounter(),
                    startedUtc.UtcDateTime,
                    resources,
                    fonts,
                    cancellationToken);
                var rendered = render(inputs);

                // The stage switches to PostProcess, so a failure here gets code
                // NRP-PIPE-POSTPROCESS-FAILED and the render stopwatch's time.
                if (postProcess is not null)
                {
                    currentStage = "PostProcess";
                    rendered = postProcess(inputs, rendered);
                }

                // The size is measured after post-processing, so it describes the final output.
                var outputSize = measureOutput(rendered);

                renderStopwatch.Stop();
                var compiledExpressionsAfter = CSharpExpressionEvaluator.CachedExpressionCount;
                // Logs only when this job compiled the first expressions in the process; for
                // example, a count of 0 before and 3 after logs once. Later jobs start from a
                // non-zero count and stay silent.
                if (compiledExpressionsBefore == 0 && compiledExpressionsAfter > 0)
                {
                    _logger.LogInformation("First C# expressions in the process ({Count}): starting Roslyn costs about 60 MB of memory and 1 s once, every further different expression tens of KB; prefer bindings without '#'.",
                        compiledExpressionsAfter);
                }

                // NewCSharpExpressions is clamped at zero; for example, a count of 5 before and 5
                // after gives 0.
                effectiveObserver?.OnRenderCompleted(context, new RenderCompletedContext(renderStopwatch.Elapsed, outputSize)
                {
                    BindingDiagnostics = diagnostics?.Snapshot() ?? Array.Empty<BindingDiagnostic>(),
                    OmittedBindingDiagnostics = diagnostics?.OmittedCount ?? 0,
                    CompiledCSharpExpressions = compiledExpressionsAfter,
                    NewCSharpExpressions = Math.Max(0, compiledExpressionsAfter - compiledExpressionsBefore)
                });

                _logger.LogInformation("Render completed in {DurationMs} ms, size={OutputBytes} B",
                    renderStopwatch.ElapsedMilliseconds, outputSize);
                // On success the diagnostics callback runs after the observer. The catch block
                // calls it again on failure, so it runs once either way.
                NotifyBindingDiagnostics(options, diagnostics);
                return rendered;
            }
            finally
            {
                session.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Parse failures report parse time, and Render or PostProcess failures report render
            // time. Any other stage gives null.
            var elapsed = currentStage switch
            {
                "Parse" => parseStopwatch?.Elapsed,
                "Render" or "PostProcess" => renderStopwatch?.Elapsed,
                _ => null
            };

            var (errorCategory, errorCode) = ClassifyPipelineError(currentStage, ex);
            effectiveObserver?.OnError(context, new PipelineError(currentStage, ex, elapsed, errorCategory, errorCode)
            {
                BindingDiagnostics = diagnostics?.Snapshot() ?? Array.Empty<BindingDiagnostic>(),
                OmittedBindingDiagnostics = diagnostics?.OmittedCount ?? 0
            });
            _logger.LogError(ex, "Render job failed in stage {Stage} after {DurationMs} ms",
                currentStage, elapsed?.TotalMilliseconds);
            NotifyBindingDiagnostics(options, diagnostics);
            // Rethrows the original exception, with its stack, after all the reporting is done.
            throw;
        }
    }

    /// <summary>
    /// Hands the callback a snapshot and the omitted count, or an empty list and 0 when collection
    /// was disabled. An exception from the callback is logged and swallowed, so it cannot replace
    /// the result or the original error.
    /// </summary>
    private void NotifyBindingDiagnostics(RenderOptions options, BindingDiagnosticCollector? diagnostics)
    {
        var callback = options.OnBindingDiagnostics;
        if (callback is null)
        {
            return;
        }

        try
        {
            callback(diagnostics?.Snapshot() ?? Array.Empty<BindingDiagnostic>(), diagnostics?.OmittedCount ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RenderOptions.OnBindingDiagnostics callback failed");
        }
    }

    /// <summary>
    /// Cancellation and the page limit are checked first, so they win over the stage. For example,
    /// an OperationCanceledException while rendering gives (Canceled, NRP-PIPE-RENDER-CANCELED),
    /// and a page limit gives Render with PAGE-LIMIT. Other Parse failures give Template with
    /// VALIDATION, and other Render or PostProcess failures give Render with FAILED.
    /// </summary>
    private static (PipelineErrorCategory Category, string Code) ClassifyPipelineError(string stage, Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            return (PipelineErrorCategory.Canceled, BuildStageCode(stage, "CANCELED"));
        }

        if (exception is RenderPageLimitExceededException)
        {
            return (PipelineErrorCategory.Render, BuildStageCode(stage, "PAGE-LIMIT"));
        }

        if (string.Equals(stage, "Parse", StringComparison.OrdinalIgnoreCase))
        {
            return (PipelineErrorCategory.Template, BuildStageCode(stage, "VALIDATION"));
        }

        if (string.Equals(stage, "Render", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stage, "PostProcess", StringComparison.OrdinalIgnoreCase))
        {
            return (PipelineErrorCategory.Render, BuildStageCode(stage, "FAILED"));
        }

        // Any other stage name falls back to Unknown.
        return (PipelineErrorCategory.Unknown, BuildStageCode(stage, "FAILED"));
    }

    /// <summary>
    /// Trims and upper-cases the stage, so ("PostProcess", "FAILED") gives
    /// NRP-PIPE-POSTPROCESS-FAILED. A blank stage becomes UNKNOWN.
    /// </summary>
    private static string BuildStageCode(string stage, string suffix)
    {
        var stageCode = string.IsNullOrWhiteSpace(stage)
            ? "UNKNOWN"
            : stage.Trim().ToUpperInvariant();

        return $"NRP-PIPE-{stageCode}-{suffix}";
    }

    /// <summary>
    /// Jazykové nastavení šablony pro formátování dat a oddělovačů v textu.
    /// Prázdné nebo neznámé jméno kultury vrací null.
    /// </summary>
    internal static CultureInfo? GetTemplateCulture(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
            return null;

        // A name such as "cs-CZ" returns that culture. A name that raises CultureNotFoundException
        // gives null, the same as a blank name.
        try
        {
            return CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
    /// <summary>
    /// An immutable bundle passed to the render and post-process delegates. The renderers
    /// deconstruct it by position, so adding or reordering members changes every deconstruction
    /// pattern below.
    /// </summary>
    private sealed record RenderInputs(
        TemplateDocument Template,
        StyleResolver Styles,
        BindingRuntime Bindings,
        RenderSession Session,
        ILogger<TemplateRuntimeEngine>? EngineLogger,
        RenderOptions Options,
        BindingDiagnosticCollector? Diagnostics,
        string DataJson,
        RenderPageCounter PageCounter,
        DateTime StartedUtc,
        RenderResourceContext Resources,
        RenderFonts Fonts,
        CancellationToken CancellationToken);

    /// <summary>
    /// Double-checked locking: the unlocked check skips the lock once setup is done. The second
    /// check inside the lock stops a thread that was waiting from applying the settings again.
    /// </summary>
    private static void EnsureQuestPdfSettings()
    {
        // Licence a systémové fonty se nastavují jednou za proces.
        if (_licenseInitialized)
        {
            return;
        }

        lock (LicenseLock)
        {
            if (_licenseInitialized)
            {
                return;
            }

            // These are global QuestPDF settings that affect every QuestPDF document in the
            // process. Missing font families and missing glyphs will not throw.
            QuestPDF.Settings.License = LicenseType.Professional;
            QuestPDF.Settings.UseSystemFonts = true;
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
            _licenseInitialized = true;
        }
    }

    /// <summary>
    /// Rewinds a seekable stream so one already consumed is read from the start; a non-seekable
    /// stream is read from its current position. leaveOpen leaves disposal to the caller, and a
    /// byte-order mark overrides the UTF-8 default.
    /// </summary>
    private static async Task<string> ReadStreamAsync(Stream stream, CancellationToken cancellationToken)
    {
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    private static string FormatDiagnostics(IReadOnlyList<NetReporter.Common.Diagnostic> diagnostics)
    {
        // Produces "Severity: Message @ JsonPath" items joined by "; ".
        return string.Join("; ", diagnostics.Select(d => $"{d.Severity}: {d.Message} @ {d.JsonPath}"));
    }

    /// <summary>
    /// Returns the MemoryStream left at its end, and the render delegate rewinds it. The concrete
    /// MemoryStream type matters because PostProcessPdf casts to it.
    /// </summary>
    private MemoryStream RenderPdfDocument(RenderInputs inputs)
    {
        var (
            template,
            styles,
            bindings,
            session,
            engineLogger,
            options,
            diagnostics,
            _,
            pageCounter,
            _,
            resources,
            _,
            cancellationToken) = inputs;

        // Cancellation is checked once up front. Later checks depend on the token passed into the
        // document.
        cancellationToken.ThrowIfCancellationRequested();

        EnsureQuestPdfSettings();
        var pdfLogger = _loggerFactory?.CreateLogger<QuestPdfTemplateDocument>();
        // The page counter given here is what PostProcessPdf later reads as the page count.
        using var document = new QuestPdfTemplateDocument(
            template,
            session,
            styles,
            bindings,
            pdfLogger,
            engineLogger,
            cancellationToken)
        {
            MaxPages = options.MaxPages,
            DiagnosticCollector = diagnostics,
            Resources = resources,
            PageCounter = pageCounter,
            PdfAConformance = options.PdfConformance switch
            {
                PdfConformance.PdfA2B => PDFA_Conformance.PDFA_2B,
                PdfConformance.PdfA3B => PDFA_Conformance.PDFA_3B,
                _ => PDFA_Conformance.None
            }
        };

        var output = new MemoryStream();

        GenerateGuarded(() => document.GeneratePdf(output));

        return output;
    }

    /// <summary>
    /// The planner decides what post-processing is needed from the template, options, data, start
    /// time and page count. An empty plan returns the generated stream as it is; otherwise
    /// PdfPostProcessor processes it using the configured temp directory. Diagnostics gathered in
    /// found are reported on either path.
    /// </summary>
    private Stream PostProcessPdf(RenderInputs inputs, Stream generated)
    {
        var found = new List<BindingDiagnostic>();
        var plan = PdfPostProcessingPlanner.Plan(
            inputs.Template,
            inputs.Session,
            inputs.Options,
            inputs.Resources,
            inputs.DataJson,
            inputs.StartedUtc,
            inputs.PageCounter.Count,
            found,
            inputs.CancellationToken);
        // The cast holds because RenderPdfDocument always returns a MemoryStream.
        var result = plan.IsEmpty
            ? generated
            : new PdfPostProcessor(_logger, PdfTempDirectory).Process(
                (MemoryStream)generated, plan, found, inputs.CancellationToken);
        BindingDiagnosticCollector.Report(inputs.Diagnostics, found, 0, _logger);
        return result;
    }

    /// <summary>
    /// Přílohy a vložení dat nesou význam jen ve formátu PDF. U ostatních formátů výstupu se
    /// ticho ignorovaly – předáváme je jako diagnostiku, stejně jako chybějící písma.
    /// </summary>
    private void ReportPdfOnlyFeatures(
        TemplateDocument template,
        RenderFormat format,
        BindingDiagnosticCollector? diagnostics)
    {
        // PDF keeps these features, and JSON is skipped as well. For HTML, SVG and images, each
        // feature present adds one NRP035 warning; for example, PNG with a letterhead and
        // embedData gives two.
        if (format is RenderFormat.Pdf or RenderFormat.Json)
        {
            return;
        }

        var found = new List<BindingDiagnostic>();
        void Note(string feature, string path)
        {
            found.Add(BindingDiagnostic.Warning(
                feature + " je funkce výstupu PDF a u formátu " + format + " se ignoruje.",
                path,
                "NRP035"));
        }

        if (template.Page.Letterhead is not null)
        {
            Note("Hlavičkový papír (page.letterhead)", "$.page.letterhead");
        }

        // Only a non-empty append list counts.
        if (template.Meta?.Document?.Append is { Count: > 0 })
        {
            Note("Připojená PDF (meta.document.append)", "$.meta.document.append");
        }

        // Only an explicit true counts; null or false adds nothing.
        if (template.Meta?.Document?.EmbedData == true)
        {
            Note("Vložení vstupních dat (meta.document.embedData)", "$.meta.document.embedData");
        }

        BindingDiagnosticCollector.Report(diagnostics, found, 0, _logger);
    }

    // QuestPDF obaluje výjimky z komponent; původní výjimku z RenderGuardComponent
    // vyhodíme znovu se zachovaným stackem.
    private static T GenerateGuarded<T>(Func<T> generate)
    {
        // The filter is evaluated before the stack unwinds. It matches only when a guard exception
        // is found and differs from the one caught; otherwise the exception propagates unchanged.
        try
        {
            return generate();
        }
        catch (Exception ex) when (RenderGuardComponent.FindGuardException(ex) is { } original && !ReferenceEquals(original, ex))
        {
            // Throw never returns. The throw below only satisfies C# flow analysis, which requires
            // every path to end.
            ExceptionDispatchInfo.Capture(original).Throw();
            throw;
        }
    }

    /// <summary>
    /// Adapts a void action to the generic overload by returning a dummy result.
    /// </summary>
    private static void GenerateGuarded(Action generate)
    {
        GenerateGuarded<bool>(() =>
        {
            generate();
            return true;
        });
    }

    /// <summary>
    /// Renders everything into one HTML document as a single page. All sections share one context
    /// for page 1 of 1, so nothing is paginated here.
    /// </summary>
    private Stream RenderHtmlDocument(
        TemplateDocument template,
        StyleResolver styles,
        BindingRuntime bindings,
        RenderSession session,
        ILogger<TemplateRuntimeEngine>? engineLogger,
        RenderOptions options,
        RenderResourceContext resources,
        RenderFonts fonts,
        BindingDiagnosticCollector? diagnostics,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The sink collects the output. It receives the resources and the HTML font faces produced
        // when fonts were loaded.
        var sink = new HtmlRenderSink(options.DebugMode) { Resources = resources, FontFaces = fonts.HtmlFaces };
        var engineDiagnostics = new List<BindingDiagnostic>();
        var engine = new TemplateRuntimeEngine(
            styles,
            bindings,
            sink,
            engineDiagnostics,
            engineLogger,
            cancellationToken)
        { DiagnosticCollector = diagnostics, Icons = session.Icons };
        var ctx = session.RootContext.WithPage(1, 1);

        // Ordinary sections render in flow order. The first-page footer, background and overlay
        // follow, each wrapped in a page layer of its kind.
        RenderHtmlSection(template.PageHeader, "$.pageHeader");
        RenderHtmlSection(template.ReportHeader, "$.reportHeader");
        RenderHtmlSection(template.Content, "$.content");
        RenderHtmlSection(template.ReportFooter, "$.reportFooter");
        RenderHtmlSection(template.PageFooter, "$.pageFooter");
        RenderHtmlLayerSection(template.FirstPageFooter, "$.firstPageFooter", PageLayerKind.FirstPageFooter);
        RenderHtmlLayerSection(template.PageBackground, "$.pageBackground", PageLayerKind.Background);
        RenderHtmlLayerSection(template.PageOverlay, "$.pageOverlay", PageLayerKind.Overlay);

        // Each watermark gets its own layer, and a null Behind counts as false.
        foreach (var watermark in template.Watermarks)
        {
            sink.BeginWatermarkLayer(
                watermark.Align,
                watermark.AlignVertical,
                watermark.FirstPageOnly,
                watermark.Behind ?? false);
            engine.RenderWatermark(watermark, ctx);
            sink.EndWatermarkLayer();
        }

        // Page margins and resolved dimensions go to the document builder. A missing Page passes
        // null for both.
        var html = sink.BuildDocument(template.Meta?.Name, template.Page?.MarginsMm, template.Page?.ResolveDimensionsMm());
        return new MemoryStream(Encoding.UTF8.GetBytes(html));

        // Missing sections are skipped. The path names the section's location in the template
        // JSON.
        void RenderHtmlSection(SectionNode? section, string path)
        {
            if (section is null) return;
            engine.RenderSection(section, ctx, path);
        }

        void RenderHtmlLayerSection(SectionNode? section, string path, PageLayerKind kind)
        {
            if (section is null) return;
            sink.BeginPageLayer(kind);
            engine.RenderSection(section, ctx, path);
            sink.EndPageLayer();
        }
    }

    /// <summary>
    /// Uses the same single-page walk as HTML. Every section, layers included, is tagged by name
    /// with SetSection before rendering instead of being wrapped in layers.
    /// </summary>
    private Stream RenderJsonDocument(
        TemplateDocument template,
        StyleResolver styles,
        BindingRuntime bindings,
        RenderSession session,
        ILogger<TemplateRuntimeEngine>? engineLogger,
        RenderResourceContext resources,
        BindingDiagnosticCollector? diagnostics,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var sink = new JsonRenderSink { Resources = resources };
        var engineDiagnostics = new List<BindingDiagnostic>();
        var engine = new TemplateRuntimeEngine(
            styles,
            bindings,
            sink,
            engineDiagnostics,
            engineLogger,
            cancellationToken)
        { DiagnosticCollector = diagnostics, Icons = session.Icons };
        var ctx = session.RootContext.WithPage(1, 1);

        RenderJsonSection(template.PageHeader, "$.pageHeader", "pageHeader");
        RenderJsonSection(template.ReportHeader, "$.reportHeader", "reportHeader");
        RenderJsonSection(template.Content, "$.content", "content");
        RenderJsonSection(template.ReportFooter, "$.reportFooter", "reportFooter");
        RenderJsonSection(template.PageFooter, "$.pageFooter", "pageFooter");
        RenderJsonSection(template.FirstPageFooter, "$.firstPageFooter", "firstPageFooter");
        RenderJsonSection(template.PageBackground, "$.pageBackground", "pageBackground");
        RenderJsonSection(template.PageOverlay, "$.pageOverlay", "pageOverlay");

        // All watermarks go under one "watermark" section, which is set only when at least one
        // watermark exists.
        if (template.Watermarks.Count > 0)
        {
            sink.SetSection("watermark");
        }

        foreach (var watermark in template.Watermarks)
        {
            engine.RenderWatermark(watermark, ctx);
        }

        // Unlike the HTML path, the whole Page node is passed instead of resolved dimensions.
        var json = sink.BuildDocument(template.Meta?.Name, template.Page?.MarginsMm, template.Page);
        return new MemoryStream(Encoding.UTF8.GetBytes(json));

        void RenderJsonSection(SectionNode? section, string path, string sectionName)
        {
            if (section is null) return;
            sink.SetSection(sectionName);
            engine.RenderSection(section, ctx, path);
        }
    }

    /// <summary>
    /// Renders through QuestPDF and returns one SVG string per page, each passed through
    /// SvgFontFallback.Apply. No page counter is set here, unlike the PDF path.
    /// </summary>
    private IReadOnlyList<string> RenderSvgPages(RenderInputs inputs)
    {
        var (
            template,
            styles,
            bindings,
            session,
            engineLogger,
            options,
            diagnostics,
            _,
            _,
            _,
            resources,
            _,
            cancellationToken) = inputs;

        cancellationToken.ThrowIfCancellationRequested();

        EnsureQuestPdfSettings();
        var pdfLogger = _loggerFactory?.CreateLogger<QuestPdfTemplateDocument>();
        using var document = new QuestPdfTemplateDocument(
            template, session, styles, bindings, pdfLogger, engineLogger, cancellationToken)
        {
            MaxPages = options.MaxPages,
            DiagnosticCollector = diagnostics,
            Resources = resources
        };

        // ToList builds the page list while the document is still alive, before the using
        // declaration disposes it at method exit.
        return GenerateGuarded(() => document.GenerateSvg()).Select(SvgFontFallback.Apply).ToList();
    }

    /// <summary>
    /// Renders each page as encoded image bytes with QuestPDF, using the image format chosen by the
    /// caller.
    /// </summary>
    private IReadOnlyList<byte[]> RenderImagePages(RenderInputs inputs, ImageFormat imageFormat)
    {
        var (
            template,
            styles,
            bindings,
            session,
            engineLogger,
            options,
            diagnostics,
            _,
            _,
            _,
            resources,
            _,
            cancellationToken) = inputs;

        cancellationToken.ThrowIfCancellationRequested();

        EnsureQuestPdfSettings();
        var pdfLogger = _loggerFactory?.CreateLogger<QuestPdfTemplateDocument>();
        using var document = new QuestPdfTemplateDocument(
            template, session, styles, bindings, pdfLogger, engineLogger, cancellationToken)
        {
            MaxPages = options.MaxPages,
            DiagnosticCollector = diagnostics,
            Resources = resources
        };
        // ImageQuality maps to QuestPDF compression quality, and High or any unlisted value gives
        // High. The raster DPI comes straight from options.
        var settings = new ImageGenerationSettings
        {
            ImageFormat = imageFormat,
            ImageCompressionQuality = options.ImageQuality switch
            {
                ImageQuality.Best => ImageCompressionQuality.Best,
                ImageQuality.VeryHigh => ImageCompressionQuality.VeryHigh,
                ImageQuality.Medium => ImageCompressionQuality.Medium,
                ImageQuality.Low => ImageCompressionQuality.Low,
                ImageQuality.VeryLow => ImageCompressionQuality.VeryLow,
                _ => ImageCompressionQuality.High
            },
            RasterDpi = options.ImageDpi
        };

        // ToList builds the page list before the document is disposed at method exit.
        return GenerateGuarded(() => document.GenerateImages(settings)).ToList();
    }

    /// <summary>
    /// Single-stream image output returns only the first page's bytes. The *PagesAsync methods
    /// return every page.
    /// </summary>
    private Stream RenderImageDocument(RenderInputs inputs, ImageFormat imageFormat)
    {
        var pages = RenderImagePages(inputs, imageFormat);
        return new MemoryStream(pages[0]);
    }

    /// <summary>
    /// Joins the per-page SVGs into one document, passing the template name to the composer.
    /// </summary>
    private Stream RenderSvgDocument(RenderInputs inputs)
    {
        var pages = RenderSvgPages(inputs);
        var document = SvgPageComposer.Compose(pages, inputs.Template.Meta?.Name);
        return new MemoryStream(Encoding.UTF8.GetBytes(document));
    }
}

/*
 * Turns a parsed report template into a QuestPDF document by composing a single page definition
 * whose slots are filled with layouts built by the template runtime engine. Each section,
 * watermark and per-page section is rendered by a fresh engine into its own render sink; every
 * sink shares this document's image cache and resource context, and each yields an action that
 * fills a container. Document settings and metadata are computed on first request and cached. A
 * guard component is composed into the foreground of every page so that cancellation or a runaway
 * page count aborts the render by throwing, and its static helper later finds that exception
 * inside wrapped errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Logging;
using NetReporter.Bindings;
using NetReporter.Runtime;
using NetReporter.Runtime.Session;
using NetReporter.Rendering.Resources;
using NetReporter.Styles;
using NetReporter.Template.Ast;
using NetReporter.Template.Parsing;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Owns the image cache, so it must be disposed after rendering; the session, styles and bindings
/// are used unchanged by every engine it creates.
/// </summary>
public sealed class QuestPdfTemplateDocument : IDocument, IDisposable
{
	private readonly TemplateDocument _template;
	private readonly RenderSession _session;
	private readonly IStyleResolver _styles;
	private readonly BindingRuntime _bindings;
	private readonly ILogger<QuestPdfTemplateDocument> _logger;
	private readonly ILogger<TemplateRuntimeEngine> _engineLogger;
	private readonly CancellationToken _cancellationToken;
	/// <summary>
	/// Shared by every sink created below, so an image loaded for one section can be reused by the
	/// others; it is released in Dispose.
	/// </summary>
	private readonly QuestPdfImageCache _images = new();
	/// <summary>
	/// Both caches are filled lazily, so repeated calls from QuestPDF return the same instance and
	/// evaluate bindings only once.
	/// </summary>
	private DocumentSettings? _settings;
	private DocumentMetadata? _metadata;

	/// <summary>
	/// Safety ceiling for the page count of a report. Content that keeps
	/// flowing past it (an oversized table, a divergent binding effect) aborts
	/// the render with <see cref="RenderPageLimitExceededException"/> instead
	/// of producing or buffering arbitrarily many pages.
	/// </summary>
	public int MaxPages { get; init; } = 10_000;

	internal RenderResourceContext Resources { get; init; } = new(null, true, true, null, default, null);

	public QuestPdfTemplateDocument(
		TemplateDocument template,
		RenderSession session,
		IStyleResolver styles,
		BindingRuntime bindings,
		ILogger<QuestPdfTemplateDocument>? logger = null,
		ILogger<TemplateRuntimeEngine>? engineLogger = null,
		CancellationToken cancellationToken = default)
	{
		_template = template;
		_session = session;
		_styles = styles;
		_bindings = bindings;
		// Null loggers stand in when none are given, so later logging calls never need a null
		// check.
		_logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<QuestPdfTemplateDocument>.Instance;
		_engineLogger = engineLogger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<TemplateRuntimeEngine>.Instance;
		_cancellationToken = cancellationToken;
	}

	internal BindingDiagnosticCollector? DiagnosticCollector { get; init; }

	internal PDFA_Conformance PdfAConformance { get; init; }

	public void Dispose()
	{
		_images.Dispose();
	}

	public DocumentSettings GetSettings()
	{
		// PdfAConformance is read only on the first call; changing it afterwards has no effect on
		// the cached settings.
		if (_settings is null)
		{
			var settings = DocumentSettings.Default;
			settings.PDFA_Conformance = PdfAConformance;
			_settings = settings;
		}
		return _settings;
	}

	internal RenderPageCounter? PageCounter { get; init; }

	public DocumentMetadata GetMetadata()
	{
		return _metadata ??= BuildMetadata();
	}

	private DocumentMetadata BuildMetadata()
	{
		var metadata = DocumentMetadata.Default;
		var document = _template.Meta?.Document;
		// Each field keeps QuestPDF's default when its binding is missing, blank or evaluates to
		// whitespace, because Evaluate returns null in those cases.
		var title = Evaluate(document?.Title, "$.meta.document.title");
		if (title is not null) metadata.Title = title;
		var author = Evaluate(document?.Author, "$.meta.document.author");
		if (author is not null) metadata.Author = author;
		var subject = Evaluate(document?.Subject, "$.meta.document.subject");
		if (subject is not null) metadata.Subject = subject;
		var creator = Evaluate(document?.Creator, "$.meta.document.creator");
		if (creator is not null) metadata.Creator = creator;
		var producer = Evaluate(document?.Producer, "$.meta.document.producer");
		if (producer is not null) metadata.Producer = producer;
		var keywords = document?.Keywords;
		if (keywords is { Count: > 0 })
		{
			// Keywords that evaluate to nothing are dropped before joining, so the keywords "a",
			// "" and "b" become "a, b"; if all drop out, the default is kept.
			var resolved = keywords.Select(k => Evaluate(k, "$.meta.document.keywords")).Where(k => k is not null).ToList();
			if (resolved.Count > 0) metadata.Keywords = string.Join(", ", resolved);
		}
		// An explicit language wins; otherwise the template culture is used only when it looks
		// like a language tag.
		var language = Evaluate(document?.Language, "$.meta.document.language") ?? ValidLanguageTag(_template.Meta?.Culture);
		if (language is not null) metadata.Language = language;
		return metadata;
	}

	private string? Evaluate(string? text, string path)
	{
		// Blank text skips binding evaluation entirely, so no diagnostics are produced for it.
		if (string.IsNullOrWhiteSpace(text)) return null;
		var diagnostics = new List<BindingDiagnostic>();
		// Evaluates against the session root context with a fresh diagnostics list; the path tags
		// any diagnostics with the metadata field they came from.
		var value = _bindings.EvalString(text, _session.RootContext, diagnostics, path).Trim();
		BindingDiagnosticCollector.Report(DiagnosticCollector, diagnostics, 0, _logger);
		return string.IsNullOrEmpty(value) ? null : value;
	}

	private static string? ValidLanguageTag(string? culture)
	{
		// The culture is trimmed before and after matching, so " cs-CZ " yields "cs-CZ", while
		// "en_US" fails the pattern because of the underscore and yields null.
		return culture is null || !LanguageTag.IsMatch(culture.Trim()) ? null : culture.Trim();
	}

	public void Compose(IDocumentContainer container)
	{
		_logger.LogTrace("QuestPdfTemplateDocument: compose start");
		container.Page(page =>
		{
			// Margins and size are applied before any section is built; section builders do not
			// read them.
			ApplyPageSetup(page, _template.Page);
			_logger.LogTrace("QuestPdfTemplateDocument: page setup hotovo");

			// Public-contract sections (pageBackground/pageHeader/pageFooter) are
			// painted on every page by QuestPDF's page containers; the report-level
			// sections (reportHeader/content/reportFooter) are rendered once.
			Action<IContainer>? background = _template.PageBackground is null ? null : BuildPageSection(_template.PageBackground, "$.pageBackground");
			if (background is not null) _logger.LogTrace("QuestPdfTemplateDocument: pageBackground připraven");
			if (_template.PageHeader is not null)
			{
				var pageHeader = BuildPageSection(_template.PageHeader, "$.pageHeader");
				page.Header().Element(pageHeader);
				_logger.LogTrace("QuestPdfTemplateDocument: pageHeader přidán");
			}
			// Report header, content and report footer are built once with a page context of 1 of
			// 1, then placed in the content flow, which QuestPDF splits across pages.
			var reportHeader = _template.ReportHeader is null ? null : BuildSection(_template.ReportHeader.Root, "$.reportHeader.root");
			if (reportHeader is not null) _logger.LogTrace("QuestPdfTemplateDocument: reportHeader připraven");
			var contentElement = BuildSection(_template.Content.Root, "$.content.root");
			var reportFooter = _template.ReportFooter is null ? null : BuildSection(_template.ReportFooter.Root, "$.reportFooter.root");
			if (reportFooter is not null) _logger.LogTrace("QuestPdfTemplateDocument: reportFooter připraven");
			// PinToBottom counts only when it is exactly true; a missing value leaves the footer
			// in normal flow.
			var composedContent = ComposeContent(reportHeader, contentElement, reportFooter, _template.ReportFooter?.PinToBottom == true);
			Action<IContainer>? firstPageFooter = null;
			if (_template.FirstPageFooter is not null)
			{
				firstPageFooter = BuildSection(_template.FirstPageFooter.Root, "$.firstPageFooter.root");
				_logger.LogTrace("QuestPdfTemplateDocument: firstPageFooter připraven");
			}
			Action<IContainer>? overlay = _template.PageOverlay is null ? null : BuildPageSection(_template.PageOverlay, "$.pageOverlay");
			if (overlay is not null) _logger.LogTrace("QuestPdfTemplateDocument: pageOverlay připraven");
			// The first-page footer is attached as a decoration after the content and shown once,
			// so it appears under the content only where the decoration first renders.
			if (firstPageFooter is not null)
			{
				page.Content().Element(c =>
				{
					c.Decoration(decoration =>
					{
					decoration.Content().Element(composedContent);
					decoration.After().ShowOnce().Element(firstPageFooter);
					});
				});
				_logger.LogTrace("QuestPdfTemplateDocument: content s firstPageFooter přidán");
			}
			else
			{
				page.Content().Element(composedContent);
				_logger.LogTrace("QuestPdfTemplateDocument: content přidán");
			}
			// Each watermark is rendered up front and kept with its node so the Behind and
			// FirstPageOnly flags can be read when layering.
			var watermarks = _template.Watermarks.Select(w => (w, Element: BuildWatermark(w))).ToList();
			if (watermarks.Count > 0) _logger.LogTrace("QuestPdfTemplateDocument: vodoznaky připraveny ({Count})", watermarks.Count);
			// Only Behind == true goes under the content; false and null both place the watermark
			// in front.
			var behindWatermarks = watermarks.Where(w => w.w.Behind == true).ToList();
			var frontWatermarks = watermarks.Where(w => w.w.Behind != true).ToList();
			if (behindWatermarks.Count > 0)
			{
				// pageBackground and watermarks@behind paint under the content,
				// spanning the whole page (QuestPDF's default background layer
				// stops at the content width/height).
				page.Background().Layers(layers =>
				{
					var bg = layers.PrimaryLayer().ExtendHorizontal().ExtendVertical();
					// The page background becomes the primary layer here, so it stays under every
					// watermark layer added after it.
					if (background is not null) bg.Element(background);
					foreach (var pair in behindWatermarks) AddWatermarkLayer(layers, pair.w, pair.Element);
				});
				_logger.LogTrace("QuestPdfTemplateDocument: pageBackground a vodoznaky pod obsahem přidány do page.Background (celá stránka)");
			}
			else if (background is not null)
			{
				page.Background().Element(background);
				_logger.LogTrace("QuestPdfTemplateDocument: pageBackground přidán");
			}
			// A degenerate run (an effect that never settles, an oversized table)
			// can produce arbitrarily many pages. Pinning the cancellation token
			// and a hard page ceiling into one more dynamic inside the layer
			// makes QuestPDF abort the render deterministically instead.
			var guard = new RenderGuardComponent(MaxPages, _cancellationToken, PageCounter);
			if (overlay is not null || frontWatermarks.Count > 0)
			{
				page.Foreground().Layers(layers =>
				{
					IContainer container = layers.PrimaryLayer();
					// Extending the primary layer makes the front watermark layers span the whole
					// page instead of only the overlay's natural size.
					if (frontWatermarks.Count > 0) container = container.ExtendHorizontal().ExtendVertical();
					if (overlay is not null) container.Element(overlay);
					foreach (var pair in frontWatermarks) AddWatermarkLayer(layers, pair.w, pair.Element);
					// The guard is added as the last layer so it is composed on every page,
					// whether or not overlay or watermarks exist.
					layers.Layer().Dynamic(guard);
				});
				_logger.LogTrace("QuestPdfTemplateDocument: overlay a vodoznaky přidány do page.Foreground (celá stránka)");
			}
			else
			{
				// Without overlay or front watermarks the foreground holds only the guard, which
				// still keeps the page ceiling in force.
				page.Foreground().Dynamic(guard);
			}
			if (_template.PageFooter is not null)
			{
				var footer = BuildPageSection(_template.PageFooter, "$.pageFooter");
				page.Footer().Element(footer);
				_logger.LogTrace("QuestPdfTemplateDocument: pageFooter přidán");
			}
		});
		_logger.LogTrace("QuestPdfTemplateDocument: compose done");
	}

	private static Action<IContainer> ComposeContent(
		Action<IContainer>? reportHeader,
		Action<IContainer> content,
		Action<IContainer>? reportFooter,
		bool pinFooterToBottom = false)
	{
		// With neither header nor footer the content action is returned as is, avoiding an extra
		// column wrapper.
		if (reportHeader is null && reportFooter is null) return content;
		return container =>
		{
			container.Column(column =>
			{
				if (reportHeader is not null) column.Item().Element(reportHeader);
				column.Item().Element(content);
				if (reportFooter is not null)
				{
					if (pinFooterToBottom)
					{
						// Fill the remaining page height before the footer, so
						// the footer lands on the page bottom. A page-local
						// component in the same column decides per page: when
						// the content fits, the spacer carries the leftover
						// height; on fuller pages the footer falls right below
						// the content in normal flow.
						column.Item().Dynamic(new ReportFooterSpacerComponent(reportFooter));
						// Keeping the footer on a single page stops it from splitting across pages
						// when it follows the spacer.
						column.Item().PreventPageBreak().Element(reportFooter);
					}
					else
					{
						column.Item().Element(reportFooter);
					}
				}
			});
		};
	}

	private Action<IContainer> BuildPageSection(SectionNode section, string path)
	{
		// A section with PerPage set is re-rendered for each page with that page's number and
		// total; otherwise it is built once and repeated unchanged.
		if (section.PerPage is not null)
		{
			// The lambda captures the section and path, so the dynamic component can call back
			// into the engine on every page it composes.
			var component = new PerPageSectionComponent((number, total) => BuildSectionForPage(section, path, number, total));
			return container => container.Dynamic(component);
		}
		
		// The path gains ".root" so diagnostics point at the same node as in the per-page case.
		return BuildSection(section.Root, $"{path}.root");
	}

	private Action<IContainer> BuildSectionForPage(SectionNode section, string path, int pageNumber, int totalPages)
	{
		// Checked on every per-page build, so cancellation is noticed between pages even before
		// the guard layer runs.
		_cancellationToken.ThrowIfCancellationRequested();
		var sink = new QuestPdfRenderSink { Resources = Resources, Images = _images };
		// The collection expression passes an empty diagnostics list; reporting goes through the
		// DiagnosticCollector set on the engine.
		var engine = new TemplateRuntimeEngine(_styles, _bindings, sink, [], _engineLogger, _cancellationToken)
		{
			DiagnosticCollector = DiagnosticCollector,
			Icons = _session.Icons,
		};
		// The page number and total come from QuestPDF's dynamic context, so bindings such as page
		// counters see real values.
		engine.RenderSection(section, _session.RootContext.WithPage(pageNumber, totalPages), path);
		return sink.Build();
	}

	private Action<IContainer> BuildSection(Node root, string path)
	{
		_cancellationToken.ThrowIfCancellationRequested();
		var sink = new QuestPdfRenderSink { Resources = Resources, Images = _images };
		var diagnostics = new List<BindingDiagnostic>();
		// Report-level sections always see page 1 of 1, because they are rendered once before
		// pagination is known.
		var pageContext = _session.RootContext.WithPage(1, 1);
		var engine = new TemplateRuntimeEngine(_styles, _bindings, sink, diagnostics, _engineLogger, _cancellationToken)
		{
			DiagnosticCollector = DiagnosticCollector,
			Icons = _session.Icons,
		};
		// RenderSingleNode renders only the given root node, unlike RenderSection used for
		// per-page sections.
		engine.RenderSingleNode(root, pageContext, path);
		return sink.Build();
	}

	private Action<IContainer> BuildWatermark(WatermarkNode watermark)
	{
		_cancellationToken.ThrowIfCancellationRequested();
		var sink = new QuestPdfRenderSink { Resources = Resources, Images = _images };
		var engine = new TemplateRuntimeEngine(_styles, _bindings, sink, [], _engineLogger, _cancellationToken)
		{
			DiagnosticCollector = DiagnosticCollector,
			Icons = _session.Icons,
		};
		// Watermarks are also built once with page 1 of 1; per-page differences are limited to the
		// FirstPageOnly switch.
		engine.RenderWatermark(watermark, _session.RootContext.WithPage(1, 1));
		return sink.Build();
	}

	/// <summary>
	/// Adds a watermark on its own overlay layer, resolved at compose time.
	/// <c>firstPageOnly</c> decides per page whether the layer is composed,
	/// mirroring <c>firstPageFooter</c>; without the flag every page gets the
	/// watermark.
	/// </summary>
	private static void AddWatermarkLayer(LayersDescriptor layers, WatermarkNode watermark, Action<IContainer> element)
	{
		// FirstPageOnly uses a dynamic component because a plain layer cannot tell which page it
		// is on.
		if (watermark.FirstPageOnly)
		{
			layers.Layer().Dynamic(new FirstPageOnlyComponent(element));
			return;
		}

		layers.Layer().Element(element);
	}


	private static void ApplyPageSetup(PageDescriptor page, PageNode pageNode)
	{
		// 2.83465 points per millimetre, so a 10 mm margin becomes about 28.35 points.
		static float Mm(decimal mm) => (float)(mm * 2.83465m);
		
		page.Size(ResolvePageSize(pageNode));
		page.MarginTop(Mm(pageNode.MarginsMm.Top), Unit.Point);
		page.MarginRight(Mm(pageNode.MarginsMm.Right), Unit.Point);
		page.MarginBottom(Mm(pageNode.MarginsMm.Bottom), Unit.Point);
		page.MarginLeft(Mm(pageNode.MarginsMm.Left), Unit.Point);
	}

	internal static PageSize ResolvePageSize(PageNode pageNode)
	{
		// Orientation is compared trimmed and case-insensitively; any value other than landscape,
		// including null, gives portrait.
		var landscape = string.Equals(pageNode.Orientation?.Trim(), PageFormats.Landscape, StringComparison.OrdinalIgnoreCase);

		// an explicit, complete width/height pair is a custom template size
		if (PageFormats.IsCustom(pageNode.Size) && pageNode.WidthMm is > 0 && pageNode.HeightMm is > 0)
		{
			// Reached only when both width and height are positive, so the resolved dimensions
			// describe a complete custom size.
			var dimensions = pageNode.ResolveDimensionsMm();
			return new PageSize((float)dimensions.Width, (float)dimensions.Height, Unit.Millimetre);
		}

		// The return value is ignored; when the size is unknown, name does not match any case
		// below and A4 is used.
		PageFormats.TryGetNamed(pageNode.Size, out var name, out _);
		// DL is built explicitly as 110 by 220 mm; every other known name maps to a QuestPDF
		// preset, and anything else falls back to A4.
		var size = name switch
		{
			"A0" => PageSizes.A0,
			"A1" => PageSizes.A1,
			"A2" => PageSizes.A2,
			"A3" => PageSizes.A3,
			"A5" => PageSizes.A5,
			"A6" => PageSizes.A6,
			"A7" => PageSizes.A7,
			"B4" => PageSizes.B4,
			"B5" => PageSizes.B5,
			"C4" => PageSizes.C4,
			"C5" => PageSizes.C5,
			"C6" => PageSizes.C6,
			"DL" => new PageSize(110, 220, Unit.Millimetre),
			"Letter" => PageSizes.Letter,
			"Legal" => PageSizes.Legal,
			"Tabloid" => PageSizes.Tabloid,
			"Executive" => PageSizes.Executive,
			_ => PageSizes.A4,
		};
		// Landscape() and Portrait() orient the size by its sides, so a custom size is returned
		// before this step and keeps its given orientation.
		return landscape ? size.Landscape() : size.Portrait();
	}

	/// <summary>
	/// Accepts a two- or three-letter language code followed by any number of hyphenated
	/// alphanumeric subtags of two to eight characters, such as "en" or "de-AT".
	/// </summary>
	private static readonly Regex LanguageTag = new(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.Compiled);
}

/// <summary>
/// Every-page guard composed into the page layer: aborts the render when it is
/// cancelled or when the page number passes the ceiling. It throws instead of
/// delegating to <c>context.Cancellation()</c>, which stops producing pages
/// gracefully but leaves the renderer propagating the foreign
/// OperationCanceledException through its layout-cycle detection.
/// </summary>
internal sealed class RenderGuardComponent : IDynamicComponent
{
	private readonly int _maxPages;
	private readonly CancellationToken _cancellationToken;
	private readonly RenderPageCounter? _pageCounter;

	public RenderGuardComponent(int maxPages, CancellationToken cancellationToken, RenderPageCounter? pageCounter = null)
	{
		_maxPages = maxPages;
		_cancellationToken = cancellationToken;
		_pageCounter = pageCounter;
	}

	public DynamicComponentComposeResult Compose(DynamicContext context)
	{
		// Thrown inside QuestPDF's layout pass, so cancellation stops rendering at the next page
		// composed.
		_cancellationToken.ThrowIfCancellationRequested();
		// The counter sees each page number before the ceiling check, so the page that overflows
		// is recorded too.
		_pageCounter?.Observe(context.PageNumber);
		// A MaxPages of zero or less turns the ceiling off; with the default of 10 000, composing
		// page 10 001 throws.
		if (_maxPages > 0 && context.PageNumber > _maxPages)
		{
			throw new RenderPageLimitExceededException(_maxPages);
		}

		// The guard draws nothing and never asks for more space, so it does not change the page
		// layout.
		return new DynamicComponentComposeResult
		{
			Content = context.CreateElement(_ => { }),
			HasMoreContent = false,
		};
	}

	/// <summary>
	/// Walks the exception chain for a guard cancellation, which may surface
	/// wrapped in backend-side exceptions.
	/// </summary>
	public static Exception? FindGuardException(Exception exception)
	{
		// Only the InnerException chain is followed, so the first matching exception from the
		// outermost level inward is returned.
		for (Exception? current = exception; current is not null; current = current.InnerException)
		{
			// Any OperationCanceledException matches, not only one raised by this guard's token.
			if (current is RenderPageLimitExceededException or OperationCanceledException)
			{
				return current;
			}
		}

		return null;
	}
}

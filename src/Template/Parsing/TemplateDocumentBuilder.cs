/*
 * Turns a parsed JSON template into a TemplateDocument AST in two passes that share only the
 * diagnostic list. Build first runs CollectCompatibilityDiagnostics and StyleReferenceChecker over
 * the raw JSON; these report errors and warnings but build nothing. Then the TryParse* methods map
 * the sections, page, meta, styles and watermarks onto AST records. The page and meta parsers add
 * diagnostics, but the node, section and table parsers silently return null for anything they
 * cannot build. The check pass repeats many of the parsers' rules, such as required non-blank
 * properties, an Int32 zIndex, decimal row columns, unique column keys and cell coverage, so that
 * the reason a node is dropped appears in the diagnostics. Node and table parsing is
 * all-or-nothing upward: one bad child nulls its container and its section, and for content the
 * whole document.
 */
using System.Text.Json;

using NetReporter.Common;

using NetReporter.Icons;

using NetReporter.Payments;

using NetReporter.Runtime.Sorting;

using NetReporter.Template.Ast;

using System.Globalization;

using System.Text.RegularExpressions;

namespace NetReporter.Template.Parsing;

/// <summary>
/// Stavba šablony z JSON JsonElementu: schema validace + mapování na AST.
/// </summary>
internal sealed class TemplateDocumentBuilder
{
	/// <summary>
	/// Fixed at construction. Strict is used when the caller passes nothing. Apart from the
	/// severity of one table-cell diagnostic, both modes parse and check the same way.
	/// </summary>
	private readonly ParserValidationMode _validationMode;
	/// <summary>
	/// Limit on distinct aliases in meta.fonts. TryParseFonts stops at the first new alias beyond
	/// it. Aliases dropped for having no usable source do not count toward the limit.
	/// </summary>
	internal const int MaxFontAliases = 16;
	/// <summary>
	/// Limit on sources per font alias. Extra sources are cut off after collection, and the first
	/// ones in array order are kept.
	/// </summary>
	internal const int MaxFontFaces = 8;
	/// <summary>
	/// Top-level section properties walked by CollectCompatibilityDiagnostics in this order, which
	/// is also the order in which their diagnostics appear. Build parses the same sections through
	/// separate calls, so a new section has to be added in both places.
	/// </summary>
	internal static readonly string[] SectionNames = [
		"pageBackground", "pageHeader", "reportHeader", "content",
		"reportFooter", "firstPageFooter", "pageFooter", "pageOverlay",
	];

	public TemplateDocumentBuilder(ParserValidationMode validationMode = ParserValidationMode.Strict)
	{
		_validationMode = validationMode;
	}

	public ParseResult<TemplateDocument> Build(JsonElement root)
	{
		// A single list collects every diagnostic of the build in order: the raw-JSON checks
		// first, then style references, then whatever the page and meta parsers add. The section
		// parsers below take no list and write nothing here.
		var diags = new List<Diagnostic>();
		// The compatibility pass runs over the raw JSON before any parsing. Its findings are
		// therefore returned even when parsing later fails and no document is produced.
		CollectCompatibilityDiagnostics(root, diags);
		StyleReferenceChecker.Collect(root, diags);

		// Only the four page-level sections get allowPerPage. For every other section, any perPage
		// value is left out of the SectionNode.
		SectionNode? pageBackground = TryParseSectionOptional(root, "pageBackground", "$.pageBackground", allowPerPage: true);
		SectionNode? pageHeader = TryParseSectionOptional(root, "pageHeader", "$.pageHeader", allowPerPage: true);

		SectionNode? reportHeader = TryParseSectionOptional(root, "reportHeader", "$.reportHeader");
		// content goes through the same optional parser as the other sections. A missing content,
		// a missing root and a root node that fails to parse all come back as null. That null
		// alone makes Build return no document.
		SectionNode? content = TryParseSectionRequired(root, "content", "$.content");
		// reportFooter is the only section whose pinToBottom flag is read. Elsewhere the flag is
		// dropped, which matches the warning from CheckPinToBottom.
		SectionNode? reportFooter = TryParseSectionOptional(root, "reportFooter", "$.reportFooter", allowPinToBottom: true);
		SectionNode? firstPageFooter = TryParseSectionOptional(root, "firstPageFooter", "$.firstPageFooter");
		SectionNode? pageFooter = TryParseSectionOptional(root, "pageFooter", "$.pageFooter", allowPerPage: true);
		SectionNode? pageOverlay = TryParseSectionOptional(root, "pageOverlay", "$.pageOverlay", allowPerPage: true);

		// TryParsePage reports its own errors but still returns a PageNode with fallbacks for most
		// problems. It returns null only when 'page' is missing or is not an object.
		PageNode? page = TryParsePage(root, diags);

		// Only a missing page or content stops the build. Errors from the other checks do not stop
		// it: the document is returned together with them, so callers have to inspect the
		// diagnostics and not just whether a document exists.
		if (page is null || content is null)
		{
			return new ParseResult<TemplateDocument>(null, diags);
		}

		// Meta is parsed only here, after the early return. Font and document-metadata warnings
		// therefore appear only when page and content were usable. Version falls back to "unknown"
		// when it is absent.
		TemplateDocument doc = new TemplateDocument
		{
			Version = root.GetOptionalString("version") ?? "unknown",
			Meta = TryParseMeta(root, diags),
			Page = page,
			Styles = TryParseStyles(root) ?? new Dictionary<string, StyleNode>(),
			PageBackground = pageBackground,
			PageHeader = pageHeader,
			ReportHeader = reportHeader,
			Content = content,
			ReportFooter = reportFooter,
			FirstPageFooter = firstPageFooter,
			PageFooter = pageFooter,
			PageOverlay = pageOverlay,
			Watermarks = TryParseWatermarks(root),
		};
		return new ParseResult<TemplateDocument>(doc, diags);
	}

	// ------------------------------- watermark ---------------------------

	private static List<WatermarkNode>? TryParseWatermarks(JsonElement root)
	{
		// Returns an empty list rather than null when 'watermark' is absent or nothing qualifies,
		// so the document always receives a list.
		List<WatermarkNode> watermarks = [];
		foreach ((JsonElement el, string p) in EnumerateWatermarks(root))
		{
			string? text = NonBlank(el.GetOptionalString("text"));
			string? image = NonBlank(el.GetOptionalString("image"));
			// The condition compares two booleans and is true only when exactly one of text and
			// image is non-blank. Text "DRAFT" with no image gives false == false and is kept.
			// Both set gives false == true, and neither set gives true == false; both of those are
			// skipped here and reported by CheckWatermarks.
			if (text is null == image is not null)
			{
				watermarks.Add(new WatermarkNode
				{
					Text = text,
					Image = image,
					VisibleIf = NonBlank(el.GetOptionalString("visibleIf")),
					Color = NonBlank(el.GetOptionalString("color")),
					Font = NonBlank(el.GetOptionalString("font")),
					FontSize = el.GetOptionalDecimal("fontSize"),
					Bold = el.GetOptionalBool("bold"),
					RotateDeg = el.GetOptionalDecimal("rotateDeg"),
					WidthMm = el.GetOptionalDecimal("widthMm"),
					HeightMm = el.GetOptionalDecimal("heightMm"),
					Align = NonBlank(el.GetOptionalString("align")),
					AlignVertical = NonBlank(el.GetOptionalString("alignVertical")),
					MarginMm = el.GetOptionalDecimal("marginMm"),
					Pages = NonBlank(el.GetOptionalString("pages")),
					Behind = el.GetOptionalBool("behind"),
					JsonPath = p,
				});
			}
		}

		return watermarks;
	}

	/// <summary>
	/// 'watermark' je vodoznak jako objekt nebo pole vodoznaků v pořadí vykreslení; jiné hodnoty
	/// nedají žádný vodoznak.
	/// </summary>
	private static IEnumerable<(JsonElement Element, string Path)> EnumerateWatermarks(JsonElement root)
	{
		// Shared by the parser and CheckWatermarks, so both see the same elements under the same
		// paths.
		if (!root.TryGetProperty("watermark", out JsonElement wm))
		{
			yield break;
		}

		if (wm.ValueKind == JsonValueKind.Object)
		{
			yield return (wm, "$.watermark");
		}
		else if (wm.ValueKind == JsonValueKind.Array)
		{
			// The index advances for every array element, including skipped non-objects. A path
			// such as $.watermark[1] therefore points at the element's real position even when [0]
			// was a string.
			int index = 0;
			foreach (JsonElement element in wm.EnumerateArray())
			{
				if (element.ValueKind == JsonValueKind.Object)
				{
					yield return (element, $"$.watermark[{index}]");
				}

				index++;
			}
		}
	}

	private static void CheckWatermarks(JsonElement root, List<Diagnostic> diags)
	{
		foreach ((JsonElement el, string path) in EnumerateWatermarks(root))
		{
			// textDefined and imageDefined record a string property even when it is blank, while
			// textValue and imageValue hold only non-blank text. The branches below use this
			// difference to tell an empty value from a missing one.
			bool textDefined = el.TryGetProperty("text", out JsonElement text) && text.ValueKind == JsonValueKind.String;
			bool imageDefined = el.TryGetProperty("image", out JsonElement image) && image.ValueKind == JsonValueKind.String;
			string? textValue = NonBlank(el.GetOptionalString("text"));
			string? imageValue = NonBlank(el.GetOptionalString("image"));
			if (textValue is not null && imageValue is not null)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Vodoznak musí mít právě jedno z 'text' a 'image', ne obě.", path, null, "NRP034"));
			}
			else if (textValue is null && imageValue is null && (textDefined || imageDefined))
			{
				// Reached when at least one of the properties is a blank string, e.g. {"text": "
				// "}. When both are blank, the message and path name text rather than image.
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Vodoznak má prázdný {(textDefined ? "'text'" : "'image'")}: zadejte neprázdný text nebo obrázek.", $"{path}.{(textDefined ? "text" : "image")}", null, "NRP034"));
			}
			else if (textValue is null && imageValue is null)
			{
				// Neither property gives a usable value and neither is present as a string, e.g.
				// an empty watermark object.
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Vodoznak musí mít 'text' nebo 'image'.", path, null, "NRP034"));
			}

			// visibleIf is checked on every enumerated watermark, whether or not the text/image
			// checks above failed.
			if (el.TryGetProperty("visibleIf", out JsonElement vi) && vi.ValueKind == JsonValueKind.String)
			{
				CheckConditionBinding(vi.GetString(), "visibleIf", path + ".visibleIf", null, diags);
			}
		}
	}

	// ----------------------------- meta --------------------------------

	private static MetaNode? TryParseMeta(JsonElement root, List<Diagnostic> diags)
	{
		// A missing or non-object meta is ignored without a diagnostic. A MetaNode is returned
		// even when every one of its members ends up null.
		if (!root.TryGetProperty("meta", out JsonElement meta) || meta.ValueKind != JsonValueKind.Object)
		{
			return null;
		}
		return new MetaNode
		{
			Name = meta.GetOptionalString("name"),
			Culture = meta.GetOptionalString("culture"),
			Description = meta.GetOptionalString("description"),
			Palette = TryParseDictionary(meta, "palette"),
			Assets = TryParseDictionary(meta, "assets"),
			Fonts = TryParseFonts(meta, diags),
			Document = TryParseDocumentMeta(meta, diags),
		};
	}

	/// <summary>
	/// Font <em>alias</em> -> ordered file sources. Per alias the value is either a single source
	/// <c>string</c> (normalized to a one-element list) or a <c>string[]</c> of sources in face order;
	/// blank sources are skipped with a warning. At most <see cref="MaxFontAliases"/> aliases and
	/// <see cref="MaxFontFaces"/> sources per alias are kept; an alias without sources is not registered.
	/// </summary>
	private static IReadOnlyDictionary<string, IReadOnlyList<string>>? TryParseFonts(JsonElement meta, List<Diagnostic> diags)
	{
		// Every font problem is an NRP045 warning. Bad font entries therefore never stop the
		// build; they only shrink the alias map.
		void Warn(string message, string at) => diags.Add(new Diagnostic(DiagnosticSeverity.Warning, message, at, null, "NRP045"));

		// JSON null is treated the same as an absent property.
		if (!meta.TryGetProperty("fonts", out JsonElement fonts) || fonts.ValueKind == JsonValueKind.Null)
		{
			return null;
		}

		if (fonts.ValueKind != JsonValueKind.Object)
		{
			Warn("'meta.fonts' musí být objekt (alias písma a zdroj nebo pole zdrojů); písma se ignorují.",
				"$.meta.fonts");
			return null;
		}

		// Aliases are compared case-insensitively, so "Body" and "body" land on one entry. A later
		// spelling that has usable sources replaces the earlier sources.
		Dictionary<string, IReadOnlyList<string>> fontMap = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty prop in fonts.EnumerateObject())
		{
			string path = "$.meta.fonts." + prop.Name;
			if (string.IsNullOrWhiteSpace(prop.Name))
			{
				Warn("Alias písma v 'meta.fonts' nesmí být prázdný; písmo se ignoruje.", path);
				continue;
			}

			// The limit applies only to aliases not yet in the map, so an existing alias can still
			// be redefined at the limit. Once 16 aliases are stored, the next new name warns and
			// the loop breaks, and every later property is dropped as well, redefinitions
			// included.
			if (!fontMap.ContainsKey(prop.Name) && fontMap.Count >= MaxFontAliases)
			{
				Warn($"'meta.fonts' má nejvýš {MaxFontAliases} písem; písmo '{prop.Name}' a další se ignorují.", path);
				break;
			}

			var sources = new List<string>();
			if (prop.Value.ValueKind != JsonValueKind.Array)
			{
				// A value that is not an array must be one non-blank string. Numbers, objects and
				// blank strings drop the alias with a warning.
				if (prop.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(prop.Value.GetString()))
				{
					Warn($"Písmo '{prop.Name}' musí být zdroj (string) nebo pole zdrojů řezů; písmo se ignoruje.", path);
					continue;
				}

				// Sources are trimmed, so " a.ttf " is stored as "a.ttf".
				sources.Add(prop.Value.GetString()!.Trim());
			}
			else
			{
				// slot counts every array element, including rejected ones, so a warning path such
				// as $.meta.fonts.Body[2] indexes the original array.
				int slot = 0;
				foreach (JsonElement src in prop.Value.EnumerateArray())
				{
					if (src.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(src.GetString()))
					{
						sources.Add(src.GetString()!.Trim());
					}
					else
					{
						Warn($"Zdroj řezu písma '{prop.Name}' musí být neprázdný string; řez se ignoruje.", $"{path}[{slot}]");
					}

					slot++;
				}
			}

			// Truncation happens after blank sources were removed. With ten valid sources,
			// RemoveRange(8, 2) keeps the first eight in their original order.
			if (sources.Count > MaxFontFaces)
			{
				Warn($"Písmo '{prop.Name}' má nejvýš {MaxFontFaces} řezů; další se ignorují.", path);
				sources.RemoveRange(MaxFontFaces, sources.Count - MaxFontFaces);
			}

			// An alias whose sources were all rejected is not registered and so does not use up
			// one of the alias slots.
			if (sources.Count > 0)
			{
				fontMap[prop.Name] = sources;
			}
		}

		// null rather than an empty map signals that no font was registered.
		return fontMap.Count > 0 ? fontMap : null;
	}

	/// <summary>
	/// Metadata dokumentu <c>meta.document</c>. Neplatná hodnota se hlásí jako Warning
	/// (chyba nevrací celou šablonu) a neplatná položka se vynechá.
	/// </summary>
	private static DocumentMetaNode? TryParseDocumentMeta(JsonElement meta, List<Diagnostic> diags)
	{
		// An absent 'document' gives null silently; only a present value that is not an object is
		// warned about. Every problem in this method is an NRP024 warning that drops just the
		// offending value.
		if (!meta.TryGetProperty("document", out JsonElement doc))
		{
			return null;
		}
		if (doc.ValueKind != JsonValueKind.Object)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
				"'meta.document' musí být objekt; metadata dokumentu se ignorují.", "$.meta.document", null, "NRP024"));
			return null;
		}

		// keywords: string nebo pole stringů -> vždy pole
		IReadOnlyList<string>? keywords = null;
		// keywords accepts a single string, normalized to a one-element array, or an array whose
		// items are all strings. One non-string item rejects the whole array, so ["a", 1] is
		// warned about and yields no keywords. An empty array is kept as an empty list.
		if (doc.TryGetProperty("keywords", out JsonElement kwEl) && kwEl.ValueKind != JsonValueKind.Null)
		{
			if (kwEl.ValueKind == JsonValueKind.String)
			{
				keywords = kwEl.GetString() is { } s ? new[] { s } : null;
			}
			else if (kwEl.ValueKind == JsonValueKind.Array && kwEl.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String))
			{
				keywords = kwEl.EnumerateArray().Select(x => x.GetString()!).ToList();
			}
			else
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					"'meta.document.keywords' musí být string nebo pole stringů; hodnota se ignoruje.", "$.meta.document.keywords", null, "NRP024"));
			}
		}

		// append: cesty k připojení (string nebo pole stringů) -> vždy pole
		IReadOnlyList<string>? append = null;
		// append follows exactly the same rules as keywords and is always stored as a list.
		if (doc.TryGetProperty("append", out JsonElement apEl) && apEl.ValueKind != JsonValueKind.Null)
		{
			if (apEl.ValueKind == JsonValueKind.String)
			{
				append = apEl.GetString() is { } s ? new[] { s } : null;
			}
			else if (apEl.ValueKind == JsonValueKind.Array && apEl.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String))
			{
				append = apEl.EnumerateArray().Select(x => x.GetString()!).ToList();
			}
			else
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					"'meta.document.append' musí být string nebo pole stringů; hodnota se ignoruje.", "$.meta.document.append", null, "NRP024"));
			}
		}

		// embedData: bool
		bool? embedData = null;
		// Only JSON true and false are accepted. A string such as "true" is warned about and
		// ignored.
		if (doc.TryGetProperty("embedData", out JsonElement edEl) && edEl.ValueKind != JsonValueKind.Null)
		{
			if (edEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
			{
				embedData = edEl.GetBoolean();
			}
			else
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					"'meta.document.embedData' musí být bool; hodnota se ignoruje.", "$.meta.document.embedData", null, "NRP024"));
			}
		}

		// isdoc: vlastní parser IsdocMetaParser
		IsdocMetaNode? isdoc = null;
		// Parsing of isdoc and its diagnostics is delegated to IsdocMetaParser, which receives the
		// same diagnostic list. A JSON null skips it.
		if (doc.TryGetProperty("isdoc", out JsonElement isdocEl) && isdocEl.ValueKind != JsonValueKind.Null)
		{
			isdoc = IsdocMetaParser.Parse(isdocEl, diags);
		}

		DocumentMetaNode node = new DocumentMetaNode
		{
			Title = Str("title"),
			Author = Str("author"),
			Subject = Str("subject"),
			Keywords = keywords,
			Creator = Str("creator"),
			Producer = Str("producer"),
			Language = Str("language"),
			Append = append,
			EmbedData = embedData,
			Isdoc = isdoc,
		};
		// If every value was absent or rejected, IsEmpty collapses the node to null, so consumers
		// see no metadata instead of an empty node.
		return node.IsEmpty ? null : node;

		// Local helper that captures doc and diags. A missing or null property yields null without
		// a message; any value that is not a string yields a warning naming the property.
		string? Str(string prop)
		{
			if (!doc.TryGetProperty(prop, out JsonElement el) || el.ValueKind == JsonValueKind.Null)
			{
				return null;
			}
			if (el.ValueKind == JsonValueKind.String)
			{
				return el.GetString();
			}
			diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
				$"'meta.document.{prop}' musí být string; hodnota se ignoruje.", $"$.meta.document.{prop}", null, "NRP024"));
			return null;
		}
	}

	private static IReadOnlyDictionary<string, string>? TryParseDictionary(JsonElement owner, string propName)
	{
		if (!owner.TryGetProperty(propName, out JsonElement obj) || obj.ValueKind != JsonValueKind.Object)
		{
			return null;
		}
		// Used for palette and assets. Keys are case-insensitive, and values that are not strings
		// or are blank are dropped without a diagnostic. An object with nothing left gives null.
		Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty prop in obj.EnumerateObject())
		{
			if (prop.Value.ValueKind == JsonValueKind.String)
			{
				string? value = prop.Value.GetString();
				if (value is not null && !string.IsNullOrWhiteSpace(value))
				{
					result[prop.Name] = value;
				}
			}
		}
		return result.Count > 0 ? result : null;
	}

	// ------------------------------- page -------------------------------

	private static PageNode? TryParsePage(JsonElement root, List<Diagnostic> diags)
	{
		// A missing or non-object 'page' is the only page problem that returns null and so stops
		// Build.
		if (!root.TryGetProperty("page", out JsonElement pageEl) || pageEl.ValueKind != JsonValueKind.Object)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí nebo není objekt: 'page'.", "$.page", null, "NRP004"));
			return null;
		}

		// If the required-string helper returns null, size falls back to "A4" and orientation to
		// "Portrait", so the steps below always have a string to work with.
		string size = pageEl.GetRequiredString("size", "$.page.size", diags) ?? "A4";
		string orientation = pageEl.GetRequiredString("orientation", "$.page.orientation", diags) ?? "Portrait";
		// Dimensions are read before the size is resolved, because both the Custom branch and the
		// named-size warning need them.
		decimal? widthMm = GetOptionalPageDimension(pageEl, "widthMm", diags);
		decimal? heightMm = GetOptionalPageDimension(pageEl, "heightMm", diags);

		// "Custom" = vlastní rozměr z widthMm/heightMm; pojmenovaný formát rozměry ignoruje
		if (PageFormats.IsCustom(size))
		{
			// The size is rewritten to the exact string "Custom" so later code can compare it
			// directly. Only in this branch are widthMm and heightMm required and range-checked.
			size = "Custom";
			// The presence flag lets ValidateCustomDimension skip the "required" error whenever
			// the property exists but gave no number. A non-numeric value has already been
			// reported by GetOptionalPageDimension.
			ValidateCustomDimension(widthMm, "widthMm", pageEl.TryGetProperty("widthMm", out _), diags);
			ValidateCustomDimension(heightMm, "heightMm", pageEl.TryGetProperty("heightMm", out _), diags);
		}
		else if (PageFormats.TryGetNamed(size, out string canonical, out _))
		{
			// A named size is replaced by its canonical spelling. Width and height stay on the
			// node but draw only a warning, not an error.
			size = canonical;
			if (widthMm is not null || heightMm is not null)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					$"'widthMm'/'heightMm' se použijí jen při size = \"Custom\"; formát '{size}' je ignoruje.",
					"$.page", null, "NRP023"));
			}
		}
		else if (pageEl.TryGetProperty("size", out JsonElement sizeEl) && sizeEl.ValueKind == JsonValueKind.String)
		{
			// An unknown size is an error only when size really was a string; a missing or
			// non-string size is left to the required-string helper. The raw value stays in Size.
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				$"Neznámá velikost stránky '{size}'. Povolené hodnoty: {string.Join(", ", PageFormats.AllSizes)}.",
				"$.page.size", null, "NRP015"));
		}

		// Orientation is matched trimmed and case-insensitively, e.g. " landscape " becomes
		// whichever entry of PageFormats.Orientations it equals ignoring case. An unmatched value
		// is kept exactly as given.
		string? orientationCanonical = PageFormats.Orientations.FirstOrDefault(o =>
			string.Equals(o, orientation.Trim(), StringComparison.OrdinalIgnoreCase));
		if (orientationCanonical is not null)
		{
			orientation = orientationCanonical;
		}
		else if (pageEl.TryGetProperty("orientation", out JsonElement orientationEl) && orientationEl.ValueKind == JsonValueKind.String)
		{
			// As with size, the error is raised only when orientation really was a string.
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				$"Neznámá orientace stránky '{orientation}'. Povolené hodnoty: {string.Join(", ", PageFormats.Orientations)}.",
				"$.page.orientation", null, "NRP015"));
		}

		MarginsMmNode margins;
		// Missing or non-object margins are an error. Even so, 10 mm on every side is substituted
		// so that a PageNode can still be built and Build can continue.
		if (!pageEl.TryGetProperty("marginsMm", out JsonElement margEl) || margEl.ValueKind != JsonValueKind.Object)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'marginsMm'.", "$.page.marginsMm", null, "NRP011"));
			margins = new MarginsMmNode { Top = 10, Right = 10, Bottom = 10, Left = 10 };
		}
		else
		{
			// Each side is read through the required-decimal helper with its own JSON path, so
			// each problem is attributed to that side.
			margins = new MarginsMmNode
			{
				Top = margEl.GetRequiredDecimal("top", "$.page.marginsMm.top", diags),
				Right = margEl.GetRequiredDecimal("right", "$.page.marginsMm.right", diags),
				Bottom = margEl.GetRequiredDecimal("bottom", "$.page.marginsMm.bottom", diags),
				Left = margEl.GetRequiredDecimal("left", "$.page.marginsMm.left", diags),
			};
		}

		return new PageNode
		{
			Size = size,
			Orientation = orientation,
			WidthMm = widthMm,
			HeightMm = heightMm,
			MarginsMm = margins,
			Letterhead = TryParseLetterhead(pageEl, diags),
		};
	}

	private static LetterheadNode? TryParseLetterhead(JsonElement pageEl, List<Diagnostic> diags)
	{
		// Letterhead is optional. No object, or a src that is missing or not a string, gives null
		// without a diagnostic; only a src that is a blank string is an error.
		if (!pageEl.TryGetProperty("letterhead", out JsonElement letterheadEl) || letterheadEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		if (!letterheadEl.TryGetProperty("src", out JsonElement srcEl) || srcEl.ValueKind != JsonValueKind.String)
		{
			return null;
		}

		string? src = srcEl.GetString();
		if (string.IsNullOrWhiteSpace(src))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"'page.letterhead.src' nesmí být prázdné: zadejte cestu k PDF, http(s) URL, data URI nebo binding.",
				"$.page.letterhead.src", null, "NRP011"));
			return null;
		}

		// pages defaults to All. A string equal to a LetterheadPages member name, ignoring case
		// and surrounding spaces, selects that member. Any other value keeps All without a
		// diagnostic.
		LetterheadPages pages = LetterheadPages.All;
		if (letterheadEl.TryGetProperty("pages", out JsonElement pagesEl) && pagesEl.ValueKind == JsonValueKind.String)
		{
			string? name = pagesEl.GetString()?.Trim();
			// Matching against GetNames first means only actual member names are accepted;
			// Enum.Parse on the raw text would also accept numeric strings.
			string? canonical = Enum.GetNames<LetterheadPages>()
				.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (canonical is not null)
			{
				pages = Enum.Parse<LetterheadPages>(canonical);
			}
		}

		return new LetterheadNode { Src = src, Pages = pages };
	}

	private static decimal? GetOptionalPageDimension(JsonElement pageEl, string prop, List<Diagnostic> diags)
	{
		// Returns null both when the value is absent or JSON null and when it is invalid. Only the
		// invalid case adds an NRP014 error.
		if (!pageEl.TryGetProperty(prop, out JsonElement el) || el.ValueKind == JsonValueKind.Null)
		{
			return null;
		}

		// TryGetDecimal also fails for numbers beyond decimal's range, and those are then reported
		// with the same "must be a number" message.
		if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out decimal value))
		{
			return value;
		}

		diags.Add(new Diagnostic(DiagnosticSeverity.Error,
			$"'{prop}' musí být číslo (mm).", $"$.page.{prop}", null, "NRP014"));
		return null;
	}

	private static void ValidateCustomDimension(decimal? value, string prop, bool present, List<Diagnostic> diags)
	{
		// A null value is an error only when the property is absent from the JSON; see the
		// presence flag passed by TryParsePage.
		if (value is null)
		{
			if (!present)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error,
					$"Pro size = \"Custom\" je povinné '{prop}' (v mm).", $"$.page.{prop}", null, "NRP011"));
			}
			return;
		}

		// The bounds come from PageFormats, while the message text hard-codes 10–5000. Changing
		// the constants therefore means changing the text as well.
		if (value < PageFormats.MinDimensionMm || value > PageFormats.MaxDimensionMm)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				$"'{prop}' musí být v rozsahu 10–5000 mm (zadáno {value}).",
				$"$.page.{prop}", null, "NRP023"));
		}
	}

	private static IReadOnlyDictionary<string, StyleNode>? TryParseStyles(JsonElement root)
	{
		// A missing or non-object styles property gives an empty dictionary, never null. Style
		// names are case-insensitive, and entries that are not objects are skipped silently.
		// Margin and padding conflicts have already been checked by the compatibility pass.
		if (!root.TryGetProperty("styles", out JsonElement stylesEl) || stylesEl.ValueKind != JsonValueKind.Object)
		{
			return new Dictionary<string, StyleNode>();
		}

		Dictionary<string, StyleNode> styles = new Dictionary<string, StyleNode>(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty prop in stylesEl.EnumerateObject())
		{
			if (prop.Value.ValueKind == JsonValueKind.Object)
			{
				styles[prop.Name] = ParseStyle(prop.Value);
			}
		}
		return styles;
	}

	private static StyleNode ParseStyle(JsonElement el) => new StyleNode
	{
		Font = el.GetOptionalString("font"),
		FontFallbacks = ParseStringArray(el, "fontFallbacks"),
		FontSize = el.GetOptionalDecimal("fontSize"),
		FontWeight = el.GetOptionalString("fontWeight"),
		Bold = el.GetOptionalBool("bold"),
		Italic = el.GetOptionalBool("italic"),
		Underline = el.GetOptionalBool("underline"),
		Overline = el.GetOptionalBool("overline"),
		Strikethrough = el.GetOptionalBool("strikethrough"),
		DecorationStyle = el.GetOptionalString("decorationStyle"),
		DecorationColor = el.GetOptionalString("decorationColor"),
		DecorationThickness = el.GetOptionalDecimal("decorationThickness"),
		Color = el.GetOptionalString("color"),
		Background = el.GetOptionalString("background"),
		Align = el.GetOptionalString("align"),
		LineHeight = el.GetOptionalDecimal("lineHeight"),
		LetterSpacing = el.GetOptionalDecimal("letterSpacing"),
		WordSpacing = el.GetOptionalDecimal("wordSpacing"),
		RotateDeg = el.GetOptionalDecimal("rotateDeg"),
		AlignVertical = el.GetOptionalString("alignVertical"),
		SelfAlign = el.GetOptionalString("selfAlign"),
		SelfAlignVertical = el.GetOptionalString("selfAlignVertical"),
		Subscript = el.GetOptionalBool("subscript"),
		Superscript = el.GetOptionalBool("superscript"),
		FontFeatures = ParseStringArray(el, "fontFeatures"),
		PaddingMm = el.GetOptionalDecimal("paddingMm"),
		PaddingTopMm = el.GetOptionalDecimal("paddingTopMm"),
		PaddingRightMm = el.GetOptionalDecimal("paddingRightMm"),
		PaddingBottomMm = el.GetOptionalDecimal("paddingBottomMm"),
		PaddingLeftMm = el.GetOptionalDecimal("paddingLeftMm"),
		MarginMm = el.GetOptionalDecimal("marginMm"),
		MarginTopMm = el.GetOptionalDecimal("marginTopMm"),
		MarginRightMm = el.GetOptionalDecimal("marginRightMm"),
		MarginBottomMm = el.GetOptionalDecimal("marginBottomMm"),
		MarginLeftMm = el.GetOptionalDecimal("marginLeftMm"),
		Border = ParseBorder(el, "border"),
		BorderTop = ParseBorder(el, "borderTop"),
		BorderRight = ParseBorder(el, "borderRight"),
		BorderBottom = ParseBorder(el, "borderBottom"),
		BorderLeft = ParseBorder(el, "borderLeft"),
		BorderRadiusMm = el.GetOptionalDecimal("borderRadiusMm"),
		Shadow = ParseShadow(el, "shadow"),
		Opacity = el.GetOptionalDecimal("opacity"),
		ImageFit = el.GetOptionalString("imageFit"),
		ImageAlign = el.GetOptionalString("imageAlign"),
		CellPaddingMm = el.GetOptionalDecimal("cellPaddingMm"),
		CellPaddingTopMm = el.GetOptionalDecimal("cellPaddingTopMm"),
		CellPaddingRightMm = el.GetOptionalDecimal("cellPaddingRightMm"),
		CellPaddingBottomMm = el.GetOptionalDecimal("cellPaddingBottomMm"),
		CellPaddingLeftMm = el.GetOptionalDecimal("cellPaddingLeftMm"),
		CellVerticalAlign = el.GetOptionalString("cellVerticalAlign"),
		RowMinHeightMm = el.GetOptionalDecimal("rowMinHeightMm"),
	};

	/// <summary>
	/// Non-string items are dropped, and an array with no strings left becomes null. Both [] and
	/// [1, 2] therefore read as not set.
	/// </summary>
	private static IReadOnlyList<string>? ParseStringArray(JsonElement el, string propName)
	{
		if (!el.TryGetProperty(propName, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
		{
			return null;
		}

		List<string> values = [];
		foreach (JsonElement item in arr.EnumerateArray())
		{
			if (item.ValueKind == JsonValueKind.String)
			{
				string? value = item.GetString();
				if (value is not null)
				{
					values.Add(value);
				}
			}
		}
		return values.Count > 0 ? values : null;
	}

	/// <summary>
	/// A present border object always gets a width (1 when absent) and a color (#000000 when
	/// blank). A blank lineStyle becomes null.
	/// </summary>
	private static BorderNode? ParseBorder(JsonElement el, string propName)
	{
		if (!el.TryGetProperty(propName, out JsonElement borderEl) || borderEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		string? color = borderEl.GetOptionalString("color");
		string? lineStyle = borderEl.GetOptionalString("lineStyle");
		return new BorderNode
		{
			Width = borderEl.GetOptionalDecimal("width") ?? 1m,
			Color = string.IsNullOrWhiteSpace(color) ? "#000000" : color,
			LineStyle = string.IsNullOrWhiteSpace(lineStyle) ? null : lineStyle,
		};
	}

	/// <summary>
	/// Shadow has no defaults; each member stays null when it is missing.
	/// </summary>
	private static ShadowNode? ParseShadow(JsonElement el, string propName)
	{
		if (!el.TryGetProperty(propName, out JsonElement shadowEl) || shadowEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		return new ShadowNode
		{
			Color = shadowEl.GetOptionalString("color"),
			Blur = shadowEl.GetOptionalDecimal("blur"),
			Spread = shadowEl.GetOptionalDecimal("spread"),
			OffsetX = shadowEl.GetOptionalDecimal("offsetX"),
			OffsetY = shadowEl.GetOptionalDecimal("offsetY"),
		};
	}

	// ------------------------------- sections & nodes -------------------

	private static SectionNode? TryParseSectionRequired(JsonElement root, string prop, string path) =>
		TryParseSectionOptional(root, prop, path);

	/// <summary>
	/// A section needs an object with an object 'root'. Anything else, including a root node that
	/// fails to parse, gives null with no diagnostic from this method. The two flags decide whether
	/// perPage and pinToBottom are read at all.
	/// </summary>
	private static SectionNode? TryParseSectionOptional(JsonElement root, string prop, string path, bool allowPerPage = false, bool allowPinToBottom = false)
	{
		if (!root.TryGetProperty(prop, out JsonElement sectionEl) || sectionEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		if (!sectionEl.TryGetProperty("root", out JsonElement rootEl) || rootEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		Node? node = TryParseNode(rootEl, path + ".root");
		if (node is null)
		{
			return null;
		}

		// PinToBottom is false unless the flag is enabled and the JSON holds true. A perPage that
		// fails to parse simply leaves PerPage null.
		return new SectionNode
		{
			Root = node,
			PerPage = allowPerPage ? TryParseRepeatObject(sectionEl, "perPage", path) : null,
			PinToBottom = allowPinToBottom && (sectionEl.GetOptionalBool("pinToBottom") ?? false),
		};
	}

	private static Node? TryParseNode(JsonElement el, string path)
	{
		// A missing, non-string or blank type gives null, which callers treat as a failed node.
		if (!el.TryGetProperty("type", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.String)
		{
			return null;
		}

		string? type = typeEl.GetString();
		if (string.IsNullOrWhiteSpace(type))
		{
			return null;
		}

		// The type is lowered before matching, so "TEXT", "text" and "Text" all reach
		// TryParseText, which sets Type to "Text". An unknown type yields null; that null
		// propagates upward and can drop the containing section.
		Node? node = type.ToLowerInvariant() switch
		{
			"stack" => TryParseStack(el, path),
			"row" => TryParseRow(el, path),
			"box" => TryParseBox(el, path),
			"absolute" => TryParseAbsolute(el, path),
			"spacer" => TryParseSpacer(el),
			"pagebreak" => new PageBreakNode { Type = "PageBreak" },
			"pagenumbers" => TryParsePageNumbers(el),
			"line" => TryParseLine(el),
			"text" => TryParseText(el, path),
			"paragraph" => TryParseParagraph(el, path),
			"httplink" => TryParseHttpLink(el),
			"image" => TryParseImage(el),
			"barcode" => TryParseBarcode(el),
			"code2d" => TryParseCode2D(el),
			"paymentqr" => TryParsePaymentQr(el),
			"checkbox" => TryParseCheckbox(el),
			"emoji" => TryParseEmoji(el),
			"icon" => TryParseIcon(el),
			"chart" => TryParseChart(el),
			"table" => TryParseTable(el, path),
			_ => null,
		};

		// Common properties are applied only to nodes that were built successfully.
		return node is null ? null : ApplyCommon(node, el, path);
	}

	private static Node ApplyCommon(Node node, JsonElement el, string path)
	{
		// An inline style is parsed only when 'style' is an object. Any other value leaves Style
		// null without a diagnostic.
		StyleNode? style = el.TryGetProperty("style", out JsonElement st) && st.ValueKind == JsonValueKind.Object ? ParseStyle(st) : null;
		// The with expression copies the record and overlays id, style reference, repeat and
		// visibility, none of which the type-specific parsers set. Type keeps the canonical name
		// the specific parser chose; the raw JSON type is used only if a parser left Type empty.
		return node with
		{
			Id = ParseNodeId(el),
			Type = string.IsNullOrEmpty(node.Type) ? el.GetOptionalString("type") ?? node.Type : node.Type,
			StyleRef = el.GetOptionalString("styleRef"),
			Style = style,
			Repeat = TryParseRepeat(el, path),
			KeepTogether = el.GetOptionalBool("keepTogether"),
			VisibleIf = NonBlank(el.GetOptionalString("visibleIf")),
		};
	}

	/// <summary>
	/// Treats whitespace-only strings as missing, e.g. "  " becomes null.
	/// </summary>
	private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

	private static Guid ParseNodeId(JsonElement el)
	{
		// 'id' is looked up first; 'metaId' is used only when 'id' is not a string.
		string? id = null;
		if (el.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
		{
			id = idEl.GetString();
		}
		else if (el.TryGetProperty("metaId", out JsonElement metaIdEl) && metaIdEl.ValueKind == JsonValueKind.String)
		{
			id = metaIdEl.GetString();
		}

		// A non-blank id is turned into a Guid by NodeIds.FromId. Without one, Guid.NewGuid gives
		// a different id on every build.
		return string.IsNullOrWhiteSpace(id) ? Guid.NewGuid() : NodeIds.FromId(id);
	}

	private static RepeatNode? TryParseRepeat(JsonElement el, string path) => TryParseRepeatObject(el, "repeat", path);

	private static RepeatNode? TryParseRepeatObject(JsonElement el, string property, string path)
	{
		if (!el.TryGetProperty(property, out JsonElement repeatEl) || repeatEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		// The diagnostics gathered here are discarded. A repeat without a non-blank source and as
		// simply becomes null, and the matching errors come from CheckRequiredString in the
		// compatibility pass.
		List<Diagnostic> diags = [];
		string? source = repeatEl.GetRequiredString("source", $"{path}.{property}.source", diags);
		string? asName = repeatEl.GetRequiredString("as", $"{path}.{property}.as", diags);
		if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(asName))
		{
			return null;
		}

		// Filter and sortBy are stored unparsed; their syntax is checked only by
		// CheckFilterAndSortBy.
		return new RepeatNode
		{
			Source = source,
			As = asName,
			Filter = NonBlank(repeatEl.GetOptionalString("filter")),
			SortBy = NonBlank(repeatEl.GetOptionalString("sortBy")),
		};
	}

	private static List<Node>? TryParseChildItems(JsonElement itemsEl, string path)
	{
		// All-or-nothing: a non-object item or a child that fails to parse makes the whole list
		// null. For example, in a Stack with three items whose second has an unknown type, the
		// list is null and the Stack is dropped; if that Stack is a section root, the section
		// disappears as well.
		List<Node> items = [];
		// index is incremented only after a successful child. Because the loop returns at the
		// first failure, it still equals the element's array position.
		int index = 0;
		foreach (JsonElement item in itemsEl.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			Node? child = TryParseNode(item, $"{path}.items[{index}]");
			if (child is null)
			{
				return null;
			}

			items.Add(child);
			index++;
		}
		return items;
	}

	private static StackNode? TryParseStack(JsonElement el, string path)
	{
		// A Stack needs an 'items' array. An empty array is valid and gives a Stack with no
		// children.
		if (!el.TryGetProperty("items", out JsonElement itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
		{
			return null;
		}

		if (TryParseChildItems(itemsEl, path) is not { } items)
		{
			return null;
		}

		return new StackNode { Type = "Stack", GapMm = el.GetOptionalDecimal("gapMm"), Items = items };
	}

	private static RowNode? TryParseRow(JsonElement el, string path)
	{
		if (!el.TryGetProperty("items", out JsonElement itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
		{
			return null;
		}

		if (TryParseChildItems(itemsEl, path) is not { } items)
		{
			return null;
		}

		// columns is optional, but once present every entry has to be a number that fits decimal;
		// otherwise the whole Row is dropped. CheckNodeBuildability reports the out-of-range case.
		IReadOnlyList<decimal>? columns = null;
		if (el.TryGetProperty("columns", out JsonElement colsEl) && colsEl.ValueKind == JsonValueKind.Array)
		{
			List<decimal> widths = [];
			foreach (JsonElement col in colsEl.EnumerateArray())
			{
				if (col.ValueKind != JsonValueKind.Number || !col.TryGetDecimal(out decimal width))
				{
					return null;
				}
				widths.Add(width);
			}
			columns = widths;
		}

		return new RowNode { Type = "Row", GapMm = el.GetOptionalDecimal("gapMm"), Columns = columns, Items = items };
	}

	private static BoxNode? TryParseBox(JsonElement el, string path)
	{
		// Box requires exactly one object 'child'. A child that fails to parse drops the Box as
		// well.
		if (!el.TryGetProperty("child", out JsonElement childEl) || childEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		Node? child = TryParseNode(childEl, path + ".child");
		if (child is null)
		{
			return null;
		}

		return new BoxNode { Type = "Box", Child = child };
	}

	private static AbsoluteNode? TryParseAbsolute(JsonElement el, string path)
	{
		if (!el.TryGetProperty("child", out JsonElement childEl) || childEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		Node? child = TryParseNode(childEl, path + ".child");
		if (child is null)
		{
			return null;
		}

		int? zIndex = null;
		// A present zIndex that is not an Int32 number, e.g. 3.5 or 1e10, drops the whole Absolute
		// node. CheckNodeBuildability reports numbers that fail this same test.
		if (el.TryGetProperty("zIndex", out JsonElement zEl))
		{
			if (zEl.ValueKind != JsonValueKind.Number || !zEl.TryGetInt32(out int z))
			{
				return null;
			}
			zIndex = z;
		}

		// Position defaults to 0,0 mm. Size, z-order and opacity stay null when absent.
		return new AbsoluteNode
		{
			Type = "Absolute",
			XMm = el.GetOptionalDecimal("xMm") ?? 0,
			YMm = el.GetOptionalDecimal("yMm") ?? 0,
			WidthMm = el.GetOptionalDecimal("widthMm"),
			HeightMm = el.GetOptionalDecimal("heightMm"),
			ZIndex = zIndex,
			Opacity = el.GetOptionalDecimal("opacity"),
			Child = child,
		};
	}

	/// <summary>
	/// Spacer, PageNumbers, Line and PageBreak have no required fields and always produce a node,
	/// so they never cause a parent to be dropped.
	/// </summary>
	private static SpacerNode TryParseSpacer(JsonElement el) => new SpacerNode
	{
		Type = "Spacer",
		HeightMm = el.GetOptionalDecimal("heightMm"),
		WidthMm = el.GetOptionalDecimal("widthMm"),
	};

	private static PageNumbersNode TryParsePageNumbers(JsonElement el) => new PageNumbersNode
	{
		Type = "PageNumbers",
		Mode = el.GetOptionalString("mode"),
		ShowTotal = el.GetOptionalBool("showTotal"),
		Section = el.GetOptionalString("section"),
		Separator = el.GetOptionalString("separator"),
		Format = el.GetOptionalString("format"),
		Prefix = el.GetOptionalString("prefix"),
		Suffix = el.GetOptionalString("suffix"),
	};

	private static LineNode TryParseLine(JsonElement el) => new LineNode
	{
		Type = "Line",
		Orientation = el.GetOptionalString("orientation"),
		ThicknessMm = el.GetOptionalDecimal("thicknessMm"),
		Color = el.GetOptionalString("color"),
		LineStyle = el.GetOptionalString("lineStyle"),
	};

	private static TextNode? TryParseText(JsonElement el, string path)
	{
		// The required-string helper's diagnostics are thrown away; only a null result drops the
		// node.
		List<Diagnostic> diags = [];
		string? text = el.GetRequiredString("text", path + ".text", diags);
		if (text is null)
		{
			return null;
		}

		return new TextNode
		{
			Type = "Text",
			Text = text,
			Align = el.GetOptionalString("align"),
			Styles = ParseStringArray(el, "styles"),
			MaxLines = ParseOptionalInt(el, "maxLines"),
			Format = NonBlank(el.GetOptionalString("format")),
		};
	}

	private static ParagraphNode? TryParseParagraph(JsonElement el, string path)
	{
		// Spans are all-or-nothing: a non-object span or a span without text drops the whole
		// Paragraph, and so does an empty spans array. The compatibility pass reports the
		// missing-array and empty cases as NRP018 and NRP019.
		if (!el.TryGetProperty("spans", out JsonElement spansEl) || spansEl.ValueKind != JsonValueKind.Array)
		{
			return null;
		}

		List<ParagraphSpanNode> spans = [];
		int index = 0;
		foreach (JsonElement s in spansEl.EnumerateArray())
		{
			if (s.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			List<Diagnostic> diags = [];
			string? text = s.GetRequiredString("text", $"{path}.spans[{index}].text", diags);
			if (text is null)
			{
				return null;
			}

			spans.Add(new ParagraphSpanNode
			{
				Text = text,
				StyleRef = s.GetOptionalString("styleRef"),
				Style = s.TryGetProperty("style", out JsonElement st) && st.ValueKind == JsonValueKind.Object ? ParseStyle(st) : null,
				Format = NonBlank(s.GetOptionalString("format")),
			});
			index++;
		}

		if (spans.Count == 0)
		{
			return null;
		}

		return new ParagraphNode
		{
			Type = "Paragraph",
			Spans = spans,
			FirstLineIndentationMm = el.GetOptionalDecimal("firstLineIndentationMm"),
			MaxLines = ParseOptionalInt(el, "maxLines"),
		};
	}

	/// <summary>
	/// Link text and url must both be non-blank. The same pair is listed in
	/// RequiredNonBlankProperties, so a dropped link is reported by CheckNodeBuildability.
	/// </summary>
	private static HttpLinkNode? TryParseHttpLink(JsonElement el)
	{
		string? text = el.GetOptionalString("text");
		string? url = el.GetOptionalString("url");
		if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(url))
		{
			return null;
		}

		return new HttpLinkNode { Type = "HttpLink", Text = text, Url = url, Styles = ParseStringArray(el, "styles") };
	}

	/// <summary>
	/// src must be non-blank, matching the Image entry in RequiredNonBlankProperties. alt and the
	/// size are optional.
	/// </summary>
	private static ImageNode? TryParseImage(JsonElement el)
	{
		string? src = el.GetOptionalString("src");
		if (string.IsNullOrWhiteSpace(src))
		{
			return null;
		}

		return new ImageNode
		{
			Type = "Image",
			Src = src,
			Alt = el.GetOptionalString("alt"),
			WidthMm = el.GetOptionalDecimal("widthMm"),
			HeightMm = el.GetOptionalDecimal("heightMm"),
		};
	}

	/// <summary>
	/// value must be non-blank, matching the Barcode entry in RequiredNonBlankProperties. The
	/// format is stored unchecked.
	/// </summary>
	private static BarcodeNode? TryParseBarcode(JsonElement el)
	{
		string? value = el.GetOptionalString("value");
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		return new BarcodeNode
		{
			Type = "Barcode",
			Value = value,
			Format = el.GetOptionalString("format"),
			ShowValue = el.GetOptionalBool("showValue"),
			WidthMm = el.GetOptionalDecimal("widthMm"),
			HeightMm = el.GetOptionalDecimal("heightMm"),
		};
	}

	/// <summary>
	/// value must be non-blank, matching the Code2D entry in RequiredNonBlankProperties. The format
	/// and size are stored unchecked.
	/// </summary>
	private static Code2DNode? TryParseCode2D(JsonElement el)
	{
		string? value = el.GetOptionalString("value");
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		return new Code2DNode
		{
			Type = "Code2D",
			Value = value,
			Format = el.GetOptionalString("format"),
			SizeMm = el.GetOptionalDecimal("sizeMm"),
		};
	}

	/// <summary>
	/// Matches a bare path such as order.total, $.items[0] or a[2]: a $ or an identifier followed
	/// by at least one .name or [index] segment. A single word such as paid does not match and
	/// therefore gets no hint.
	/// </summary>
	private static readonly Regex PathLikeCondition = new(@"^(\$|[A-Za-z_]\w*)(\.\w+|\[\d+\])+$", RegexOptions.Compiled);
	/// <summary>
	/// Literal values accepted as constant conditions without a warning. They are matched ignoring
	/// case, so "TRUE" and "No" pass silently.
	/// </summary>
	private static readonly HashSet<string> ConstantConditions = new(StringComparer.OrdinalIgnoreCase) { "true", "false", "1", "0", "ano", "ne", "yes", "no" };

	/// <summary>Podmínka bez bindingu {{...}} (a mimo konstanty true/false/1/0/ano/ne/yes/no) se
	/// vyhodnotí jako konstantní řetězec -> Warning; holá cesta dostane nápovědu s bindingem.</summary>
	private static void CheckConditionBinding(string? condition, string property, string path, string? nodeId, List<Diagnostic> diags)
	{
		// One leading '!' is stripped before testing. "!{{x}}" and "!yes" therefore pass, while
		// "!order.paid" is warned about with the hint '{{order.paid}}'. In the interpolated hint,
		// the quadruple braces produce a literal {{ and }} around the path.
		string t = condition?.Trim() ?? string.Empty;
		if (t.StartsWith('!'))
		{
			t = t.Substring(1).Trim();
		}

		// Any text containing {{ is accepted without checking whether the binding inside is
		// well-formed.
		if (t.Length == 0 || t.Contains("{{", StringComparison.Ordinal) || ConstantConditions.Contains(t))
		{
			return;
		}

		string hint = PathLikeCondition.IsMatch(t) ? $" Myslíte '{{{{{t}}}}}'?" : string.Empty;
		diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
			$"Podmínka '{property}' neobsahuje binding {{{{...}}}}, vyhodnotí se jako konstanta.{hint}",
			path, nodeId, "NRP031"));
	}

	/// <summary>Povinné neprázdné vlastnosti uzlů, bez kterých parser uzel vynechá.</summary>
	private static readonly Dictionary<string, string[]> RequiredNonBlankProperties = new(StringComparer.OrdinalIgnoreCase)
	{
		["Image"] = ["src"],
		["HttpLink"] = ["text", "url"],
		["Barcode"] = ["value"],
		["Code2D"] = ["value"],
		["PaymentQr"] = ["iban"],
		["Checkbox"] = ["value"],
		["Emoji"] = ["emoji"],
		["Icon"] = ["name"],
		["Chart"] = ["source"],
	};

	/// <summary>
	/// Used only as the suggestion list for NameSuggester. The properties actually accepted are the
	/// NameEquals branches in CheckTableCells, so the two have to be changed together.
	/// </summary>
	private static readonly string[] TableCellProperties = ["text", "styleRef", "style", "format", "colSpan"];

	private static void CheckNodeBuildability(JsonElement nodeEl, string type, string path, string? nodeId, List<Diagnostic> diags)
	{
		// The type lookup ignores case, as TryParseNode does, so "image" and "Image" both get the
		// src check.
		if (RequiredNonBlankProperties.TryGetValue(type, out string[]? requiredProps))
		{
			foreach (string prop in requiredProps)
			{
				CheckRequiredString(nodeEl, prop, path + "." + prop, nodeId, diags, $"uzel {type}");
			}
		}

		// Absolute.zIndex je int v AST; číslo mimo Int32 jde v JSONu parsovat, ale později by shodil převod.
		if (string.Equals(type, "Absolute", StringComparison.OrdinalIgnoreCase)
			&& nodeEl.TryGetProperty("zIndex", out JsonElement zEl)
			&& zEl.ValueKind == JsonValueKind.Number
			&& !zEl.TryGetInt32(out _))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Vlastnost 'zIndex' musí být celé číslo v rozsahu Int32 (uzel Absolute s ní nelze zpracovat).",
				path + ".zIndex", nodeId, "NRP014"));
		}

		// Row.columns = decimal[] v AST; číslo mimo decimal shodí převod v parseru, uzel se potichu vynechá.
		if (string.Equals(type, "Row", StringComparison.OrdinalIgnoreCase)
			&& nodeEl.TryGetProperty("columns", out JsonElement colsEl)
			&& colsEl.ValueKind == JsonValueKind.Array)
		{
			// colIndex starts at -1 and is incremented first, so every element, including
			// non-numbers, advances it and the reported path matches the array position.
			int colIndex = -1;
			foreach (JsonElement col in colsEl.EnumerateArray())
			{
				colIndex++;
				if (col.ValueKind == JsonValueKind.Number && !col.TryGetDecimal(out _))
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Error,
						"Číslo je mimo rozsah typu decimal (uzel Row s ním nelze zpracovat).",
						$"{path}.columns[{colIndex}]", nodeId, "NRP014"));
				}
			}
		}
	}

	private static void CheckSpanStyles(JsonElement spansEl, string spansPath, string? nodeId, List<Diagnostic> diags)
	{
		// Uses the same pre-increment indexing so span paths match array positions. Only object
		// spans with an object style are checked.
		int i = -1;
		foreach (JsonElement s in spansEl.EnumerateArray())
		{
			i++;
			if (s.ValueKind == JsonValueKind.Object && s.TryGetProperty("style", out JsonElement st) && st.ValueKind == JsonValueKind.Object)
			{
				CheckStyleConflict(st, $"{spansPath}[{i}].style", nodeId, diags);
			}
		}
	}

	private static void CheckStyleConflict(JsonElement styleEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		// Each group is checked on its own: marginMm with any side margin is NRP020, and paddingMm
		// with any side padding is NRP021. {"marginMm": 2, "marginTopMm": 1} is an error, while
		// {"marginMm": 2, "paddingTopMm": 1} is not.
		bool hasMarginMm = HasStyleValue(styleEl, "marginMm");
		bool hasAnyMarginSide = HasStyleValue(styleEl, "marginTopMm") || HasStyleValue(styleEl, "marginRightMm")
			|| HasStyleValue(styleEl, "marginBottomMm") || HasStyleValue(styleEl, "marginLeftMm");
		if (hasMarginMm && hasAnyMarginSide)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Nelze kombinovat marginMm a marginTop/Right/Bottom/Left na jednom stylu.", path, nodeId, "NRP020"));
		}

		bool hasPaddingMm = HasStyleValue(styleEl, "paddingMm");
		bool hasAnyPaddingSide = HasStyleValue(styleEl, "paddingTopMm") || HasStyleValue(styleEl, "paddingRightMm")
			|| HasStyleValue(styleEl, "paddingBottomMm") || HasStyleValue(styleEl, "paddingLeftMm");
		if (hasPaddingMm && hasAnyPaddingSide)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Nelze kombinovat paddingMm a paddingTop/Right/Bottom/Left na jednom stylu.", path, nodeId, "NRP021"));
		}
	}

	/// <summary>
	/// JSON null counts as not set, so {"marginMm": 2, "marginTopMm": null} is not a conflict.
	/// </summary>
	private static bool HasStyleValue(JsonElement styleEl, string name) =>
		styleEl.TryGetProperty(name, out JsonElement v) && v.ValueKind != JsonValueKind.Null;

	private static void CheckTableStructure(JsonElement tableEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		// Columns are checked first and independently of rows, so column errors appear even when
		// 'rows' is missing or is not an object.
		CheckTableColumns(tableEl, path, nodeId, diags);

		if (!tableEl.TryGetProperty("rows", out JsonElement rowsEl) || rowsEl.ValueKind != JsonValueKind.Object)
		{
			return;
		}

		// These checks mirror TryParseTableRows and TryParseTableGroup, which drop the table
		// without a message when source, as or group.by is missing or blank.
		CheckRequiredString(rowsEl, "source", path + ".rows.source", nodeId, diags);
		CheckRequiredString(rowsEl, "as", path + ".rows.as", nodeId, diags);
		CheckFilterAndSortBy(rowsEl, path + ".rows", nodeId, diags);
		if (rowsEl.TryGetProperty("group", out JsonElement groupEl) && groupEl.ValueKind == JsonValueKind.Object)
		{
			CheckRequiredString(groupEl, "by", path + ".rows.group.by", nodeId, diags);
		}
	}

	private static void CheckTableColumns(JsonElement tableEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		if (!tableEl.TryGetProperty("columns", out JsonElement colsEl) || colsEl.ValueKind != JsonValueKind.Array)
		{
			return;
		}

		// An empty columns array is a single error, and nothing further about the columns is
		// examined.
		if (colsEl.GetArrayLength() == 0)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Tabulka musí mít alespoň jeden sloupec ('columns' nesmí být prázdné).", path + ".columns", nodeId, "NRP011"));
			return;
		}

		// Klíče sloupců se porovnávají bez ohledu na velikost písmen; duplicitní klíč by tabulku
		// v parseru vynechal, proto se hlásí jako chyba.
		Dictionary<string, int> keyIndex = new(StringComparer.OrdinalIgnoreCase);
		int col = -1;
		foreach (JsonElement c in colsEl.EnumerateArray())
		{
			col++;
			if (c.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			string keyPath = $"{path}.columns[{col}].key";
			// A column whose key exists but is not a string is skipped entirely, including its
			// visibleIf check. It is counted neither as blank nor as a duplicate.
			if (c.TryGetProperty("key", out JsonElement keyProbe) && keyProbe.ValueKind != JsonValueKind.String)
			{
				continue;
			}
			if (c.TryGetProperty("visibleIf", out JsonElement vi) && vi.ValueKind == JsonValueKind.String)
			{
				CheckConditionBinding(vi.GetString(), "visibleIf", $"{path}.columns[{col}].visibleIf", nodeId, diags);
			}

			// Keys are compared case-insensitively: "Qty" at columns[0] and "qty" at columns[1]
			// give NRP028 on columns[1].key, naming columns[0]. Only the first occurrence is
			// remembered, so a third copy also points back to columns[0].
			string? key = c.GetOptionalString("key");
			if (string.IsNullOrWhiteSpace(key))
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error,
					"Sloupec tabulky musí mít neprázdný 'key'.", keyPath, nodeId, "NRP011"));
			}
			else if (keyIndex.TryGetValue(key, out int first))
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error,
					$"Klíč sloupce '{key}' se opakuje (první výskyt: columns[{first}]); klíče sloupců musí být unikátní a porovnávají se bez ohledu na velikost písmen.",
					keyPath, nodeId, "NRP028"));
			}
			else
			{
				keyIndex[key] = col;
			}
		}
	}

	/// <summary>'filter' se kontroluje na binding; neprázdné 'sortBy', které nejde rozebrat jako
	/// specifikaci řazení, je chyba.</summary>
	private static void CheckFilterAndSortBy(JsonElement owner, string ownerPath, string? nodeId, List<Diagnostic> diags)
	{
		// filter gets only the binding check. sortBy must parse with SortSpec.TryParse, whose own
		// error text is reported under NRP032. A blank sortBy counts as absent.
		if (owner.TryGetProperty("filter", out JsonElement filter) && filter.ValueKind == JsonValueKind.String)
		{
			CheckConditionBinding(filter.GetString(), "filter", ownerPath + ".filter", nodeId, diags);
		}
		if (owner.TryGetProperty("sortBy", out JsonElement sortBy) && sortBy.ValueKind == JsonValueKind.String
			&& !string.IsNullOrWhiteSpace(sortBy.GetString())
			&& !SortSpec.TryParse(sortBy.GetString(), out _, out string? error))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error, error!, ownerPath + ".sortBy", nodeId, "NRP032"));
		}
	}

	private static void CheckRequiredString(
		JsonElement owner,
		string property,
		string propertyPath,
		string? nodeId,
		List<Diagnostic> diags,
		string what = "tabulku")
	{
		// An error is raised when the property is missing or is a blank string; a present
		// non-string value, such as a number, passes this check. The 'what' argument names the
		// construct in the message and defaults to the table.
		if (!owner.TryGetProperty(property, out JsonElement value) || value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()))
		{
			diags.Add(new Diagnostic(
				DiagnosticSeverity.Error,
				$"Povinná vlastnost '{property}' chybí nebo je prázdná ({what} bez ní nelze zpracovat).",
				propertyPath,
				nodeId,
				"NRP011"));
		}
	}

	/// <summary>
	/// Reports each column key that has neither its own cell nor coverage by another cell's static
	/// colSpan. This is the same rule that makes TryParseTableRows return null. The method returns
	/// early when columns, rows or rows.cells is missing or of the wrong kind.
	/// </summary>
	private void CheckTableCellsCoverage(JsonElement tableEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		if (!tableEl.TryGetProperty("columns", out JsonElement colsEl) || colsEl.ValueKind != JsonValueKind.Array)
		{
			return;
		}

		if (!tableEl.TryGetProperty("rows", out JsonElement rowsEl) || rowsEl.ValueKind != JsonValueKind.Object)
		{
			return;
		}

		if (!rowsEl.TryGetProperty("cells", out JsonElement cellsEl) || cellsEl.ValueKind != JsonValueKind.Object)
		{
			return;
		}

		// Cell keys and coverage are compared ignoring case, as in TryParseTableCells, so a cell
		// named "QTY" satisfies a column keyed "qty".
		HashSet<string> cellKeys = cellsEl.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> covered = GetCoveredColumns(GetTableColumnKeys(tableEl), cellsEl);

		// reported keeps a key that appears twice in columns from producing the same error twice.
		// The duplicate key itself is reported as NRP028 by CheckTableColumns.
		HashSet<string> reported = new(StringComparer.OrdinalIgnoreCase);
		foreach (JsonElement c in colsEl.EnumerateArray())
		{
			if (c.ValueKind != JsonValueKind.Object
				|| !c.TryGetProperty("key", out JsonElement keyEl)
				|| keyEl.ValueKind != JsonValueKind.String)
			{
				continue;
			}

			string? key = keyEl.GetString();
			if (!string.IsNullOrWhiteSpace(key) && !cellKeys.Contains(key) && !covered.ContainsKey(key) && reported.Add(key))
			{
				diags.Add(new Diagnostic(
					DiagnosticSeverity.Error,
					$"Chybí definice buňky pro sloupec '{key}'.",
					path + ".rows.cells",
					nodeId,
					"NRP022"));
			}
		}
	}

	private static List<string> GetTableColumnKeys(JsonElement tableEl)
	{
		// Returns the distinct non-blank keys in column order, and the first spelling wins.
		// Because duplicates are removed, callers can build dictionaries from the list without
		// clashing keys.
		List<string> keys = [];
		if (!tableEl.TryGetProperty("columns", out JsonElement colsEl) || colsEl.ValueKind != JsonValueKind.Array)
		{
			return keys;
		}

		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		foreach (JsonElement col in colsEl.EnumerateArray())
		{
			if (col.ValueKind != JsonValueKind.Object)
			{
				continue;
			}
			string? key = col.GetOptionalString("key");
			if (key is not null && !string.IsNullOrWhiteSpace(key) && seen.Add(key))
			{
				keys.Add(key);
			}
		}
		return keys;
	}

	/// <summary>Sloupce pokryté buňkami se statickým colSpan (klíč -> klíč sloupce, který ho pokrývá).</summary>
	private static Dictionary<string, string> GetCoveredColumns(IReadOnlyList<string> columnKeys, JsonElement cellsEl)
	{
		// Only cells with a colSpan that TableCellSpans.TryGetStatic accepts contribute. Binding
		// colSpans are not static and cover nothing here, and the lookup below returns null for
		// cells without a static span.
		Dictionary<string, int> spans = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty c in cellsEl.EnumerateObject())
		{
			if (c.Value.ValueKind == JsonValueKind.Object
				&& c.Value.TryGetProperty("colSpan", out JsonElement span)
				&& TableCellSpans.TryGetStatic(span, out int n))
			{
				spans[c.Name] = n;
			}
		}

		return TableCellSpans.GetCoveredColumns(columnKeys, key => spans.TryGetValue(key, out int n) ? n : null);
	}

	private void CheckTableCellDefinitions(JsonElement tableEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		// rows.cells is checked with requireCells false, so a missing or non-object rows.cells
		// draws no error in this method. The group summary and totalSummary, by contrast, must
		// carry a cells object.
		List<string> columnKeys = GetTableColumnKeys(tableEl);
		if (tableEl.TryGetProperty("rows", out JsonElement rowsEl) && rowsEl.ValueKind == JsonValueKind.Object)
		{
			CheckTableCells(rowsEl, path + ".rows.cells", nodeId, requireCells: false, columnKeys, diags);
			if (rowsEl.TryGetProperty("group", out JsonElement groupEl)
				&& groupEl.ValueKind == JsonValueKind.Object
				&& groupEl.TryGetProperty("summary", out JsonElement summaryEl)
				&& summaryEl.ValueKind == JsonValueKind.Object)
			{
				CheckTableCells(summaryEl, path + ".rows.group.summary.cells", nodeId, requireCells: true, columnKeys, diags);
			}
		}

		if (tableEl.TryGetProperty("totalSummary", out JsonElement totalSummary) && totalSummary.ValueKind == JsonValueKind.Object)
		{
			CheckTableCells(totalSummary, path + ".totalSummary.cells", nodeId, requireCells: true, columnKeys, diags);
		}
	}

	private void CheckTableCells(JsonElement ownerEl, string cellsPath, string? nodeId, bool requireCells, IReadOnlyList<string> columnKeys, List<Diagnostic> diags)
	{
		if (!ownerEl.TryGetProperty("cells", out JsonElement cellsEl))
		{
			if (requireCells)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Souhrn tabulky musí mít 'cells' (objekt buněk podle klíče sloupce).", cellsPath, nodeId, "NRP011"));
			}
			return;
		}

		// A non-object cells value is an error only where cells are required; otherwise it is
		// skipped silently.
		if (cellsEl.ValueKind != JsonValueKind.Object)
		{
			if (requireCells)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Očekáván typ 'object'.", cellsPath, nodeId, "NRP014"));
			}

			return;
		}

		foreach (JsonProperty cell in cellsEl.EnumerateObject())
		{
			string cellPath = $"{cellsPath}.{cell.Name}";
			// Each cell has to be an object. When it is not, the rest of that cell is skipped, but
			// the remaining cells are still checked.
			if (cell.Value.ValueKind != JsonValueKind.Object)
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Buňka tabulky musí být objekt s vlastností 'text' (očekáván typ 'object').", cellPath, nodeId, "NRP014"));
				continue;
			}

			// A missing text is an error, but an empty string is allowed, unlike node properties
			// checked by CheckRequiredString.
			if (!cell.Value.TryGetProperty("text", out JsonElement textEl))
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Buňka tabulky musí mít 'text' (string, může být prázdný).", $"{cellPath}.text", nodeId, "NRP011"));
			}

			foreach (JsonProperty cellProp in cell.Value.EnumerateObject())
			{
				string propertyPath = $"{cellPath}.{cellProp.Name}";
				// NameEquals compares the exact name, so property names inside a cell are
				// case-sensitive: "Text" falls through to the unknown-property branch. Cell keys,
				// by contrast, are matched ignoring case.
				if (cellProp.NameEquals("text"))
				{
					textEl = cellProp.Value;
					if (textEl.ValueKind != JsonValueKind.String)
					{
						diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Očekáván typ 'string'.", propertyPath, nodeId, "NRP014"));
					}
				}
				else if (cellProp.NameEquals("styleRef") || cellProp.NameEquals("format"))
				{
					if (cellProp.Value.ValueKind != JsonValueKind.String)
					{
						diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Očekáván typ 'string'.", propertyPath, nodeId, "NRP014"));
					}
				}
				else if (cellProp.NameEquals("style"))
				{
					if (cellProp.Value.ValueKind != JsonValueKind.Object)
					{
						diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Očekáván typ 'object'.", propertyPath, nodeId, "NRP014"));
					}
					else
					{
						CheckStyleConflict(cellProp.Value, propertyPath, nodeId, diags);
					}
				}
				else if (cellProp.NameEquals("colSpan"))
				{
					CheckTableCellColSpan(cellProp.Value, propertyPath, nodeId, diags);
				}
				else
				{
					// This is the only place that reads _validationMode, which is why
					// CheckTableCells and its callers are instance methods. Compat reports
					// unknown cell properties as Warning, Strict as Error.
					DiagnosticSeverity cellPropSeverity = _validationMode == ParserValidationMode.Compat
						? DiagnosticSeverity.Warning : DiagnosticSeverity.Error;
					// The suffix saying the property is ignored is added only to the Warning, so
					// only the Compat message states that.
					string ignored = cellPropSeverity == DiagnosticSeverity.Warning ? " a ignoruje se" : string.Empty;
					diags.Add(new Diagnostic(
						cellPropSeverity,
						$"Vlastnost '{cellProp.Name}' není v buňce tabulky podporovaná (buňka má jen text, styleRef, style, format a colSpan){ignored}.{NameSuggester.Hint(cellProp.Name, TableCellProperties)}",
						propertyPath,
						nodeId,
						"NRP013"));
				}
			}
		}

		// Span coverage is checked on the same cells object whether or not individual cells above
		// had errors.
		CheckTableCellSpanCoverage(cellsEl, cellsPath, nodeId, columnKeys, diags);
	}

	/// <summary>colSpan: celé číslo alespoň 1 nebo binding {{...}}.</summary>
	private static void CheckTableCellColSpan(JsonElement value, string path, string? nodeId, List<Diagnostic> diags)
	{
		// Numbers must be static integer spans as decided by TableCellSpans.TryGetStatic, and
		// strings must be bindings. Booleans, null, objects and arrays are an NRP014 type error.
		switch (value.ValueKind)
		{
			case JsonValueKind.String:
				if (!TableCellSpans.IsBinding(value.GetString()))
				{
					string raw = value.GetString()?.Trim() ?? string.Empty;
					// NumberStyles.None accepts digits only. A quoted "3" therefore gets the hint
					// to write 3 without quotes, while "-1" or "0" gets no hint.
					string quoted = int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1
						? $" Zapište číslo bez uvozovek: {n}."
						: string.Empty;
					diags.Add(new Diagnostic(DiagnosticSeverity.Error,
						$"colSpan musí být celé číslo nebo binding {{{{...}}}} (je '{raw}').{quoted}",
						path, nodeId, "NRP047"));
				}
				break;
			case JsonValueKind.Number:
				if (!TableCellSpans.TryGetStatic(value, out _))
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Error,
						$"colSpan musí být celé číslo alespoň 1 (je {value.GetRawText()}).",
						path, nodeId, "NRP047"));
				}
				break;
			default:
				diags.Add(new Diagnostic(DiagnosticSeverity.Error,
					"Očekáván typ 'number' nebo 'string' s bindingem.", path, nodeId, "NRP014"));
				break;
		}
	}

	/// <summary>Buňka překrytá colSpan jiné buňky se nevykreslí (Warning); statický colSpan,
	/// který sahá za poslední sloupec, se ořízne (Warning).</summary>
	private static void CheckTableCellSpanCoverage(JsonElement cellsEl, string cellsPath, string? nodeId, IReadOnlyList<string> columnKeys, List<Diagnostic> diags)
	{
		// Bez klíčů sloupců nelze pokrytí buněk určit.
		if (columnKeys.Count == 0)
		{
			return;
		}

		Dictionary<string, string> covered = GetCoveredColumns(columnKeys, cellsEl);
		// The column keys come from GetTableColumnKeys and are already deduplicated ignoring case,
		// so ToDictionary cannot meet a duplicate key.
		Dictionary<string, int> positionOf = columnKeys
			.Select((key, index) => (key, index))
			.ToDictionary(x => x.key, x => x.index, StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty c in cellsEl.EnumerateObject())
		{
			// Cells not named after a column are skipped here. CheckTableCellsCoverage looks only
			// in the other direction, from columns to cells.
			if (c.Value.ValueKind != JsonValueKind.Object || !positionOf.TryGetValue(c.Name, out int position))
			{
				continue;
			}

			string path = cellsPath + "." + c.Name;
			if (covered.TryGetValue(c.Name, out string? spanningKey))
			{
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					$"Buňku sloupce '{c.Name}' překrývá buňka sloupce '{spanningKey}' (colSpan), takže se nevykreslí.",
					path, nodeId, "NRP047"));
			}
			else
			{
				// remaining counts the column itself. With columns a, b, c and a colSpan of 5 on
				// b, position 1 gives remaining 2, so the warning says the span is clipped to 2.
				int remaining = columnKeys.Count - position;
				if (c.Value.TryGetProperty("colSpan", out JsonElement spanEl)
					&& TableCellSpans.TryGetStatic(spanEl, out int span)
					&& span > remaining)
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
						$"colSpan {span} sahá za poslední sloupec (od sloupce '{c.Name}' zbývá sloupců: {remaining}), ořízne se na {remaining}.",
						path + ".colSpan", nodeId, "NRP047"));
				}
			}
		}
	}

	// --- Compatibility diagnostics ---------------------------------------

	/// <summary>
	///	Diagnostika nad surovým JSON: konflikty stylů, perPage/pinToBottom sekcí, kontroly uzlů
	///	(repeat, visibleIf, tabulky, grafy, odstavce) a vodoznaky.
	///	</summary>
	private void CollectCompatibilityDiagnostics(JsonElement root, List<Diagnostic> diags)
	{
		// Style definitions get only the margin/padding conflict check; parsing them later never
		// fails.
		if (root.TryGetProperty("styles", out JsonElement stylesRoot) && stylesRoot.ValueKind == JsonValueKind.Object)
		{
			foreach (JsonProperty styleProp in stylesRoot.EnumerateObject())
			{
				if (styleProp.Value.ValueKind == JsonValueKind.Object)
				{
					CheckStyleConflict(styleProp.Value, "$.styles." + styleProp.Name, null, diags);
				}
			}
		}

		// Sections are checked whether or not Build can parse them, so the diagnostics of a broken
		// section are still returned.
		foreach (string section in SectionNames)
		{
			if (root.TryGetProperty(section, out JsonElement sectionEl) && sectionEl.ValueKind == JsonValueKind.Object)
			{
				CheckPerPage(sectionEl, section, diags);
				CheckPinToBottom(sectionEl, section, diags);
				if (sectionEl.TryGetProperty("root", out JsonElement rootEl) && rootEl.ValueKind == JsonValueKind.Object)
				{
					CollectNodeCompatibilityDiagnostics(rootEl, "$." + section + ".root", diags);
				}
			}
		}

		// Watermarks are checked last, so their diagnostics follow all section diagnostics.
		CheckWatermarks(root, diags);
	}

	private void CollectNodeCompatibilityDiagnostics(JsonElement nodeEl, string path, List<Diagnostic> diags)
	{
		// Only 'id' is used as the diagnostic node id, so a node identified only by metaId is
		// reported without one.
		string? nodeId = nodeEl.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;

		if (nodeEl.TryGetProperty("style", out JsonElement styleEl) && styleEl.ValueKind == JsonValueKind.Object)
		{
			CheckStyleConflict(styleEl, path + ".style", nodeId, diags);
		}

		// The repeat checks mirror TryParseRepeatObject, which silently drops a repeat that lacks
		// source or as.
		if (nodeEl.TryGetProperty("repeat", out JsonElement repeatEl) && repeatEl.ValueKind == JsonValueKind.Object)
		{
			CheckRequiredString(repeatEl, "source", path + ".repeat.source", nodeId, diags, "opakování (repeat)");
			CheckRequiredString(repeatEl, "as", path + ".repeat.as", nodeId, diags, "opakování (repeat)");
			CheckFilterAndSortBy(repeatEl, path + ".repeat", nodeId, diags);
		}
		if (nodeEl.TryGetProperty("visibleIf", out JsonElement nodeVi) && nodeVi.ValueKind == JsonValueKind.String)
		{
			CheckConditionBinding(nodeVi.GetString(), "visibleIf", path + ".visibleIf", nodeId, diags);
		}

		if (nodeEl.TryGetProperty("type", out JsonElement typeEl) && typeEl.ValueKind == JsonValueKind.String)
		{
			string? typeValue = typeEl.GetString();
			// Checks are selected by comparing the raw type ignoring case, as the parser does by
			// lowering it. A node of unknown type gets none of these checks, but its items and
			// child are still visited.
			if (typeValue is not null)
			{
				CheckNodeBuildability(nodeEl, typeValue, path, nodeId, diags);
			}

			if (string.Equals(typeValue, "PaymentQr", StringComparison.OrdinalIgnoreCase))
			{
				CheckPaymentQr(nodeEl, path, nodeId, diags);
			}
			// Chart runs two separate checks, filter/sortBy here and series options further down.
			// Their order affects only the order of the diagnostics.
			if (string.Equals(typeValue, "Chart", StringComparison.OrdinalIgnoreCase))
			{
				CheckFilterAndSortBy(nodeEl, path, nodeId, diags);
			}

			if (string.Equals(typeValue, "Emoji", StringComparison.OrdinalIgnoreCase))
			{
				CheckEmoji(nodeEl, path, nodeId, diags);
			}

			if (string.Equals(typeValue, "Paragraph", StringComparison.OrdinalIgnoreCase))
			{
				// These mirror TryParseParagraph's rejection of missing, non-array and empty
				// spans.
				if (!nodeEl.TryGetProperty("spans", out JsonElement spansEl) || spansEl.ValueKind != JsonValueKind.Array)
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Paragraph musí mít 'spans' (array).", path + ".spans", null, "NRP018"));
				}
				else if (!spansEl.EnumerateArray().Any())
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Paragraph.spans nesmí být prázdné.", path + ".spans", null, "NRP019"));
				}
				else
				{
					CheckSpanStyles(spansEl, path + ".spans", nodeId, diags);
				}
			}

			// Table checks run in this order: structure and column keys, then columns without
			// cells, then the properties and spans of each cells object.
			if (string.Equals(typeValue, "Table", StringComparison.OrdinalIgnoreCase))
			{
				CheckTableStructure(nodeEl, path, nodeId, diags);
				CheckTableCellsCoverage(nodeEl, path, nodeId, diags);
				CheckTableCellDefinitions(nodeEl, path, nodeId, diags);
			}
			if (string.Equals(typeValue, "Chart", StringComparison.OrdinalIgnoreCase))
			{
				CheckChartSeriesOptions(nodeEl, path, diags);
			}
		}

		// Recursion follows 'items' and 'child' on any node type, which are the properties
		// TryParseChildItems, TryParseBox and TryParseAbsolute descend into. Non-object items are
		// skipped but still advance idx, so paths match array positions.
		if (nodeEl.TryGetProperty("items", out JsonElement itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
		{
			int idx = 0;
			foreach (JsonElement it in itemsEl.EnumerateArray())
			{
				if (it.ValueKind == JsonValueKind.Object)
				{
					CollectNodeCompatibilityDiagnostics(it, $"{path}.items[{idx}]", diags);
				}

				idx++;
			}
		}
		if (nodeEl.TryGetProperty("child", out JsonElement childEl) && childEl.ValueKind == JsonValueKind.Object)
		{
			CollectNodeCompatibilityDiagnostics(childEl, path + ".child", diags);
		}
	}

	/// <summary>'pinToBottom' má jen sekce reportFooter (jinde Warning, že se ignoruje);
	/// hodnota jiná než bool je chyba.</summary>
	private static void CheckPinToBottom(JsonElement sectionEl, string section, List<Diagnostic> diags)
	{
		// Null is treated as not set. On any section other than reportFooter the value is only
		// warned about, whatever its kind. The bool check applies only to reportFooter, the one
		// section where the parser reads the flag.
		if (!sectionEl.TryGetProperty("pinToBottom", out JsonElement el) || el.ValueKind == JsonValueKind.Null)
		{
			return;
		}

		string path = "$." + section + ".pinToBottom";
		if (!string.Equals(section, "reportFooter", StringComparison.Ordinal))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
				"Vlastnost 'pinToBottom' má jen sekce 'reportFooter'; u sekce '" + section + "' se ignoruje.",
				path, null, "NRP013"));
			return;
		}

		if (el.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Vlastnost 'pinToBottom' musí být true nebo false.", path, null, "NRP014"));
		}
	}

	/// <summary>'perPage' má jen sekce stránky (SectionNode.PerPageSectionNames), jinde Warning;
	/// jinak musí být objekt se 'source' a 'as'.</summary>
	private static void CheckPerPage(JsonElement sectionEl, string section, List<Diagnostic> diags)
	{
		// Null is treated as not set. Outside SectionNode.PerPageSectionNames any value is a
		// warning. Inside them it must be an object with non-blank source and as, and its filter
		// and sortBy are checked like a repeat.
		if (!sectionEl.TryGetProperty("perPage", out JsonElement el) || el.ValueKind == JsonValueKind.Null)
		{
			return;
		}

		string path = "$." + section + ".perPage";
		if (!SectionNode.PerPageSectionNames.Contains(section, StringComparer.Ordinal))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
				$"Vlastnost 'perPage' má jen sekce stránky ({string.Join(", ", SectionNode.PerPageSectionNames)}); u sekce '{section}' se ignoruje.",
				path, null, "NRP013"));
			return;
		}

		if (el.ValueKind != JsonValueKind.Object)
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Error,
				"Vlastnost 'perPage' musí být objekt se 'source' a 'as'.", path, null, "NRP014"));
			return;
		}

		CheckRequiredString(el, "source", path + ".source", null, diags, "sekce podle stránky (perPage)");
		CheckRequiredString(el, "as", path + ".as", null, diags, "sekce podle stránky (perPage)");
		CheckFilterAndSortBy(el, path, null, diags);
	}

	private static void CheckChartSeriesOptions(JsonElement chartEl, string path, List<Diagnostic> diags)
	{
		// Everything here is an NRP025 warning; nothing in this method stops the chart from being
		// parsed.
		if (!chartEl.TryGetProperty("series", out JsonElement seriesEl) || seriesEl.ValueKind != JsonValueKind.Array)
		{
			return;
		}

		// chartType is normalized once, so combo support and the Column comparison below both work
		// on the canonical name.
		string chartType = ChartTypes.Normalize(chartEl.GetOptionalString("chartType"));
		bool comboAllowed = ChartTypes.SupportsCombo(chartType);

		int i = 0;
		foreach (JsonElement s in seriesEl.EnumerateArray())
		{
			// The i++ in the path advances for every entry, including non-objects that are
			// skipped.
			string spath = $"{path}.series[{i++}]";
			if (s.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			string? type = s.GetOptionalString("type");
			string? axis = s.GetOptionalString("axis");
			bool secondary = ChartTypes.IsSecondaryAxis(axis);

			if (!comboAllowed)
			{
				if (!string.IsNullOrWhiteSpace(type))
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
						"Typ série se u grafu '" + chartType + "' ignoruje; kombinovat typy sérií lze jen u Column, Line a Area.",
						spath + ".type", null, "NRP025"));
				}
				if (secondary)
				{
					diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
						"Sekundární osa se u grafu '" + chartType + "' ignoruje; podporují ji jen Column, Line a Area.",
						spath + ".axis", null, "NRP025"));
				}
			}
			else if (secondary && (ChartTypes.NormalizeSeriesType(type) ?? chartType) == "Column")
			{
				// In combo-capable charts, a series on the secondary axis is warned about when its
				// effective type is Column. A series without a type of its own takes the chart
				// type through ?? when NormalizeSeriesType returns null.
				diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
					"Sloupcová série nemůže být na sekundární ose; vykreslí se na primární. Na sekundární osu lze dát jen série Line a Area.",
					spath + ".axis", null, "NRP025"));
			}
		}
	}

	/// <summary>
	///	Statická validace uzlu PaymentQr (PaymentQrStaticValidator).
	///	</summary>
	private static void CheckPaymentQr(JsonElement nodeEl, string path, string? nodeId, List<Diagnostic> diags) =>
		PaymentQrStaticValidator.Validate(nodeEl, path, nodeId, diags);

	private static PaymentQrNode? TryParsePaymentQr(JsonElement el)
	{
		// Only iban is required. Every other field, amounts and dates included, is kept as raw
		// text and is checked statically by PaymentQrStaticValidator in the compatibility pass.
		string? iban = el.GetOptionalString("iban");
		if (string.IsNullOrWhiteSpace(iban))
		{
			return null;
		}

		return new PaymentQrNode
		{
			Type = "PaymentQr",
			Standard = el.GetOptionalString("standard"),
			Iban = iban,
			Bic = el.GetOptionalString("bic"),
			Amount = el.GetOptionalString("amount"),
			Currency = el.GetOptionalString("currency"),
			Vs = el.GetOptionalString("vs"),
			Ss = el.GetOptionalString("ss"),
			Ks = el.GetOptionalString("ks"),
			Message = el.GetOptionalString("message"),
			RecipientName = el.GetOptionalString("recipientName"),
			DueDate = el.GetOptionalString("dueDate"),
			Reference = el.GetOptionalString("reference"),
			AltAccounts = el.GetOptionalString("altAccounts"),
			NotificationType = el.GetOptionalString("notificationType"),
			NotificationAddress = el.GetOptionalString("notificationAddress"),
			RetryDays = el.GetOptionalString("retryDays"),
			Crc32 = el.GetOptionalBool("crc32"),
			Purpose = el.GetOptionalString("purpose"),
			Caption = el.GetOptionalString("caption"),
			SizeMm = el.GetOptionalDecimal("sizeMm"),
		};
	}

	private static CheckboxNode? TryParseCheckbox(JsonElement el)
	{
		// value must be non-blank, matching the Checkbox entry in RequiredNonBlankProperties. The
		// variant and size are stored unchecked.
		string? value = el.GetOptionalString("value");
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		return new CheckboxNode
		{
			Type = "Checkbox",
			Value = value,
			Variant = el.GetOptionalString("variant"),
			SizeMm = el.GetOptionalDecimal("sizeMm"),
		};
	}

	private static EmojiNode? TryParseEmoji(JsonElement el)
	{
		// The emoji is kept even when it is not in the catalog; CheckEmoji only warns about that
		// case.
		string? emoji = el.GetOptionalString("emoji");
		if (string.IsNullOrWhiteSpace(emoji))
		{
			return null;
		}

		return new EmojiNode { Type = "Emoji", Emoji = emoji, SizeMm = el.GetOptionalDecimal("sizeMm") };
	}

	private static IconNode? TryParseIcon(JsonElement el)
	{
		// name must be non-blank, matching the Icon entry in RequiredNonBlankProperties. The
		// variant and version are stored as unchecked strings.
		string? name = el.GetOptionalString("name");
		if (string.IsNullOrWhiteSpace(name))
		{
			return null;
		}

		return new IconNode
		{
			Type = "Icon",
			Name = name,
			Variant = el.GetOptionalString("variant"),
			Version = el.GetOptionalString("version"),
			SizeMm = el.GetOptionalDecimal("sizeMm"),
		};
	}

	/// <summary>
	///	Emoji literál (ne binding) se ověří proti sadě emoji: jedno emoji a ne novější než Unicode 15;
	///	neznámé emoji se vykreslí jako prázdné místo => Warning.
	///	</summary>
	private static void CheckEmoji(JsonElement nodeEl, string path, string? nodeId, List<Diagnostic> diags)
	{
		// Blank values are left to the required-property check, and anything containing {{ is
		// treated as a binding and not looked up. Only literal emoji reach IconCatalog.Default.
		string? emoji = nodeEl.GetOptionalString("emoji");
		if (string.IsNullOrWhiteSpace(emoji) || emoji.Contains("{{", StringComparison.Ordinal))
		{
			return;
		}

		// The SVG itself is discarded; all that matters here is whether the catalog has one.
		if (!IconCatalog.Default.TryGetEmojiSvg(emoji, out _))
		{
			diags.Add(new Diagnostic(DiagnosticSeverity.Warning,
				$"Emoji '{emoji.Trim()}' není v sadě emoji (musí to být jedno emoji a ne novější než Unicode 15); vykreslí se prázdné místo.",
				path + ".emoji", nodeId, "NRP039"));
		}
	}

	private static ChartNode? TryParseChart(JsonElement el)
	{
		// Only source is required. Unlike the container parsers, bad series entries are skipped
		// one by one instead of failing the chart: non-objects and series with a blank value are
		// simply left out.
		string? source = el.GetOptionalString("source");
		if (string.IsNullOrWhiteSpace(source))
		{
			return null;
		}

		List<ChartSeriesNode> series = [];
		if (el.TryGetProperty("series", out JsonElement seriesEl) && seriesEl.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement s in seriesEl.EnumerateArray())
			{
				if (s.ValueKind != JsonValueKind.Object)
				{
					continue;
				}
				string? value = s.GetOptionalString("value");
				if (string.IsNullOrWhiteSpace(value))
				{
					continue;
				}
				series.Add(new ChartSeriesNode
				{
					Name = s.GetOptionalString("name"),
					Value = value,
					Color = s.GetOptionalString("color"),
					LineWidth = s.GetOptionalDecimal("lineWidth"),
					Markers = s.GetOptionalBool("markers"),
					Dashed = s.GetOptionalBool("dashed"),
					Type = s.GetOptionalString("type"),
					Axis = s.GetOptionalString("axis"),
				});
			}
		}

		// chartType defaults to "Column" and is stored without normalization. Legend and data
		// labels exist only when they are given as objects.
		return new ChartNode
		{
			Type = "Chart",
			ChartType = el.GetOptionalString("chartType") ?? "Column",
			Source = source,
			As = el.GetOptionalString("as"),
			Filter = NonBlank(el.GetOptionalString("filter")),
			SortBy = NonBlank(el.GetOptionalString("sortBy")),
			Category = el.GetOptionalString("category"),
			Series = series,
			Title = el.GetOptionalString("title"),
			WidthMm = el.GetOptionalDecimal("widthMm"),
			HeightMm = el.GetOptionalDecimal("heightMm"),
			Stacked = el.GetOptionalBool("stacked"),
			InnerRadius = el.GetOptionalDecimal("innerRadius"),
			Palette = ParseStringArray(el, "palette"),
			Legend = TryGetObject(el, "legend") is { } legendEl
				? new ChartLegendNode { Visible = legendEl.GetOptionalBool("visible"), Position = legendEl.GetOptionalString("position") }
				: null,
			ValueAxis = TryParseChartAxis(el, "valueAxis"),
			SecondaryValueAxis = TryParseChartAxis(el, "secondaryValueAxis"),
			CategoryAxis = TryParseChartAxis(el, "categoryAxis"),
			DataLabels = TryGetObject(el, "dataLabels") is { } dlEl
				? new ChartDataLabelsNode { Visible = dlEl.GetOptionalBool("visible"), Format = dlEl.GetOptionalString("format"), ShowPercent = dlEl.GetOptionalBool("showPercent") }
				: null,
		};
	}

	private static ChartAxisNode? TryParseChartAxis(JsonElement el, string propName)
	{
		// Shared by all three axes. A missing or non-object property gives null.
		if (TryGetObject(el, propName) is not { } axisEl)
		{
			return null;
		}
		return new ChartAxisNode
		{
			Title = axisEl.GetOptionalString("title"),
			Format = axisEl.GetOptionalString("format"),
			Min = axisEl.GetOptionalDecimal("min"),
			Max = axisEl.GetOptionalDecimal("max"),
			GridLines = axisEl.GetOptionalBool("gridLines"),
			LabelAngle = axisEl.GetOptionalDecimal("labelAngle"),
		};
	}

	/// <summary>
	/// Returns the property only when it is an object, so callers can test it with a single is { }
	/// pattern.
	/// </summary>
	private static JsonElement? TryGetObject(JsonElement el, string propName) =>
		el.TryGetProperty(propName, out JsonElement v) && v.ValueKind == JsonValueKind.Object ? v : null;

	private static int? ParseOptionalInt(JsonElement el, string propName)
	{
		if (!el.TryGetProperty(propName, out JsonElement v))
		{
			return null;
		}

		// A non-number or a value outside Int32, such as 2.5, quietly gives null. Unlike zIndex,
		// it never drops the node.
		return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int value) ? value : null;
	}

	private static TableNode? TryParseTable(JsonElement el, string path)
	{
		// Table parsing is all-or-nothing: invalid columns, missing or invalid rows, a non-object
		// pagination, or a non-object or invalid totalSummary each make the whole table null,
		// which then drops its container. The table checks in the compatibility pass report the
		// column, rows and cells problems.
		IReadOnlyList<TableColumnNode>? columns = TryParseTableColumns(el);
		if (columns is null)
		{
			return null;
		}

		if (!el.TryGetProperty("rows", out JsonElement rowsEl) || rowsEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		TableRowsNode? rows = TryParseTableRows(rowsEl, path + ".rows", columns);
		if (rows is null)
		{
			return null;
		}

		TablePaginationNode? pagination = null;
		// pagination and totalSummary are optional, but when present they must be objects. A
		// pagination object never fails to parse.
		if (el.TryGetProperty("pagination", out JsonElement paginationEl))
		{
			if (paginationEl.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			pagination = TryParseTablePagination(paginationEl);
		}

		TableSummaryNode? totalSummary = null;
		if (el.TryGetProperty("totalSummary", out JsonElement totalSummaryEl))
		{
			if (totalSummaryEl.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			totalSummary = TryParseTableSummary(totalSummaryEl, path + ".totalSummary");
			if (totalSummary is null)
			{
				return null;
			}
		}

		return new TableNode
		{
			Type = "Table",
			Columns = columns,
			HeaderStyleRef = el.GetOptionalString("headerStyleRef"),
			CellStyleRef = el.GetOptionalString("cellStyleRef"),
			TotalSummaryStyleRef = el.GetOptionalString("totalSummaryStyleRef"),
			Rows = rows,
			Pagination = pagination,
			TotalSummary = totalSummary,
		};
	}

	private static IReadOnlyList<TableColumnNode>? TryParseTableColumns(JsonElement tableEl)
	{
		// Columns must be an array of objects, each with a non-blank key that is unique ignoring
		// case; any violation rejects every column. An empty array yields an empty list. Header
		// and Width default to empty strings and MergeEqual to false.
		if (!tableEl.TryGetProperty("columns", out JsonElement colsEl) || colsEl.ValueKind != JsonValueKind.Array)
		{
			return null;
		}

		List<TableColumnNode> columns = [];
		HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
		foreach (JsonElement c in colsEl.EnumerateArray())
		{
			if (c.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			string? key = c.GetOptionalString("key");
			if (string.IsNullOrWhiteSpace(key) || !keys.Add(key))
			{
				return null;
			}

			columns.Add(new TableColumnNode
			{
				Key = key,
				Header = c.GetOptionalString("header") ?? string.Empty,
				Width = c.GetOptionalString("width") ?? string.Empty,
				Align = c.GetOptionalString("align"),
				VisibleIf = NonBlank(c.GetOptionalString("visibleIf")),
				Format = NonBlank(c.GetOptionalString("format")),
				HeaderGroup = NonBlank(c.GetOptionalString("headerGroup")),
				MergeEqual = c.GetOptionalBool("mergeEqual") ?? false,
			});
		}

		return columns;
	}

	private static TableRowsNode? TryParseTableRows(JsonElement rowsEl, string path, IReadOnlyList<TableColumnNode> columns)
	{
		List<Diagnostic> diags = [];
		string? source = rowsEl.GetRequiredString("source", path + ".source", diags);
		string? asName = rowsEl.GetRequiredString("as", path + ".as", diags);
		// Unlike TryParseRepeatObject, this method consults the helper's diagnostics: any Error
		// for source or as rejects the rows. The blank test below also catches whitespace-only
		// values.
		if (diags.Any(d => d.Severity == DiagnosticSeverity.Error))
		{
			return null;
		}
		if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(asName))
		{
			return null;
		}

		// Rows require a cells object; without one, the rows and therefore the table are rejected.
		if (TryParseTableCells(rowsEl, path + ".cells") is not { } cells)
		{
			return null;
		}

		// Every column needs its own cell or coverage by a static colSpan, the rule
		// CheckTableCellsCoverage reports. With columns a, b, c and cells only for a and b,
		// neither with a static colSpan, c is uncovered and the rows are rejected.
		Dictionary<string, string> covered = GetCoveredColumns([.. columns.Select(c => c.Key)], cells);
		if (columns.Any(c => !cells.ContainsKey(c.Key) && !covered.ContainsKey(c.Key)))
		{
			return null;
		}

		TableGroupNode? group = null;
		// A present group must be an object and must parse. A group that fails rejects the rows
		// instead of being dropped on its own.
		if (rowsEl.TryGetProperty("group", out JsonElement groupEl))
		{
			if (groupEl.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			group = TryParseTableGroup(groupEl, path + ".group");
			if (groupEl.ValueKind == JsonValueKind.Object && group is null)
			{
				return null;
			}
		}

		// Filter and sortBy are stored as text, and StyleRef is not resolved here.
		return new TableRowsNode
		{
			Source = source,
			As = asName,
			Filter = NonBlank(rowsEl.GetOptionalString("filter")),
			SortBy = NonBlank(rowsEl.GetOptionalString("sortBy")),
			Cells = cells,
			Group = group,
			StyleRef = rowsEl.GetOptionalString("styleRef"),
		};
	}

	private static IReadOnlyDictionary<string, TableCellNode>? TryParseTableCells(JsonElement ownerEl, string path)
	{
		// Cells are keyed case-insensitively, so when two JSON names differ only in case, the
		// later one replaces the earlier. Each cell must be an object with text. Unknown
		// properties are ignored here; CheckTableCells reports them.
		if (!ownerEl.TryGetProperty("cells", out JsonElement cellsEl) || cellsEl.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		Dictionary<string, TableCellNode> cells = new(StringComparer.OrdinalIgnoreCase);
		foreach (JsonProperty c in cellsEl.EnumerateObject())
		{
			JsonElement cellEl = c.Value;
			if (cellEl.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			List<Diagnostic> diags = [];
			string? cellText = cellEl.GetRequiredString("text", $"{path}.{c.Name}.text", diags);
			// An Error from the helper and a null text both reject the cell and, with it, the
			// whole cells object. A failed cell is never skipped on its own.
			if (diags.Any(d => d.Severity == DiagnosticSeverity.Error) || cellText is null)
			{
				return null;
			}

			cells[c.Name] = new TableCellNode
			{
				Text = cellText,
				StyleRef = cellEl.GetOptionalString("styleRef"),
				Style = cellEl.TryGetProperty("style", out JsonElement st) && st.ValueKind == JsonValueKind.Object ? ParseStyle(st) : null,
				Format = NonBlank(cellEl.GetOptionalString("format")),
				ColSpan = ParseCellColSpan(cellEl),
			};
		}

		return cells;
	}

	/// <summary>colSpan: statické celé číslo (uložené jako text) nebo binding {{...}};
	/// ostatní hodnoty se berou stejně jako žádný colSpan.</summary>
	private static string? ParseCellColSpan(JsonElement cellEl)
	{
		// A static span is stored as its invariant integer text, so 3 becomes "3" and the AST
		// holds static and binding spans alike as strings. A binding is kept trimmed. Anything
		// else, such as true, is treated as no colSpan.
		if (!cellEl.TryGetProperty("colSpan", out JsonElement el))
		{
			return null;
		}
		if (TableCellSpans.TryGetStatic(el, out int span))
		{
			return span.ToString(CultureInfo.InvariantCulture);
		}
		string? raw = el.ValueKind == JsonValueKind.String ? el.GetString()?.Trim() : null;
		return TableCellSpans.IsBinding(raw) ? raw : null;
	}

	/// <summary>Klíče sloupců pokryté buňkami se statickým colSpan (klíč -> klíč sloupce, který ho pokrývá).</summary>
	private static Dictionary<string, string> GetCoveredColumns(IReadOnlyList<string> columnKeys, IReadOnlyDictionary<string, TableCellNode> cells) =>
		TableCellSpans.GetCoveredColumns(columnKeys, key =>
			cells.TryGetValue(key, out TableCellNode? cell) && TableCellSpans.TryGetStatic(cell.ColSpan, out int span) ? span : null);

	private static TableGroupNode? TryParseTableGroup(JsonElement groupEl, string path)
	{
		List<Diagnostic> diags = [];
		// group.by is required and must be non-blank. A non-object summary, or one without valid
		// cells, rejects the group.
		string? by = groupEl.GetRequiredString("by", path + ".by", diags);
		if (diags.Any(d => d.Severity == DiagnosticSeverity.Error) || string.IsNullOrWhiteSpace(by))
		{
			return null;
		}

		TableSummaryNode? summary = null;
		if (groupEl.TryGetProperty("summary", out JsonElement summaryEl))
		{
			if (summaryEl.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			summary = TryParseTableSummary(summaryEl, path + ".summary");
			if (summary is null)
			{
				return null;
			}
		}

		return new TableGroupNode
		{
			By = by,
			HeaderText = groupEl.GetOptionalString("headerText"),
			HeaderStyleRef = groupEl.GetOptionalString("headerStyleRef"),
			SummaryStyleRef = groupEl.GetOptionalString("summaryStyleRef"),
			Summary = summary,
		};
	}

	private static TableSummaryNode? TryParseTableSummary(JsonElement summaryEl, string path)
	{
		// A summary consists only of its cells. Its style references are read from the group or
		// the table.
		if (TryParseTableCells(summaryEl, path + ".cells") is not { } cells)
		{
			return null;
		}
		return new TableSummaryNode { Cells = cells };
	}

	/// <summary>
	/// Only repeatHeaderEveryPage is read. A pagination object therefore always yields a node,
	/// possibly with that value null.
	/// </summary>
	private static TablePaginationNode TryParseTablePagination(JsonElement paginationEl) => new TablePaginationNode
	{
		RepeatHeaderEveryPage = paginationEl.GetOptionalBool("repeatHeaderEveryPage"),
	};
}

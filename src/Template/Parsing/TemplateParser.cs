/*
 * Turns a JSON report template into a TemplateDocument tree and records problems as Diagnostic
 * entries with JSON paths instead of stopping at the first one. Parse reads the root properties in
 * a fixed order: version, meta, page, styles, then eight page sections. The root node of each
 * section goes through ParseNode, which dispatches on "type" to a node-specific parser and
 * recurses into children. All parse methods append to the shared _diags list, which Parse replaces
 * at the start of every call, so calls on one instance must not overlap. A model is built only
 * when page and content were both obtained, and it is then passed to ValidateStyles, which checks
 * style names and margin/padding conflicts across the finished tree.
 */
using System.Text.Json;
using NetReporter.Common;
using NetReporter.Template.Ast;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NetReporter.Template.Parsing;

/// <summary>
/// Parser šablony (JSON) do AST modelu <see cref="TemplateDocument"/> s diagnostikou <see cref="ParseResult{T}"/>.
/// </summary>
public sealed class TemplateParser
{
    /// <summary>
    /// Inicializuje novou instanci <see cref="TemplateParser"/> s volitelnou inferastrukturní logging podporou.
    /// </summary>
    /// <param name="logger">Logger pro TemplateParser (null = NullLogger).</param>
    public TemplateParser(ILogger<TemplateParser>? logger = null)
    {
        // Falling back to NullLogger lets every log call below run without a null check.
        _logger = logger ?? NullLogger<TemplateParser>.Instance;
    }
    private readonly ILogger<TemplateParser> _logger;
    /// <summary>
    /// Holds the diagnostics for the current Parse run. Every private parser and the local
    /// validators in ValidateStyles write here, and Parse hands this list to the returned result.
    /// </summary>
    private List<Diagnostic> _diags = new();

    /// <summary>
    /// Zpracuje JSON šablony a vrátí <see cref="ParseResult{T}"/> s AST nebo diagnostikou.
    /// </summary>
    /// <param name="json">JSON definice šablony.</param>
    /// <returns>ParseResult s modelem TemplateDocument nebo null, pokud došlo k chybám.</returns>
    public ParseResult<TemplateDocument> Parse(string json)
    {
        _logger.LogTrace("Parse template: start");
        // A new list rather than Clear, so a list passed to the result of an earlier Parse call is
        // not altered by this run.
        _diags = new List<Diagnostic>();
        // Malformed JSON makes JsonDocument.Parse throw, and Parse does not catch it, so syntax
        // errors never become diagnostics. The document is disposed when Parse returns, which is
        // why every node keeps extracted strings, numbers and flags rather than JsonElement
        // values.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Null when missing; the model then gets "unknown" as its version.
        var version = root.GetRequiredString("version", "$.version", _diags);

        // meta is optional, and a meta value that is not an object is skipped without a
        // diagnostic.
        MetaNode? meta = null;
        if (root.TryGetProperty("meta", out var mEl) && mEl.ValueKind == JsonValueKind.Object)
            meta = ParseMeta(mEl, "$.meta");

        // page must be an object. Without it page stays null and no model is returned, but the
        // rest of the root is still parsed so its diagnostics are reported too.
        var pageEl = root.GetRequiredObject("page", "$.page", _diags);
        var page = pageEl.HasValue ? ParsePage(pageEl.Value, "$.page") : null;
        _logger.LogTrace("Parse page uzlu dokončen");

        // Stays empty when styles is absent or not an object, so the model always gets a
        // dictionary; ValidateStyles then warns about it when a model is built.
        var styles = new Dictionary<string, StyleNode>();
        if (root.TryGetProperty("styles", out var sEl) && sEl.ValueKind == JsonValueKind.Object)
            styles = ParseStyles(sEl, "$.styles");
        // The count covers only entries that were objects, since ParseStyles leaves the others
        // out.
        _logger.LogTrace("Parse styles: nalezeno {Count} stylů", styles.Count);

        // Only content is required. An optional section that is absent or not an object becomes
        // null, but one that is present without a root object is an error.
        var pageBackground = ParseSectionOptional(root, "pageBackground", "$.pageBackground");
        var pageHeader = ParseSectionOptional(root, "pageHeader", "$.pageHeader");
        var reportHeader = ParseSectionOptional(root, "reportHeader", "$.reportHeader");
        var content = ParseSectionRequired(root, "content", "$.content");
        var reportFooter = ParseSectionOptional(root, "reportFooter", "$.reportFooter");
        var firstPageFooter = ParseSectionOptional(root, "firstPageFooter", "$.firstPageFooter");
        var pageFooter = ParseSectionOptional(root, "pageFooter", "$.pageFooter");
        var pageOverlay = ParseSectionOptional(root, "pageOverlay", "$.pageOverlay");
        _logger.LogTrace("Parse sekcí pageBackground/pageHeader/reportHeader/content/reportFooter/firstPageFooter/pageFooter/pageOverlay dokončen");

        // Pokud je některá zásadní JSON root struktura chybná, vrátíme diagnostiku
        if (page is null) return new ParseResult<TemplateDocument>(null, _diags);
        // Both checks come after all sections are parsed, so one run reports problems in every
        // section rather than stopping at the first missing part.
        if (content is null) return new ParseResult<TemplateDocument>(null, _diags);

        var model = new TemplateDocument
        {
            Version = version ?? "unknown",
            Meta = meta,
            Page = page,
            Styles = styles,
            PageBackground = pageBackground,
            PageHeader = pageHeader,
            ReportHeader = reportHeader,
            Content = content,
            ReportFooter = reportFooter,
            FirstPageFooter = firstPageFooter,
            PageFooter = pageFooter,
            PageOverlay = pageOverlay
        };

        // Runs only on a complete model. Its findings go to the same list, so they follow the
        // parse diagnostics in the result.
        ValidateStyles(model);
        _logger.LogTrace("Validace template dokončena");

        // The diagnostic count here includes the warnings and errors just added by ValidateStyles.
        _logger.LogDebug("Template parsed: version={Version}, metaName={MetaName}, diagnostics={DiagCount}",
            model.Version, model.Meta?.Name, _diags.Count);
        // A model is returned even when errors were recorded, for example when a bad node became
        // an ErrorNode; only a null page or content withholds it.
        return new ParseResult<TemplateDocument>(model, _diags);
    }

    /// <summary>
    /// Reads an optional Int32 property. An absent property yields null silently. A value that is
    /// not an integral number fitting Int32, such as 2.5, "3" or 3000000000, yields null plus an
    /// error at path.propName.
    /// </summary>
    private int? ParseOptionalInt(JsonElement el, string propName, string path)
    {
        if (!el.TryGetProperty(propName, out var p)) return null;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v)) return v;
        _diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"'{propName}' musí být celé číslo.", $"{path}.{propName}"));
        return null;
    }
    /// <summary>
    /// A missing section object, or a missing root object inside it, records an error and returns
    /// null, which later makes Parse return no model.
    /// </summary>
    private SectionNode? ParseSectionRequired(JsonElement root, string prop, string path)
    {
        if (!root.TryGetProperty(prop, out var sectionEl) || sectionEl.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí objekt '{prop}'.", path));
            return null;
        }

        if (!sectionEl.TryGetProperty("root", out var rootEl) || rootEl.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'root' v sekci.", $"{path}.root"));
            return null;
        }

        // ParseNode always returns a node, because failures inside the tree become ErrorNode
        // placeholders, so the section itself is still produced.
        var rootNode = ParseNode(rootEl, $"{path}.root");
        return new SectionNode { Root = rootNode };
    }

    /// <summary>
    /// Same as ParseSectionRequired, except that an absent or non-object section is allowed and
    /// reported nowhere.
    /// </summary>
    private SectionNode? ParseSectionOptional(JsonElement root, string prop, string path)
    {
        if (!root.TryGetProperty(prop, out var sectionEl) || sectionEl.ValueKind != JsonValueKind.Object)
            return null;

        if (!sectionEl.TryGetProperty("root", out var rootEl) || rootEl.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'root' v sekci.", $"{path}.root"));
            return null;
        }

        var rootNode = ParseNode(rootEl, $"{path}.root");
        return new SectionNode { Root = rootNode };
    }

    private MetaNode ParseMeta(JsonElement el, string path) => new()
    {
        Name = el.GetOptionalString("name"),
        Culture = el.GetOptionalString("culture"),
        Description = el.GetOptionalString("description"),
        Palette = ParsePalette(el, path)
    };

    /// <summary>
    /// Reads meta.palette as a case-insensitive map from name to colour. Entries that are not
    /// strings, or are blank, are reported by name and skipped. Because keys ignore case, "Primary"
    /// and "primary" collide and the later one wins.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ParsePalette(JsonElement el, string path)
    {
        if (!el.TryGetProperty("palette", out var p))
            return null;
        if (p.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "'palette' musí být objekt name -> barva.", path + ".palette"));
            return null;
        }
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in p.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.String)
            {
                var value = prop.Value.GetString();
                if (value is not null && !string.IsNullOrWhiteSpace(value))
                {
                    map[prop.Name] = value;
                    continue;
                }
            }
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka palety musí být řetězec s barvou.", path + ".palette." + prop.Name));
        }
        // An empty or fully invalid palette becomes null, so {} and a missing palette look the
        // same in the model.
        return map.Count > 0 ? map : null;
    }

    /// <summary>
    /// Always returns a PageNode. Size and orientation fall back to "A4" and "Portrait" when their
    /// strings are missing.
    /// </summary>
    private PageNode ParsePage(JsonElement el, string path)
    {
        var size = el.GetRequiredString("size", $"{path}.size", _diags) ?? "A4";
        var orientation = el.GetRequiredString("orientation", $"{path}.orientation", _diags) ?? "Portrait";

        // Without a marginsMm object the page still gets 10 mm on each side, so Parse can continue
        // and build a model alongside the error.
        if (!el.TryGetProperty("marginsMm", out var m) || m.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'marginsMm'.", $"{path}.marginsMm"));
            return new PageNode
            {
                Size = size,
                Orientation = orientation,
                MarginsMm = new MarginsMmNode { Top = 10, Right = 10, Bottom = 10, Left = 10 }
            };
        }

        // Each margin side is read with its own path, such as $.page.marginsMm.left, for any
        // diagnostic it produces.
        return new PageNode
        {
            Size = size,
            Orientation = orientation,
            MarginsMm = new MarginsMmNode
            {
                Top = m.GetRequiredDecimal("top", $"{path}.marginsMm.top", _diags),
                Right = m.GetRequiredDecimal("right", $"{path}.marginsMm.right", _diags),
                Bottom = m.GetRequiredDecimal("bottom", $"{path}.marginsMm.bottom", _diags),
                Left = m.GetRequiredDecimal("left", $"{path}.marginsMm.left", _diags),
            }
        };
    }

    /// <summary>
    /// Builds the named style table with case-insensitive names, so references such as "Heading"
    /// and "heading" resolve to the same entry.
    /// </summary>
    private Dictionary<string, StyleNode> ParseStyles(JsonElement stylesEl, string path)
    {
        var dict = new Dictionary<string, StyleNode>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in stylesEl.EnumerateObject())
        {
            // A style that is not an object is reported and left out of the table, so later
            // references to it fail as unknown styles.
            if (p.Value.ValueKind != JsonValueKind.Object)
            {
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Styl musí být objekt.", $"{path}.{p.Name}"));
                continue;
            }

            // Using the indexer instead of Add means a repeated name, possibly with different
            // casing, replaces the earlier style rather than throwing.
            dict[p.Name] = ParseStyle(p.Value, $"{path}.{p.Name}");
        }

        return dict;
    }

    /// <summary>
    /// Shared by named styles, inline node styles and paragraph span styles, so the same property
    /// set and conflict checks apply in all three places.
    /// </summary>
    private StyleNode ParseStyle(JsonElement el, string path)
    {
        // Border variants, the shadow and the string arrays are parsed first, so their
        // diagnostics, built under this style's path, come before the conflict checks below.
        var border = ParseBorder(el, "border", path);
        var borderTop = ParseBorder(el, "borderTop", path);
        var borderRight = ParseBorder(el, "borderRight", path);
        var borderBottom = ParseBorder(el, "borderBottom", path);
        var borderLeft = ParseBorder(el, "borderLeft", path);
        var shadow = ParseShadow(el, "shadow", path);
        var fontFallbacks = ParseStringArray(el, "fontFallbacks", path);
        var fontFeatures = ParseStringArray(el, "fontFeatures", path);

        // Every scalar property is optional and stays null when absent. Values are stored as read,
        // without range checks; for example, opacity is not bounded here.
        var style = new StyleNode
        {
            Font = el.GetOptionalString("font"),
            FontFallbacks = fontFallbacks,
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
            Subscript = el.GetOptionalBool("subscript"),
            Superscript = el.GetOptionalBool("superscript"),
            FontFeatures = fontFeatures,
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
            Border = border,
            BorderTop = borderTop,
            BorderRight = borderRight,
            BorderBottom = borderBottom,
            BorderLeft = borderLeft,
            BorderRadiusMm = el.GetOptionalDecimal("borderRadiusMm"),
            Shadow = shadow,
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

        // The marginMm shorthand cannot be mixed with any single side: {"marginMm": 5,
        // "marginTopMm": 2} is an error. The style is still returned with both values.
        if (style.MarginMm.HasValue && (style.MarginTopMm.HasValue || style.MarginRightMm.HasValue || style.MarginBottomMm.HasValue || style.MarginLeftMm.HasValue))
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Nelze kombinovat marginMm a marginTop/Right/Bottom/Left na jednom stylu.", path));
        }

        // The same rule applies to padding. paddingMm together with any of paddingTopMm,
        // paddingRightMm, paddingBottomMm or paddingLeftMm is reported at the style's path.
        if (style.PaddingMm.HasValue && (style.PaddingTopMm.HasValue || style.PaddingRightMm.HasValue || style.PaddingBottomMm.HasValue || style.PaddingLeftMm.HasValue))
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Nelze kombinovat paddingMm a paddingTop/Right/Bottom/Left na jednom stylu.", path));
        }

        return style;
    }

    /// <summary>
    /// Reads a border only when it is given as an object; any other shape is treated as absent. The
    /// width is required, and a missing colour falls back to "#000000".
    /// </summary>
    private BorderNode? ParseBorder(JsonElement el, string propName, string path)
    {
        if (!el.TryGetProperty(propName, out var b) || b.ValueKind != JsonValueKind.Object)
            return null;

        var width = b.GetRequiredDecimal("width", $"{path}.{propName}.width", _diags);
        var color = b.GetRequiredString("color", $"{path}.{propName}.color", _diags) ?? "#000000";

        return new BorderNode
        {
            Width = width,
            Color = color
        };
    }

    /// <summary>
    /// Every shadow field is optional, so an empty object still gives a ShadowNode rather than
    /// null.
    /// </summary>
    private ShadowNode? ParseShadow(JsonElement el, string propName, string path)
    {
        if (!el.TryGetProperty(propName, out var s) || s.ValueKind != JsonValueKind.Object)
            return null;

        return new ShadowNode
        {
            Color = s.GetOptionalString("color"),
            Blur = s.GetOptionalDecimal("blur"),
            Spread = s.GetOptionalDecimal("spread"),
            OffsetX = s.GetOptionalDecimal("offsetX"),
            OffsetY = s.GetOptionalDecimal("offsetY"),
        };
    }

    /// <summary>
    /// Reads an optional array of strings. An absent property gives null, a non-array is an error,
    /// and non-string items are reported by position and dropped. Example: ["Arial", 3, "Noto"]
    /// gives [Arial, Noto] with an error at [1].
    /// </summary>
    private IReadOnlyList<string>? ParseStringArray(JsonElement el, string propName, string path)
    {
        if (!el.TryGetProperty(propName, out var arrEl))
            return null;
        if (arrEl.ValueKind != JsonValueKind.Array)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"'{propName}' musí být pole stringů.", $"{path}.{propName}"));
            return null;
        }

        var list = new List<string>();
        var i = 0;
        foreach (var item in arrEl.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (value is not null)
                    list.Add(value);
            }
            else
            {
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka musí být string.", $"{path}.{propName}[{i}]"));
            }
            // Counted for every item, valid or not, so reported indexes match the positions in the
            // JSON array.
            i++;
        }

        // An empty result becomes null, so [] and an array of only bad items behave like a missing
        // property.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Parses one node object. The "type" string is matched case-sensitively, so "stack" is unknown
    /// and becomes an ErrorNode, as does a missing type.
    /// </summary>
    private Node ParseNode(JsonElement el, string path)
    {
        var type = el.GetRequiredString("type", $"{path}.type", _diags);
        if (type is null)
            return Error("Chybí 'type' uzlu.", path);
        Node node = type switch
        {
            "Stack" => ParseStack(el, path),
            "Row" => ParseRow(el, path),
            "Box" => ParseBox(el, path),
            "Absolute" => ParseAbsolute(el, path),
            "Spacer" => ParseSpacer(el, path),
            "PageBreak" => new PageBreakNode(),
            "PageNumbers" => ParsePageNumbers(el, path),
            "Line" => ParseLine(el, path),
            "Text" => ParseText(el, path),
            "Paragraph" => ParseParagraph(el, path),
            "HttpLink" => ParseHttpLink(el, path),
            "Image" => ParseImage(el, path),
            "Barcode" => ParseBarcode(el, path),
            "Code2D" => ParseCode2D(el, path),
            "Table" => ParseTable(el, path),
            _ => Error($"Neznámý typ uzlu '{type}'.", path),
        };
        // Applied to every result, including ErrorNode placeholders, so styleRef, style and repeat
        // are read for failed nodes too.
        return ApplyCommon(node, el, path);
    }

    /// <summary>
    /// Names of a Text or HttpLink <c>styles</c> array. Empty names are dropped, and a non-string
    /// item is reported by index and dropped.
    /// </summary>
    private List<string> ParseStyleNames(JsonElement stylesEl, string path) =>
        stylesEl.EnumerateArray().Select((s, i) =>
        {
            // The Select index is the JSON position. Example: ["", " ", "title", 5] gives [" ",
            // "title"] with an error at styles[3]. The whitespace name passes this filter and is
            // reported later by ValidateStringList.
            if (s.ValueKind == JsonValueKind.String)
                return s.GetString() ?? "";
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka musí být string.", $"{path}.styles[{i}]"));
            return "";
        }).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Adds the properties that every node type may carry. It runs after the type-specific parser
    /// and sets StyleRef, Style and Repeat on a record copy; the node parsers leave these
    /// properties to it.
    /// </summary>
    private Node ApplyCommon(Node node, JsonElement el, string path)
    {
        // Type is kept when it is already non-empty. Otherwise it comes from the JSON type string,
        // which matters for nodes built without setting Type, such as the PageBreakNode above.
        return node with
        {
            Type = node.Type is { Length: > 0 } ? node.Type : el.GetOptionalString("type") ?? node.Type,
            StyleRef = el.GetOptionalString("styleRef"),
            Style = el.TryGetProperty("style", out var styleEl) && styleEl.ValueKind == JsonValueKind.Object
                ? ParseStyle(styleEl, $"{path}.style")
                : null,
            Repeat = el.TryGetProperty("repeat", out var repeatEl) && repeatEl.ValueKind == JsonValueKind.Object
                ? ParseRepeat(repeatEl, $"{path}.repeat")
                : null
        };
    }

    /// <summary>
    /// Both source and as are required. A missing value becomes "", and blank or whitespace-only
    /// values add a dedicated error at that property's path.
    /// </summary>
    private RepeatNode ParseRepeat(JsonElement el, string path)
    {
        var source = el.GetRequiredString("source", $"{path}.source", _diags) ?? "";
        var asVar = el.GetRequiredString("as", $"{path}.as", _diags) ?? "";

        if (string.IsNullOrWhiteSpace(source))
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "repeat.source nesmí být prázdné.", $"{path}.source"));
        if (string.IsNullOrWhiteSpace(asVar))
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "repeat.as nesmí být prázdné.", $"{path}.as"));

        return new RepeatNode
        {
            Source = source,
            As = asVar
        };
    }

    //
    // 4.2.1.1 Layout kontejnery
    //
    private Node ParseStack(JsonElement el, string path)
    {
        // Without an items array the stack gets an empty list. A non-object item becomes an
        // ErrorNode in its place, so later items keep their indexes.
        var itemsEl = el.GetArray("items", $"{path}.items", _diags);
        var items = itemsEl?.Select((x, i) =>
            x.ValueKind == JsonValueKind.Object ? ParseNode(x, $"{path}.items[{i}]") : Error("Položka v items musí být objekt.", $"{path}.items[{i}]")
        ).ToList() ?? new List<Node>();

        return new StackNode
        {
            Type = "Stack",
            GapMm = el.GetOptionalDecimal("gapMm"),
            Items = items
        };
    }

    /// <summary>
    /// Reads items the same way as ParseStack, plus optional column weights. A columns value that
    /// is not an array is ignored without a diagnostic.
    /// </summary>
    private Node ParseRow(JsonElement el, string path)
    {
        var itemsEl = el.GetArray("items", $"{path}.items", _diags);
        var items = itemsEl?.Select((x, i) =>
            x.ValueKind == JsonValueKind.Object ? ParseNode(x, $"{path}.items[{i}]") : Error("Položka v items musí být objekt.", $"{path}.items[{i}]")
        ).ToList() ?? new List<Node>();

        IReadOnlyList<decimal>? cols = null;
        if (el.TryGetProperty("columns", out var cEl) && cEl.ValueKind == JsonValueKind.Array)
            cols = cEl.EnumerateArray().Select((c, i) =>
            {
                // Each non-number entry is reported and replaced by 1, so the list keeps the JSON
                // length. For example, [2, "x", 1] becomes [2, 1, 1] with an error at columns[1].
                if (c.ValueKind == JsonValueKind.Number && c.TryGetDecimal(out var d))
                    return d;
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Row.columns musí být pole čísel.", $"{path}.columns[{i}]"));
                return 1m;
            }).ToList();

        return new RowNode
        {
            Type = "Row",
            GapMm = el.GetOptionalDecimal("gapMm"),
            Columns = cols,
            Items = items
        };
    }

    /// <summary>
    /// Without a child object the whole Box is replaced by an ErrorNode, which ApplyCommon still
    /// gives the box's styleRef, style and repeat.
    /// </summary>
    private Node ParseBox(JsonElement el, string path)
    {
        if (!el.TryGetProperty("child", out var c) || c.ValueKind != JsonValueKind.Object)
            return Error("Box musí mít 'child' (object).", $"{path}.child");
        return new BoxNode
        {
            Type = "Box",
            Child = ParseNode(c, $"{path}.child")
        };
    }

    /// <summary>
    /// xMm and yMm are read before the child check, so those reads happen even when the node ends
    /// up as an ErrorNode.
    /// </summary>
    private Node ParseAbsolute(JsonElement el, string path)
    {
        var x = el.GetRequiredDecimal("xMm", $"{path}.xMm", _diags);
        var y = el.GetRequiredDecimal("yMm", $"{path}.yMm", _diags);
        int? z = null;
        // A zIndex that is not a number is skipped silently. A number that is not an Int32, such
        // as 1.5, is an error and leaves ZIndex null.
        if (el.TryGetProperty("zIndex", out var zEl) && zEl.ValueKind == JsonValueKind.Number)
        {
            if (zEl.TryGetInt32(out var zInt)) z = zInt;
            else _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "zIndex musí být celé číslo.", $"{path}.zIndex"));
        }

        if (!el.TryGetProperty("child", out var ch) || ch.ValueKind != JsonValueKind.Object)
            return Error("Absolute musí mít 'child' (object).", $"{path}.child");

        return new AbsoluteNode
        {
            Type = "Absolute",
            XMm = x,
            YMm = y,
            WidthMm = el.GetOptionalDecimal("widthMm"),
            HeightMm = el.GetOptionalDecimal("heightMm"),
            ZIndex = z,
            Opacity = el.GetOptionalDecimal("opacity"),
            Child = ParseNode(ch, $"{path}.child")
        };
    }

    //
    // 4.2.1.2 Utility prvky
    //
    private Node ParseSpacer(JsonElement el, string path)
        => new SpacerNode
        {
            Type = "Spacer",
            HeightMm = el.GetOptionalDecimal("heightMm"),
            WidthMm = el.GetOptionalDecimal("widthMm")
        };

    /// <summary>
    /// Orientation, thickness and colour are all optional and stored as given, with no check
    /// against allowed values.
    /// </summary>
    private Node ParseLine(JsonElement el, string path)
        => new LineNode
        {
            Type = "Line",
            Orientation = el.GetOptionalString("orientation"),
            ThicknessMm = el.GetOptionalDecimal("thicknessMm"),
            Color = el.GetOptionalString("color"),
        };

    /// <summary>
    /// Every PageNumbers setting is optional and stored as read; the mode, section and format
    /// strings are not checked against any set of values here.
    /// </summary>
    private Node ParsePageNumbers(JsonElement el, string path) => new PageNumbersNode
    {
        Type = "PageNumbers",
        Mode = el.GetOptionalString("mode"),
        ShowTotal = el.GetOptionalBool("showTotal"),
        Section = el.GetOptionalString("section"),
        Separator = el.GetOptionalString("separator"),
        Format = el.GetOptionalString("format"),
    };

    //
    // 4.2.2 Textové a obsahové uzly
    //
    private Node ParseText(JsonElement el, string path)
    {
        // Text is required. When it is missing the node becomes an ErrorNode, so styles and
        // maxLines are not read.
        var text = el.GetRequiredString("text", $"{path}.text", _diags);
        if (text is null)
            return Error("Text musí mít 'text' (string).", $"{path}.text");

        IReadOnlyList<string>? styles = null;
        // A styles value in any shape other than an array is ignored silently. An array goes
        // through ParseStyleNames, which drops empty names.
        if (el.TryGetProperty("styles", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
            styles = ParseStyleNames(sEl, path);

        return new TextNode
        {
            Type = "Text",
            Text = text,
            Styles = styles,
            MaxLines = ParseOptionalInt(el, "maxLines", path)
        };

    }

    /// <summary>
    /// A paragraph is a list of spans, each with required text and an optional styleRef or inline
    /// style.
    /// </summary>
    private Node ParseParagraph(JsonElement el, string path)
    {
        // Without a spans array the result is an empty ParagraphNode rather than an ErrorNode, and
        // firstLineIndentationMm and maxLines are not read.
        if (!el.TryGetProperty("spans", out var spansEl) || spansEl.ValueKind != JsonValueKind.Array)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Paragraph musí mít 'spans' (array).", $"{path}.spans"));
            return new ParagraphNode { Type = "Paragraph", Spans = Array.Empty<ParagraphSpanNode>() };
        }

        var spans = new List<ParagraphSpanNode>();
        // Incremented on every path through the loop, so each diagnostic names the span's real
        // position.
        var i = 0;
        foreach (var spanEl in spansEl.EnumerateArray())
        {
            // This span path is reused for the span's text and style diagnostics.
            var spanPath = $"{path}.spans[{i}]";
            if (spanEl.ValueKind != JsonValueKind.Object)
            {
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Span musí být objekt.", spanPath));
                i++;
                continue;
            }

            var text = spanEl.GetRequiredString("text", $"{spanPath}.text", _diags);
            // A span without text is dropped, and no further diagnostic is added here.
            if (text is null)
            {
                i++;
                continue;
            }
            StyleNode? spanStyle = null;
            // An inline span style goes through ParseStyle, so margin/padding conflicts are
            // reported at spans[i].style.
            if (spanEl.TryGetProperty("style", out var spanStyleEl) && spanStyleEl.ValueKind == JsonValueKind.Object)
                spanStyle = ParseStyle(spanStyleEl, $"{spanPath}.style");
            spans.Add(new ParagraphSpanNode
            {
                Text = text,
                StyleRef = spanEl.GetOptionalString("styleRef"),
                Style = spanStyle
            });

            i++;
        }

        // Also fires when spans existed but all were invalid. Example: [5, {}] yields no spans, an
        // error at spans[0] and then this error for the empty list.
        if (spans.Count == 0)
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Paragraph.spans nesmí být prázdné.", $"{path}.spans"));

        return new ParagraphNode
        {
            Type = "Paragraph",
            Spans = spans,
            FirstLineIndentationMm = el.GetOptionalDecimal("firstLineIndentationMm"),
            MaxLines = ParseOptionalInt(el, "maxLines", path)
        };
    }

    /// <summary>
    /// Both strings are read before either check, so both reads happen even when the first is
    /// missing. The ErrorNode reports text before url.
    /// </summary>
    private Node ParseHttpLink(JsonElement el, string path)
    {
        var text = el.GetRequiredString("text", $"{path}.text", _diags);
        var url = el.GetRequiredString("url", $"{path}.url", _diags);
        if (text is null)
            return Error("HttpLink musí mít 'text' (string).", $"{path}.text");
        if (url is null)
            return Error("HttpLink musí mít 'url' (string).", $"{path}.url");

        IReadOnlyList<string>? styles = null;
        if (el.TryGetProperty("styles", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
            styles = ParseStyleNames(sEl, path);

        return new HttpLinkNode
        {
            Type = "HttpLink",
            Text = text,
            Url = url,
            Styles = styles,
        };

    }

    //
    // 4.2.3 Grafické uzly
    //
    private Node ParseImage(JsonElement el, string path)
    {
        // Only src is required; width and height are optional and unchecked.
        var src = el.GetRequiredString("src", $"{path}.src", _diags);
        if (src is null)
            return Error("Image musí mít 'src' (string).", $"{path}.src");
        return new ImageNode
        {
            Type = "Image",
            Src = src,
            WidthMm = el.GetOptionalDecimal("widthMm"),
            HeightMm = el.GetOptionalDecimal("heightMm")
        };
    }

    /// <summary>
    /// Only value is required; format, showValue and sizes are optional and stored as read.
    /// </summary>
    private Node ParseBarcode(JsonElement el, string path)
    {
        var value = el.GetRequiredString("value", $"{path}.value", _diags);
        if (value is null)
            return Error("Barcode musí mít 'value' (string).", $"{path}.value");
        return new BarcodeNode
        {
            Type = "Barcode",
            Value = value,
            Format = el.GetOptionalString("format"),
            ShowValue = el.GetOptionalBool("showValue"),
            WidthMm = el.GetOptionalDecimal("widthMm"),
            HeightMm = el.GetOptionalDecimal("heightMm")
        };
    }

    /// <summary>
    /// Same shape as Barcode, but with one sizeMm value instead of width and height.
    /// </summary>
    private Node ParseCode2D(JsonElement el, string path)
    {
        var value = el.GetRequiredString("value", $"{path}.value", _diags);
        if (value is null)
            return Error("Code2D musí mít 'value' (string).", $"{path}.value");

        return new Code2DNode
        {
            Type = "Code2D",
            Value = value,
            Format = el.GetOptionalString("format"),
            SizeMm = el.GetOptionalDecimal("sizeMm")
        };
    }

    //
    // 4.2.4 Tabulkové uzly
    //
    private Node ParseTable(JsonElement el, string path)
    {
        // columns
        var colsEl = el.GetRequiredArray("columns", $"{path}.columns", _diags);
        // Columns keep JSON order. A non-object entry is reported and skipped, so the list can be
        // shorter than the JSON array.
        var columns = new List<TableColumnNode>();
        if (colsEl.HasValue)
        {
            // Keys compare without case, which matches the case-insensitive cells map in
            // ParseTableRows.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var i = 0;
            foreach (var c in colsEl.Value.EnumerateArray())
            {
                var cpath = $"{path}.columns[{i}]";
                // Incremented before any continue, so the next column's path has the right index.
                i++;
                if (c.ValueKind != JsonValueKind.Object)
                {
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Table.columns[] musí být objekt.", cpath));
                    continue;
                }

                // The fallbacks let a column be built even when parts are missing: key and header
                // become "" and width becomes "1*".
                var key = c.GetRequiredString("key", $"{cpath}.key", _diags) ?? "";
                var header = c.GetRequiredString("header", $"{cpath}.header", _diags) ?? "";
                var width = c.GetRequiredString("width", $"{cpath}.width", _diags) ?? "1*";
                var align = c.GetOptionalString("align");

                // Example: keys "Amount" and "amount" report a duplicate at the second column, and
                // both columns are still kept. Two columns with missing keys collide on "" in the
                // same way.
                if (!seenKeys.Add(key))
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Duplicitní column key '{key}'.", $"{cpath}.key"));

                columns.Add(new TableColumnNode { Key = key, Header = header, Width = width, Align = align });
            }
        }

        // rows
        if (!el.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Object)
            return Error("Table musí mít 'rows' (object).", $"{path}.rows");

        // Reached only when rows is an object; otherwise the whole table is replaced by an
        // ErrorNode and the parsed columns are discarded. The columns are passed on so every key
        // can be checked for a cell.
        var rows = ParseTableRows(rowsEl, $"{path}.rows", columns);

        // pagination (volitelně)
        TablePaginationNode? pagination = null;
        // pagination and totalSummary are optional, and values that are not objects are ignored
        // silently.
        if (el.TryGetProperty("pagination", out var pEl) && pEl.ValueKind == JsonValueKind.Object)
            pagination = ParsePagination(pEl, $"{path}.pagination");

        TableSummaryNode? total = null;
        if (el.TryGetProperty("totalSummary", out var totalEl) && totalEl.ValueKind == JsonValueKind.Object)
            total = ParseTableSummary(totalEl, $"{path}.totalSummary");

        // Style references are stored unchecked here; ValidateStyles later resolves the header and
        // cell references against the style table.
        return new TableNode
        {
            Type = "Table",
            Columns = columns,
            HeaderStyleRef = el.GetOptionalString("headerStyleRef"),
            CellStyleRef = el.GetOptionalString("cellStyleRef"),
            TotalSummaryStyleRef = el.GetOptionalString("totalSummaryStyleRef"),
            Rows = rows,
            Pagination = pagination,
            TotalSummary = total
        };
    }

    /// <summary>
    /// Reads the row template: source and as, a map of cells by column key, and an optional group.
    /// </summary>
    private TableRowsNode ParseTableRows(JsonElement el, string path, List<TableColumnNode> columns)
    {
        var source = el.GetRequiredString("source", $"{path}.source", _diags) ?? "";
        var asVar = el.GetRequiredString("as", $"{path}.as", _diags) ?? "";

        // Blank values are errors, as in ParseRepeat, but the rows node is still built.
        if (string.IsNullOrWhiteSpace(source))
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "rows.source nesmí být prázdné.", $"{path}.source"));
        if (string.IsNullOrWhiteSpace(asVar))
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "rows.as nesmí být prázdné.", $"{path}.as"));

        // cells map
        var cells = new Dictionary<string, TableCellNode>(StringComparer.OrdinalIgnoreCase);
        // A missing cells object is an error, but parsing continues, so every column then also
        // gets a missing-cell error below.
        if (!el.TryGetProperty("cells", out var cellsEl) || cellsEl.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "rows.cells musí být objekt.", $"{path}.cells"));
        }
        else
        {
            // Each cell must be an object with a text string. A failing cell that is named after a
            // column is left out, so that column also fails the coverage check below.
            foreach (var p in cellsEl.EnumerateObject())
            {
                var cp = $"{path}.cells.{p.Name}";
                if (p.Value.ValueKind != JsonValueKind.Object)
                {
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Bunka musí být objekt.", cp));
                    continue;
                }

                var text = p.Value.GetRequiredString("text", $"{cp}.text", _diags);
                if (text is null)
                {
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Bunka musí mít 'text' (string).", $"{cp}.text"));
                    continue;
                }

                // Cells whose keys match no column are kept without a diagnostic.
                cells[p.Name] = new TableCellNode { Text = text };
            }
        }

        // ensure all columns have cells
        foreach (var col in columns)
        {
            // The lookup ignores case, so column "Amount" is satisfied by a cell named "amount".
            if (!cells.ContainsKey(col.Key))
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí definice buňky pro sloupec '{col.Key}'.", $"{path}.cells"));
        }

        // group (volitelně)
        TableGroupNode? group = null;
        // group is optional, but if it is present it must be an object.
        if (el.TryGetProperty("group", out var gEl))
        {
            if (gEl.ValueKind != JsonValueKind.Object)
                _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "rows.group musí být objekt.", $"{path}.group"));
            else
            {
                var by = gEl.GetRequiredString("by", $"{path}.group.by", _diags);
                var headerText = gEl.GetOptionalString("headerText");
                var headerStyleRef = gEl.GetOptionalString("headerStyleRef");
                var summaryStyleRef = gEl.GetOptionalString("summaryStyleRef");

                TableSummaryNode? summary = null;
                // summary is parsed even when by turns out blank, so its diagnostics are reported
                // although the group is dropped.
                if (gEl.TryGetProperty("summary", out var sumEl) && sumEl.ValueKind == JsonValueKind.Object)
                    summary = ParseTableSummary(sumEl, $"{path}.group.summary");

                // A missing or blank by drops the group: {"by": " ", "summary": {...}} yields no
                // group.
                if (!string.IsNullOrWhiteSpace(by))
                    group = new TableGroupNode
                    {
                        By = by,
                        HeaderText = headerText,
                        HeaderStyleRef = headerStyleRef,
                        SummaryStyleRef = summaryStyleRef,
                        Summary = summary
                    };
            }
        }

        // Source and As may be "" here when they were missing; the diagnostics above mark that
        // case.
        return new TableRowsNode { Source = source, As = asVar, Cells = cells, Group = group };
    }

    /// <summary>
    /// Reads summary cells with the same per-cell rules as ParseTableRows, but without checking
    /// them against the columns, so a summary may cover only some columns.
    /// </summary>
    private TableSummaryNode ParseTableSummary(JsonElement el, string path)
    {
        var cells = new Dictionary<string, TableCellNode>(StringComparer.OrdinalIgnoreCase);
        if (!el.TryGetProperty("cells", out var cellsEl) || cellsEl.ValueKind != JsonValueKind.Object)
        {
            _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "summary.cells musí být objekt.", $"{path}.cells"));
        }
        else
        {
            foreach (var p in cellsEl.EnumerateObject())
            {
                var cp = $"{path}.cells.{p.Name}";
                if (p.Value.ValueKind != JsonValueKind.Object)
                {
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Bunka musí být objekt.", cp));
                    continue;
                }

                var text = p.Value.GetRequiredString("text", $"{cp}.text", _diags);
                if (text is null)
                {
                    _diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Bunka musí mít 'text' (string).", $"{cp}.text"));
                    continue;
                }

                cells[p.Name] = new TableCellNode { Text = text };
            }
        }

        return new TableSummaryNode { Cells = cells };
    }

    /// <summary>
    /// Only repeatHeaderEveryPage is read; any other key is ignored.
    /// </summary>
    private TablePaginationNode ParsePagination(JsonElement el, string path)
        => new()
        {
            RepeatHeaderEveryPage = el.GetOptionalBool("repeatHeaderEveryPage")
        };

    /// <summary>
    /// Records the error and returns an ErrorNode with the same message and path. The tree keeps a
    /// placeholder where the bad node was, and callers can return it directly as a Node.
    /// </summary>
    private ErrorNode Error(string message, string path)
    {
        _diags.Add(new Diagnostic(DiagnosticSeverity.Error, message, path));
        return new ErrorNode { Type = "Error", Message = message, JsonPath = path };
    }

    /// <summary>
    /// Runs after the tree is built, so style references can be checked against the complete style
    /// table. It adds warnings for an empty table and for a missing base style, and errors for
    /// margin/padding conflicts and unknown style names in every section.
    /// </summary>
    private void ValidateStyles(TemplateDocument model)
    {
        // 1️⃣ Kontrola, že existuje alespoň styles.base nebo je styles prázdné, 
        // v tom případě renderer použije výchozí styly z dokumentace
        if (model.Styles == null || model.Styles.Count == 0)
        {
            // Count is 0 both when styles was absent and when every entry was invalid, as with
            // {"x": 5}.
            _diags.Add(new Diagnostic(
                DiagnosticSeverity.Warning,
                "styles není definováno. Renderer použije výchozí styly.",
                "$.styles"));
        }

        // 2️⃣ Doporučení konvence: base styl
        if (model.Styles != null && model.Styles.Count > 0 && !model.Styles.ContainsKey("base"))
        {
            // The table's names ignore case, so a style named "Base" also satisfies this check.
            _diags.Add(new Diagnostic(
                DiagnosticSeverity.Warning,
                "Doporučeno definovat styles.base (výchozí styl).",
                "$.styles.base"));           
        }

        if (model.Styles != null)
        {
            // 3️⃣ Detekce konfliktních margin/padding kombinací
            foreach (var (name, st) in model.Styles)
            {
                // Named styles are checked here; inline node styles are checked during the tree
                // walk below.
                ValidateStyleMarginPadding(st, $"$.styles.{name}");
            }
        }

        // Sections are walked in this order, which sets the order of their diagnostics. Content
        // needs no null check because Parse returns before this point when it is missing.
        if (model.PageHeader is not null)
            ValidateNodeStyles(model.PageHeader.Root, "$.pageHeader.root");
        if (model.ReportHeader is not null)
            ValidateNodeStyles(model.ReportHeader.Root, "$.reportHeader.root");
        if (model.PageBackground is not null)
            ValidateNodeStyles(model.PageBackground.Root, "$.pageBackground.root");
        ValidateNodeStyles(model.Content.Root, "$.content.root");
        if (model.ReportFooter is not null)
            ValidateNodeStyles(model.ReportFooter.Root, "$.reportFooter.root");
        if (model.FirstPageFooter is not null)
            ValidateNodeStyles(model.FirstPageFooter.Root, "$.firstPageFooter.root");
        if (model.PageFooter is not null)
            ValidateNodeStyles(model.PageFooter.Root, "$.pageFooter.root");
        if (model.PageOverlay is not null)
            ValidateNodeStyles(model.PageOverlay.Root, "$.pageOverlay.root");

        // Local function shared by the named-style loop and the tree walk. A null style, such as a
        // node without an inline style, is skipped.
        void ValidateStyleMarginPadding(StyleNode? style, string jsonPath)
        {
            if (style is null)
                return;

            if (style.MarginMm.HasValue && (style.MarginTopMm.HasValue || style.MarginRightMm.HasValue || style.MarginBottomMm.HasValue || style.MarginLeftMm.HasValue))
            {
                _diags.Add(new Diagnostic(
                    DiagnosticSeverity.Error,
                    "Nelze kombinovat marginMm a marginTop/Right/Bottom/Left na jednom stylu.",
                    jsonPath));
            }

            if (style.PaddingMm.HasValue && (style.PaddingTopMm.HasValue || style.PaddingRightMm.HasValue || style.PaddingBottomMm.HasValue || style.PaddingLeftMm.HasValue))
            {
                _diags.Add(new Diagnostic(
                    DiagnosticSeverity.Error,
                    "Nelze kombinovat paddingMm a paddingTop/Right/Bottom/Left na jednom stylu.",
                    jsonPath));
            }
        }

        // A null or blank name means no reference and passes. Any other name must be a key of the
        // style table, compared with that table's comparer.
        void ValidateStyleRef(string? styleName, string jsonPath)
        {
            if (string.IsNullOrWhiteSpace(styleName))
                return;
            if (model.Styles == null || !model.Styles.ContainsKey(styleName))
            {
                _diags.Add(new Diagnostic(
                    DiagnosticSeverity.Error,
                    $"Neznámý styl '{styleName}'.",
                    jsonPath));
            }
        }

        // Checks each name in a styles list from Text or HttpLink. A whitespace-only name is
        // reported as empty and is not looked up.
        void ValidateStringList(IReadOnlyList<string>? styleNames, string jsonPath)
        {
            if (styleNames is null)
                return;
            for (var i = 0; i < styleNames.Count; i++)
            {
                var name = styleNames[i];
                if (string.IsNullOrWhiteSpace(name))
                {
                    _diags.Add(new Diagnostic(
                        DiagnosticSeverity.Error,
                        "Text.styles obsahuje prázdný název stylu.",
                        $"{jsonPath}[{i}]"));
                    continue;
                }
                if (model.Styles == null || !model.Styles.ContainsKey(name))
                {
                    _diags.Add(new Diagnostic(
                        DiagnosticSeverity.Error,
                        $"Neznámý styl '{name}' (Text.styles).",
                        $"{jsonPath}[{i}]"));
                }
            }
        }

        // Checks one node's own style references, then recurses into children with paths that
        // mirror the JSON, such as $.content.root.items[2].child.
        void ValidateNodeStyles(Node node, string path)
        {
            // styleRef na obecném node
            ValidateStyleRef(node.StyleRef, $"{path}.styleRef");

            // style objekt na obecném node
            ValidateStyleMarginPadding(node.Style, $"{path}.style");

            // TableNode styleRefs
            if (node is TableNode t)
            {
                // A table's header and cell style references are checked against the style table.
                ValidateStyleRef(t.HeaderStyleRef, $"{path}.headerStyleRef");
                ValidateStyleRef(t.CellStyleRef, $"{path}.cellStyleRef");
            }

            // TextNode styles seznam
            if (node is TextNode txt)
            {
                // A null list means no styles were given, and ValidateStringList returns at once.
                ValidateStringList(txt.Styles, $"{path}.styles");
            }

            // HttpLink styles seznam
            if (node is HttpLinkNode hl)
            {
                ValidateStringList(hl.Styles, $"{path}.styles");
            }

            // rekurze nad child-y
            switch (node)
            {
                // Recursion follows only Stack, Row, Box and Absolute children; every other node
                // type is treated as a leaf here.
                case StackNode stack:
                    for (var i = 0; i < stack.Items.Count; i++)
                        ValidateNodeStyles(stack.Items[i], $"{path}.items[{i}]");
                    break;
                case RowNode row:
                    for (var i = 0; i < row.Items.Count; i++)
                        ValidateNodeStyles(row.Items[i], $"{path}.items[{i}]");
                    break;
                case BoxNode box:
                    ValidateNodeStyles(box.Child, $"{path}.child");
                    break;
                case AbsoluteNode abs:
                    ValidateNodeStyles(abs.Child, $"{path}.child");
                    break;
                // Leaf nodes, including ErrorNode placeholders, end the walk at this point.
                default:
                    break;
            }
        }
    }
}

/*
 * Builds a structured JSON description of a rendered report by collecting render calls into an
 * in-memory node tree instead of drawing anything. Begin/End calls push and pop container nodes on
 * a scope stack whose bottom is a permanent root. Leaf calls and closed scopes are appended to
 * whichever node is on top. A table is assembled separately in a single table state and attached
 * only when it ends. Each node records the section that was current when it was created.
 * BuildDocument runs after every scope is closed: it groups the root's direct children by section,
 * derives a labelled outline tree and serializes everything as indented camelCase JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using NetReporter.Rendering.Resources;
using NetReporter.Resources;
using NetReporter.Runtime;
using NetReporter.Runtime.Abstractions;
using NetReporter.Styles;
using NetReporter.Template.Ast;

namespace NetReporter.Rendering.Json;

/// <summary>
/// Nothing resets the scope stack, the table state or the recorded optional sections, so a later
/// BuildDocument on the same instance still contains every node collected earlier.
/// </summary>
internal sealed class JsonRenderSink : RenderSinkBase, IRenderSink
{
    /// <summary>
    /// The two scope types below are never kept as container nodes: their End methods discard the
    /// wrapper and re-add its children to the enclosing scope with extra attributes.
    /// </summary>
    private const string KeepTogetherScopeType = "KeepTogether";
    private const string ConditionalScopeType = "Conditional";
    /// <summary>
    /// These four section names are optional: their arrays appear in the output only when
    /// SetSection entered them, whereas the other sections are always written.
    /// </summary>
    private const string WatermarkSection = "watermark";
    private const string PageBackgroundSection = "pageBackground";
    private const string PageOverlaySection = "pageOverlay";
    private const string FirstPageFooterSection = "firstPageFooter";

    /// <summary>
    /// Nodes and Sections reference the same node objects, so each root-level node is serialized
    /// twice, once in the flat list and once under its section.
    /// </summary>
    private sealed class JsonRenderDocument
    {
        public required string Format { get; init; }
        public required string Version { get; init; }
        public string? Title { get; init; }
        public JsonPage? Page { get; init; }
        public JsonMargins? MarginsMm { get; init; }
        public required List<JsonRenderNode> Nodes { get; init; }
        public required JsonSections Sections { get; init; }
        public required JsonVisualTreeNode DocumentTree { get; init; }
    }

    /// <summary>
    /// The five main lists and Unassigned are created up front, so they are always written, even
    /// when empty; the four optional lists stay null and are dropped by WhenWritingNull unless
    /// BuildSections fills them.
    /// </summary>
    private sealed class JsonSections
    {
        public List<JsonRenderNode>? FirstPageFooter { get; set; }
        public List<JsonRenderNode>? PageBackground { get; set; }
        public List<JsonRenderNode>? PageOverlay { get; set; }
        public List<JsonRenderNode>? Watermark { get; set; }
        public List<JsonRenderNode> PageHeader { get; } = [];
        public List<JsonRenderNode> ReportHeader { get; } = [];
        public List<JsonRenderNode> Content { get; } = [];
        public List<JsonRenderNode> ReportFooter { get; } = [];
        public List<JsonRenderNode> PageFooter { get; } = [];
        public List<JsonRenderNode> Unassigned { get; } = [];
    }

    /// <summary>
    /// CurrentRow is the same list instance that BeginTableRow already added to Node.Rows, so cells
    /// written through it land in the table node directly.
    /// </summary>
    private sealed class TableState
    {
        public required JsonRenderNode Node { get; init; }
        public List<JsonTableCell>? CurrentRow { get; set; }
    }

    /// <summary>
    /// Attributes is settable because KeepTogether and Conditional stamp keys onto children after
    /// creation; Children is left null for leaf nodes (PageBreak excepted), so leaves are
    /// serialized without a children array.
    /// </summary>
    private sealed class JsonRenderNode
    {
        public required string Type { get; init; }
        public string? ElementId { get; init; }
        public string? Section { get; init; }
        public ResolvedStyle? Style { get; init; }
        public string? Text { get; init; }
        public ResolvedStyle? HeaderStyle { get; init; }
        public ResolvedStyle? CellStyle { get; init; }
        public Dictionary<string, object?>? Attributes { get; set; }
        public List<JsonParagraphSpan>? Spans { get; init; }
        public List<JsonTableCell>? HeaderCells { get; init; }
        public List<JsonTableCell>? HeaderGroups { get; set; }
        public List<List<JsonTableCell>>? Rows { get; init; }
        public List<JsonRenderNode>? Children { get; set; }
    }

    /// <summary>
    /// Children is required and is always given a list, so every outline node, leaves included, is
    /// written with a children array.
    /// </summary>
    private sealed class JsonVisualTreeNode
    {
        public required string NodeKind { get; init; }
        public required string NodeType { get; init; }
        public string? Label { get; init; }
        public string? ElementId { get; init; }
        public string? Section { get; init; }
        public required List<JsonVisualTreeNode> Children { get; init; }
    }

    private sealed class JsonParagraphSpan
    {
        public string? Text { get; init; }
        public ResolvedStyle? Style { get; init; }
    }

    private sealed class JsonTableColumn
    {
        public string? Key { get; init; }
        public string? Header { get; init; }
        public string? Width { get; init; }
        public string? Align { get; init; }
        public string? HeaderGroup { get; init; }
        public bool? MergeEqual { get; init; }
    }

    /// <summary>
    /// ColSpan is clamped to at least 1 by the writers; RowSpan stays null for ordinary cells, so
    /// it is written only for cells spanning more than one row.
    /// </summary>
    private sealed class JsonTableCell
    {
        public int ColIndex { get; init; }
        public int ColSpan { get; init; }
        public int? RowSpan { get; init; }
        public string? Text { get; init; }
        public ResolvedStyle? Style { get; init; }
    }

    private sealed class JsonMargins
    {
        public JsonMargins(decimal top, decimal right, decimal bottom, decimal left)
        {
            Top = top;
            Right = right;
            Bottom = bottom;
            Left = left;
        }

        public decimal Top { get; }
        public decimal Right { get; }
        public decimal Bottom { get; }
        public decimal Left { get; }
    }

    private sealed class JsonPage
    {
        public JsonPage(string? size, string? orientation, decimal widthMm, decimal heightMm)
        {
            Size = size;
            Orientation = orientation;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public string? Size { get; }
        public string? Orientation { get; }
        public decimal WidthMm { get; }
        public decimal HeightMm { get; }
    }

    /// <summary>
    /// Describes where an image or code value comes from and whether it could be obtained, without
    /// embedding any content; format fields remain null when no format can be derived from the
    /// source.
    /// </summary>
    private sealed class JsonSourcePlaceholder
    {
        public string? Source { get; init; }
        public string? SourceType { get; init; }
        public string? RequestedFormat { get; init; }
        public string? ResolvedFormat { get; init; }
        public string? Availability { get; init; }
        public string? AvailabilityReason { get; init; }
    }

    /// <summary>
    /// Non-null only between BeginTable and EndTable; at most one table can be open at a time.
    /// </summary>
    private TableState? _currentTable;
    /// <summary>
    /// Null when a blank name was given; copied into the Section of every node and scope created
    /// after SetSection.
    /// </summary>
    private string? _currentSection;
    /// <summary>
    /// The bottom entry is the Root node pushed by the constructor; every End method refuses to pop
    /// when it is the only entry.
    /// </summary>
    private readonly Stack<JsonRenderNode> _scopes = new();
    /// <summary>
    /// Records optional sections that were entered, so BuildSections can emit their arrays even
    /// when no root node ended up in them.
    /// </summary>
    private readonly HashSet<string> _optionalSections = new(StringComparer.Ordinal);

    // Rozhraní word-sinku používá vlastní resolver pro obrázky/QR. JSON sink ale režimy a stav
    // vyhodnocuje stejně jako ostatní výstupy, aby i structured JSON nebyl jediný bez resolveru.
    internal RenderResourceContext Resources { get; init; } = new();

    /// <summary>
    /// Seeds the stack with the root container that collects all top-level nodes until
    /// BuildDocument reads it.
    /// </summary>
    public JsonRenderSink()
    {
        _scopes.Push(new JsonRenderNode { Type = "Root", Children = [] });
    }

    /// <summary>
    /// Blank names map to null, so nodes created afterwards count as unassigned; only the four
    /// optional names are remembered.
    /// </summary>
    public void SetSection(string? sectionName)
    {
        _currentSection = string.IsNullOrWhiteSpace(sectionName) ? null : sectionName;
        if (_currentSection is WatermarkSection or PageBackgroundSection or PageOverlaySection or FirstPageFooterSection)
        {
            _ = _optionalSections.Add(_currentSection);
        }
    }

    public string BuildDocument(string? title, MarginsMmNode? margins, PageNode? page = null)
    {
        // A count above one means a Begin call had no matching End; an open table is not part of
        // this stack and is not checked here.
        if (_scopes.Count != 1)
        {
            throw new InvalidOperationException("Některé scopy nebyly uzavřené.");
        }

        var root = _scopes.Peek();
        // The constructor gives the root a Children list, so the fallback only guards a null list.
        var rootNodes = root.Children ?? [];
        var document = new JsonRenderDocument
        {
            Format = "structured-json",
            Version = "1.0",
            Title = title,
            Page = page is null ? null : BuildPage(page),
            MarginsMm = margins is null
                ? null
                : new JsonMargins(margins.Top, margins.Right, margins.Bottom, margins.Left),
            Nodes = rootNodes,
            Sections = BuildSections(rootNodes, _optionalSections),
            DocumentTree = BuildDocumentTree(title, rootNodes)
        };

        // Naming and null-skipping apply to class properties; the attribute dictionaries already
        // use camelCase keys.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };

        return JsonSerializer.Serialize(document, options);
    }

    private static JsonPage BuildPage(PageNode page)
    {
        // Both the declared size/orientation and the resolved millimetre dimensions are written,
        // so consumers do not have to resolve paper sizes themselves.
        var dimensions = page.ResolveDimensionsMm();
        return new JsonPage(
            page.Size,
            page.Orientation,
            dimensions.Width,
            dimensions.Height);
    }

    /// <summary>
    /// Sections are listed in a fixed order, and a section with no root-level nodes is left out;
    /// nested nodes appear beneath their root-level ancestors via MapToVisualNode.
    /// </summary>
    private static JsonVisualTreeNode BuildDocumentTree(string? title, List<JsonRenderNode> rootNodes)
    {
        var root = new JsonVisualTreeNode
        {
            NodeKind = "Document",
            NodeType = "Document",
            Label = string.IsNullOrWhiteSpace(title) ? "Document" : title,
            Children = []
        };

        AppendSectionNode(root.Children, "pageHeader", "PageHeader", rootNodes);
        AppendSectionNode(root.Children, "reportHeader", "ReportHeader", rootNodes);
        AppendSectionNode(root.Children, "content", "Content", rootNodes);
        AppendSectionNode(root.Children, "reportFooter", "ReportFooter", rootNodes);
        AppendSectionNode(root.Children, "pageFooter", "PageFooter", rootNodes);
        AppendSectionNode(root.Children, "firstPageFooter", "FirstPageFooter", rootNodes);
        AppendSectionNode(root.Children, "pageBackground", "PageBackground", rootNodes);
        AppendSectionNode(root.Children, "pageOverlay", "PageOverlay", rootNodes);
        AppendSectionNode(root.Children, "watermark", "Watermark", rootNodes);
        AppendSectionNode(root.Children, null, "Unassigned", rootNodes);

        return root;
    }

    private static void AppendSectionNode(
        List<JsonVisualTreeNode> sectionNodes,
        string? sectionKey,
        string sectionLabel,
        List<JsonRenderNode> rootNodes)
    {
        var nodes = rootNodes.Where(n => string.Equals(n.Section, sectionKey, StringComparison.Ordinal)).ToList();
        // With a null key, the ordinal match above catches only null sections, so it is replaced
        // by a blank test. A node whose section name is none of the nine keys matches no call and
        // is absent from the tree, although BuildSections places it in Unassigned.
        if (sectionKey is null)
        {
            nodes = rootNodes.Where(n => string.IsNullOrWhiteSpace(n.Section)).ToList();
        }

        if (nodes.Count == 0)
        {
            return;
        }

        // The section's NodeType is its key, or "unassigned" for the catch-all group, while Label
        // carries the display name.
        sectionNodes.Add(new JsonVisualTreeNode
        {
            NodeKind = "Section",
            NodeType = sectionKey ?? "unassigned",
            Label = sectionLabel,
            Children = nodes.Select(MapToVisualNode).ToList()
        });
    }

    /// <summary>
    /// Recurses through Children, so the outline mirrors the full scope nesting, including table
    /// nodes, which have no Children and become leaves.
    /// </summary>
    private static JsonVisualTreeNode MapToVisualNode(JsonRenderNode node)
    {
        var label = BuildNodeLabel(node);
        return new JsonVisualTreeNode
        {
            NodeKind = "Node",
            NodeType = node.Type,
            ElementId = node.ElementId,
            Section = node.Section,
            Label = label,
            Children = node.Children?.Select(MapToVisualNode).ToList() ?? []
        };
    }

    private static string BuildNodeLabel(JsonRenderNode node)
    {
        if (node.Type == "Text" && !string.IsNullOrWhiteSpace(node.Text))
        {
            // A 60-character text keeps its first 48 characters plus an ellipsis, giving "Text: "
            // followed by 49 characters; texts of 48 characters or fewer are kept whole.
            var snippet = node.Text.Length <= 48 ? node.Text : node.Text[..48] + "…";
            return $"Text: {snippet}";
        }

        if (node.Type == "Paragraph" && node.Spans is { Count: > 0 })
        {
            return $"Paragraph ({node.Spans.Count} spans)";
        }

        // Counts only body rows; header cells and header groups are not included.
        if (node.Type == "Table" && node.Rows is not null)
        {
            return $"Table ({node.Rows.Count} rows)";
        }

        return node.Type;
    }

    /// <summary>
    /// Only the root's direct children are distributed; content inside containers travels with its
    /// container, whatever section it was created in.
    /// </summary>
    private static JsonSections BuildSections(List<JsonRenderNode> rootNodes, HashSet<string> optionalSections)
    {
        var sections = new JsonSections();
        // Pre-creating the lists makes an entered optional section appear as an empty array rather
        // than being omitted.
        if (optionalSections.Contains(WatermarkSection))
        {
            sections.Watermark = [];
        }
        if (optionalSections.Contains(FirstPageFooterSection))
        {
            sections.FirstPageFooter = [];
        }
        if (optionalSections.Contains(PageBackgroundSection))
        {
            sections.PageBackground = [];
        }
        if (optionalSections.Contains(PageOverlaySection))
        {
            sections.PageOverlay = [];
        }

        foreach (var node in rootNodes)
        {
            switch (node.Section)
            {
                case "pageHeader":
                    sections.PageHeader.Add(node);
                    break;
                case "reportHeader":
                    sections.ReportHeader.Add(node);
                    break;
                case "content":
                    sections.Content.Add(node);
                    break;
                case "reportFooter":
                    sections.ReportFooter.Add(node);
                    break;
                case "pageFooter":
                    sections.PageFooter.Add(node);
                    break;
                case FirstPageFooterSection:
                    (sections.FirstPageFooter ??= []).Add(node);
                    break;
                case PageBackgroundSection:
                    (sections.PageBackground ??= []).Add(node);
                    break;
                case PageOverlaySection:
                    (sections.PageOverlay ??= []).Add(node);
                    break;
                case WatermarkSection:
                    (sections.Watermark ??= []).Add(node);
                    break;
                // Reached for nodes with a null section and for any section name not matched
                // above.
                default:
                    sections.Unassigned.Add(node);
                    break;
            }
        }

        return sections;
    }

    /// <summary>
    /// Container Begin methods push a scope that takes the current section at push time; nodes
    /// added before the matching End become its children, and End calls must mirror Begin calls in
    /// reverse order or EndScope throws.
    /// </summary>
    public void BeginStack(ResolvedStyle style, decimal? gapMm, string? elementId = null)
        => PushScope("Stack", style, elementId, new Dictionary<string, object?>
        {
            ["gapMm"] = gapMm
        });

    public void EndStack() => EndScope("Stack");

    /// <summary>
    /// The column widths list is stored as given under "columns" next to the gap.
    /// </summary>
    public void BeginRow(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns, string? elementId = null)
        => PushScope("Row", style, elementId, new Dictionary<string, object?>
        {
            ["gapMm"] = gapMm,
            ["columns"] = columns
        });

    public void EndRow() => EndScope("Row");

    public void BeginBox(ResolvedStyle style, string? elementId = null)
        => PushScope("Box", style, elementId, null);

    public void EndBox() => EndScope("Box");

    /// <summary>
    /// Position, size, stacking order and opacity are stored as attributes only; this sink does no
    /// layout.
    /// </summary>
    public void BeginAbsolute(
        ResolvedStyle style,
        decimal xMm,
        decimal yMm,
        decimal? widthMm,
        decimal? heightMm,
        int? zIndex,
        decimal? opacity,
        string? elementId = null)
    {
        PushScope("Absolute", style, elementId, new Dictionary<string, object?>
        {
            ["xMm"] = xMm,
            ["yMm"] = yMm,
            ["widthMm"] = widthMm,
            ["heightMm"] = heightMm,
            ["zIndex"] = zIndex,
            ["opacity"] = opacity
        });
    }

    public void EndAbsolute() => EndScope("Absolute");

    /// <summary>
    /// Pushes a plain wrapper scope whose only purpose is to collect children until
    /// EndKeepTogether.
    /// </summary>
    public void BeginKeepTogether()
        => PushScope(KeepTogetherScopeType, new ResolvedStyle(), null);

    public void EndKeepTogether()
    {
        if (_scopes.Count <= 1)
        {
            throw new InvalidOperationException("Chyba scope zásobníku.");
        }

        // The stack check above keeps the root from being popped; a type mismatch means Begin and
        // End calls were interleaved wrongly.
        var keepTogetherNode = _scopes.Pop();

        if (!string.Equals(keepTogetherNode.Type, KeepTogetherScopeType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Neočekávaný scope {keepTogetherNode.Type}, očekáván {KeepTogetherScopeType}.");
        }

        // The wrapper itself is discarded: each direct child is re-added to the new top scope in
        // order with keepTogether set, while grandchildren inside those children get no flag.
        foreach (var child in keepTogetherNode.Children ?? [])
        {
            child.Attributes ??= new Dictionary<string, object?>();
            child.Attributes["keepTogether"] = true;
            AddNode(child);
        }
    }

    /// <summary>
    /// Hidden is stored as true only when the block is invisible; for a visible block it stays
    /// null, so it is not copied onto children.
    /// </summary>
    public void BeginConditional(string? condition, bool visible)
        => PushScope(ConditionalScopeType, new ResolvedStyle(), null, new Dictionary<string, object?>
        {
            ["visibleIf"] = condition,
            ["hidden"] = visible ? null : true
        });

    public void EndConditional()
    {
        if (_scopes.Count <= 1)
        {
            throw new InvalidOperationException("Chyba scope zásobníku.");
        }

        var conditionalNode = _scopes.Pop();

        if (!string.Equals(conditionalNode.Type, ConditionalScopeType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Neočekávaný scope {conditionalNode.Type}, očekáván {ConditionalScopeType}.");
        }

        foreach (var child in conditionalNode.Children ?? [])
        {
            child.Attributes ??= new Dictionary<string, object?>();
            // Null-valued attributes are skipped, so a visible block with condition "x > 0" gives
            // each child only visibleIf, while an invisible one adds hidden = true as well;
            // existing child keys with the same names are overwritten.
            foreach (var attr in conditionalNode.Attributes?.Where(a => a.Value is not null) ?? [])
            {
                child.Attributes[attr.Key] = attr.Value;
            }

            AddNode(child);
        }
    }

    public void Spacer(ResolvedStyle style, decimal? heightMm, decimal? widthMm, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Spacer",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["heightMm"] = heightMm,
                ["widthMm"] = widthMm
            }
        });

    /// <summary>
    /// The only leaf that gets an empty Children list, so it is serialized with an empty children
    /// array.
    /// </summary>
    public void PageBreak(string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "PageBreak",
            ElementId = elementId,
            Section = _currentSection,
            Children = []
        });

    public void PageNumbers(ResolvedStyle style, PageNumbersNode node, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "PageNumbers",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["mode"] = node.Mode,
                ["format"] = node.Format,
                ["separator"] = node.Separator,
                ["section"] = node.Section,
                ["showTotal"] = node.ShowTotal,
                ["prefix"] = node.Prefix,
                ["suffix"] = node.Suffix
            }
        });

    public void Line(ResolvedStyle style, LineNode node, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Line",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["orientation"] = node.Orientation,
                ["thicknessMm"] = node.ThicknessMm,
                ["color"] = node.Color,
                ["lineStyle"] = node.LineStyle
            }
        });

    public void Text(ResolvedStyle style, string text, int? maxLines, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Text",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Text = text,
            Attributes = new Dictionary<string, object?>
            {
                ["maxLines"] = maxLines
            }
        });

    public void HttpLink(ResolvedStyle style, string text, string url, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "HttpLink",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Text = text,
            Attributes = new Dictionary<string, object?>
            {
                ["url"] = url
            }
        });

    /// <summary>
    /// Convenience overload that packs the raw source and size into a ResolvedImage and defers to
    /// the main overload.
    /// </summary>
    public void Image(ResolvedStyle style, string src, decimal? widthMm, decimal? heightMm, string? elementId = null) =>
        Image(style, new ResolvedImage(src, widthMm, heightMm), elementId);

    /// <summary>
    /// The placeholder is computed eagerly through Resources, so building an image node can trigger
    /// resource resolution, a remote download or a local probe.
    /// </summary>
    public void Image(ResolvedStyle style, ResolvedImage image, string? elementId = null)
    {
        var attrs = new Dictionary<string, object?>
        {
            ["widthMm"] = image.WidthMm,
            ["heightMm"] = image.HeightMm,
            ["placeholder"] = BuildImagePlaceholder(image.Src, Resources)
        };
        // Alt is added only when non-blank, so image nodes without alternative text carry no alt
        // key.
        if (!string.IsNullOrWhiteSpace(image.Alt))
        {
            attrs["alt"] = image.Alt;
        }

        AddNode(new JsonRenderNode
        {
            Type = "Image",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = attrs
        });
    }

    /// <summary>
    /// The barcode is not encoded; the placeholder only reports whether a value is present and
    /// which format it maps to.
    /// </summary>
    public void Barcode(
        ResolvedStyle style,
        string value,
        string format,
        bool? showValue,
        decimal? widthMm,
        decimal? heightMm,
        string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Barcode",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["showValue"] = showValue,
                ["widthMm"] = widthMm,
                ["heightMm"] = heightMm,
                ["placeholder"] = BuildCodePlaceholder(value, format, is2D: false)
            }
        });

    public void Code2D(ResolvedStyle style, string value, string format, decimal? sizeMm, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Code2D",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["sizeMm"] = sizeMm,
                ["placeholder"] = BuildCodePlaceholder(value, format, is2D: true)
            }
        });

    /// <summary>
    /// Valid mirrors whether a payload exists; without one there is no code placeholder, and with
    /// one the payload is always described as a two-dimensional QrCode.
    /// </summary>
    public void PaymentQr(ResolvedStyle style, ResolvedPaymentQr qr, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "PaymentQr",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["standard"] = qr.Standard,
                ["payload"] = qr.Payload,
                ["valid"] = qr.Payload is not null,
                ["preview"] = qr.IsPreview,
                ["sizeMm"] = qr.SizeMm,
                ["caption"] = qr.Caption,
                ["placeholder"] = qr.Payload is null ? null : BuildCodePlaceholder(qr.Payload, "QrCode", is2D: true)
            }
        });

    /// <summary>
    /// Emoji symbols store their name under "emoji"; every other symbol type stores name and
    /// variant, and the node type is taken from the symbol itself.
    /// </summary>
    public void Symbol(ResolvedStyle style, ResolvedSymbol symbol, string? elementId = null)
    {
        var attrs = new Dictionary<string, object?>();
        if (symbol.NodeType == "Emoji")
        {
            attrs["emoji"] = symbol.Name;
        }
        else
        {
            attrs["name"] = symbol.Name;
            attrs["variant"] = symbol.Variant;
        }

        attrs["widthMm"] = symbol.WidthMm;
        attrs["heightMm"] = symbol.HeightMm;
        // Only records whether SVG markup was resolved; the markup itself is not written.
        attrs["resolved"] = !string.IsNullOrWhiteSpace(symbol.Svg);

        AddNode(new JsonRenderNode
        {
            Type = symbol.NodeType,
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = attrs
        });
    }

    /// <summary>
    /// A blank variant is written as "Framed", so consumers always receive a variant.
    /// </summary>
    public void Checkbox(ResolvedStyle style, bool isChecked, string? variant, decimal? sizeMm, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Checkbox",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["checked"] = isChecked,
                ["variant"] = string.IsNullOrWhiteSpace(variant) ? "Framed" : variant,
                ["sizeMm"] = sizeMm
            }
        });

    /// <summary>
    /// The legend position is stored only when the legend is visible, otherwise null; series are
    /// reduced to plain dictionaries by BuildChartSeriesAttributes.
    /// </summary>
    public void Chart(
        ResolvedStyle style,
        ResolvedChart chart,
        decimal? widthMm,
        decimal? heightMm,
        string? elementId = null)
    {
        AddNode(new JsonRenderNode
        {
            Type = "Chart",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["chartType"] = chart.ChartType,
                ["title"] = chart.Title,
                ["widthMm"] = widthMm,
                ["heightMm"] = heightMm,
                ["categories"] = chart.Categories,
                // type/axis na serii jen pokud není implicitní (typ grafu / primární osa),
                // aby structured JSON zůstal beze změny pro jednoduché/prázdné grafy
                ["series"] = chart.Series.Select(s => BuildChartSeriesAttributes(chart, s)).ToList(),
                ["stacked"] = chart.Stacked,
                ["legend"] = chart.LegendVisible ? chart.LegendPosition : null
            }
        });
    }

    private static Dictionary<string, object?> BuildChartSeriesAttributes(ResolvedChart chart, ResolvedChartSeries series)
    {
        var attrs = new Dictionary<string, object?>
        {
            ["name"] = series.Name,
            ["color"] = series.Color,
            ["values"] = series.Values
        };

        // Compared case-insensitively: in a "Bar" chart, a series typed "bar" gets no type key,
        // while a series typed "Line" gets type "Line".
        if (series.Type is not null
            && !string.Equals(series.Type, chart.ChartType, StringComparison.OrdinalIgnoreCase))
        {
            attrs["type"] = series.Type;
        }

        if (series.SecondaryAxis)
        {
            attrs["axis"] = "secondary";
        }

        return attrs;
    }

    /// <summary>
    /// Sjednotí placeholder obrázku včetně registr resolveru. Structured JSON nesmí rozlišovat
    /// dostupnost obrázku jinak než PDF/DOCX/HTML.
    /// </summary>
    private static JsonSourcePlaceholder BuildImagePlaceholder(string? src, RenderResourceContext resources)
    {
        // A blank source never reaches the resolver and is reported unavailable with reason
        // empty-source.
        if (string.IsNullOrWhiteSpace(src))
        {
            return new JsonSourcePlaceholder
            {
                Source = src,
                SourceType = "empty",
                Availability = "unavailable",
                AvailabilityReason = "empty-source"
            };
        }

        // Structured JSON jinak četl jen data URI/URL/local file, takže
        // `asset:`/`submodel:` obrázky a non-PNG vstup zůstávaly nedostupné.
        // Nejdřív proto prochází stejný resolver jako PDF/DOCX/HTML, pak doplní legacy data/url/file detail.
        var resolved = resources.TryResolve(src, ResourceKind.Image,
            out _, out _);
        // The shared resolver is asked first. Only a NotHandled outcome falls through to the
        // data/url/file checks below. Any other outcome other than Resolved is reported as
        // "resolver-failed".
        if (resolved != ResolveOutcome.NotHandled)
        {
            var available = resolved == ResolveOutcome.Resolved;
            // On the resolver path, sourceType is "asset" when the source parses as an asset
            // reference and "resolved" otherwise; no format is reported.
            var sourceType = AssetReference.TryParse(src, out _) ? "asset" : "resolved";
            return new JsonSourcePlaceholder
            {
                Source = src,
                SourceType = sourceType,
                Availability = available ? "available" : "unavailable",
                AvailabilityReason = available ? "resolved" : "resolver-failed"
            };
        }

        // Data URIs are handled before the generic URI check, so they never reach the http or file
        // branches.
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // data URI SVG má stejnou extrakci textu jako v HTML/PDF/DOCX (RenderImageSourceHelper),
            // jinak structured JSON prohlašoval embedded SVG za unavailable.
            if (RenderImageSourceHelper.IsSvgSource(src, out var dataUriSvg))
            {
                // An SVG data URI counts as available only when the extracted markup is non-blank.
                var svgAvailable = !string.IsNullOrWhiteSpace(dataUriSvg);
                return new JsonSourcePlaceholder
                {
                    Source = src,
                    SourceType = "data-uri-svg",
                    RequestedFormat = "image/svg+xml",
                    ResolvedFormat = "svg",
                    Availability = svgAvailable ? "available" : "unavailable",
                    AvailabilityReason = svgAvailable ? "decoded-svg" : "invalid-svg"
                };
            }

            // Decoding must succeed and yield at least one byte; both format fields take the MIME
            // type from the header, for example "image/png" for a base64 PNG data URI.
            var decoded = RenderImageSourceHelper.TryDecodeBase64(src, out var bytes) && bytes.Length > 0;
            return new JsonSourcePlaceholder
            {
                Source = src,
                SourceType = "data-uri",
                RequestedFormat = ExtractDataUriMimeType(src),
                ResolvedFormat = ExtractDataUriMimeType(src),
                Availability = decoded ? "available" : "unavailable",
                AvailabilityReason = decoded ? "decoded-base64" : "invalid-data-uri"
            };
        }

        // Absolute URIs with other schemes, and strings that are not absolute URIs, fall through
        // to local file probing.
        if (Uri.TryCreate(src, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                var remoteDenied = resources.RemoteDenied;
                // When remote sources are denied, the short-circuit skips the download entirely,
                // and the reason distinguishes a disabled source from a failed download or empty
                // response.
                var ok = !remoteDenied
                    && resources.TryDownloadImage(src, out var downloadedBytes)
                    && downloadedBytes.Length > 0;
                // The format comes from the URI path, so the query string is ignored: a path
                // ending in "/img/logo.PNG" yields "png", and a path without an extension yields
                // null.
                var remoteExtension = Path.GetExtension(uri.AbsolutePath);
                var remoteFormat = string.IsNullOrWhiteSpace(remoteExtension)
                    ? null
                    : remoteExtension.TrimStart('.').ToLowerInvariant();
                return new JsonSourcePlaceholder
                {
                    Source = src,
                    SourceType = "url",
                    RequestedFormat = remoteFormat,
                    ResolvedFormat = remoteFormat,
                    Availability = ok ? "available" : "unavailable",
                    AvailabilityReason = ok ? "http-ok" : remoteDenied ? "remote-sources-disabled" : "http-unreachable"
                };
            }
        }

        // The disabled outcome is checked first for the reason, so a disabled probe reports
        // local-sources-disabled rather than file-not-found.
        var probe = resources.ProbeLocalImage(src);
        var exists = probe == LocalImageProbe.Exists;
        // For local files the extension is taken from the raw source string and lowercased without
        // its dot.
        var localExtension = Path.GetExtension(src);
        var localFormat = string.IsNullOrWhiteSpace(localExtension)
            ? null
            : localExtension.TrimStart('.').ToLowerInvariant();
        return new JsonSourcePlaceholder
        {
            Source = src,
            SourceType = "file",
            RequestedFormat = localFormat,
            ResolvedFormat = localFormat,
            Availability = exists ? "available" : "unavailable",
            AvailabilityReason = probe == LocalImageProbe.Disabled
                ? "local-sources-disabled"
                : exists ? "file-exists" : "file-not-found"
        };
    }

    /// <summary>
    /// Only a non-blank value decides availability; the requested format is echoed unchanged and
    /// the resolved format is the string form of the mapped barcode type.
    /// </summary>
    private static JsonSourcePlaceholder BuildCodePlaceholder(string? value, string? format, bool is2D)
    {
        var available = !string.IsNullOrWhiteSpace(value);
        var mapped = MapBarcodeFormat(format, is2D).ToString();

        return new JsonSourcePlaceholder
        {
            Source = value,
            SourceType = is2D ? "code2d" : "barcode",
            RequestedFormat = format,
            ResolvedFormat = mapped,
            Availability = available ? "available" : "unavailable",
            AvailabilityReason = available ? "value-present" : "empty-value"
        };
    }

    private static string? ExtractDataUriMimeType(string src)
    {
        // Called only for sources already known to start with "data:". For
        // "data:image/png;base64,AAA" the comma sits at index 21, the header is "image/png;base64"
        // and the result is "image/png"; for "data:,abc" the comma at index 5 yields null.
        var separatorIndex = src.IndexOf(',');
        if (separatorIndex <= "data:".Length)
        {
            return null;
        }

        var header = src[5..separatorIndex];
        var paramsIndex = header.IndexOf(';');
        if (paramsIndex < 0)
        {
            return header;
        }

        return header[..paramsIndex];
    }

    /// <summary>
    /// Spans are copied into new span objects, keeping each span's own text and style alongside the
    /// paragraph style.
    /// </summary>
    public void Paragraph(ResolvedStyle style, IReadOnlyList<ResolvedParagraphSpan> spans, decimal? firstLineIndentationMm, int? maxLines, string? elementId = null)
        => AddNode(new JsonRenderNode
        {
            Type = "Paragraph",
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = new Dictionary<string, object?>
            {
                ["firstLineIndentationMm"] = firstLineIndentationMm,
                ["maxLines"] = maxLines
            },
            Spans = spans.Select(s => new JsonParagraphSpan
            {
                Text = s.Text,
                Style = s.Style
            }).ToList()
        });

    /// <summary>
    /// The table node is built here but attached only in EndTable, so its parent is whichever scope
    /// is on top when the table ends, not when it begins.
    /// </summary>
    public void BeginTable(
        ResolvedStyle tableStyle,
        IReadOnlyList<TableColumnNode> columns,
        ResolvedStyle headerStyle,
        ResolvedStyle cellStyle,
        bool repeatHeaderEveryPage,
        string? elementId = null)
    {
        // Only one table state exists, so starting a second table before EndTable throws.
        if (_currentTable is not null)
        {
            throw new InvalidOperationException("Vnořené tabulky nejsou podporované.");
        }

        var node = new JsonRenderNode
        {
            Type = "Table",
            ElementId = elementId,
            Section = _currentSection,
            Style = tableStyle,
            HeaderStyle = headerStyle,
            CellStyle = cellStyle,
            Attributes = new Dictionary<string, object?>
            {
                ["repeatHeaderEveryPage"] = repeatHeaderEveryPage,
                ["columns"] = columns.Select(c => new JsonTableColumn
                {
                    Key = c.Key,
                    Header = c.Header,
                    Width = c.Width,
                    Align = c.Align,
                    HeaderGroup = c.HeaderGroup,
                    MergeEqual = c.MergeEqual ? true : null
                }).ToList()
            },
            HeaderCells = [],
            Rows = []
        };

        _currentTable = new TableState
        {
            Node = node
        };
    }

    /// <summary>
    /// Header cells always span one column; spanning headers are written through TableHeaderGroup.
    /// </summary>
    public void TableHeaderCell(int colIndex, ResolvedStyle style, string text)
    {
        EnsureTable();
        _currentTable!.Node.HeaderCells!.Add(new JsonTableCell
        {
            ColIndex = colIndex,
            ColSpan = 1,
            Text = text,
            Style = style
        });
    }

    public void TableHeaderGroup(int colIndex, int colSpan, ResolvedStyle style, string text)
    {
        EnsureTable();
        // Header groups are created lazily, so tables without groups serialize without a
        // headerGroups array; a colSpan of 0 or below is stored as 1.
        var node = _currentTable!.Node;
        (node.HeaderGroups ??= []).Add(new JsonTableCell
        {
            ColIndex = colIndex,
            ColSpan = Math.Max(1, colSpan),
            Text = text,
            Style = style
        });
    }

    /// <summary>
    /// The new row is added to Rows immediately, so a row with no cells still appears as an empty
    /// array; starting a row without ending the previous one simply switches to the new list.
    /// </summary>
    public void BeginTableRow()
    {
        EnsureTable();
        _currentTable!.CurrentRow = [];
        _currentTable!.Node.Rows!.Add(_currentTable.CurrentRow);
    }

    public void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan = 1)
        => TableCell(colIndex, style, text, colSpan, rowSpan: 1);

    /// <summary>
    /// A colSpan below 1 is stored as 1, and a rowSpan of 1 or less becomes null, so only real
    /// vertical spans are written.
    /// </summary>
    public void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan, int rowSpan)
    {
        EnsureTable();
        if (_currentTable!.CurrentRow is null)
        {
            throw new InvalidOperationException("TableCell volán bez BeginTableRow.");
        }

        _currentTable.CurrentRow.Add(new JsonTableCell
        {
            ColIndex = colIndex,
            ColSpan = Math.Max(1, colSpan),
            RowSpan = rowSpan > 1 ? rowSpan : null,
            Text = text,
            Style = style
        });
    }

    /// <summary>
    /// Clearing the row makes any TableCell before the next BeginTableRow throw.
    /// </summary>
    public void EndTableRow()
    {
        EnsureTable();
        _currentTable!.CurrentRow = null;
    }

    /// <summary>
    /// Attaches the finished table to the current top scope and frees the table slot, so another
    /// table may begin afterwards.
    /// </summary>
    public void EndTable()
    {
        EnsureTable();

        AddNode(_currentTable!.Node);
        _currentTable = null;
    }

    /// <summary>
    /// The scope's section is captured at push time; children added later keep their own section
    /// values, even when SetSection changed in between.
    /// </summary>
    private void PushScope(
        string type,
        ResolvedStyle style,
        string? elementId = null,
        Dictionary<string, object?>? attributes = null)
        => _scopes.Push(new JsonRenderNode
        {
            Type = type,
            ElementId = elementId,
            Section = _currentSection,
            Style = style,
            Attributes = attributes,
            Children = []
        });

    /// <summary>
    /// Pops and validates the top scope, then attaches it to the new top, so a container appears in
    /// its parent's Children only once it is closed.
    /// </summary>
    private void EndScope(string expectedType)
    {
        if (_scopes.Count <= 1)
        {
            throw new InvalidOperationException("Chyba scope zásobníku.");
        }

        var child = _scopes.Pop();
        if (!string.Equals(child.Type, expectedType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Neočekávaný scope {child.Type}, očekáván {expectedType}.");
        }

        AddNode(child);
    }

    private void AddNode(JsonRenderNode node)
    {
        // Always appends to the innermost open scope, or to the root when no container is open.
        var parent = _scopes.Peek();
        parent.Children ??= [];
        _scopes.Peek().Children!.Add(node);
    }

    /// <summary>
    /// Guards every table call so that cell or row calls outside BeginTable/EndTable fail with an
    /// exception instead of a null dereference.
    /// </summary>
    private void EnsureTable()
    {
        if (_currentTable is null)
        {
            throw new InvalidOperationException("Tabulka není inicializovaná.");
        }
    }
}

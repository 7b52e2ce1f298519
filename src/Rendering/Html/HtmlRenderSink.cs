/*
 * Turns a stream of Begin/End and leaf calls into one HTML string. Each container call pushes a
 * Scope onto a stack, and each leaf call appends an XElement to the scope on top. The matching End
 * call pops that scope, checks its kind, converts it to a div and adds it to the new top. Tables
 * are collected in a single TableState between BeginTable and EndTable and then emitted as one
 * table element. BuildStyle and its helpers translate a ResolvedStyle into inline CSS, mapping
 * alignment onto flexbox, solid borders onto box-shadow and quarter rotations onto writing-mode.
 * BuildDocument runs last, once only the root scope is open, and wraps the collected nodes in a
 * complete page.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using NetReporter.Template.Ast;
using NetReporter.Rendering.Resources;
using NetReporter.Runtime;
using NetReporter.Rendering.Fonts;
using NetReporter.Runtime.Abstractions;
using NetReporter.Styles;

namespace NetReporter.Rendering.Html;

internal sealed class HtmlRenderSink : RenderSinkBase, IRenderSink
{
    /// <summary>
    /// Open containers, innermost on top. The constructor seeds a Root scope, every leaf element
    /// lands in whichever scope is on top, and BuildDocument refuses to run unless only that root
    /// is left.
    /// </summary>
    private readonly Stack<Scope> _scopes = new();
    /// <summary>
    /// Each entry remembers a scope and how many children it had when the conditional began, so
    /// EndConditional can tag exactly the nodes added since then. Entries pair up in last-in,
    /// first-out order.
    /// </summary>
    private readonly Stack<ConditionalMark> _conditionals = new();
    /// <summary>
    /// When set, elements with an id get a data-nr-type attribute, paragraph spans get their index,
    /// and the document gets the debug page variables, stylesheet and script.
    /// </summary>
    private readonly bool _debugMode;
    /// <summary>
    /// Non-null only between BeginTable and EndTable. Every table call checks it through
    /// EnsureTable, and a second BeginTable while it is set throws, so tables cannot nest.
    /// </summary>
    private TableState? _currentTable;
    /// <summary>
    /// Filled from PdfFontFamilies on the first BuildFontFamily call and reused for the rest of the
    /// sink's life, so every font list is filtered against the same snapshot.
    /// </summary>
    private Func<string, bool>? _pdfFontAvailable;

    /// <summary>
    /// Used by ImageCore to resolve image sources for HTML and to decide whether an unresolved
    /// source may appear in an img src. The default context allows named fonts and HTML image
    /// assets.
    /// </summary>
    internal RenderResourceContext Resources { get; init; }
        = new RenderResourceContext(null, allowQuestPdfNamedFonts: true, allowHtmlImageAssets: true);

    internal IReadOnlyList<HtmlFontFace> FontFaces { get; init; } = [];

    /// <summary>Strop pro data URI obrázků v HTML výstupu (brání inflaci dokumentu).</summary>
    internal const int MaxInlineAssetBytes = 2 * 1024 * 1024;

    /// <summary>Sloupcové rozvržení vnitřního obalu obsahu kontejneru.</summary>
    private const string ContentColumnCss = "display:flex;flex-direction:column;";

    /// <summary>
    /// Appended after all other declarations on Text, paragraph spans and table cells whose text is
    /// a binding expression. Because the later color declaration wins, it overrides any style
    /// colour.
    /// </summary>
    private const string BindingHighlightColor = "#cc0000";

    /// <summary>Převod milimetrů na body (1 mm = 72 / 25,4 pt).</summary>
    private const decimal MmToPt = 2.83465m;

    /// <summary>
    /// Tags that HTML allows to stay self-closing. BuildDocument gives every other empty element an
    /// empty text value, so it serializes as an open and close pair, because an HTML parser does
    /// not close a div written as "&lt;div/&gt;".
    /// </summary>
    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr",
    };

    /// <summary>
    /// Loaded from embedded resources on first use and shared by all instances. Only debug-mode
    /// documents touch it.
    /// </summary>
    private static readonly Lazy<string> DebugCss =
        new(() => EmbeddedResourceHelper.LoadTextResource("NetReporter.html-debug.css"));

    private static readonly Lazy<string> DebugScript =
        new(() => EmbeddedResourceHelper.LoadTextResource("NetReporter.html-debug.js"));

    public HtmlRenderSink(bool debugMode = false)
    {
        // Only the root scope is pushed here. All other scopes come and go through the Begin and
        // End calls.
        _debugMode = debugMode;
        _scopes.Push(Scope.Root());
    }

    public string BuildDocument(
        string title,
        MarginsMmNode? margins,
        PageDimensionsMm? pageSize = null)
    {
        // A count other than one means some Begin call had no matching End. The root is the only
        // scope whose children become the body.
        if (_scopes.Count != 1)
        {
            throw new InvalidOperationException("Některé scopy nebyly uzavřené.");
        }

        var head = new XElement("head",
            new XElement("meta", new XAttribute("charset", "utf-8")),
            new XElement("title", string.IsNullOrWhiteSpace(title) ? "Report" : title),
            new XElement("style", new XCData(GetBaseCss())));

        if (FontFaces.Count > 0)
        {
            head.Add(new XElement("style", new XCData(BuildFontFaceCss(FontFaces))));
        }

        // Print page rules and the page CSS variables are written only when a page size is known.
        // Margins alone affect just the inline body margin.
        if (pageSize is { } size)
        {
            head.Add(new XElement("style",
                new XCData(BuildPrintPageCss(size, margins))));
        }

        if (_debugMode)
        {
            // The debug variables come first so the debug stylesheet can read them. They are an
            // empty string when pageSize is null.
            head.Add(new XElement("style",
                new XCData(BuildDebugPageVariables(pageSize, margins) + DebugCss.Value)));
            head.Add(new XElement("script", new XCData(DebugScript.Value)));
        }

        var body = new XElement("body");
        // Inline body margin. The print rule added by BuildPrintPageCss resets it with !important,
        // so on paper the @page margin is not applied a second time.
        var bodyStyle = BuildMarginsStyle(margins);
        if (!string.IsNullOrWhiteSpace(bodyStyle))
        {
            body.SetAttributeValue("style", bodyStyle);
        }

        // The root scope's children are added directly to body. There is no wrapper div for the
        // root.
        foreach (var node in _scopes.Peek().Children)
        {
            body.Add(node);
        }

        var doc = new XDocument(
            new XDocumentType("html", null, null, null),
            new XElement("html", head, body));

        // The matches are collected into a list before any element is changed, so the tree is not
        // modified while Descendants is still enumerating it. Setting Value to empty clears
        // IsEmpty, and the element then serializes with an explicit end tag.
        foreach (var element in doc.Descendants().Where(e => e.IsEmpty && !VoidElements.Contains(e.Name.LocalName)).ToList())
        {
            element.Value = string.Empty;
        }

        // DisableFormatting adds no indentation whitespace. This matters because the base CSS sets
        // body white-space to pre-wrap, which would render added whitespace as visible space.
        var html = doc.ToString(SaveOptions.DisableFormatting);
        // Normalises the doctype text written by XDocument to the plain "<!DOCTYPE html>" form.
        html = html.Replace("<!DOCTYPE html >", "<!DOCTYPE html>");
        // CDATA is needed only to keep CSS text intact while it sits in the XML tree. The wrappers
        // are stripped so browsers see raw CSS. Script blocks exist only in debug mode, so only
        // then are they unwrapped.
        html = html.Replace("<style><![CDATA[", "<style>").Replace("]]></style>", "</style>");
        if (_debugMode)
        {
            html = html.Replace("<script><![CDATA[", "<script>").Replace("]]></script>", "</script>");
        }

        return html;
    }

    public void BeginStack(ResolvedStyle style, decimal? gapMm, string? elementId = null)
    {
        // Without content alignment, the gap sits on the outer div together with the block style.
        // With alignment, the outer div gets the flex alignment and the children move into an
        // inner column div that carries the gap. For example, Align right makes the inner div
        // shrink to its content and sit at the right edge while the gap still separates the
        // children inside it.
        var align = BuildContentAlign(style);
        PushScope(align == null
            ? Scope.Stack(CombineStyles(BuildGapStyle(gapMm),
                BuildStyle(style, StyleTarget.Block)), elementId)
            : Scope.Stack(CombineStyles(BuildStyle(style, StyleTarget.Block), align),
                elementId,
                CombineStyles(ContentColumnCss, BuildGapStyle(gapMm))), style);
    }

    // Otočený kontejner (o čtvrtinu) = svislý tok potomků; příznak čte ImageQuarterTurn.
    private void PushScope(Scope scope, ResolvedStyle style)
    {
        // Only Stack, Row, Box and Absolute go through here. KeepTogether, watermark and page
        // layers are pushed directly, so their Vertical flag stays false and never triggers image
        // rotation.
        scope.Vertical = RotationHelper.IsVertical(style.RotateDeg);
        _scopes.Push(scope);
    }

    public void EndStack()
    {
        // Throws if the top scope is not a Stack, which catches an End call that does not match
        // its Begin.
        var scope = PopExpected(ScopeKind.Stack);
        AddToParent(MarkNode(scope.ToElement(), "Stack"));
    }

    public void BeginRow(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns, string? elementId = null)
    {
        // With a single argument, CombineStyles only guarantees a trailing semicolon. Gap and
        // column weights are not folded into the CSS here; RowScope.ToElement applies them when it
        // wraps each child in a weighted column.
        var cssStyle = CombineStyles(BuildStyle(style, StyleTarget.Block));
        PushScope(Scope.Row(cssStyle, gapMm, columns, elementId), style);
    }

    public void EndRow()
    {
        var scope = PopExpected(ScopeKind.Row);
        AddToParent(MarkNode(scope.ToElement(), "Row"));
    }

    public void BeginBox(ResolvedStyle style, string? elementId = null)
    {
        // Same split as BeginStack, but there is no gap. The inner column div appears only when
        // Align or AlignVertical asks for content alignment.
        var align = BuildContentAlign(style);
        PushScope(align == null
            ? Scope.Box(BuildStyle(style, StyleTarget.Block), elementId)
            : Scope.Box(CombineStyles(BuildStyle(style, StyleTarget.Block), align),
                elementId, ContentColumnCss), style);
    }

    public void EndBox()
    {
        var scope = PopExpected(ScopeKind.Box);
        AddToParent(MarkNode(scope.ToElement(), "Box"));
    }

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
        // The positional declarations come first and the block style is appended after them.
        // Same-named properties from the style therefore win. For example, an opacity argument of
        // 0.5 with a style opacity of 0.8 ends as 0.8, and a SelfAlign adds width:fit-content
        // after any width argument.
        var sb = new StringBuilder();
        sb.Append($"left:{xMm.ToString(CultureInfo.InvariantCulture)}mm;");
        sb.Append($"top:{yMm.ToString(CultureInfo.InvariantCulture)}mm;");
        if (widthMm.HasValue)
        {
            sb.Append($"width:{widthMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (heightMm.HasValue)
        {
            sb.Append($"height:{heightMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (zIndex.HasValue)
        {
            sb.Append($"z-index:{zIndex.Value};");
        }

        if (opacity.HasValue)
        {
            sb.Append($"opacity:{opacity.Value.ToString(CultureInfo.InvariantCulture)};");
        }

        sb.Append(BuildStyle(style, StyleTarget.Block));
        var align = BuildContentAlign(style);
        if (align != null)
        {
            // The content alignment goes on the outer absolute div, while the inner column wrapper
            // receives only the column layout.
            sb.Append(align);
        }

        PushScope(Scope.Absolute(sb.ToString(), elementId,
            align == null ? null : ContentColumnCss), style);
    }

    public void EndAbsolute()
    {
        var scope = PopExpected(ScopeKind.Absolute);
        AddToParent(MarkNode(scope.ToElement(), "Absolute"));
    }

    public void Spacer(ResolvedStyle style, decimal? heightMm, decimal? widthMm, string? elementId = null)
    {
        // Height and width are appended after the block style, so they override any size that
        // style produced.
        var sb = new StringBuilder(BuildStyle(style, StyleTarget.Block));
        if (heightMm.HasValue)
        {
            sb.Append($"height:{heightMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (widthMm.HasValue)
        {
            sb.Append($"width:{widthMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        // An empty string content keeps the div from serializing as self-closing. The style
        // attribute is written only if something was appended.
        var el = new XElement("div", string.Empty);
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            el.SetAttributeValue("id", elementId);
        }

        if (sb.Length > 0)
        {
            el.SetAttributeValue("style", sb.ToString());
        }

        AddToParent(MarkNode(el, "Spacer"));
    }

    public void PageBreak(string? elementId = null)
    {
        var el = new XElement("div");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            el.SetAttributeValue("id", elementId);
        }

        // The nr-page-break class in the base CSS carries page-break-after:always. The div itself
        // is empty.
        el.SetAttributeValue("class", "nr-page-break");
        AddToParent(MarkNode(el, "PageBreak"));
    }

    public void BeginKeepTogether()
    {
        // Pushed without PushScope, so it never marks the subtree as vertical.
        _scopes.Push(Scope.KeepTogether());
    }

    public void EndKeepTogether()
    {
        var scope = PopExpected(ScopeKind.KeepTogether);
        // A group that received no children adds nothing at all, so an empty keep-together block
        // leaves no div behind.
        if (scope.Children.Count == 0)
        {
            return;
        }

        AddToParent(scope.ToElement());
    }

    /// <summary>
    /// Otevře watermark vrstvu: na první stránce (<c>firstPageOnly</c>) absolutně přes
    /// tělo stránky, jinak fixed přes viewport. Pod obsahem (<c>behind</c>) nebo přes obsah.
    /// </summary>
    internal void BeginWatermarkLayer(
        string align,
        string alignVertical,
        bool firstPageOnly = false,
        bool behind = false)
    {
        // Maps normalised alignment words to flex positions. Anything that is not left, top, right
        // or bottom centres the content.
        static string Flex(string value) => value switch
        {
            "left" or "top" => "flex-start",
            "right" or "bottom" => "flex-end",
            _ => "center",
        };

        // Blank alignment values default to centre on both axes.
        var h = string.IsNullOrWhiteSpace(align)
            ? "center" : NormalizeHorizontalAlignValue(align);
        var v = string.IsNullOrWhiteSpace(alignVertical)
            ? "center" : NormalizeVerticalAlignValue(alignVertical);
        // The first-page variant spans one page height from the top of the body, with height taken
        // from --nr-page-h when BuildPrintPageCss set it and 100vh otherwise. The other variant is
        // fixed to the viewport.
        var position = firstPageOnly
            ? "position:absolute;top:0;left:0;width:100%;height:var(--nr-page-h,100vh);"
            : "position:fixed;inset:0;";
        // The front value sits one step above the overlay layer's z-index, so a front watermark
        // covers overlay content. The value -1 puts it behind normal flow.
        var z = behind ? "-1" : "2147483000";

        _scopes.Push(Scope.Watermark(
            $"{position}display:flex;justify-content:{Flex(h)};align-items:{Flex(v)};" +
            $"pointer-events:none;z-index:{z};overflow:hidden;"));
    }

    /// <summary>Otevře page-scoped vrstvu (pozadí, překryv nebo patička první stránky).</summary>
    internal void BeginPageLayer(PageLayerKind kind)
    {
        // The background layer at z-index -2 lies below a behind watermark at -1. Overlay sits
        // just under a front watermark. Any other kind becomes the first-page footer, which has no
        // inline style and is positioned entirely by the .nr-first-page-footer rule in the base
        // CSS.
        Scope scope = kind switch
        {
            PageLayerKind.Background => Scope.PageLayer("nr-page-background",
                "position:fixed;inset:0;pointer-events:none;z-index:-2;overflow:hidden;"),
            PageLayerKind.Overlay => Scope.PageLayer("nr-page-overlay",
                "position:fixed;inset:0;pointer-events:none;z-index:2147482999;overflow:hidden;"),
            _ => Scope.PageLayer("nr-first-page-footer", string.Empty),
        };

        _scopes.Push(scope);
    }

    /// <summary>Zavře page-scoped layer otevřený <see cref="BeginPageLayer"/>.</summary>
    internal void EndPageLayer()
    {
        // Throws unless the top scope is a page layer. An empty layer is dropped so no blank fixed
        // div is emitted.
        var scope = PopExpected(ScopeKind.PageLayer);
        if (scope.Children.Count > 0)
        {
            AddToParent(scope.ToElement());
        }
    }

    internal void EndWatermarkLayer()
    {
        // Same rule as page layers: the watermark must be on top, and a watermark with no children
        // leaves no element.
        var scope = PopExpected(ScopeKind.Watermark);
        if (scope.Children.Count > 0)
        {
            AddToParent(scope.ToElement());
        }
    }

    // Metadata visibleIf pro browserový filtr
    public void BeginConditional(string condition, bool visible)
    {
        // Only the scope currently on top is remembered. Content emitted inside nested containers
        // reaches that scope later as the single container element, so the marking applies to the
        // container.
        var scope = _scopes.Peek();
        _conditionals.Push(new ConditionalMark(scope, scope.Children.Count, condition, visible));
    }

    public void EndConditional()
    {
        // Stack.Pop throws InvalidOperationException if there is no open conditional. Only nodes
        // appended after the recorded count are tagged. For example, a scope with 3 children at
        // Begin and 5 at End tags the fourth and fifth, and text nodes among them are skipped by
        // OfType.
        var mark = _conditionals.Pop();
        var added = mark.Scope.Children.Skip(mark.ChildCount).OfType<XElement>();
        foreach (var element in added)
        {
            // Any existing class is kept in front, so container classes such as nr-stack survive.
            // nr-hidden is added only when the condition evaluated to false.
            var classes = new List<string>();
            var existing = element.Attribute("class")?.Value;
            if (!string.IsNullOrEmpty(existing))
            {
                classes.Add(existing);
            }

            classes.Add("nr-conditional");
            if (!mark.Visible)
            {
                classes.Add("nr-hidden");
            }

            element.SetAttributeValue("class", string.Join(' ', classes));
            element.SetAttributeValue("data-nr-visible-if", mark.Condition);
            element.SetAttributeValue(
                "title", $"visibleIf: {mark.Condition} → {(mark.Visible ? "zobrazí se" : "skryje se")}");
        }
    }

    public void PageNumbers(ResolvedStyle style, PageNumbersNode node, string? elementId = null)
    {
        // The label text is built here, once, by BuildPageNumberText and written as static text
        // inside the div.
        var css = BuildStyle(style, StyleTarget.Text);
        var value = BuildPageNumberText(node);
        var div = new XElement("div", new XText(value ?? string.Empty));
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            div.SetAttributeValue("id", elementId);
        }

        if (!string.IsNullOrWhiteSpace(css))
        {
            div.SetAttributeValue("style", css);
        }

        AddToParent(MarkNode(div, "PageNumbers"));
    }

    public void Line(ResolvedStyle style, LineNode node, string? elementId = null)
    {
        var sb = new StringBuilder(BuildStyle(style, StyleTarget.Block));
        // Without an explicit thickness the line is 1pt.
        var thickness = node.ThicknessMm.HasValue
            ? node.ThicknessMm.Value.ToString(CultureInfo.InvariantCulture) + "mm"
            : "1pt";
        // Colour precedence is the node colour, then the style colour, then black when neither
        // normalises to a value.
        var color = CssColor.Normalize(!string.IsNullOrWhiteSpace(node.Color) ? node.Color : style.Color) ?? "#000";
        // A missing orientation counts as horizontal. Any value other than "Vertical", compared
        // trimmed and case-insensitively, is also horizontal.
        var vertical = (node.Orientation ?? "Horizontal").Trim()
            .Equals("Vertical", StringComparison.OrdinalIgnoreCase);
        var lineStyle = CssLineStyle(node.LineStyle);
        if (lineStyle == "solid")
        {
            // Plná linka = vyplněný pruh dané tloušťky.
            sb.Append(vertical ? $"width:{thickness};align-self:stretch;" : $"height:{thickness};")
              .Append($"background-color:{color};");
        }
        else
        {
            // Přerušované / tečkované / dvojité linky kreslí border.
            sb.Append(vertical ? "width:0;align-self:stretch;" : "height:0;")
              .Append($"border-{(vertical ? "left" : "bottom")}:{thickness} {lineStyle} {color};");
        }

        var el = new XElement("div", string.Empty);
        el.SetAttributeValue("class", "nr-line");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            el.SetAttributeValue("id", elementId);
        }

        el.SetAttributeValue("style", sb.ToString());
        AddToParent(MarkNode(el, "Line"));
    }

    public void Text(ResolvedStyle style, string text, int? maxLines, string? elementId = null)
    {
        // The clamp declarations follow the text style, so with maxLines their display:-webkit-box
        // replaces any flex display added for vertical alignment.
        var css = CombineStyles(BuildStyle(style, StyleTarget.Text), BuildClampStyle(maxLines));
        if (IsBindingExpression(text))
        {
            css = CombineStyles(css, $"color:{BindingHighlightColor};");
        }

        var div = new XElement("div", new XText(text ?? string.Empty));
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            div.SetAttributeValue("id", elementId);
        }

        if (!string.IsNullOrWhiteSpace(css))
        {
            div.SetAttributeValue("style", css);
        }

        AddToParent(MarkNode(div, "Text"));
    }

    public void HttpLink(ResolvedStyle style, string text, string? url, string? elementId = null)
    {
        // display:block is prepended when self alignment is set, because auto margins have no
        // effect on an inline anchor.
        var css = BuildSelfAlignDisplay(style) + BuildStyle(style, StyleTarget.Text);
        var a = new XElement("a", new XText(text ?? string.Empty));
        // A blank URL or a script-like scheme yields an anchor with its text and styling but no
        // href, so it does not navigate.
        if (!string.IsNullOrWhiteSpace(url) && !IsScriptUrl(url))
        {
            a.SetAttributeValue("href", url);
        }

        if (!string.IsNullOrWhiteSpace(elementId))
        {
            a.SetAttributeValue("id", elementId);
        }

        if (!string.IsNullOrWhiteSpace(css))
        {
            a.SetAttributeValue("style", css);
        }

        AddToParent(MarkNode(a, "HttpLink"));
    }

    // Schémata, která prohlížeč při kliknutí vykoná jako skript nebo dokument.
    private static bool IsScriptUrl(string url)
    {
        // Whitespace and control characters are removed first. A value such as "java script:x" or
        // one with an embedded tab therefore compacts to "javascript:x" and is still caught.
        var compact = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        var colon = compact.IndexOf(':');
        // No colon, or a colon as the first character, means there is no scheme to check.
        if (colon <= 0)
        {
            return false;
        }

        var separator = compact.IndexOfAny(['/', '?', '#']);
        // A slash, question mark or hash before the first colon means the colon belongs to a path,
        // query or fragment. For example, "docs/a:b" is relative and allowed.
        if (separator >= 0 && separator < colon)
        {
            return false;
        }

        var scheme = compact[..colon];
        // The scheme comparison ignores case, so "JavaScript:" and "DATA:" are both rejected.
        return scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("data", StringComparison.OrdinalIgnoreCase);
    }

    public void Image(ResolvedStyle style, string? src, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        // An image without alt text. All other image handling is shared with the ResolvedImage
        // overload.
        ImageCore(style, src, widthMm, heightMm, elementId, "Image");
    }

    public void Image(ResolvedStyle style, ResolvedImage image, string? elementId = null)
    {
        // Alt text do <img alt> (přístupnost).
        ImageCore(style, image.Src, image.WidthMm, image.HeightMm, elementId, "Image", image.Alt);
    }

    // Sdílené jádro <img> (Image, Barcode, Code2D, Symbol) – rozměry, data URI,
    // fallbacky a otočení o čtvrtinu.
    private void ImageCore(
        ResolvedStyle style,
        string? src,
        decimal? widthMm,
        decimal? heightMm,
        string? elementId,
        string nodeType,
        string? alt = null)
    {
        // The turn is computed before RotateDeg is cleared below, because the calculation reads
        // the original angle.
        var quarterTurn = ImageQuarterTurn(style);
        // Svislá rotace se u obrázku řeší přes RotateQuarter, ne přes writing-mode.
        if (RotationHelper.IsVertical(style.RotateDeg))
        {
            // Clearing the angle keeps BuildStyle from emitting writing-mode or transform for the
            // image, so the rotation is applied only once, through RotateQuarter.
            style = style with { RotateDeg = null };
        }

        // U Image se ImageAlign použije, když Align chybí nebo je Justify.
        var effectiveAlign = nodeType == "Image"
            && (string.IsNullOrWhiteSpace(style.Align) || IsJustify(style.Align))
            ? style.ImageAlign
            : style.Align;
        // Leaf alignment uses auto margins on a block-level img. It yields nothing when SelfAlign
        // already handles the placement.
        var leafAlign = BuildLeafAlign(style, effectiveAlign);
        var sb = new StringBuilder(BuildStyle(style, StyleTarget.Block))
            .Append(BuildSelfAlignDisplay(style))
            .Append(leafAlign);
        // A barcode, 2D code or symbol given only a height, with no alignment of its own, would
        // otherwise be stretched across a stack by the .nr-stack rule align-items:stretch.
        // flex-start keeps it at its natural width.
        if (nodeType != "Image" && !widthMm.HasValue && heightMm.HasValue
            && leafAlign.Length == 0 && string.IsNullOrWhiteSpace(style.SelfAlign))
        {
            sb.Append("align-self:flex-start;");
        }

        // This snapshot excludes width, height and object-fit. RotateQuarter uses it for the
        // wrapper box, which needs the alignment but swaps the dimensions itself.
        var cssStyle = sb.ToString();
        if (widthMm.HasValue)
        {
            sb.Append($"width:{widthMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (heightMm.HasValue)
        {
            sb.Append($"height:{heightMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (!string.IsNullOrWhiteSpace(style.ImageFit))
        {
            // The fit value is lowercased and otherwise passed through as the CSS object-fit
            // value.
            sb.Append($"object-fit:{style.ImageFit.ToLowerInvariant()};");
        }

        // A missing source still produces a placeholder with the same sizing, so the layout keeps
        // its space.
        if (string.IsNullOrWhiteSpace(src))
        {
            RenderFallbackImage(sb.ToString(), elementId, nodeType);
            return;
        }

        try
        {
            // Resolution is capped at MaxInlineAssetBytes, which is 2 MiB. On success src is
            // replaced with the resolved value, and that value skips the AllowsHtmlImageSource
            // check below.
            var outcome = Resources.TryResolveForHtml(src, MaxInlineAssetBytes, out var resolved);
            if (outcome == ResolveOutcome.Resolved)
            {
                src = resolved;
            }

            var preResolved = outcome == ResolveOutcome.Resolved;
            // A failed resolution, a source rejected by ValidateImageSource, or an unresolved
            // source that the context does not allow all fall back to the placeholder.
            if (outcome == ResolveOutcome.Failed || !RenderImageSourceHelper.ValidateImageSource(src)
                || (!preResolved && !Resources.AllowsHtmlImageSource(src)))
            {
                // Politika HTML: žádný <img src> mimo bezpečná data URI.
                RenderFallbackImage(sb.ToString(), elementId, nodeType);
                return;
            }

            var img = new XElement("img");
            img.SetAttributeValue("src", src);
            if (!string.IsNullOrWhiteSpace(alt))
            {
                img.SetAttributeValue("alt", alt);
            }

            if (!string.IsNullOrWhiteSpace(elementId))
            {
                img.SetAttributeValue("id", elementId);
            }

            img.SetAttributeValue("style", sb.ToString());

            // If the browser cannot load the source, the image swaps itself to the placeholder
            // SVG. onerror is cleared first so a failing placeholder cannot trigger the handler
            // again.
            var fallbackSvg = SvgToBase64DataUri(GetFallbackImageSvg());
            img.SetAttributeValue("onerror",
                "this.onerror=null;this.src='" + fallbackSvg + "';");

            // Rotation wraps the finished img, and MarkNode then applies to whichever element is
            // outermost.
            XElement node = quarterTurn is { } turn
                ? RotateQuarter(img, cssStyle, widthMm, heightMm, style.ImageFit, turn)
                : img;
            AddToParent(MarkNode(node, nodeType));
        }
        catch
        {
            // Any exception while resolving or building the element ends in the placeholder rather
            // than a missing node.
            RenderFallbackImage(sb.ToString(), elementId, nodeType);
        }
    }

    // Explicitní rotace o čtvrtinu otáčí obrázek; uvnitř svisle tečoucího kontejneru
    // se obrázek otáčí o 90°.
    private int? ImageQuarterTurn(ResolvedStyle style)
    {
        if (style.RotateDeg is { } deg && RotationHelper.IsVertical(deg))
        {
            // A single quarter turn maps to 90 degrees. Any other vertical angle maps to -90.
            return RotationHelper.QuarterTurns(deg) == 1 ? 90 : -90;
        }

        // Any open vertical scope counts, not just the innermost one. An image nested several
        // containers deep inside a rotated stack is therefore still turned by 90 degrees.
        return _scopes.Any(s => s.Vertical) ? 90 : null;
    }

    // Otočený obrázek se obalí kontejnerem s prohozenými rozměry (šířka ⇄ výška);
    // bez obou rozměrů nese rotaci jen samotný obrázek.
    private static XElement RotateQuarter(
        XElement img,
        string boxCss,
        decimal? widthMm,
        decimal? heightMm,
        string? imageFit,
        int turnDeg)
    {
        // Without both dimensions the swapped box cannot be computed. The transform is appended to
        // the image's existing style and the image rotates in place.
        if (widthMm is not { } w || heightMm is not { } h)
        {
            img.SetAttributeValue("style",
                $"{img.Attribute("style")?.Value}transform:rotate({turnDeg}deg);");
            return img;
        }

        var wInvariant = w.ToString(CultureInfo.InvariantCulture);
        var hInvariant = h.ToString(CultureInfo.InvariantCulture);
        var fit = string.IsNullOrWhiteSpace(imageFit) ? string.Empty :
            $"object-fit:{imageFit.ToLowerInvariant()};";

        // The image keeps its own size and is centred on the wrapper before rotating. For example,
        // a 40 x 20 mm image turned 90 degrees sits in a 20 mm wide, 40 mm tall wrapper that it
        // fills exactly after rotation.
        img.SetAttributeValue("style",
            $"position:absolute;left:50%;top:50%;" +
            $"width:{wInvariant}mm;height:{hInvariant}mm;" +
            $"transform:translate(-50%,-50%) rotate({turnDeg}deg);{fit}");
        var container = new XElement("div",
            new XAttribute("style",
                $"{boxCss}position:relative;flex:none;" +
                $"width:{hInvariant}mm;height:{wInvariant}mm;"),
            img);

        // The id moves to the wrapper, so a lookup by id and the debug type marker both target the
        // outer element.
        var id = img.Attribute("id");
        if (id != null)
        {
            container.SetAttributeValue("id", id.Value);
            id.Remove();
        }

        return container;
    }

    private void RenderFallbackImage(string cssStyle, string? elementId, string nodeType)
    {
        try
        {
            // The placeholder always carries a fixed alt text and keeps the caller's sizing style.
            var fallbackDataUri = SvgToBase64DataUri(GetFallbackImageSvg());
            var img = new XElement("img");
            img.SetAttributeValue("src", fallbackDataUri);
            img.SetAttributeValue("alt", "Obrázek nenalezen");
            if (!string.IsNullOrWhiteSpace(elementId))
            {
                img.SetAttributeValue("id", elementId);
            }

            if (!string.IsNullOrWhiteSpace(cssStyle))
            {
                img.SetAttributeValue("style", cssStyle);
            }

            AddToParent(MarkNode(img, nodeType));
        }
        catch
        {
            // Pokud by selhal i SVG placeholder, ponechá se prostor v daných rozměrech prázdný.
            var div = new XElement("div", new XAttribute("style", cssStyle), new XText("\u200B"));
            // The zero-width space keeps the div from being empty, and the id still follows the
            // element.
            if (!string.IsNullOrWhiteSpace(elementId))
            {
                div.SetAttributeValue("id", elementId);
            }

            AddToParent(MarkNode(div, nodeType));
        }
    }

    // <img> s SVG čárovým kódem přes data URI (HTML nemá nativní Barcode).
    public void Barcode(
        ResolvedStyle style,
        string value,
        string format,
        bool? showValue,
        decimal? widthMm,
        decimal? heightMm,
        string? elementId = null)
    {
        // A null value is rendered as an empty string. When the SVG step yields no data URI,
        // nothing is emitted, not even a placeholder.
        var dataUri = RenderBarcodeDataUri(value ?? string.Empty, format, showValue, widthMm, heightMm);

        if (string.IsNullOrWhiteSpace(dataUri))
        {
            return;
        }

        // The data URI goes through the same resolve and validate path as ordinary images. It is
        // passed as nodeType "Barcode", so ImageAlign is ignored and the height-only alignment
        // rule can apply.
        ImageCore(style, dataUri, widthMm, heightMm, elementId, "Barcode");
    }

    // Dvourozměrný kód → <img> data URI.
    public void Code2D(ResolvedStyle style, string value, string format, decimal? sizeMm, string? elementId = null)
    {
        // A 2D code is square: sizeMm is used for both width and height below.
        var dataUri = RenderCode2DDataUri(value ?? string.Empty, format);

        if (string.IsNullOrWhiteSpace(dataUri))
        {
            return;
        }

        // As with barcodes, a blank data URI from the SVG step leaves no element at all.
        ImageCore(style, dataUri, sizeMm, sizeMm, elementId, "Code2D");
    }

    // QR platby (SPAYD/EPC) – <img> s SVG kódem a volitelným popiskem pod kódem.
    public void PaymentQr(ResolvedStyle style, ResolvedPaymentQr qr, string? elementId = null)
    {
        // A missing payload renders nothing. An SVG that comes back blank also renders nothing.
        if (qr.Payload == null)
        {
            return;
        }

        // "Epc" is matched case-insensitively. Every other standard value takes the non-EPC
        // rendering path.
        var epc = string.Equals(qr.Standard, "Epc", StringComparison.OrdinalIgnoreCase);
        var svg = RenderQrCodeSvg(qr.Payload, epc);
        if (string.IsNullOrWhiteSpace(svg))
        {
            return;
        }

        // The holder is exactly as wide as the code and is placed with auto margins: right pushes
        // it to the end, centre balances both sides, and anything else leaves it at the start.
        var mm = qr.SizeMm.ToString(CultureInfo.InvariantCulture);
        var cssStyle = new StringBuilder(BuildStyle(style, StyleTarget.Block))
            .Append($"display:flex;flex-direction:column;align-items:center;" +
                    $"width:{mm}mm;")
            .Append(NormalizeHorizontalAlignValue(style.Align) switch
            {
                "right" => "margin-left:auto;",
                "center" => "margin-left:auto;margin-right:auto;",
                _ => string.Empty,
            })
            .ToString();

        var holder = new XElement("div");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            holder.SetAttributeValue("id", elementId);
        }

        holder.SetAttributeValue("class", "nr-payment-qr");
        holder.SetAttributeValue("style", cssStyle);

        // This image is built directly instead of through ImageCore. It is never resource-checked,
        // rotated or replaced by a placeholder.
        var image = new XElement("img");
        image.SetAttributeValue("src", SvgToBase64DataUri(svg));
        image.SetAttributeValue("alt", "QR kód platby");
        image.SetAttributeValue("style", $"width:{mm}mm;height:{mm}mm;");
        holder.Add(image);

        // A caption appears only when non-blank and sits centred under the code inside the same
        // holder.
        if (!string.IsNullOrWhiteSpace(qr.Caption))
        {
            holder.Add(new XElement("div",
                new XAttribute("style", "text-align:center;"),
                new XText(qr.Caption)));
        }

        AddToParent(MarkNode(holder, "PaymentQr"));
    }

    // Symbol v HTML je SVG v <img> data URI.
    public void Symbol(ResolvedStyle style, ResolvedSymbol symbol, string? elementId = null)
    {
        // Falling back to Spacer keeps the symbol's width and height, style and id even without a
        // graphic.
        if (string.IsNullOrWhiteSpace(symbol.Svg))
        {
            // Symbol bez SVG drží jen své místo.
            Spacer(style, symbol.HeightMm, symbol.WidthMm, elementId);
            return;
        }

        // The symbol's own NodeType is passed on, so its debug marker and image alignment rules
        // follow that type rather than "Image".
        ImageCore(style, SvgToBase64DataUri(symbol.Svg),
            symbol.WidthMm, symbol.HeightMm, elementId, symbol.NodeType);
    }

    // Zaškrtávací okénko – SVG data URI, zarovnání přes align-self.
    public void Checkbox(ResolvedStyle style, bool isChecked, string variant, decimal? sizeMm, string? elementId = null)
    {
        // A null or blank variant, or anything other than "Plain" (trimmed, any case), draws the
        // bordered box.
        var bordered = !string.Equals(variant?.Trim(), "Plain", StringComparison.OrdinalIgnoreCase);
        var svg = SvgToBase64DataUri(
            RenderCheckboxSvg(
                isChecked,
                bordered,
                CssColor.Normalize(style.Color),
                16f));
        // Without an explicit size the box is 1em, so it scales with the surrounding font size.
        var sizeCss = sizeMm.HasValue
            ? sizeMm.Value.ToString(CultureInfo.InvariantCulture) + "mm"
            : "1em";

        // The alignment maps onto align-self, which positions the box within a flex column parent.
        // Left and unrecognised values both give flex-start.
        var align = NormalizeHorizontalAlignValue(style.Align) switch
        {
            "center" => "center",
            "right" => "flex-end",
            _ => "flex-start",
        };
        var cssStyle = new StringBuilder(BuildStyle(style, StyleTarget.Block))
            .Append($"display:inline-block;flex:0 0 auto;" +
                    $"align-self:{align};" +
                    $"vertical-align:middle;width:{sizeCss};height:{sizeCss};")
            .ToString();

        var image = new XElement("img");
        image.SetAttributeValue("src", svg);
        // The alt text shows a checked or empty ballot box character, so the state is readable
        // without the image.
        image.SetAttributeValue("alt", isChecked ? "☑" : "☐");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            image.SetAttributeValue("id", elementId);
        }

        image.SetAttributeValue("style", cssStyle);
        AddToParent(MarkNode(image, "Checkbox"));
    }

    // Graf jako <img> SVG data URI; popisky grafu jsou součástí SVG.
    public void Chart(
        ResolvedStyle style,
        ResolvedChart chart,
        decimal? widthMm,
        decimal? heightMm,
        string? elementId = null)
    {
        // Missing dimensions default to 160 x 70 mm for drawing the SVG.
        var chartWidthMm = widthMm ?? 160m;
        var chartHeightMm = heightMm ?? 70m;

        // The SVG is drawn in points: 160 mm x 2.83465 gives 453.544 pt wide, and 70 mm gives
        // 198.4255 pt high.
        var svg = RenderChartSvg(chart, style, (double)(chartWidthMm * MmToPt), (double)(chartHeightMm * MmToPt));
        // Without a width the image fills its container at 100% and the SVG scales to fit. The
        // height is always written in mm, using the 70 mm default when none was given.
        var cssStyle = new StringBuilder(BuildStyle(style, StyleTarget.Block))
            .Append(BuildLeafAlign(style, style.Align))
            .Append(widthMm.HasValue
                ? "width:" + widthMm.Value.ToString(CultureInfo.InvariantCulture) + "mm;"
                : "width:100%;")
            .Append($"height:{chartHeightMm.ToString(CultureInfo.InvariantCulture)}mm;display:block;box-sizing:border-box;")
            .ToString();

        var image = new XElement("img");
        image.SetAttributeValue("src", SvgToBase64DataUri(svg));
        // The chart title becomes the alt text, and "Chart" is used when the title is null.
        image.SetAttributeValue("alt", chart.Title ?? "Chart");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            image.SetAttributeValue("id", elementId);
        }

        image.SetAttributeValue("style", cssStyle);
        AddToParent(MarkNode(image, "Chart"));
    }

    public void Paragraph(
        ResolvedStyle style,
        IReadOnlyList<ResolvedParagraphSpan> spans,
        decimal? firstLineIndentationMm,
        int? maxLines,
        string? elementId = null)
    {
        var sb = new StringBuilder(BuildStyle(style, StyleTarget.Text));
        // Clamping is appended after the text style. Its display:-webkit-box replaces the flex
        // display that vertical alignment would otherwise add.
        sb.Append(BuildClampStyle(maxLines));
        if (firstLineIndentationMm.HasValue)
        {
            sb.Append(
                $"text-indent:{firstLineIndentationMm.Value.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        var p = new XElement("p");
        if (!string.IsNullOrWhiteSpace(elementId))
        {
            p.SetAttributeValue("id", elementId);
        }

        if (sb.Length > 0)
        {
            p.SetAttributeValue("style", sb.ToString());
        }

        var target = p;
        // With vertical alignment and no clamp, the paragraph is a flex column, and each span
        // would become its own stacked flex item. A single block span keeps the spans flowing as
        // one run of text while the column positions that run.
        if (!string.IsNullOrWhiteSpace(style.AlignVertical) && maxLines is null or <= 0)
        {
            target = new XElement("span", new XAttribute("style", "display:block;"));
            p.Add(target);
        }

        var index = 0;
        foreach (var span in spans)
        {
            var spanElement = new XElement("span", new XText(span.Text ?? string.Empty));
            // The debug index counts every span in order, including empty ones, so it matches the
            // position in the spans list.
            if (_debugMode)
            {
                spanElement.SetAttributeValue(
                    "data-nr-span", index.ToString(CultureInfo.InvariantCulture));
            }

            index++;

            // The Span target stops before padding, margin, borders, self alignment and rotation,
            // so spans get only font, colour and decoration rules.
            var spanStyle = BuildStyle(
                span.Style, StyleTarget.Span);
            if (IsBindingExpression(span.Text))
            {
                // The highlight is appended after the span style so it overrides any span colour.
                spanStyle += $"color:{BindingHighlightColor};";
            }

            if (!string.IsNullOrWhiteSpace(spanStyle))
            {
                spanElement.SetAttributeValue("style", spanStyle);
            }

            target.Add(spanElement);
        }

        AddToParent(MarkNode(p, "Paragraph"));
    }

    public void BeginTable(
        ResolvedStyle tableStyle,
        IReadOnlyList<TableColumnNode> columns,
        ResolvedStyle headerStyle,
        ResolvedStyle cellStyle,
        bool repeatHeaderEveryPage,
        string? elementId = null)
    {
        // Only one table can be collected at a time, because all table calls write into the single
        // _currentTable.
        if (_currentTable != null)
        {
            throw new InvalidOperationException("Vnořené tabulky nejsou podporované.");
        }

        _currentTable = new TableState(tableStyle, columns, headerStyle, cellStyle, elementId);
    }

    public void TableHeaderCell(int colIndex, ResolvedStyle style, string text)
    {
        EnsureTable();
        // Header cells always span one column and are placed later by their column index, not by
        // call order.
        _currentTable!.HeaderCells.Add(new TableCellModel(colIndex, style, text, 1));
    }

    public void TableHeaderGroup(int colIndex, int colSpan, ResolvedStyle style, string text)
    {
        EnsureTable();
        // A span below one is raised to one. The group is keyed by its starting column, and
        // BuildTable's ToDictionary throws if two groups start at the same column.
        _currentTable!.HeaderGroups.Add(new TableCellModel(colIndex, style, text, Math.Max(1, colSpan)));
    }

    public void BeginTableRow()
    {
        EnsureTable();
        // Each call starts a new, empty row. Cells always go to the most recently started row.
        _currentTable!.Rows.Add(new List<TableCellModel>());
    }

    public void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan = 1)
    {
        TableCell(colIndex, style, text, colSpan, 1);
    }

    public void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan, int rowSpan)
    {
        EnsureTable();
        var row = _currentTable!.Rows.LastOrDefault();
        if (row == null)
        {
            // A cell sent before any BeginTableRow has no row to join, so it throws.
            throw new InvalidOperationException("Tabulka nemá aktuální řádku.");
        }

        row.Add(new TableCellModel(colIndex, style, text, colSpan, rowSpan));
    }

    public void EndTableRow()
    {
        // Only checks that a table is open. A row needs no closing step, because the next
        // BeginTableRow simply starts another list.
        EnsureTable();
    }

    public void EndTable()
    {
        EnsureTable();
        // The whole table is built at once. State is cleared before the element is added, so a
        // following BeginTable is accepted.
        var element = BuildTable(_currentTable!);
        _currentTable = null;
        AddToParent(MarkNode(element, "Table"));
    }

    private XElement MarkNode(XElement element, string nodeType)
    {
        // The type marker is added only in debug mode and only to elements that have an id.
        // Everything else passes through unchanged.
        if (_debugMode && element.Attribute("id") != null)
        {
            element.SetAttributeValue("data-nr-type", nodeType);
        }

        return element;
    }

    private void AddToParent(XNode node)
    {
        // A RowScope takes children like any other scope. It wraps each child into a weighted
        // column only later, in ToElement.
        if (_scopes.Peek() is RowScope row)
        {
            row.Children.Add(node);
            return;
        }

        _scopes.Peek().Children.Add(node);
    }

    private Scope PopExpected(ScopeKind kind)
    {
        // With the root always pushed first, this throws only if a scope was popped past the root.
        if (_scopes.Count == 0)
        {
            throw new InvalidOperationException("Chybí scope.");
        }

        // The scope is popped before its kind is checked, so after a mismatch exception it is
        // already off the stack.
        var scope = _scopes.Pop();
        if (scope.Kind != kind)
        {
            throw new InvalidOperationException($"Neočekávaný scope {scope.Kind}, očekáván {kind}.");
        }

        return scope;
    }

    private string BuildStyle(ResolvedStyle style, StyleTarget target = StyleTarget.Block, bool selfAlign = true)
    {
        var sb = new StringBuilder();

        // The font family list is written only when a font is named. Weight, size and colour do
        // not depend on it.
        if (!string.IsNullOrWhiteSpace(style.Font))
        {
            var (family, startsWithLato) = BuildFontFamily(style);
            sb.Append("font-family:").Append(family).Append(';');
            // Lato používá výchozí řádkování 1.2, vlastní font CSS normal.
            if (style.LineHeight == null)
            {
                // The fallback inside var() applies only when no ancestor set --nr-lh. Custom
                // properties inherit, so a text inside a stack with LineHeight 1.5 resolves to 1.5
                // rather than 1.2 or normal.
                sb.Append(startsWithLato
                    ? "line-height:var(--nr-lh,1.2);"
                    : "line-height:var(--nr-lh,normal);");
            }
        }

        if (style.FontSize is { } fontSize)
        {
            // The font size is written in pt, the same unit the PDF sink uses.
            sb.Append($"font-size:{fontSize.ToString(CultureInfo.InvariantCulture)}pt;");
        }

        // FontWeight is checked before Bold, and the result is a numeric CSS weight or null.
        var fontWeight = CssFontWeight(style);
        if (fontWeight != null)
        {
            sb.Append("font-weight:").Append(fontWeight).Append(';');
        }

        if (style.Italic == true)
        {
            sb.Append("font-style:italic;");
        }

        // All active decorations go into a single text-decoration declaration. Separate
        // declarations would replace one another, leaving only the last.
        var decorations = new List<string>();
        if (style.Underline == true)
        {
            decorations.Add("underline");
        }

        if (style.Overline == true)
        {
            decorations.Add("overline");
        }

        if (style.Strikethrough == true)
        {
            decorations.Add("line-through");
        }

        if (decorations.Count > 0)
        {
            sb.Append("text-decoration:")
                .Append(string.Join(" ", decorations)).Append(';');
        }

        if (!string.IsNullOrWhiteSpace(style.DecorationStyle))
        {
            // The decoration style is written verbatim, without normalisation.
            sb.Append($"text-decoration-style:{style.DecorationStyle};");
        }

        if (!string.IsNullOrWhiteSpace(style.DecorationColor))
        {
            sb.Append($"text-decoration-color:{CssColor.Normalize(style.DecorationColor)};");
        }

        if (style.DecorationThickness is { } decorationThickness)
        {
            // Decoration thickness, letter spacing and word spacing are all written in px.
            sb.Append(
                $"text-decoration-thickness:{decorationThickness.ToString(CultureInfo.InvariantCulture)}px;");
        }

        if (!string.IsNullOrWhiteSpace(style.Color))
        {
            sb.Append($"color:{CssColor.Normalize(style.Color)};");
        }

        if (!string.IsNullOrWhiteSpace(style.Background))
        {
            sb.Append($"background-color:{CssColor.Normalize(style.Background)};");
        }

        // Horizontal text alignment applies only to text and cells. For blocks, alignment is
        // handled through flex or auto margins instead.
        if ((target == StyleTarget.Text || target == StyleTarget.Cell) && !string.IsNullOrWhiteSpace(style.Align))
        {
            sb.Append($"text-align:{(IsJustify(style.Align) ? "justify" : NormalizeHorizontalAlignValue(style.Align))};");
        }

        if (style.LineHeight is { } lh)
        {
            var lhText = lh.ToString(CultureInfo.InvariantCulture);
            // The value is written both to --nr-lh, which descendants read through var(), and to
            // line-height for this element.
            sb.Append("--nr-lh:").Append(lhText)
                .Append(";line-height:").Append(lhText).Append(';');
        }

        if (style.LetterSpacing is { } letterSpacing)
        {
            sb.Append($"letter-spacing:{letterSpacing.ToString(CultureInfo.InvariantCulture)}px;");
        }

        if (style.WordSpacing is { } wordSpacing)
        {
            sb.Append($"word-spacing:{wordSpacing.ToString(CultureInfo.InvariantCulture)}px;");
        }

        if (style.RotateDeg is { } deg && target != StyleTarget.Span)
        {
            // Spans never rotate. Every other target gets writing-mode for quarter turns and a
            // transform for other angles.
            sb.Append(BuildRotation(deg));
        }

        AppendVerticalAlign(sb, style, target);

        // Appended after the explicit size, so the relative 0.8em wins. A 12pt subscript renders
        // at 9.6pt.
        if (style.Subscript == true)
        {
            sb.Append("vertical-align:sub;font-size:0.8em;");
        }

        if (style.Superscript == true)
        {
            sb.Append("vertical-align:super;font-size:0.8em;");
        }

        // Spans stop here, so box model, shadows and opacity never reach inline runs.
        if (target == StyleTarget.Span)
        {
            return sb.ToString();
        }

        var shadows = new List<string>();
        // Border shadows are gathered into the list first and the style shadow is added later.
        // Both then share one box-shadow declaration, because two declarations would override each
        // other.
        AppendBoxModel(sb, style, target == StyleTarget.Cell, shadows);

        // Cells and table containers skip self alignment. Tables pass selfAlign false to stay full
        // width.
        if (selfAlign && target != StyleTarget.Cell)
        {
            AppendSelfAlign(sb, style);
        }

        if (style.BorderRadiusMm is { } radius)
        {
            sb.Append($"border-radius:{radius.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.Shadow is { } shadow)
        {
            shadows.Add(BuildShadow(shadow));
        }

        if (shadows.Count > 0)
        {
            sb.Append("box-shadow:")
                .Append(string.Join(",", shadows)).Append(';');
        }

        if (style.Opacity is { } opacity)
        {
            sb.Append($"opacity:{opacity.ToString(CultureInfo.InvariantCulture)};");
        }

        return sb.ToString();
    }

    // Čtvrtotáčky přes writing-mode:vertical-rl (270° navíc otočené o 180°), jinak transform.
    private static string BuildRotation(decimal deg)
    {
        // Three quarter turns use vertical-rl flipped by 180 degrees. Other angles, such as 45,
        // become transform:rotate(45deg).
        return RotationHelper.QuarterTurns(deg) switch
        {
            1 => "writing-mode:vertical-rl;",
            3 => "writing-mode:vertical-rl;transform:rotate(180deg);",
            _ => "transform:rotate(" + deg.ToString(CultureInfo.InvariantCulture) + "deg);",
        };
    }

    private static void AppendVerticalAlign(StringBuilder sb, ResolvedStyle style, StyleTarget target)
    {
        if (target == StyleTarget.Cell)
        {
            // For cells, AlignVertical takes precedence over CellVerticalAlign and is written as
            // the table-cell vertical-align value.
            var vertical = string.IsNullOrWhiteSpace(style.AlignVertical)
                ? style.CellVerticalAlign
                : style.AlignVertical;
            if (!string.IsNullOrWhiteSpace(vertical))
            {
                sb.Append($"vertical-align:{NormalizeCssVerticalAlignValue(vertical)};");
            }

            return;
        }

        // Svislé zarovnání textu = flex column.
        if (target == StyleTarget.Text && !string.IsNullOrWhiteSpace(style.AlignVertical))
        {
            // Text is aligned vertically by making it a flex column and positioning the content
            // with justify-content. That is why Paragraph needs its inner span wrapper.
            sb.Append("display:flex;flex-direction:column;justify-content:")
                .Append(FlexPosition(NormalizeVerticalAlignValue(style.AlignVertical)))
                .Append(';');
        }
    }

    // Align/AlignVertical na Stack/Box/Absolute → zarovnání jeho obsahu (flex).
    private static string? BuildContentAlign(ResolvedStyle style)
    {
        // Justify does not count as horizontal content alignment. A style with only Align justify
        // and no AlignVertical yields null and keeps the plain layout.
        var horizontal = !string.IsNullOrWhiteSpace(style.Align) && !IsJustify(style.Align);
        var vertical = !string.IsNullOrWhiteSpace(style.AlignVertical);
        if (!horizontal && !vertical)
        {
            return null;
        }

        // For example, normalised values "center" and "bottom" give the column layout plus
        // align-items:center and justify-content:flex-end.
        var sb = new StringBuilder(ContentColumnCss);
        if (horizontal)
        {
            sb.Append("align-items:").Append(FlexPosition(NormalizeHorizontalAlignValue(style.Align!))).Append(';');
        }

        if (vertical)
        {
            sb.Append("justify-content:").Append(FlexPosition(NormalizeVerticalAlignValue(style.AlignVertical!))).Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only center, right and bottom map to a non-start position. Left, top and any unknown word
    /// become flex-start.
    /// </summary>
    private static string FlexPosition(string align) => align switch
    {
        "center" => "center",
        "right" or "bottom" => "flex-end",
        _ => "flex-start",
    };

    private static string BuildLeafAlign(ResolvedStyle style, string? align)
    {
        // SelfAlign takes precedence because AppendSelfAlign already emits auto margins for it.
        // Blank and justify alignments produce nothing.
        if (!string.IsNullOrWhiteSpace(style.SelfAlign)
            || string.IsNullOrWhiteSpace(align)
            || IsJustify(align))
        {
            return string.Empty;
        }

        // Left alignment returns nothing, since a block already starts at the left edge.
        return NormalizeHorizontalAlignValue(align) switch
        {
            "center" => "display:block;margin-left:auto;margin-right:auto;",
            "right" => "display:block;margin-left:auto;",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Keeps only the requested fonts that the PDF sink also knows, so HTML and PDF output use the
    /// same faces. For example, "Arial" with fallbacks "arial" and "Lato", when Arial is known,
    /// gives 'Arial','Lato',sans-serif and reports false for StartsWithLato.
    /// </summary>
    private (string Family, bool StartsWithLato) BuildFontFamily(ResolvedStyle style)
    {
        // Dostupnost rodin v PDF sinku se zjistí jednou za život sinku.
        _pdfFontAvailable ??= PdfFontFamilies.Snapshot();

        var families = new List<string>();
        // The primary font is checked first, then the fallbacks in order. Blank names are skipped,
        // and duplicates are dropped without regard to case.
        foreach (var name in new[] { style.Font ?? string.Empty }.Concat(style.FontFallbacks ?? []))
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var family = name.Trim();
            // Jen rodiny dostupné i PDF sinku, bez duplicit.
            if (_pdfFontAvailable(family) && !families.Contains(family, StringComparer.OrdinalIgnoreCase))
            {
                families.Add(family);
            }
        }

        // Lato je vždy poslední záloha.
        if (!families.Contains("Lato", StringComparer.OrdinalIgnoreCase))
        {
            // Lato is always present, so the list is never empty and families[0] below is safe. If
            // no requested family survives, Lato comes first and the flag is true.
            families.Add("Lato");
        }

        return (
            string.Join(",", families.Select(f => "'" + f.Replace("'", string.Empty, StringComparison.Ordinal) + "'")) + ",sans-serif",
            string.Equals(families[0], "Lato", StringComparison.OrdinalIgnoreCase));
    }

    private static string? CssFontWeight(ResolvedStyle style)
    {
        // FontWeight má přednost před Bold.
        if (!string.IsNullOrWhiteSpace(style.FontWeight))
        {
            // Names are matched trimmed and lowercased. An unrecognised FontWeight returns null,
            // and Bold is not consulted in that case.
            return style.FontWeight.Trim().ToLowerInvariant() switch
            {
                "thin" => "100",
                "extralight" => "200",
                "light" => "300",
                "normal" or "normalweight" => "400",
                "medium" => "500",
                "semibold" => "600",
                "bold" => "700",
                "extrabold" => "800",
                "black" => "900",
                "extrablack" => "950",
                _ => null,
            };
        }

        // Bold alone maps to 600, not 700.
        return style.Bold == true ? "600" : null;
    }

    // Plné rámy se kreslí přes box-shadow; vzorované (dashed/dotted/double) přes border,
    // jehož šířka se odečte od paddingu a marginu.
    private static void AppendBoxModel(
        StringBuilder sb, ResolvedStyle style, bool cell, List<string> shadows)
    {
        // Each side falls back to the shared Border, and sides with zero or negative width count
        // as no border at all.
        var sides = new[] { style.BorderTop ?? style.Border, style.BorderRight ?? style.Border, style.BorderBottom ?? style.Border, style.BorderLeft ?? style.Border }
            .Select(s => s is { Width: > 0 } ? s : null)
            .ToArray();

        // Only dashed, dotted and double sides become real CSS borders. Solid sides stay null here
        // and are drawn as shadows later.
        var patterned = sides.Select(s => s != null && CssLineStyle(s.LineStyle) != "solid" ? s : null).ToArray();
        if (patterned.All(s => s == null))
        {
            AppendPadding(sb, style);
            // Table cells never get margins, whether or not they have patterned borders.
            if (!cell)
            {
                AppendMargin(sb, style);
            }
        }
        else
        {
            // A real border takes layout space, while a shadow does not. Blocks take half the
            // width off padding and half off margin, and cells take the full width off padding.
            // For example, a 2pt dashed box with 3mm padding gets padding max(0pt, calc(3mm -
            // 1pt)), so content and outer edges stay where a solid border would leave them.
            var halfWidths = patterned.Select(s => s == null ? 0m : cell ? s.Width : s.Width / 2).ToArray();
            AppendSides(sb, "padding", clampToZero: true, insetPt: halfWidths,
                style.PaddingTopMm ?? style.PaddingMm,
                style.PaddingRightMm ?? style.PaddingMm,
                style.PaddingBottomMm ?? style.PaddingMm,
                style.PaddingLeftMm ?? style.PaddingMm);
            if (!cell)
            {
                AppendSides(sb, "margin", clampToZero: false,
                    insetPt: patterned.Select(s => s == null ? 0m : s.Width / 2).ToArray(),
                    style.MarginTopMm ?? style.MarginMm,
                    style.MarginRightMm ?? style.MarginMm,
                    style.MarginBottomMm ?? style.MarginMm,
                    style.MarginLeftMm ?? style.MarginMm);
            }

            var directions = new[] { "top", "right", "bottom", "left" };
            for (var i = 0; i < patterned.Length; i++)
            {
                AppendBorder(sb, directions[i], patterned[i]);
            }
        }

        // Patterned sides are blanked out here, so each side is drawn either as a border or as a
        // shadow, never both.
        AddBorderShadows(shadows, sides.Select((s, i) => patterned[i] != null ? null : s).ToArray());
    }

    private static void AddBorderShadows(List<string> shadows, BorderNode?[] sides)
    {
        // No solid side means no shadows and nothing added to the list.
        if (sides.All(s => s == null))
        {
            return;
        }

        // The uniform case requires all four sides present with equal width and the same colour,
        // compared case-insensitively.
        var uniform = sides.All(s => s != null
            && s.Width == sides[0]!.Width
            && string.Equals(s.Color, sides[0]!.Color, StringComparison.OrdinalIgnoreCase));
        if (uniform)
        {
            // Half the width spreads outward and half inward, centring the stroke on the box edge.
            // A uniform 1pt border gives "0 0 0 0.5pt c" and "inset 0 0 0 0.5pt c".
            var r = Pt(sides[0]!.Width / 2);
            var c = CssColor.Normalize(sides[0]!.Color);
            shadows.Add($"0 0 0 {r} {c}");
            shadows.Add($"inset 0 0 0 {r} {c}");
            return;
        }

        static string Pt(decimal value) =>
            value == 0 ? "0" : value.ToString(CultureInfo.InvariantCulture) + "pt";

        (int X, int Y)[] unit = [(0, -1), (1, 0), (0, 1), (-1, 0)]; // top,right,bottom,left
        for (var i = 0; i < sides.Length; i++)
        {
            if (sides[i] is { } side)
            {
                var w = side.Width / 2;
                var c = CssColor.Normalize(side.Color);
                // Each solid side becomes an outer offset shadow plus an opposite inset one. A 2pt
                // top border alone gives "0 -1pt 0 0 c" and "inset 0 1pt 0 0 c". Pt writes a zero
                // offset as a bare "0".
                shadows.Add($"{Pt(unit[i].X * w)} {Pt(unit[i].Y * w)} 0 0 {c}");
                shadows.Add($"inset {Pt(-unit[i].X * w)} {Pt(-unit[i].Y * w)} 0 0 {c}");
            }
        }
    }

    // Shodné hodnoty pro všechny směry → jedna zkrácená deklarace.
    // insetPt: korekce o šířku vzorovaného rámu; u paddingu oříznutá na nulu.
    private static void AppendSides(StringBuilder sb, string property, bool clampToZero,
        decimal[] insetPt, params decimal?[] sidesMm)
    {
        // A side with neither a value nor an inset is omitted entirely. A side with an inset but
        // no value is measured from 0mm.
        string? Measure(decimal? mm, decimal inset) => !mm.HasValue && inset == 0
            ? null
            : Calc(mm ?? 0, inset);

        string Calc(decimal mm, decimal inset)
        {
            var length = mm.ToString(CultureInfo.InvariantCulture) + "mm";
            if (inset == 0)
            {
                return length;
            }

            var calcValue = $"calc({length} - {inset.ToString(CultureInfo.InvariantCulture)}pt)";
            // Only padding is clamped at zero, since a negative padding is not allowed in CSS.
            // Margins may go negative.
            return clampToZero ? "max(0pt," + calcValue + ")" : calcValue;
        }

        var values = sidesMm.Select((v, i) => Measure(v, insetPt[i])).ToArray();
        // The shorthand is used only when all four sides exist and produce the same string. For
        // example, four 2mm sides with no inset give "padding:2mm;".
        if (values.All(v => v != null) && values.Distinct(StringComparer.Ordinal).Count() == 1)
        {
            sb.Append(property).Append(':').Append(values[0]).Append(';');
            return;
        }

        var directions = new[] { "top", "right", "bottom", "left" };
        for (var i = 0; i < values.Length; i++)
        {
            if (values[i] is { } value)
            {
                sb.Append(property).Append('-').Append(directions[i]).Append(':').Append(value).Append(';');
            }
        }
    }

    private static void AppendPadding(StringBuilder sb, ResolvedStyle style)
    {
        // The shorthand is written first and the per-side values after it. With PaddingMm 2 and
        // PaddingTopMm 5, the top ends at 5mm and the other sides at 2mm.
        if (style.PaddingMm is { } padding)
        {
            sb.Append($"padding:{padding.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.PaddingTopMm is { } top)
        {
            sb.Append($"padding-top:{top.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.PaddingRightMm is { } right)
        {
            sb.Append($"padding-right:{right.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.PaddingBottomMm is { } bottom)
        {
            sb.Append($"padding-bottom:{bottom.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.PaddingLeftMm is { } left)
        {
            sb.Append($"padding-left:{left.ToString(CultureInfo.InvariantCulture)}mm;");
        }
    }

    private static void AppendMargin(StringBuilder sb, ResolvedStyle style)
    {
        // Same order as padding: the shorthand first, then the per-side overrides.
        if (style.MarginMm is { } margin)
        {
            sb.Append($"margin:{margin.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.MarginTopMm is { } top)
        {
            sb.Append($"margin-top:{top.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.MarginRightMm is { } right)
        {
            sb.Append($"margin-right:{right.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.MarginBottomMm is { } bottom)
        {
            sb.Append($"margin-bottom:{bottom.ToString(CultureInfo.InvariantCulture)}mm;");
        }

        if (style.MarginLeftMm is { } left)
        {
            sb.Append($"margin-left:{left.ToString(CultureInfo.InvariantCulture)}mm;");
        }
    }

    // SelfAlign = šířka podle obsahu + auto marginy.
    private static void AppendSelfAlign(StringBuilder sb, ResolvedStyle style)
    {
        if (!string.IsNullOrWhiteSpace(style.SelfAlign))
        {
            // fit-content shrinks the element to its content, which gives the auto margins free
            // space to push it within its parent.
            sb.Append("width:fit-content;");
            sb.Append(NormalizeHorizontalAlignValue(style.SelfAlign) switch
            {
                "center" => "margin-left:auto;margin-right:auto;",
                "right" => "margin-left:auto;",
                _ => string.Empty,
            });
        }

        if (!string.IsNullOrWhiteSpace(style.SelfAlignVertical))
        {
            // flex-grow is switched off so the element does not fill the column. The auto top and
            // bottom margins can then absorb the free space.
            sb.Append("flex-grow:0;");
            sb.Append(NormalizeVerticalAlignValue(style.SelfAlignVertical) switch
            {
                "center" => "margin-top:auto;margin-bottom:auto;",
                "bottom" => "margin-top:auto;",
                _ => string.Empty,
            });
        }
    }

    /// <summary>
    /// Inline elements such as anchors ignore auto margins. Forcing display:block lets the
    /// self-alignment margins take effect.
    /// </summary>
    private static string BuildSelfAlignDisplay(ResolvedStyle style) =>
        !string.IsNullOrWhiteSpace(style.SelfAlign) || !string.IsNullOrWhiteSpace(style.SelfAlignVertical)
            ? "display:block;"
            : string.Empty;

    private static void AppendBorder(StringBuilder sb, string? side, BorderNode? border)
    {
        if (border == null)
        {
            return;
        }

        // A null side would write the border shorthand. Every side passed by AppendBoxModel is
        // named.
        var property = side == null ? "border" : "border-" + side;
        // Rám v bodech (pt) jako PDF sink.
        sb.Append($"{property}:{border.Width.ToString(CultureInfo.InvariantCulture)}pt " +
                  $"{CssLineStyle(border.LineStyle)} {CssColor.Normalize(border.Color)};");
    }

    // Nerozpoznaný styl čáry = solid.
    private static string CssLineStyle(string? lineStyle) => lineStyle?.Trim().ToLowerInvariant() switch
    {
        "dashed" => "dashed",
        "dotted" => "dotted",
        "double" => "double",
        _ => "solid",
    };

    private static string BuildShadow(ShadowNode shadow)
    {
        // Missing offsets, blur and spread are written as 0px. A colour that does not normalise
        // falls back to a translucent black.
        var x = shadow.OffsetX?.ToString(CultureInfo.InvariantCulture) ?? "0";
        var y = shadow.OffsetY?.ToString(CultureInfo.InvariantCulture) ?? "0";
        var blur = shadow.Blur?.ToString(CultureInfo.InvariantCulture) ?? "0";
        var spread = shadow.Spread?.ToString(CultureInfo.InvariantCulture) ?? "0";
        var cssColor = CssColor.Normalize(shadow.Color) ?? "rgba(0,0,0,0.2)";
        return $"{x}px {y}px {blur}px {spread}px {cssColor}";
    }

    private static string BuildGapStyle(decimal? gapMm)
    {
        // A null gap contributes nothing, so CombineStyles drops it.
        return gapMm is { } gap
            ? $"gap:{gap.ToString(CultureInfo.InvariantCulture)}mm;"
            : string.Empty;
    }

    private static string BuildClampStyle(int? maxLines)
    {
        // Null, zero and negative values mean no clamp.
        if (maxLines is not { } lines || lines <= 0)
        {
            return string.Empty;
        }

        // Relies on the WebKit line-clamp properties together with overflow:hidden to cut the text
        // after the given number of lines.
        return $"display:-webkit-box;-webkit-line-clamp:{lines};-webkit-box-orient:vertical;overflow:hidden;";
    }

    // Geometrie stránky pro tisk (@page) a CSS proměnné okrajů a šířky obsahu.
    private static string BuildPrintPageCss(PageDimensionsMm size, MarginsMmNode? margins)
    {
        // Invariant formatting keeps decimal points as dots whatever the current culture is.
        static string F(decimal v) => v.ToString(CultureInfo.InvariantCulture);

        var pageRule = $"@page{{size:{F(size.Width)}mm {F(size.Height)}mm;";
        // Without margins the @page rule gives only the size and leaves the page margin to the
        // browser.
        if (margins != null)
        {
            pageRule += $"margin:{F(margins.Top)}mm {F(margins.Right)}mm {F(margins.Bottom)}mm {F(margins.Left)}mm;";
        }

        var effectiveMargins = margins ?? new MarginsMmNode();
        // The content width is clamped at zero. A 210mm page with 20mm left and right margins
        // gives a 170mm screen body and --nr-content-w.
        var contentWidth = Math.Max(0m, size.Width - effectiveMargins.Left - effectiveMargins.Right);

        // On paper the @page margin frames the content, so the body margin is zeroed with
        // !important, which beats the inline body style. On screen the body is fixed to the
        // content width.
        return pageRule +
               "}@media print{body{margin:0 !important;}}" +
               "@media screen{body{width:" + F(contentWidth) + "mm;}}" +
               $":root{{--nr-page-h:{F(size.Height)}mm;" +
               $"--nr-margin-t:{F(effectiveMargins.Top)}mm;" +
               $"--nr-margin-r:{F(effectiveMargins.Right)}mm;" +
               $"--nr-margin-b:{F(effectiveMargins.Bottom)}mm;" +
               $"--nr-margin-l:{F(effectiveMargins.Left)}mm;" +
               $"--nr-content-w:{F(contentWidth)}mm;}}";
    }

    private static string BuildMarginsStyle(MarginsMmNode? margins)
    {
        // Without margins the body gets no inline style attribute.
        if (margins == null)
        {
            return string.Empty;
        }

        // The shorthand follows the CSS order: top, right, bottom, left.
        return $"margin:{margins.Top.ToString(CultureInfo.InvariantCulture)}mm " +
               $"{margins.Right.ToString(CultureInfo.InvariantCulture)}mm " +
               $"{margins.Bottom.ToString(CultureInfo.InvariantCulture)}mm " +
               $"{margins.Left.ToString(CultureInfo.InvariantCulture)}mm;";
    }

    private static string CombineStyles(params string?[] values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            // Blank fragments are skipped, and a semicolon is added only where one is missing. For
            // example, "gap:2mm", null and "color:red;" combine to "gap:2mm;color:red;".
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            builder.Append(value);
            if (!value.EndsWith(';'))
            {
                builder.Append(';');
            }
        }

        return builder.ToString();
    }

    private static string BuildPageNumberText(PageNumbersNode node)
    {
        var number = 1;
        var total = 1;

        // A blank separator becomes " / ".
        var separator = string.IsNullOrWhiteSpace(node.Separator)
            ? " / "
            : node.Separator!;

        var renderedNumber = FormatNumber(number, node.Format);
        // Only an explicit false hides the total; a null ShowTotal still shows it. A null prefix
        // or suffix concatenates as empty.
        var text = node.ShowTotal == false
            ? renderedNumber
            : renderedNumber + separator + FormatNumber(total, node.Format);

        return node.Prefix + text + node.Suffix;
    }

    private static string FormatNumber(int value, string? format)
    {
        // A blank format gives plain invariant digits.
        if (string.IsNullOrWhiteSpace(format))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        var normalized = format.Trim().ToLowerInvariant();
        // "roman" and "roman-lower" are matched trimmed and case-insensitively. Anything else is
        // used as a .NET numeric format string, so "D3" turns 1 into "001", and an invalid format
        // string throws FormatException.
        return normalized switch
        {
            "roman" => ToRoman(value, upper: true),
            "roman-lower" => ToRoman(value, upper: false),
            _ => value.ToString(format, CultureInfo.InvariantCulture),
        };
    }

    private static string ToRoman(int number, bool upper)
    {
        // Roman numerals have no zero or negative form, so such values return "0".
        if (number <= 0)
        {
            return "0";
        }

        // The value and symbol pairs are in descending order, including the subtractive pairs. The
        // greedy loop needs that order.
        var symbols = new (int Value, string Symbol)[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        };

        var sb = new StringBuilder();
        var remaining = number;
        foreach (var pair in symbols)
        {
            var value = pair.Value;
            var symbol = pair.Symbol;
            // For example, 1994 takes M, then CM, XC and IV, giving MCMXCIV.
            while (remaining >= value)
            {
                sb.Append(symbol);
                remaining -= value;
            }
        }

        var text = sb.ToString();
        return upper ? text : text.ToLowerInvariant();
    }

    private XElement BuildTable(TableState state)
    {
        var table = new XElement("table", new XAttribute("class", "nr-table"));
        if (!string.IsNullOrWhiteSpace(state.ElementId))
        {
            table.SetAttributeValue("id", state.ElementId);
        }

        // Table style skips self alignment, so the full-width rule from the base CSS is not
        // replaced by fit-content.
        var tableCss = CombineStyles(BuildStyle(state.TableStyle, StyleTarget.Block, selfAlign: false));
        if (!string.IsNullOrWhiteSpace(tableCss))
        {
            table.SetAttributeValue("style", tableCss);
        }

        if (state.Columns.Count > 0)
        {
            // Šířky sloupců pro fixed table-layout – poměrové váhy normalizované na 100 %.
            var weights = state.Columns
                .Select(c => Math.Max(0m, (decimal)TableLayout.ParseStarWidth(c.Width)))
                .ToList();
            var totalWeight = weights.Sum();
            var colgroup = new XElement("colgroup");
            foreach (var weight in weights)
            {
                // Nulový součet vah = rovnoměrné rozdělení.
                var percent = totalWeight > 0m ? weight / totalWeight * 100m : 100m / weights.Count;
                colgroup.Add(new XElement("col", new XAttribute("style",
                    $"width:{percent.ToString("0.####", CultureInfo.InvariantCulture)}%;")));
            }

            table.Add(colgroup);
        }

        var head = new XElement("thead");
        var headerRow = new XElement("tr");
        var headerOnlyRow = new XElement("tr");
        // Every column covered by some group is collected. Header cells in those columns move to
        // the second header row.
        var grouped = state.HeaderGroups
            .SelectMany(g => Enumerable.Range(g.ColIndex, g.ColSpan))
            .ToHashSet();
        // Groups are looked up by their starting column, and ToDictionary throws ArgumentException
        // if two groups share one.
        var groupsByCol = state.HeaderGroups.ToDictionary(g => g.ColIndex);
        foreach (var cell in state.HeaderCells.OrderBy(c => c.ColIndex))
        {
            // A group is emitted only when a header cell exists at its starting column, and it is
            // placed just before that cell's position in the first row.
            if (groupsByCol.TryGetValue(cell.ColIndex, out var group))
            {
                headerRow.Add(BuildCell("th", group));
            }

            if (grouped.Contains(cell.ColIndex))
            {
                headerOnlyRow.Add(BuildCell("th", cell));
            }
            else
            {
                // Ungrouped headers span both header rows whenever any group exists. With a group
                // over columns 1 and 2 and headers 0 to 3, the first row holds th0 (rowspan 2),
                // the group (colspan 2) and th3 (rowspan 2), and the second row holds th1 and th2.
                headerRow.Add(BuildCell("th", grouped.Count <= 0
                    ? cell
                    : cell with { RowSpan = 2 }));
            }
        }

        head.Add(headerRow);
        // The second header row is added only when groups exist; otherwise the thead has a single
        // row.
        if (grouped.Count > 0)
        {
            head.Add(headerOnlyRow);
        }

        table.Add(head);

        var body = new XElement("tbody");
        foreach (var row in state.Rows)
        {
            var tr = new XElement("tr");
            // Cells are sorted by column index and emitted as given. No placeholder cells are
            // inserted for columns covered by another cell's span.
            foreach (var cell in row.OrderBy(c => c.ColIndex))
            {
                tr.Add(BuildCell("td", cell));
            }

            body.Add(tr);
        }

        table.Add(body);
        return table;
    }

    private XElement BuildCell(string tag, TableCellModel cell)
    {
        var el = new XElement(tag, new XText(cell.Text ?? string.Empty));
        // Cell padding from TableLayout is applied before the CSS is built, and the Cell target
        // then skips margins and self alignment.
        var style = TableLayout.WithCellPadding(cell.Style);
        var css = BuildStyle(style, StyleTarget.Cell, selfAlign: false);
        if (style.RowMinHeightMm is { } rowMin)
        {
            // The row minimum becomes a cell height. A table cell still grows beyond its height to
            // fit its content.
            css += $"height:{rowMin.ToString(CultureInfo.InvariantCulture)}mm;";
        }

        if (IsBindingExpression(cell.Text))
        {
            css += $"color:{BindingHighlightColor};";
        }

        if (!string.IsNullOrWhiteSpace(css))
        {
            el.SetAttributeValue("style", css);
        }

        // colspan and rowspan are written only when greater than one, since one is the HTML
        // default.
        if (cell.ColSpan > 1)
        {
            el.SetAttributeValue("colspan", cell.ColSpan);
        }

        if (cell.RowSpan > 1)
        {
            el.SetAttributeValue("rowspan", cell.RowSpan);
        }

        return el;
    }

    // Rozměry stránky a šířka obsahu v mm jako CSS proměnné pro debug mód.
    private static string BuildDebugPageVariables(
        PageDimensionsMm? size, MarginsMmNode? margins)
    {
        static string F(decimal v) => v.ToString(CultureInfo.InvariantCulture);

        // Without a page size there is nothing to describe, so no variables are written.
        if (size is not { } page)
        {
            return string.Empty;
        }

        // Missing margins count as zero. Unlike the print CSS, the width is not clamped at zero
        // here.
        var contentW = page.Width - (margins?.Left ?? 0m) - (margins?.Right ?? 0m);
        // The trailing newline separates the variables from the debug stylesheet appended after
        // them.
        return $":root{{--nr-page-w:{F(page.Width)}mm;--nr-page-h:{F(page.Height)}mm;--nr-content-w:{F(contentW)}mm;}}\n";
    }

    private void EnsureTable()
    {
        // Called at the start of every table method, so a table call without BeginTable throws
        // InvalidOperationException.
        if (_currentTable == null)
        {
            throw new InvalidOperationException("Tabulka není inicializovaná.");
        }
    }

    // Vložené fonty jako data: URI v @font-face.
    private static string BuildFontFaceCss(IReadOnlyList<HtmlFontFace> faces)
    {
        var sb = new StringBuilder();
        foreach (var face in faces)
        {
            // CFF-based OpenType faces are declared as font/otf with format opentype. All others
            // are declared as font/ttf with format truetype.
            var mime = face.IsOpenTypeCff ? "font/otf" : "font/ttf";
            var format = face.IsOpenTypeCff ? "opentype" : "truetype";
            // Each weight and style combination gets its own @font-face, so the browser picks the
            // face that matches the weight and italic flag.
            sb.Append("@font-face{font-family:'").Append(face.Family)
              .Append("';font-weight:").Append(face.Weight.ToString(CultureInfo.InvariantCulture))
              .Append(";font-style:").Append(face.Italic ? "italic" : "normal")
              .Append(";src:url(data:").Append(mime).Append(";base64,")
              .Append(Convert.ToBase64String(face.Data))
              .Append(") format('").Append(format).Append("');}");
        }

        return sb.ToString();
    }

    private static string GetBaseCss()
    {
        // pre-wrap keeps whitespace and line breaks from report text, and print-color-adjust keeps
        // backgrounds when printing. The container classes define the flex layouts that the inline
        // styles refine. Keep-together children grow to fill the group. The first-page footer sits
        // inside the page margins on screen and spans the page box in print. The table rules pair
        // fixed layout with the colgroup percentages.
        return "body{margin:0;font-family:'Lato',sans-serif;line-height:1.2;" +
               "white-space:pre-wrap;overflow-wrap:break-word;" +
               "-webkit-print-color-adjust:exact;print-color-adjust:exact;} " +
               "p{margin:0;} " +
               "a{color:inherit;text-decoration:none;} " +
               "img{display:block;max-width:100%;} " +
               ".nr-stack{display:flex;flex-direction:column;flex-wrap:nowrap;align-items:stretch;} " +
               ".nr-row{display:flex;flex-direction:row;align-items:stretch;} " +
               ".nr-box{display:block;} " +
               ".nr-absolute{position:absolute;} " +
               ".nr-page-break{page-break-after:always;} " +
               ".nr-keep-together{display:flex;flex-direction:column;" +
               "break-inside:avoid;page-break-inside:avoid;} " +
               ".nr-keep-together>*{flex-grow:1;} " +
               ".nr-first-page-footer{" +
               "position:absolute;" +
               "top:var(--nr-margin-t,0px);" +
               "left:var(--nr-margin-l,0px);" +
               "width:var(--nr-content-w,calc(100% - var(--nr-margin-l,0px) - var(--nr-margin-r,0px)));" +
               "height:calc(var(--nr-page-h,100vh) - var(--nr-margin-t,0px) - var(--nr-margin-b,0px));" +
               "display:flex;flex-direction:column;" +
               "justify-content:flex-end;" +
               "pointer-events:none;overflow:hidden;" +
               "z-index:1;} " +
               "@media print{.nr-first-page-footer" +
               "{top:0;left:0;" +
               "width:100%;height:100%;}} " +
               ".nr-line{border:0;} " +
               ".nr-table{border-collapse:separate;border-spacing:0;width:100%;table-layout:fixed;} " +
               ".nr-table th,.nr-table td{padding:0;text-align:inherit;font-weight:inherit;vertical-align:top;}";
    }

    // Čárový kód jako vektorové SVG v data URI.
    private static string? RenderBarcodeDataUri(
        string value, string format, bool? showValue,
        decimal? widthMm, decimal? heightMm)
    {
        // Defaults of 160 x 60 are passed along with MmToPoints for the SVG renderer to use when
        // sizes are missing.
        var svg = RenderBarcodeSvg(value, format, showValue, widthMm, heightMm, 160f, 60f, MmToPoints);
        return SvgToBase64DataUri(svg);
    }

    private static string? RenderCode2DDataUri(string value, string format)
    {
        // An empty SVG result yields whatever SvgToBase64DataUri returns for it. Code2D skips
        // blank results.
        var svg = RenderCode2DSvg(value, format);
        return SvgToBase64DataUri(svg);
    }

    // Milimetry → body.
    private static float MmToPoints(decimal mm) => (float)(mm * MmToPt);

    /// <summary>
    /// Common state for every open container: the child nodes collected so far, the kind that
    /// PopExpected checks, an optional class and id, and the Vertical flag set by PushScope.
    /// </summary>
    private class Scope
    {
        protected Scope(ScopeKind kind, string? cssClass = null, string? elementId = null)
        {
            Kind = kind;
            CssClass = cssClass;
            ElementId = elementId;
        }

        public List<XNode> Children { get; } = new();

        public ScopeKind Kind { get; }

        public string? CssClass { get; }

        public string? ElementId { get; }

        /// <summary>
        /// Read by ImageQuarterTurn across all open scopes. Set only through PushScope.
        /// </summary>
        public bool Vertical { get; set; }

        /// <summary>
        /// The root is never converted into an element. BuildDocument moves its children into the
        /// body directly.
        /// </summary>
        public static Scope Root() => new Scope(ScopeKind.Root);

        /// <summary>
        /// Each factory fixes the kind and CSS class, so the class always matches the kind that
        /// PopExpected checks.
        /// </summary>
        public static Scope Stack(string style, string? elementId, string? contentStyle = null) =>
            new ContainerScope(ScopeKind.Stack, "nr-stack", style, elementId, contentStyle);

        public static Scope Row(string style, decimal? gap, IReadOnlyList<decimal> columns, string? elementId) =>
            new RowScope("nr-row", style, gap, columns, elementId);

        public static Scope Box(string style, string? elementId, string? contentStyle = null) =>
            new ContainerScope(ScopeKind.Box, "nr-box", style, elementId, contentStyle);

        public static Scope Absolute(string style, string? elementId, string? contentStyle = null) =>
            new ContainerScope(ScopeKind.Absolute, "nr-absolute", style, elementId, contentStyle);

        /// <summary>
        /// An empty style means the element gets only the class, with no style attribute.
        /// </summary>
        public static Scope KeepTogether() =>
            new ContainerScope(ScopeKind.KeepTogether, "nr-keep-together", string.Empty, null);

        /// <summary>
        /// Watermark and page-layer scopes take their whole layout from the style or class chosen
        /// in the Begin call.
        /// </summary>
        public static Scope Watermark(string style) =>
            new ContainerScope(ScopeKind.Watermark, "nr-watermark", style, null);

        public static Scope PageLayer(string cssClass, string style) =>
            new ContainerScope(ScopeKind.PageLayer, cssClass, style, null);

        public virtual XElement ToElement()
        {
            var element = new XElement("div");
            if (!string.IsNullOrWhiteSpace(ElementId))
            {
                element.SetAttributeValue("id", ElementId);
            }

            if (!string.IsNullOrWhiteSpace(CssClass))
            {
                element.SetAttributeValue("class", CssClass);
            }

            // The children are added as they are, without any wrapper.
            element.Add(Children);
            return element;
        }
    }

    private sealed class ContainerScope : Scope
    {
        /// <summary>
        /// contentStyle is non-null only when the caller found content alignment. Only then are the
        /// children wrapped.
        /// </summary>
        public ContainerScope(ScopeKind kind, string? cssClass, string? style, string? elementId, string? contentStyle = null)
            : base(kind, cssClass, elementId)
        {
            Style = style;
            ContentStyle = contentStyle;
        }

        public string? Style { get; }

        public string? ContentStyle { get; }

        public override XElement ToElement()
        {
            var element = new XElement("div");
            if (!string.IsNullOrWhiteSpace(ElementId))
            {
                element.SetAttributeValue("id", ElementId);
            }

            if (!string.IsNullOrWhiteSpace(CssClass))
            {
                element.SetAttributeValue("class", CssClass);
            }

            if (!string.IsNullOrWhiteSpace(Style))
            {
                element.SetAttributeValue("style", Style);
            }

            // A null ContentStyle keeps the children directly in the outer div. Any non-null
            // value, even an empty one, creates the inner wrapper div.
            if (ContentStyle == null)
            {
                element.Add(Children);
            }
            else
            {
                element.Add(new XElement("div", new XAttribute("style", ContentStyle), Children));
            }

            return element;
        }
    }

    /// <summary>
    /// Lays out its children as weighted columns. For example, Columns [2, 1] with three children
    /// gives flex weights 2, 1 and 1, because columns past the list default to 1.
    /// </summary>
    private sealed class RowScope : Scope
    {
        public RowScope(string cssClass, string? style, decimal? gap, IReadOnlyList<decimal>? columns, string? elementId)
            : base(ScopeKind.Row, cssClass, elementId)
        {
            Style = style;
            Gap = gap;
            Columns = columns;
        }

        public string? Style { get; }

        public decimal? Gap { get; }

        public IReadOnlyList<decimal>? Columns { get; }

        public override XElement ToElement()
        {
            var element = new XElement("div");
            if (!string.IsNullOrWhiteSpace(ElementId))
            {
                element.SetAttributeValue("id", ElementId);
            }

            if (!string.IsNullOrWhiteSpace(CssClass))
            {
                element.SetAttributeValue("class", CssClass);
            }

            // The row flex layout is always written inline, ahead of the resolved style, so the
            // style can still override it.
            var css = new StringBuilder("display:flex;flex-direction:row;align-items:stretch;");
            css.Append(Style);
            if (Gap is { } gap)
            {
                css.Append($"gap:{gap.ToString(CultureInfo.InvariantCulture)}mm;");
            }

            if (css.Length > 0)
            {
                element.SetAttributeValue("style", css.ToString());
            }

            for (var i = 0; i < Children.Count; i++)
            {
                var column = new XElement("div");
                var weight = Columns != null && i < Columns.Count ? Columns[i] : 1m;
                // A zero flex basis shares the row width purely by weight, regardless of content.
                // min-width:0 lets a column shrink below its content's natural width.
                column.SetAttributeValue("style",
                    "flex:" + weight.ToString(CultureInfo.InvariantCulture) + " 1 0;display:flex;flex-direction:column;min-width:0;");
                if (Children[i] is XElement child)
                {
                    var childStyle = child.Attribute("style")?.Value ?? string.Empty;
                    // flex-grow:1 is prepended so the child fills its column's height. A flex-grow
                    // already in the child's own style comes later and still wins.
                    child.SetAttributeValue("style", "flex-grow:1;" + childStyle);
                }

                column.Add(Children[i]);
                element.Add(column);
            }

            return element;
        }
    }

    /// <summary>
    /// ChildCount is the child count of Scope when the conditional began. Condition is the text
    /// shown in the data attribute and the title.
    /// </summary>
    private sealed record ConditionalMark(Scope Scope, int ChildCount, string Condition, bool Visible);

    /// <summary>
    /// HeaderStyle and CellStyle are kept from BeginTable. Cells and headers carry their own styles
    /// in TableCellModel.
    /// </summary>
    private sealed record TableState(
        ResolvedStyle TableStyle,
        IReadOnlyList<TableColumnNode> Columns,
        ResolvedStyle HeaderStyle,
        ResolvedStyle CellStyle,
        string? ElementId)
    {
        public List<TableCellModel> HeaderCells { get; } = new();

        public List<TableCellModel> HeaderGroups { get; } = new();

        /// <summary>
        /// One list per BeginTableRow, in call order. TableCell always appends to the last list.
        /// </summary>
        public List<List<TableCellModel>> Rows { get; } = new();
    }

    /// <summary>
    /// RowSpan defaults to 1. BuildTable changes it to 2 for ungrouped headers when groups exist.
    /// </summary>
    private sealed record TableCellModel(int ColIndex, ResolvedStyle Style, string? Text, int ColSpan, int RowSpan = 1);

    /// <summary>
    /// PopExpected compares against these kinds. Root is used only for the scope pushed by the
    /// constructor.
    /// </summary>
    private enum ScopeKind
    {
        Root,
        Stack,
        Row,
        Box,
        Absolute,
        KeepTogether,
        Watermark,
        PageLayer,
    }

    /// <summary>
    /// Selects which parts of BuildStyle apply. Text and Cell get text alignment, Cell skips
    /// margins and self alignment, and Span stops before the box model.
    /// </summary>
    private enum StyleTarget
    {
        Text,
        Block,
        Cell,
        Span,
    }
}

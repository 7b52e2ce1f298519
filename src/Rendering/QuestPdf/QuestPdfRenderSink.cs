/*
 * Collects layout calls from a template walk as deferred QuestPDF drawing closures and assembles
 * them into one composition. Container Begin calls push a Scope onto a stack, leaf calls such as
 * Text or Image append a closure to the top scope, and each End call pops its scope and appends
 * one closure to the parent that lays out the popped children. Tables take a separate path: cells
 * are gathered in a TableScope between BeginTable and EndTable, other elements are rejected
 * meanwhile, and EndTable emits a single QuestPDF table. ApplyStyle converts millimetres to points
 * and wraps each container in a fixed order. Images try binding text, then SVG, then raster
 * sources, then a placeholder.
 */
using NetReporter.Runtime;
using NetReporter.Runtime.Abstractions;
using NetReporter.Rendering.Resources;
using NetReporter.Resources;
using NetReporter.Template.Ast;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Drawing;
using QuestPDF.Elements;
using NetReporter.Styles;
using System.Linq;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Implementace IRenderSink pro QuestPDF engine.
/// </summary>
public sealed class QuestPdfRenderSink : RenderSinkBase, IRenderSink
{
    /// <summary>
    /// Optional raster cache; when set, DrawImage routes image bytes through it instead of handing
    /// raw bytes straight to QuestPDF.
    /// </summary>
    internal QuestPdfImageCache? Images { get; init; }
    /// <summary>
    /// Resolver used for SVG, image files, base64 acceptance and downloads; the default instance is
    /// used unless an initializer replaces it.
    /// </summary>
    internal RenderResourceContext Resources { get; init; } = new RenderResourceContext(null, true, true, null, default, null);
    /// <summary>
    /// The root scope pushed by the constructor stays at the bottom, because PopExpected refuses to
    /// pop the last scope. Every leaf closure lands in whatever scope is on top.
    /// </summary>
    private readonly Stack<Scope> _scopes = new();

    /// <summary>
    /// Non-null only between BeginTable and EndTable. While it is set, AddToParent throws, so only
    /// table calls are valid until EndTable.
    /// </summary>
    private TableScope? _currentTable;
    /// <summary>
    /// Color given by ApplyBindingHighlight to text that IsBindingExpression recognises, so
    /// unresolved bindings stand out in the output.
    /// </summary>
    private const string BindingHighlightColor = "#cc0000";

    /// <summary>
    /// Vytvoří instanci render sinku s výchozím root scope.
    /// </summary>
    public QuestPdfRenderSink()
    {
        _scopes.Push(Scope.Root());
    }

    /// <summary>
    /// Sestaví QuestPDF kompozici z akumulované struktury.
    /// </summary>
    /// <returns>Akce, která vykreslí obsah do <see cref="IContainer"/>.</returns>
    public Action<IContainer> Build()
    {
        // Peek returns the root only when every Begin has been matched by its End. Otherwise the
        // innermost open scope's children would be built instead.
        var root = _scopes.Peek();
        var content = root.Actions;

        // The list is captured by reference and read each time QuestPDF invokes the returned
        // action. Zero children draw nothing, one child fills the container directly, and two or
        // more are stacked in a column.
        return container =>
        {
            if (content.Count == 1)
            {
                content[0](container);
            }
            else if (content.Count > 1)
            {
                container.Column(col =>
                {
                    foreach (var item in content)
                    {
                        col.Item().Element(item);
                    }
                });
            }
        };
    }

    /// <summary>
    /// The pushed scope keeps the style and gap until EndStack. Children added in between go into
    /// its Actions.
    /// </summary>
    public void BeginStack(ResolvedStyle style, decimal? gapMm, string? elementId = null)
        => _scopes.Push(Scope.Stack(style, gapMm));

    public void EndStack()
    {
        // The stack is drawn as a column: the style wraps the outside, the optional gap becomes
        // column spacing in points, and children keep their insertion order.
        var scope = PopExpected(ScopeKind.Stack);
        AddToParent(container =>
        {
            container = ApplyStyle(container, scope.Style);
            container.Column(col =>
            {
                if (scope.GapMm is { } gapMm)
                {
                    col.Spacing(MmToPoints(gapMm));
                }

                foreach (var item in scope.Actions)
                {
                    col.Item().Element(item);
                }
            });
        });
    }

    /// <summary>
    /// The column weights are stored with the scope and applied per child by index in EndRow.
    /// </summary>
    public void BeginRow(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns, string? elementId = null)
        => _scopes.Push(Scope.Row(style, gapMm, columns));

    public void EndRow()
    {
        var scope = PopExpected(ScopeKind.Row);
        AddToParent(container =>
        {
            container = ApplyStyle(container, scope.Style);
            container.Row(row =>
            {
                if (scope.GapMm is { } gapMm)
                {
                    row.Spacing(MmToPoints(gapMm));
                }

                // Child i gets relative weight columns[i]. Children past the end of the list, or
                // all children when no list is set, get the default weight of 1. For example,
                // weights [2, 1] with three children give the shares 2:1:1, so the first child
                // takes half the row.
                var actions = scope.Actions;
                var relativeColumns = scope.Columns;
                for (var i = 0; i < actions.Count; i++)
                {
                    var action = actions[i];
                    if (relativeColumns is not null && i < relativeColumns.Count)
                    {
                        row.RelativeItem((float)relativeColumns[i]).Element(action);
                        continue;
                    }

                    row.RelativeItem().Element(action);
                }
            });
        });
    }

    public void BeginBox(ResolvedStyle style, string? elementId = null)
        => _scopes.Push(Scope.Box(style));

    public void EndBox()
    {
        // A box is a styled column with no spacing, so its children simply stack inside the
        // style's margins, borders and padding.
        var scope = PopExpected(ScopeKind.Box);
        AddToParent(container =>
        {
            container = ApplyStyle(container, scope.Style);
            container.Column(col =>
            {
                foreach (var item in scope.Actions)
                {
                    col.Item().Element(item);
                }
            });
        });
    }

    /// <summary>
    /// zIndex and opacity are stored on the scope together with position and size.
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
        => _scopes.Push(Scope.Absolute(style, xMm, yMm, widthMm, heightMm, zIndex, opacity));

    public void EndAbsolute()
    {
        // The position is applied as offsets from the element's normal place in the parent rather
        // than as page coordinates. For example, xMm = 10 gives an X offset of about 28.35 pt.
        var scope = PopExpected(ScopeKind.Absolute);
        AddToParent(container =>
        {
            container = ApplyStyle(container, scope.Style);
            // A missing X or Y offset counts as 0 mm.
            container = container
                .OffsetX(MmToPoints(scope.XMm ?? 0m))
                .OffsetY(MmToPoints(scope.YMm ?? 0m));

            // Width and height are fixed only when given. Otherwise the element sizes from its
            // parent and content.
            if (scope.WidthMm is { } width)
            {
                container = container.Width(MmToPoints(width));
            }

            if (scope.HeightMm is { } height)
            {
                container = container.Height(MmToPoints(height));
            }

            // Aligning left and top stops the column from stretching over the space that was
            // offset or constrained, so content starts at the offset corner.
            container = container.AlignLeft().AlignTop();

            container.Column(col =>
            {
                foreach (var item in scope.Actions)
                {
                    col.Item().Element(item);
                }
            });
        });
    }

    /// <summary>
    /// Draws an empty element that only takes up the given height and width plus whatever margins,
    /// borders and padding the style adds.
    /// </summary>
    public void Spacer(ResolvedStyle style, decimal? heightMm, decimal? widthMm, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);

            if (heightMm is { } height)
            {
                container = container.Height(MmToPoints(height));
            }

            if (widthMm is { } width)
            {
                container = container.Width(MmToPoints(width));
            }

            // An empty child is attached so the sized container has content.
            container.Element(_ => { });
        });
    }

    public void PageBreak(string? elementId = null)
    {
        // The break closure sits in the current scope like any other child, so its effect depends
        // on where that scope lays out its children.
        AddToParent(container => container.PageBreak());
    }

    /// <summary>
    /// The scope has a default style, so EndKeepTogether adds no styling around the children.
    /// </summary>
    public void BeginKeepTogether()
        => _scopes.Push(Scope.KeepTogether());

    public void EndKeepTogether()
    {
        // PopExpected throws if the top scope is not a KeepTogether. The scope is already popped
        // by the time it throws.
        var scope = PopExpected(ScopeKind.KeepTogether);

        // Prázdný KeepTogether (např. skrytý prvek) – nic nevykreslujeme.
        // Jinak QuestPDF vyhodí "PreventPageBreak: child has not been resolved...".
        if (scope.Actions.Count == 0)
        {
            return;
        }

        // The children are wrapped in a column inside PreventPageBreak, so the whole group moves
        // to the next page instead of splitting, when it fits on a page.
        AddToParent(container =>
        {
            container.PreventPageBreak()
                .Column(col =>
                {
                    foreach (var item in scope.Actions)
                    {
                        col.Item().Element(item);
                    }
                });
        });
    }

    /// <summary>
    /// The text alignment is set on the inline text descriptor, because the numbers are spans
    /// inside a single text element.
    /// </summary>
    public void PageNumbers(ResolvedStyle style, PageNumbersNode node, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            container.Text(text =>
            {
                ApplyTextAlignInline(text, style.Align);
                AppendPageNumbers(text, node);
            });
        });
    }

    public void Line(ResolvedStyle style, LineNode node, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);

            // Without a thickness the line is 1 pt thick, otherwise the thickness is converted
            // from mm. For example, 0.9 mm gives about 2.55 pt.
            var width = node.ThicknessMm is { } thickness ? MmToPoints(thickness) : 1.0f;
            // A line color on the node overrides the style's text color. If both are blank, no
            // LineColor call is made and the line keeps the QuestPDF default.
            var color = !string.IsNullOrWhiteSpace(node.Color) ? node.Color! : style.Color;
            // Any orientation other than "vertical", compared case-insensitively after trimming,
            // including null, draws a horizontal line.
            var isVertical = (node.Orientation ?? "Horizontal").Trim().ToLowerInvariant() == "vertical";

            var kind = LineStyles.Parse(node.LineStyle);
            if (kind == LineStyleKind.Double)
            {
                // Double = dvě vnější čáry po 1/3 tloušťky, uprostřed přeskočí 1/3 mezera → celková tloušťka zůstane `width`.
                var third = width / 3f;
                // Each of the two outer bars takes one third of the total thickness. For example,
                // 2.55 pt gives bars of about 0.85 pt with a gap of 0.85 pt between them.
                void DrawBar(IContainer target)
                {
                    var bar = isVertical ? target.LineVertical(third) : target.LineHorizontal(third);
                    if (!string.IsNullOrWhiteSpace(color))
                    {
                        bar.LineColor(color!);
                    }
                }

                // A vertical double line is three fixed-width row slots side by side, with the
                // middle slot left empty. A horizontal one is three stacked column items, with the
                // middle item set to the gap height.
                if (isVertical)
                {
                    container.Row(row =>
                    {
                        DrawBar(row.ConstantItem(third));
                        row.ConstantItem(third); // skipped space in the middle
                        DrawBar(row.ConstantItem(third));
                    });
                }
                else
                {
                    container.Column(column =>
                    {
                        DrawBar(column.Item());
                        column.Item().Height(third);
                        DrawBar(column.Item());
                    });
                }
            }
            else
            {
                // For non-double kinds the pattern is derived from the kind and thickness. A null
                // pattern draws a continuous line.
                var dash = LineStyles.DashPattern(kind, width);
                void Draw(IContainer target)
                {
                    var line = isVertical ? target.LineVertical(width) : target.LineHorizontal(width);
                    if (!string.IsNullOrWhiteSpace(color))
                    {
                        line.LineColor(color!);
                    }

                    if (dash is not null)
                    {
                        line.LineDashPattern(dash);
                    }
                }

                Draw(container);
            }
        });
    }

    /// <summary>
    /// A null text is rendered as an empty string, so the element still takes its styled place in
    /// the layout.
    /// </summary>
    public void Text(ResolvedStyle style, string? text, int? maxLines, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            var content = text ?? string.Empty;
            // With a positive maxLines the text is built inline so ClampLines can cut it with an
            // ellipsis. A null, zero or negative value uses block text with no limit.
            if (maxLines is > 0)
            {
                container.Text(t =>
                {
                    ApplyTextAlignInline(t, style.Align);
                    t.ClampLines(maxLines.Value, "…");
                    ApplyBindingHighlight(t.Span(content), content);
                });
            }
            else
            {
                // The block path highlights before aligning, and both act on the same descriptor,
                // so the order does not change the result.
                var desc = container.Text(content);
                ApplyBindingHighlight(desc, content);
                ApplyTextAlignBlock(desc, style.Align);
            }
        });
    }

    /// <summary>
    /// Vykreslí odstavec: stack spanu s nezávislým stylingem, first-line indentation a blok max lines.
    /// </summary>
    /// <param name="style">Rodičovský resolved styl odstavce.</param>
    /// <param name="spans">Resolved spany s vlastními styly vyřešenými v parseru.</param>
    /// <param name="firstLineIndentationMm">Odsazení první řádky v mm (QuestPDF span nepodporuje F-L odečet, simulace mezerami).</param>
    /// <param name="maxLines">Maximální počet řádek (volitelně), aplikuje se přes clamp.</param>
    /// <param name="elementId">Deterministický ID prvku.</param>
    public void Paragraph(
        ResolvedStyle style,
        IReadOnlyList<ResolvedParagraphSpan> spans,
        decimal? firstLineIndentationMm,
        int? maxLines,
        string? elementId = null)
    {
        // The first-line indent, the optional clamp and the spans all go into one text element. A
        // paragraph therefore wraps as a single flow even when spans differ in style.
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            container.Text(text =>
            {
                ApplyTextAlignInline(text, style.Align);
                if (maxLines is > 0)
                {
                    text.ClampLines(maxLines.Value, "…");
                }

                // The indent is imitated with non-breaking spaces assumed to be half the font size
                // wide. For example, 5 mm is about 14.17 pt, at the default 12 pt a space is 6 pt,
                // and ceil(14.17 / 6) gives 3 spaces. At least one space is always emitted.
                if (firstLineIndentationMm is { } indentMm)
                {
                    var points = MmToPoints(indentMm);
                    var fs = (float)(style.FontSize ?? 12);
                    var space = Math.Max(1f, fs * 0.5f);
                    var count = Math.Max(1, (int)Math.Ceiling(points / space));
                    text.Span(new string('\u00A0', count));
                }

                // With no spans an empty span is still added, so the text element is never left
                // empty.
                if (spans.Count == 0)
                {
                    text.Span(string.Empty);
                    return;
                }

                // Each span keeps its own resolved style on top of the paragraph's default text
                // style. Highlighting runs after ApplySpanStyle, so a binding expression's
                // highlight color replaces the span's own color.
                foreach (var span in spans)
                {
                    var content = span.Text ?? string.Empty;
                    var spanDescriptor = text.Span(content);
                    ApplySpanStyle(spanDescriptor, span.Style);
                    ApplyBindingHighlight(spanDescriptor, content);
                }
            });
        });
    }

    public void HttpLink(ResolvedStyle style, string? text, string url, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            // A blank URL leaves the text as plain text without a hyperlink wrapper. The text
            // itself is still drawn.
            var linked = string.IsNullOrWhiteSpace(url) ? container : container.Hyperlink(url);
            var content = text ?? string.Empty;
            var desc = linked.Text(content);
            ApplyBindingHighlight(desc, content);
            ApplyTextAlignBlock(desc, style.Align);
        });
    }

    /// <summary>
    /// The simple overload wraps its arguments into a ResolvedImage with no alt text and uses the
    /// same rendering path.
    /// </summary>
    public void Image(ResolvedStyle style, string? src, decimal? widthMm, decimal? heightMm, string? elementId = null)
        => Image(style, new ResolvedImage(src, widthMm, heightMm, null), elementId);

    /// <summary>
    /// Vykreslí obrázek: SVG zdroje přímo, rastery přes resolver zdrojů.
    /// Když se zdroj nepodaří načíst, zkusí vykreslit fallback placeholder.
    /// </summary>
    public void Image(ResolvedStyle style, ResolvedImage image, string? elementId = null)
    {
        // The image is deconstructed here, outside the closure, so the closure captures the four
        // values and not the record.
        var (src, widthMm, heightMm, alt) = image;
        AddToParent(container =>
        {
            // Padding is removed from the style given to ApplyStyle and re-applied below after the
            // width or height. This keeps the size constraint around the padding, so the padding
            // eats into the given box. For example, a 30 mm width with 2 mm side padding leaves 26
            // mm for the image.
            var imageStyle = style with
            {
                PaddingMm = null,
                PaddingTopMm = null,
                PaddingRightMm = null,
                PaddingBottomMm = null,
                PaddingLeftMm = null
            };
            container = ApplyStyle(container, imageStyle);

            // Width takes precedence: when both are given only the width is constrained, and the
            // height is applied only when the width is missing.
            if (widthMm is { } w)
            {
                container = container.Width(MmToPoints(w));
            }
            else if (heightMm is { } hOnly)
            {
                container = container.Height(MmToPoints(hOnly));
            }

            // Padding
            if (style.PaddingTopMm is not null || style.PaddingRightMm is not null || style.PaddingBottomMm is not null || style.PaddingLeftMm is not null ||
                style.PaddingMm is not null)
            {
                // Each side uses its own padding, or the general PaddingMm, or 0 pt when neither
                // is set.
                var pt = (style.PaddingTopMm ?? style.PaddingMm) is { } mTop ? MmToPoints(mTop) : 0f;
                var pr = (style.PaddingRightMm ?? style.PaddingMm) is { } mRight ? MmToPoints(mRight) : 0f;
                var pb = (style.PaddingBottomMm ?? style.PaddingMm) is { } mBottom ? MmToPoints(mBottom) : 0f;
                var pl = (style.PaddingLeftMm ?? style.PaddingMm) is { } mLeft ? MmToPoints(mLeft) : 0f;
                container = container.PaddingLeft(pl).PaddingRight(pr).PaddingTop(pt).PaddingBottom(pb);
            }

            // A null or unknown ImageAlign ends up in the left-align branch of
            // ApplyHorizontalAlign.
            container = ApplyImageAlign(container, style.ImageAlign);

            // Alt text is attached as a semantic image marker around the content.
            if (!string.IsNullOrWhiteSpace(alt))
            {
                container = container.SemanticImage(alt);
            }

            // Nevyhodnocený {{...}} zdroj se vypíše jako zvýrazněný text.
            if (IsBindingExpression(src))
            {
                var textDescriptor = container.Text(src);
                ApplyBindingHighlight(textDescriptor, src);
                return;
            }

            // SVG is tried before raster resolution. A source that is both SVG and raster stops
            // here.
            if (TryRenderAsSvg(container, src))
            {
                return;
            }

            // ResolveImage already places the image in the container when it succeeds, so only the
            // fit still has to be applied to the returned descriptor.
            var image = ResolveImage(container, src);

            if (image is not null)
            {
                ApplyImageFit(image, style.ImageFit);
                return;
            }

            // A null result means every raster source failed, so the placeholder SVG is drawn
            // instead.
            try
            {
                container.Svg(GetFallbackImageSvg());
            }
            catch
            {
                // fallback may fail too — leave the element blank.
            }
        });
    }

    /// <summary>
    /// Width and height constrain the container when given. The same values are also passed to the
    /// SVG generator together with the mm-to-points converter.
    /// </summary>
    public void Barcode(ResolvedStyle style, string? value, string? format, bool? showValue, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            if (widthMm is { } w)
            {
                container = container.Width(MmToPoints(w));
            }
            if (heightMm is { } h)
            {
                container = container.Height(MmToPoints(h));
            }

            // A null value becomes an empty string before encoding. When the generator returns a
            // blank result, nothing is drawn inside the styled container.
            var svg = RenderBarcodeSvg(value ?? string.Empty, format, showValue, widthMm, heightMm, 160f, 60f, MmToPoints);
            if (!string.IsNullOrWhiteSpace(svg))
            {
                container.Svg(svg!);
            }
        });
    }

    /// <summary>
    /// A 2D code is square: sizeMm sets both width and height to the same number of points.
    /// </summary>
    public void Code2D(ResolvedStyle style, string? value, string? format, decimal? sizeMm, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            if (sizeMm is { } size)
            {
                var w = MmToPoints(size);
                container = container.Width(w).Height(w);
            }

            var svg = RenderCode2DSvg(value ?? string.Empty, format);
            if (!string.IsNullOrWhiteSpace(svg))
            {
                container.Svg(svg!);
            }
        });
    }

    /// <summary>
    /// A payment code with no payload is skipped before anything is added, so it leaves no space in
    /// the layout.
    /// </summary>
    public void PaymentQr(ResolvedStyle style, ResolvedPaymentQr qr, string? elementId = null)
    {
        if (qr.Payload is null) return;
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            // SizeMm sets the column width and the code's height, so the caption below shares the
            // code's width.
            var size = MmToPoints(qr.SizeMm);
            container.Width(size).Column(column =>
            {
                // The EPC flag is true only when Standard equals "Epc", ignoring case.
                var svg = RenderQrCodeSvg(qr.Payload!, string.Equals(qr.Standard, "Epc", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(svg))
                {
                    column.Item().Height(size).Svg(svg!);
                }
                if (!string.IsNullOrWhiteSpace(qr.Caption))
                {
                    column.Item().AlignCenter().Text(qr.Caption!);
                }
            });
        });
    }

    public void Checkbox(ResolvedStyle style, bool isChecked, string? variant, decimal? sizeMm, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            // Every variant except "Plain" draws the frame, including a null or blank variant.
            var bordered = !string.Equals(variant?.Trim(), "Plain", StringComparison.OrdinalIgnoreCase);
            // Without an explicit size the box is 1.2 times the font size, with 10 pt when no size
            // is set, which gives 12 pt.
            var size = sizeMm is { } s ? MmToPoints(s) : (float)((style.FontSize ?? 10) * 1.2m);
            container = container.Width(size).Height(size);

            var svg = RenderCheckboxSvg(isChecked, bordered, style.Color, size);
            container.Svg(svg);
        });
    }

    /// <summary>
    /// The chart SVG is produced by a callback that receives the size the layout actually gives, so
    /// it fits the final space.
    /// </summary>
    public void Chart(ResolvedStyle style, ResolvedChart chart, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        AddToParent(container =>
        {
            container = ApplyStyle(container, style);
            if (widthMm is { } w)
            {
                container = container.Width(MmToPoints(w));
            }

            // The height is always fixed and defaults to 70 mm, about 198.4 pt, while the width is
            // fixed only when given.
            container = container.Height(MmToPoints(heightMm ?? 70m));

            container.Svg(size => RenderChartSvg(chart, style, size.Width, size.Height));
        });
    }

    /// <summary>
    /// Otevře novou tabulku s předanými sloupci a stylingem.
    /// </summary>
    /// <param name="tableStyle">Styl celé tabulky.</param>
    /// <param name="columns">Šířkové parametry sloupců.</param>
    /// <param name="headerStyle">Styl záhlaví tabulky.</param>
    /// <param name="cellStyle">Výchozí styl buněk.</param>
    /// <param name="repeatHeaderEveryPage">Zda opakovat záhlaví na dalších stránkách.</param>
    public void BeginTable(
        ResolvedStyle tableStyle,
        IReadOnlyList<TableColumnNode> columns,
        ResolvedStyle headerStyle,
        ResolvedStyle cellStyle,
        bool repeatHeaderEveryPage,
        string? elementId = null)
    {
        // Only one table can be open at a time, because a single _currentTable field holds it.
        if (_currentTable is not null)
        {
            throw new InvalidOperationException("Vnořené tabulky nejsou v této kostře podporované.");
        }

        // From here until EndTable, AddToParent throws, so only header, row and cell calls are
        // allowed.
        _currentTable = new TableScope(tableStyle, columns, headerStyle, cellStyle, repeatHeaderEveryPage);
    }

    /// <summary>
    /// There are 72 points to the inch and 25.4 mm to the inch, so 1 mm is about 2.83465 pt. For
    /// example, 10 mm becomes 28.3465 pt.
    /// </summary>
    private static float MmToPoints(decimal mm) => (float)(mm * 2.83465m);

    /// <summary>
    /// Header cells are stored until EndTable, where they are ordered by column index, so the call
    /// order does not matter.
    /// </summary>
    public void TableHeaderCell(
        int colIndex,
        ResolvedStyle style,
        string? text)
    {
        EnsureTable();
        _currentTable!.HeaderCells.Add(new TableCellModel(colIndex, style, text, ColSpan: 1));
    }

    public void TableHeaderGroup(
        int colIndex,
        int colSpan,
        ResolvedStyle style,
        string? text)
    {
        EnsureTable();
        // The span is clamped to at least 1, so a zero or negative colSpan still covers one
        // column.
        _currentTable!.HeaderGroups.Add(new TableCellModel(colIndex, style, text, Math.Max(1, colSpan)));
    }

    public void BeginTableRow()
    {
        EnsureTable();
        // Rows are delimited only by this call. Each following TableCell goes into the newest row.
        _currentTable!.Rows.Add(new List<TableCellModel>());
    }

    public void TableCell(int colIndex, ResolvedStyle style, string? text, int colSpan = 1)
        => TableCell(colIndex, style, text, colSpan, 1);

    /// <summary>
    /// Both spans are clamped to at least 1. A cell is positioned by its column index, not by its
    /// order within the row.
    /// </summary>
    public void TableCell(int colIndex, ResolvedStyle style, string? text, int colSpan, int rowSpan)
    {
        EnsureTable();
        // A cell before any BeginTableRow has no row to join, so this throws.
        var current = _currentTable!.Rows.LastOrDefault()
            ?? throw new InvalidOperationException("TableCell volán bez BeginTableRow.");
        current.Add(new TableCellModel(colIndex, style, text, Math.Max(1, colSpan), Math.Max(1, rowSpan)));
    }

    public void EndTableRow()
    {
        // positions are resolved by colIndex at render time (no layout needed here)
    }

    /// <summary>
    /// EndTable throws if no table is open.
    /// </summary>
    public void EndTable()
    {
        EnsureTable();
        var table = _currentTable!;
        // The field is cleared before AddToParent, because AddToParent throws while a table is
        // open.
        _currentTable = null;

        AddToParent(container =>
        {
            // selfAlign is false here, so the table's self-alignment settings are not applied to
            // its container.
            container = ApplyStyle(container, table.TableStyle, selfAlign: false);
            container.Table(t =>
            {
                t.ColumnsDefinition(cols =>
                {
                    foreach (var node in table.Columns)
                    {
                        // The column width is parsed as a relative weight, with 1 as the fallback.
                        var star = TableLayout.ParseStarWidth(node.Width, 1f);
                        cols.RelativeColumn(star);
                    }
                });

                t.Header(header =>
                {
                    // The column indexes covered by any header group are collected so the header
                    // cells below know whether to sit under a group.
                    var groupedCols = new HashSet<int>();
                    foreach (var group in table.HeaderGroups)
                    {
                        for (int c = group.ColIndex; c < group.ColIndex + group.ColSpan; c++)
                        {
                            groupedCols.Add(c);
                        }
                        // Groups occupy header row 1, starting at the 1-based column ColIndex + 1
                        // and spanning ColSpan columns. For example, ColIndex 1 with span 2 covers
                        // QuestPDF columns 2 and 3.
                        RenderTableCell(header.Cell().Row(1).Column((uint)(group.ColIndex + 1)).ColumnSpan((uint)group.ColSpan), group);
                    }

                    // Při group-headeru se nesdružené buňky záhlaví roztáhnou přes oba řádky.
                    var headerRowSpan = groupedCols.Count > 0 ? 2u : 1u;

                    // For example, with one group over indexes 1 and 2, header cells 1 and 2 go to
                    // row 2 under the group, and header cell 0 starts in row 1 and spans both
                    // rows. With no groups every header cell sits in row 1 with a row span of 1.
                    foreach (var cell in table.HeaderCells.OrderBy(x => x.ColIndex))
                    {
                        var position = groupedCols.Contains(cell.ColIndex)
                            ? header.Cell().Row(2u)
                            : header.Cell().Row(1u).RowSpan(headerRowSpan);
                        RenderTableCell(position.Column((uint)(cell.ColIndex + 1)), cell);
                    }
                });

                // Body rows are numbered from 1 in their own section. Each cell's 1-based column,
                // column span and row span come from its model, so gaps in ColIndex leave empty
                // slots.
                for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                {
                    foreach (var cell in table.Rows[rowIndex].OrderBy(x => x.ColIndex))
                    {
                        RenderTableCell(
                            t.Cell()
                                .Row((uint)(rowIndex + 1))
                                .Column((uint)(cell.ColIndex + 1))
                                .ColumnSpan((uint)cell.ColSpan)
                                .RowSpan((uint)cell.RowSpan),
                            cell);
                    }
                }
            });
        });
    }

    /// <summary>
    /// Cell padding from TableLayout is folded into the style first. ApplyStyle then runs without
    /// self-alignment and with the row's minimum height, and the vertical alignment is applied
    /// last, inside that height.
    /// </summary>
    private void RenderTableCell(IContainer container, TableCellModel cell)
    {
        var cellStyle = TableLayout.WithCellPadding(cell.Style);
        container = ApplyStyle(container, cellStyle, selfAlign: false, contentMinHeightMm: cellStyle.RowMinHeightMm);
        container = ApplyCellVerticalAlign(container, cellStyle.CellVerticalAlign);
        if (cell.RowSpan > 1)
        {
            // Cells spanning rows are wrapped in Repeat, which QuestPDF renders again on each page
            // the spanned area reaches.
            container = container.Repeat();
        }
        var cellText = cell.Text ?? string.Empty;
        var textDescriptor = container.Text(cellText);
        ApplyBindingHighlight(textDescriptor, cellText);
        // The horizontal alignment comes from the cell's original style, not from the padded copy.
        // Both carry the same Align value unless WithCellPadding changes it.
        ApplyTextAlignBlock(textDescriptor, cell.Style.Align);
    }

    /// <summary>
    /// Every non-table element goes through this method, so adding one while a table is open throws
    /// instead of landing in a scope.
    /// </summary>
    private void AddToParent(Action<IContainer> action)
    {
        if (_currentTable is not null)
        {
            throw new InvalidOperationException("Pokus o vložení elementu během skládání tabulky mimo TableCell.");
        }

        _scopes.Peek().Actions.Add(action);
    }

    /// <summary>
    /// It pops the current scope and checks that it is of the kind the End call expects. This
    /// catches unbalanced or crossed Begin and End calls, such as EndRow closing a Stack.
    /// </summary>
    private Scope PopExpected(ScopeKind kind)
    {
        if (_scopes.Count <= 1)
        {
            throw new InvalidOperationException("Chyba skládání: pokus o pop root scope.");
        }

        // On a kind mismatch the scope has already been popped before the exception is thrown.
        var scope = _scopes.Pop();
        if (scope.Kind != kind)
        {
            throw new InvalidOperationException($"Chyba skládání: očekáván {kind}, ale byl {scope.Kind}.");
        }

        return scope;
    }

    private void EnsureTable()
    {
        if (_currentTable is null)
        {
            throw new InvalidOperationException("Table operace volána mimo BeginTable/EndTable.");
        }
    }

    /// <summary>
    /// It returns the primary font followed by the non-blank fallbacks, in order. An empty array
    /// means no family is set, so the inherited font stays.
    /// </summary>
    internal static string[] GetFontFamilies(ResolvedStyle style)
    {
        var values = new List<string>();
        if (!string.IsNullOrWhiteSpace(style.Font))
        {
            values.Add(style.Font!);
        }
        if (style.FontFallbacks is { Count: > 0 })
        {
            values.AddRange(style.FontFallbacks.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        return values.ToArray();
    }

    /// <summary>
    /// Snapshot cache metrik QuestPDF klienta. Není synchronizovány, slouží jen pro diagnostiku/testy.
    /// </summary>
    public sealed record ImageCacheMetrics(
        int Base64Entries,
        int DownloadEntries,
        long Base64Hits,
        long Base64Misses,
        long DownloadHits,
        long DownloadMisses,
        double Base64HitRate,
        double DownloadHitRate);

    // Okraje: per-side barva (CSS-ekviv.). Layered: per-side přebil top-level border.
    private static IContainer ApplyBorders(IContainer container, ResolvedStyle style)
    {
        // Per-side borders override the top-level Border side by side. For example, Border 1 pt
        // black with BorderLeft 2 pt blue gives black top, right and bottom and a blue left side.
        var noPerSideBorders = style.BorderTop is null
            && style.BorderRight is null
            && style.BorderBottom is null
            && style.BorderLeft is null;

        // no per-side border → single solid border or none
        if (noPerSideBorders && (style.Border is null || IsSolid(style.Border)))
        {
            return style.Border is not null
                ? container.Border((float)style.Border.Width).BorderColor(style.Border.Color)
                : container;
        }

        // A side with no border of its own inherits the top-level one.
        var top = style.BorderTop ?? style.Border;
        var right = style.BorderRight ?? style.Border;
        var bottom = style.BorderBottom ?? style.Border;
        var left = style.BorderLeft ?? style.Border;

        // Nesolidní okraje se kreslí zvláštní vrstvou.
        if (new[] { top, right, bottom, left }.Any(b => b is not null && b.Width > 0 && !IsSolid(b)))
        {
            container = LineStyles.AddBorderLayer(container, ToBorderSide(top), ToBorderSide(right), ToBorderSide(bottom), ToBorderSide(left));
        }

        // Solid sides are grouped by color, ignoring case, and each group draws only its own
        // sides. For example, red top and bottom with a blue left gives two passes: first top and
        // bottom at their widths in red, then only the left in blue.
        var groups = new[] { top, right, bottom, left }
            .Where(b => b is not null && b.Width > 0 && IsSolid(b))
            .Select(b => b!.Color)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var color in groups)
        {
            // A zero padding is inserted between color groups, so each group's border calls work
            // on a new wrapper element instead of changing the previous group's border.
            if (color != groups[0])
            {
                container = container.Padding(0);
            }

            container = container
                .BorderTop(BorderWidth(top, color))
                .BorderRight(BorderWidth(right, color))
                .BorderBottom(BorderWidth(bottom, color))
                .BorderLeft(BorderWidth(left, color));

            if (!string.IsNullOrWhiteSpace(color)) container = container.BorderColor(color!);
        }

        return container;
    }

    /// <summary>
    /// It returns the side's width only when the side is solid, wider than zero, and of the given
    /// color. Any other side gets 0, which keeps it out of that color group's pass.
    /// </summary>
    internal static float BorderWidth(BorderNode? border, string? color) =>
        border is not null && border.Width > 0 && IsSolid(border)
        && string.Equals(border.Color, color, StringComparison.OrdinalIgnoreCase)
            ? (float)border.Width
            : 0f;

    /// <summary>
    /// Only sides whose parsed line style is Solid are drawn as plain borders. Every other style
    /// goes to the separate border layer.
    /// </summary>
    internal static bool IsSolid(BorderNode border) =>
        LineStyles.Parse(border.LineStyle) == LineStyleKind.Solid;

    /// <summary>Převede border na <see cref="BorderSide"/> (null = bez okraje).</summary>
    internal static BorderSide? ToBorderSide(BorderNode? border) =>
        border is not null && border.Width > 0 && LineStyles.Parse(border.LineStyle) is var kind and not LineStyleKind.None
            ? new BorderSide((float)border.Width, border.Color, kind)
            : null;

    /// <summary>
    /// Each call wraps the container in the order used below: default text style, self-alignment,
    /// margin, background, rotation, borders, shadow, padding, minimum height and content
    /// alignment. Later calls sit inside earlier ones, so margin lies outside the background and
    /// border, and padding lies inside the border.
    /// </summary>
    private static IContainer ApplyStyle(
        IContainer container,
        ResolvedStyle style,
        bool selfAlign = true,
        decimal? contentMinHeightMm = null)
    {
        // These are defaults inherited by all text in the container. A span can still override
        // them through ApplySpanStyle.
        container = container.DefaultTextStyle(ts =>
        {
            var families = GetFontFamilies(style);
            if (families.Length > 0)
            {
                ts = ts.FontFamily(families);
            }

            if (style.FontSize is { } fs)
            {
                ts = ts.FontSize((float)fs);
            }

            // A named font weight wins over the Bold flag, and Bold alone maps to SemiBold rather
            // than Bold.
            if (!string.IsNullOrWhiteSpace(style.FontWeight))
            {
                ts = ApplyFontWeight(ts, style.FontWeight!);
            }
            else if (style.Bold == true)
            {
                ts = ts.SemiBold();
            }

            if (style.Italic == true)
            {
                ts = ts.Italic();
            }

            if (style.Underline == true)
            {
                ts = ts.Underline();
            }

            if (style.Overline == true)
            {
                ts = ts.Overline();
            }

            if (style.Strikethrough == true)
            {
                ts = ts.Strikethrough();
            }

            if (!string.IsNullOrWhiteSpace(style.DecorationStyle))
            {
                ts = ApplyDecorationStyle(ts, style.DecorationStyle!);
            }

            if (!string.IsNullOrWhiteSpace(style.DecorationColor))
            {
                ts = ts.DecorationColor(style.DecorationColor!);
            }

            if (style.DecorationThickness is { } decorationThickness)
            {
                ts = ts.DecorationThickness((float)decorationThickness);
            }

            if (!string.IsNullOrWhiteSpace(style.Color))
            {
                ts = ts.FontColor(style.Color!);
            }

            if (!string.IsNullOrWhiteSpace(style.Background))
            {
                ts = ts.BackgroundColor(style.Background!);
            }

            if (style.LineHeight is { } lineHeight)
            {
                ts = ts.LineHeight((float?)lineHeight);
            }

            if (style.LetterSpacing is { } letterSpacing)
            {
                ts = ts.LetterSpacing((float)letterSpacing);
            }

            if (style.WordSpacing is { } wordSpacing)
            {
                ts = ts.WordSpacing((float)wordSpacing);
            }

            if (style.Subscript == true)
            {
                ts = ts.Subscript();
            }

            if (style.Superscript == true)
            {
                ts = ts.Superscript();
            }

            if (style.FontFeatures is { Count: > 0 })
            {
                foreach (var feature in style.FontFeatures.Where(f => !string.IsNullOrWhiteSpace(f)))
                {
                    ts = ts.EnableFontFeature(feature);
                }
            }

            return ts;
        });

        // Self-alignment places the whole element within its parent and is applied first, so it
        // works outside the margins. Tables and cells turn it off with selfAlign: false.
        if (selfAlign && !string.IsNullOrWhiteSpace(style.SelfAlignVertical))
        {
            container = NormalizeVerticalAlign(style.SelfAlignVertical!) switch
            {
                "center" => container.AlignMiddle(),
                "bottom" => container.AlignBottom(),
                _ => container.AlignTop()
            };
        }

        if (selfAlign && !string.IsNullOrWhiteSpace(style.SelfAlign))
        {
            container = ApplyHorizontalAlign(container, style.SelfAlign!);
        }

        // Margins are built as outer padding. Each side uses its own value or the general
        // MarginMm. For example, MarginMm 2 with MarginTopMm 5 gives about 14.17 pt on top and
        // 5.67 pt on the other sides.
        var marginTop = style.MarginTopMm ?? style.MarginMm;
        var marginRight = style.MarginRightMm ?? style.MarginMm;
        var marginBottom = style.MarginBottomMm ?? style.MarginMm;
        var marginLeft = style.MarginLeftMm ?? style.MarginMm;

        if (marginTop is not null || marginRight is not null || marginBottom is not null || marginLeft is not null)
        {
            var mt = marginTop is { } mTopMm ? MmToPoints(mTopMm) : 0f;
            var mr = marginRight is { } mRightMm ? MmToPoints(mRightMm) : 0f;
            var mb = marginBottom is { } mBottomMm ? MmToPoints(mBottomMm) : 0f;
            var ml = marginLeft is { } mLeftMm ? MmToPoints(mLeftMm) : 0f;

            container = container.PaddingLeft(ml).PaddingRight(mr).PaddingTop(mt).PaddingBottom(mb);
        }

        // The background sits inside the margin, so the margin area stays uncoloured.
        if (!string.IsNullOrWhiteSpace(style.Background))
        {
            container = container.Background(style.Background!);
        }

        // Quarter turns rotate the layout itself, so width and height are swapped when space is
        // measured. Any other result draws the content at the raw angle with a visual rotation.
        if (style.RotateDeg is { } rotateDeg)
        {
            container = RotationHelper.QuarterTurns(rotateDeg) switch
            {
                1 => container.RotateLayoutClockwise(),
                2 => container.RotateLayoutClockwise().RotateLayoutClockwise(),
                3 => container.RotateLayoutCounterclockwise(),
                _ => container.Rotate((float)rotateDeg)
            };
        }

        // Borders come after the background and before the padding, so the padding is the space
        // between the border and the content.
        container = ApplyBorders(container, style);

        // Missing shadow values default to 0. A blank shadow color keeps the BoxShadowStyle
        // default.
        if (style.Shadow is { } shadow)
        {
            var boxShadow = new BoxShadowStyle
            {
                Blur = shadow.Blur is { } blur ? (float)blur : 0f,
                Spread = shadow.Spread is { } spread ? (float)spread : 0f,
                OffsetX = shadow.OffsetX is { } ox ? (float)ox : 0f,
                OffsetY = shadow.OffsetY is { } oy ? (float)oy : 0f
            };

            if (!string.IsNullOrWhiteSpace(shadow.Color))
            {
                boxShadow.Color = shadow.Color!;
            }

            container = container.Shadow(boxShadow);
        }

        // Pokud jsou definovány per-side paddingy, aplikuj je jako padding
        var padTop = style.PaddingTopMm ?? style.PaddingMm;
        var padRight = style.PaddingRightMm ?? style.PaddingMm;
        var padBottom = style.PaddingBottomMm ?? style.PaddingMm;
        var padLeft = style.PaddingLeftMm ?? style.PaddingMm;

        // Sides without a value get 0 pt padding, but only when at least one padding value is set.
        if (padTop is not null || padRight is not null || padBottom is not null || padLeft is not null)
        {
            var pt = padTop is { } pTopMm ? MmToPoints(pTopMm) : 0f;
            var pr = padRight is { } pRightMm ? MmToPoints(pRightMm) : 0f;
            var pb = padBottom is { } pBottomMm ? MmToPoints(pBottomMm) : 0f;
            var pl = padLeft is { } pLeftMm ? MmToPoints(pLeftMm) : 0f;

            container = container.PaddingLeft(pl).PaddingRight(pr).PaddingTop(pt).PaddingBottom(pb);
        }

        // The minimum height comes after the padding, so it constrains the content area inside the
        // padding. Only table cells pass it.
        if (contentMinHeightMm is { } contentMinHeight)
        {
            container = container.MinHeight(MmToPoints(contentMinHeight));
        }

        if (!string.IsNullOrWhiteSpace(style.AlignVertical))
        {
            container = NormalizeVerticalAlign(style.AlignVertical!) switch
            {
                "center" => container.AlignMiddle(),
                "bottom" => container.AlignBottom(),
                _ => container.AlignTop()
            };
        }

        // Justify is left out here because it only applies to text lines. Text handles it through
        // the descriptor helpers.
        if (!string.IsNullOrWhiteSpace(style.Align) && !IsJustify(style.Align))
        {
            container = ApplyHorizontalAlign(container, style.Align!);
        }

        return container;
    }

    /// <summary>
    /// Any normalized value other than "center" or "right" aligns left.
    /// </summary>
    private static IContainer ApplyHorizontalAlign(IContainer container, string align) =>
        NormalizeHorizontalAlign(align) switch
        {
            "center" => container.AlignCenter(),
            "right" => container.AlignRight(),
            _ => container.AlignLeft()
        };

    private static string NormalizeHorizontalAlign(string? align) => NormalizeHorizontalAlignValue(align);

    private static string NormalizeVerticalAlign(string? align) => NormalizeVerticalAlignValue(align);

    /// <summary>
    /// Any normalized value other than "center" or "bottom", including null, aligns to the top.
    /// </summary>
    private static IContainer ApplyCellVerticalAlign(IContainer container, string? align) =>
        NormalizeVerticalAlign(align) switch
        {
            "center" => container.AlignMiddle(),
            "bottom" => container.AlignBottom(),
            _ => container.AlignTop()
        };

    /// <summary>
    /// It returns true when something was drawn, either the SVG or the placeholder after the SVG
    /// throws. It returns false when the source is not SVG or when both attempts fail.
    /// </summary>
    private bool TryRenderAsSvg(IContainer container, string? src)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return false;
        }

        // Three sources are tried in order and the first hit wins: inline SVG markup, the resource
        // resolver, then an SVG file on disk.
        if (!RenderImageSourceHelper.IsSvgSource(src!, out var svg)
            && !Resources.TryResolveSvg(src!, out svg)
            && !Resources.TryReadSvgFile(src!, out svg))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(svg))
        {
            return false;
        }

        // A failing SVG falls back to the placeholder. If that also throws, false is returned and
        // the caller goes on to raster resolution.
        try
        {
            container.Svg(svg);
            return true;
        }
        catch
        {
            // Zkus fallback, ale pokud i ten nejde, nech prázdné.
            try
            {
                container.Svg(GetFallbackImageSvg());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Vykreslí raster přes cache klienta, je-li k dispozici. Sdílí QuestPdfImageCache,
    /// pokud instance sinku sdílí stejnou cache (v rámci PDF / preview session).
    /// </summary>
    private ImageDescriptor DrawImage(IContainer container, byte[] data)
        => Images is null ? container.Image(data) : container.Image(Images.Get(data));

    /// <summary>
    /// Resolvuje zdroj obrázku (data URI, file, url). Odchycuje běžná I/O selhání,
    /// které volající převede na fallback placeholder.
    /// </summary>
    private ImageDescriptor? ResolveImage(IContainer container, string? src)
    {
        // A blank source returns null at once, which makes the caller draw the placeholder.
        if (string.IsNullOrWhiteSpace(src)) return null;

        try
        {
            // A Failed result from the resolver ends the search. Any outcome other than Resolved
            // or Failed goes on to the file, base64 and download steps, in that order.
            var resolution = Resources.TryResolve(src!, ResourceKind.Image, out var resource, out _);
            if (resolution == ResolveOutcome.Resolved)
            {
                return DrawImage(container, resource!.Data);
            }

            if (resolution == ResolveOutcome.Failed)
            {
                return null;
            }

            if (Resources.TryReadImageFile(src!, out var bytes))
            {
                return DrawImage(container, bytes);
            }

            // Decoded base64 bytes are drawn only if the resource context accepts them as an
            // image. Otherwise the search stops with null, without trying a download.
            if (TryDecodeBase64(src!, out bytes))
            {
                return Resources.TryAcceptImage(bytes, out _) ? DrawImage(container, bytes) : null;
            }

            if (Resources.TryDownloadImage(src!, out bytes))
            {
                return DrawImage(container, bytes);
            }

            return null;
        }
        catch
        {
            // Any exception during resolution or drawing returns null, so the element falls back
            // to the placeholder instead of failing the document.
            return null;
        }
    }

    /// <summary>
    /// Zvýrazní text typu { } barvou #cc0000.
    /// </summary>
    private static void ApplyBindingHighlight(TextSpanDescriptor textDescriptor, string? text)
    {
        // Text that is not a binding expression keeps its color.
        if (IsBindingExpression(text))
        {
            textDescriptor.FontColor(BindingHighlightColor);
        }
    }

    private static bool TryDecodeBase64(string src, out byte[] data)
        => RenderImageSourceHelper.TryDecodeBase64(src, out data);

    /// <summary>
    /// Čte metriky cache QuestPDF klienta. Záměrně vystaveno pro testy a diagnostiku
    /// vlastností bez zásadní změny veřejného API.
    /// </summary>
    public static ImageCacheMetrics GetImageCacheMetrics()
    {
        // The helper's snapshot is copied field by field into the public record.
        var snapshot = RenderImageSourceHelper.GetCacheSnapshot();
        return new ImageCacheMetrics(
            snapshot.Base64Entries,
            snapshot.DownloadEntries,
            snapshot.Base64Hits,
            snapshot.Base64Misses,
            snapshot.DownloadHits,
            snapshot.DownloadMisses,
            snapshot.Base64HitRate,
            snapshot.DownloadHitRate);
    }

    private static void ResetImageCaches()
        => RenderImageSourceHelper.ResetCaches();

    private static IContainer ApplyImageAlign(IContainer container, string? align) => ApplyHorizontalAlign(container, align!);

    /// <summary>
    /// Fit names are compared ignoring case. "scaledown" and "crop" both use FitArea, and null or
    /// unknown values leave the descriptor as it is.
    /// </summary>
    private static ImageDescriptor ApplyImageFit(ImageDescriptor image, string? fit)
    {
        return fit?.ToLowerInvariant() switch
        {
            "fitwidth" => image.FitWidth(),
            "fitheight" => image.FitHeight(),
            "fitarea" => image.FitArea(),
            "scaledown" => image.FitArea(),
            "crop" => image.FitArea(),
            _ => image
        };
    }
    /// <summary>
    /// Justify is checked before the normalized alignment. Normalized values other than left,
    /// center or right leave the alignment unchanged.
    /// </summary>
    private static void ApplyTextAlignBlock(TextBlockDescriptor text, string? align)
    {
        if (IsJustify(align))
        {
            text.Justify();
        }
        else
        {
            switch (NormalizeHorizontalAlign(align))
            {
                case "left":
                    text.AlignLeft();
                    break;
                case "center":
                    text.AlignCenter();
                    break;
                case "right":
                    text.AlignRight();
                    break;
            }
        }
    }

    /// <summary>
    /// This is the same mapping as ApplyTextAlignBlock, for the inline descriptor used by clamped
    /// text, paragraphs and page numbers.
    /// </summary>
    private static void ApplyTextAlignInline(TextDescriptor text, string? align)
    {
        if (IsJustify(align))
        {
            text.Justify();
        }
        else
        {
            switch (NormalizeHorizontalAlign(align))
            {
                case "left":
                    text.AlignLeft();
                    break;
                case "center":
                    text.AlignCenter();
                    break;
                case "right":
                    text.AlignRight();
                    break;
            }
        }
    }

    /// <summary>
    /// It applies a span's own resolved style on top of the element's default text style. It
    /// mirrors the text part of ApplyStyle, so a property set here overrides the paragraph default
    /// only for this span.
    /// </summary>
    private static void ApplySpanStyle(
        TextSpanDescriptor span,
        ResolvedStyle style)
    {
        var families = GetFontFamilies(style);
        if (families.Length > 0)
        {
            span.FontFamily(families);
        }

        if (style.FontSize is { } fs)
        {
            span.FontSize((float)fs);
        }

        // As in ApplyStyle, a named weight wins and Bold alone means SemiBold.
        if (!string.IsNullOrWhiteSpace(style.FontWeight))
        {
            span = ApplyFontWeight(span, style.FontWeight!);
        }
        else if (style.Bold == true)
        {
            span.SemiBold();
        }

        if (style.Italic == true)
        {
            span.Italic();
        }

        if (style.Underline == true)
        {
            span.Underline();
        }

        if (style.Overline == true)
        {
            span.Overline();
        }

        if (style.Strikethrough == true)
        {
            span.Strikethrough();
        }

        if (!string.IsNullOrWhiteSpace(style.DecorationStyle))
        {
            span = ApplyDecorationStyle(span, style.DecorationStyle!);
        }

        if (!string.IsNullOrWhiteSpace(style.DecorationColor))
        {
            span.DecorationColor(style.DecorationColor!);
        }

        if (style.DecorationThickness is { } decorationThickness)
        {
            span.DecorationThickness((float)decorationThickness);
        }

        if (!string.IsNullOrWhiteSpace(style.Color))
        {
            span.FontColor(style.Color!);
        }

        if (!string.IsNullOrWhiteSpace(style.Background))
        {
            span.BackgroundColor(style.Background!);
        }

        if (style.LineHeight is { } lineHeight)
        {
            span.LineHeight((float?)lineHeight);
        }

        if (style.LetterSpacing is { } letterSpacing)
        {
            span.LetterSpacing((float)letterSpacing);
        }

        if (style.WordSpacing is { } wordSpacing)
        {
            span.WordSpacing((float)wordSpacing);
        }

        if (style.Subscript == true)
        {
            span.Subscript();
        }

        if (style.Superscript == true)
        {
            span.Superscript();
        }

        if (style.FontFeatures is { Count: > 0 })
        {
            foreach (var feature in style.FontFeatures.Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                span.EnableFontFeature(feature);
            }
        }
    }

    private static void AppendPageNumbers(TextDescriptor text, PageNumbersNode node)
    {
        // The mode is matched after trimming and lower-casing. An unknown or missing mode behaves
        // like "current".
        var mode = (node.Mode ?? "Current").Trim().ToLowerInvariant();
        // The separator falls back to " / " only when it is null or empty, so a whitespace-only
        // separator is kept.
        var separator = string.IsNullOrEmpty(node.Separator) ? " / " : node.Separator!;
        var format = node.Format;
        var section = node.Section ?? string.Empty;

        void AppendCurrent() => ApplyPageNumberFormat(text.CurrentPageNumber(), format);

        // With no section the total counts the whole document. With a section, only that section's
        // pages are counted.
        void AppendTotal()
            => ApplyPageNumberFormat(
                string.IsNullOrWhiteSpace(section)
                    ? text.TotalPages()
                    : text.TotalPagesWithinSection(section),
                format);

        var showTotal = node.ShowTotal ?? false;

        if (!string.IsNullOrEmpty(node.Prefix))
        {
            text.Span(node.Prefix);
        }

        // For example, with prefix "Page ", the default mode and ShowTotal true, the output is
        // "Page 3 / 10".
        switch (mode)
        {
            case "current":
            case "currentpagenumber":
                AppendCurrent();
                if (showTotal)
                {
                    text.Span(separator);
                    AppendTotal();
                }
                break;
            case "total":
            case "totalpages":
                AppendTotal();
                break;
            case "beginsection":
            case "beginpagenumberofsection":
                ApplyPageNumberFormat(text.BeginPageNumberOfSection(section), format);
                break;
            case "endsection":
            case "endpagenumberofsection":
                ApplyPageNumberFormat(text.EndPageNumberOfSection(section), format);
                break;
            case "withinsection":
            case "pagenumberwithinsection":
                ApplyPageNumberFormat(text.PageNumberWithinSection(section), format);
                if (showTotal)
                {
                    text.Span(separator);
                    ApplyPageNumberFormat(text.TotalPagesWithinSection(section), format);
                }
                break;
            case "totalpageswithinsection":
            case "totalwithinsection":
                ApplyPageNumberFormat(text.TotalPagesWithinSection(section), format);
                break;
            // Unrecognised modes fall through to the same output as "current", so a typo still
            // shows the current page.
            default:
                AppendCurrent();
                if (showTotal)
                {
                    text.Span(separator);
                    AppendTotal();
                }
                break;
        }

        if (!string.IsNullOrEmpty(node.Suffix))
        {
            text.Span(node.Suffix);
        }
    }

    /// <summary>
    /// Do descriptoru <c>Format(...)</c> předá konkrétně typovaný callback (descriptor metodu dekoluje jen na `PageNumberDescriptor`).
    /// Když je formát neznámý, snapne se zpět na default — tj. žádný <c>Format</c> call.
    /// </summary>
    private static void ApplyPageNumberFormat(object? descriptor, string? format)
    {
        // A blank format skips the reflective call and keeps the default numbering.
        if (descriptor is null || string.IsNullOrWhiteSpace(format))
        {
            return;
        }

        // Metoda Format na PageNumberDescriptor má signaturu (Func<int?, string?>) -> dedukujeme to reflexí.
        Func<int?, string> callback = number => FormatPageNumber(number, format);
        // It takes the first public method named Format with exactly one parameter on the runtime
        // type of the descriptor.
        var method = descriptor.GetType()
            .GetMethods()
            .FirstOrDefault(m => m.Name == "Format" && m.GetParameters().Length == 1);
        if (method is null)
        {
            return;
        }

        var paramType = method.GetParameters()[0].ParameterType;
        try
        {
            // The lambda is rebound to the Format parameter's delegate type. If the signatures do
            // not match, or the call fails, the catch leaves the default numbering.
            var del = Delegate.CreateDelegate(paramType, callback.Target!, callback.Method);
            method.Invoke(descriptor, new object[] { del });
        }
        catch
        {
            // Z QuestPDF může být rozhraní evolucí strukturalizované -> stoupá šance na no-op.
        }
    }

    /// <summary>
    /// A null page number gives an empty string. A blank format gives the plain number.
    /// </summary>
    private static string FormatPageNumber(int? number, string format)
    {
        if (number is not { } n)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(format))
        {
            return n.ToString();
        }

        // format tokens per RS: `d`/`0N` (decimal pad), `roman`, `roman-lower`.
        var normalized = format.Trim();
        // A "d" or "0" prefix followed by a positive width pads with zeros. For example, "d3" or
        // "03" turns 7 into "007". A lone "d", a lone "0" or a non-numeric tail falls through to
        // the other checks.
        if (normalized.StartsWith("d", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("0"))
        {
            if (normalized.Length > 1)
            {
                var digits = normalized.StartsWith("d", StringComparison.OrdinalIgnoreCase) ? normalized[1..] : normalized;
                if (int.TryParse(digits, out var width) && width > 0)
                {
                    return n.ToString($"D{width}");
                }
            }
        }

        // The two Roman forms are matched exactly, ignoring case. Any other text gives the plain
        // decimal number.
        if (string.Equals(normalized, "roman", StringComparison.OrdinalIgnoreCase))
        {
            return ToRomanNumber(n, upperCase: true);
        }

        if (string.Equals(normalized, "roman-lower", StringComparison.OrdinalIgnoreCase))
        {
            return ToRomanNumber(n, upperCase: false);
        }

        return n.ToString();
    }

    /// <summary>
    /// Weight names are matched after trimming and lower-casing. An unknown name leaves the style
    /// unchanged.
    /// </summary>
    private static TextStyle ApplyFontWeight(TextStyle textStyle, string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "thin" => textStyle.Thin(),
            "extralight" => textStyle.ExtraLight(),
            "light" => textStyle.Light(),
            "normal" or "normalweight" => textStyle.NormalWeight(),
            "medium" => textStyle.Medium(),
            "semibold" => textStyle.SemiBold(),
            "bold" => textStyle.Bold(),
            "extrabold" => textStyle.ExtraBold(),
            "black" => textStyle.Black(),
            "extrablack" => textStyle.ExtraBlack(),
            _ => textStyle
        };
    }

    /// <summary>
    /// This is the span version of the same weight mapping. Unknown names return the span
    /// unchanged.
    /// </summary>
    private static TextSpanDescriptor ApplyFontWeight(TextSpanDescriptor span, string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "thin" => span.Thin(),
            "extralight" => span.ExtraLight(),
            "light" => span.Light(),
            "normal" or "normalweight" => span.NormalWeight(),
            "medium" => span.Medium(),
            "semibold" => span.SemiBold(),
            "bold" => span.Bold(),
            "extrabold" => span.ExtraBold(),
            "black" => span.Black(),
            "extrablack" => span.ExtraBlack(),
            _ => span
        };
    }

    /// <summary>
    /// Unlike the weight mapping, an unknown decoration name falls back to solid instead of leaving
    /// the style unchanged.
    /// </summary>
    private static TextStyle ApplyDecorationStyle(TextStyle textStyle, string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "double" => textStyle.DecorationDouble(),
            "wavy" => textStyle.DecorationWavy(),
            "dotted" => textStyle.DecorationDotted(),
            "dashed" => textStyle.DecorationDashed(),
            _ => textStyle.DecorationSolid()
        };
    }

    /// <summary>
    /// This is the span version. An unknown decoration name also becomes solid here.
    /// </summary>
    private static TextSpanDescriptor ApplyDecorationStyle(TextSpanDescriptor span, string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "double" => span.DecorationDouble(),
            "wavy" => span.DecorationWavy(),
            "dotted" => span.DecorationDotted(),
            "dashed" => span.DecorationDashed(),
            _ => span.DecorationSolid()
        };
    }

    /// <summary>
    /// One open container level. It holds the layout parameters from its Begin call and the child
    /// closures collected until its End call turns them into one closure for the parent.
    /// </summary>
    private sealed class Scope
    {
        private Scope(
            ScopeKind kind,
            ResolvedStyle style,
            decimal? gapMm = null,
            IReadOnlyList<decimal>? columns = null,
            decimal? xMm = null,
            decimal? yMm = null,
            decimal? widthMm = null,
            decimal? heightMm = null,
            int? zIndex = null,
            decimal? opacity = null)
        {
            Kind = kind;
            Style = style;
            GapMm = gapMm;
            Columns = columns;
            XMm = xMm;
            YMm = yMm;
            WidthMm = widthMm;
            HeightMm = heightMm;
            ZIndex = zIndex;
            Opacity = opacity;
        }

        public ScopeKind Kind { get; }

        public ResolvedStyle Style { get; }

        public decimal? GapMm { get; }

        public IReadOnlyList<decimal>? Columns { get; }

        public decimal? XMm { get; }

        public decimal? YMm { get; }

        public decimal? WidthMm { get; }

        public decimal? HeightMm { get; }

        public int? ZIndex { get; }

        public decimal? Opacity { get; }

        /// <summary>
        /// The child closures run in insertion order when the parent's closure is invoked. This
        /// happens during Build's output, not when they are added.
        /// </summary>
        public List<Action<IContainer>> Actions { get; } = new();

        /// <summary>
        /// The root scope has a default style and is never drawn as its own container; Build lays
        /// out its Actions directly.
        /// </summary>
        public static Scope Root() => new(ScopeKind.Root, new ResolvedStyle());

        public static Scope Stack(ResolvedStyle style, decimal? gapMm) => new(ScopeKind.Stack, style, gapMm);

        public static Scope Row(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns) => new(ScopeKind.Row, style, gapMm, columns);

        public static Scope Box(ResolvedStyle style) => new(ScopeKind.Box, style);

        public static Scope KeepTogether() => new(ScopeKind.KeepTogether, new ResolvedStyle());

        public static Scope Absolute(
            ResolvedStyle style,
            decimal xMm,
            decimal yMm,
            decimal? widthMm,
            decimal? heightMm,
            int? zIndex,
            decimal? opacity)
            => new(ScopeKind.Absolute, style, xMm: xMm, yMm: yMm, widthMm: widthMm, heightMm: heightMm, zIndex: zIndex, opacity: opacity);
    }

    /// <summary>
    /// PopExpected uses the kind to catch End calls that do not match the open Begin.
    /// </summary>
    private enum ScopeKind
    {
        Root,
        Stack,
        Row,
        Box,
        Absolute,
        KeepTogether
    }

    /// <summary>
    /// Holds one table's columns, styles and cells between BeginTable and EndTable. Each row is a
    /// list of cells positioned by column index.
    /// </summary>
    private sealed class TableScope
    {
        public TableScope(
            ResolvedStyle tableStyle,
            IReadOnlyList<TableColumnNode> columns,
            ResolvedStyle headerStyle,
            ResolvedStyle cellStyle,
            bool repeatHeaderEveryPage)
        {
            TableStyle = tableStyle;
            Columns = columns;
            HeaderStyle = headerStyle;
            CellStyle = cellStyle;
            RepeatHeaderEveryPage = repeatHeaderEveryPage;
        }

        public ResolvedStyle TableStyle { get; }

        public IReadOnlyList<TableColumnNode> Columns { get; }

        public ResolvedStyle HeaderStyle { get; }

        public ResolvedStyle CellStyle { get; }

        public bool RepeatHeaderEveryPage { get; }

        public List<TableCellModel> HeaderCells { get; } = new();

        public List<TableCellModel> HeaderGroups { get; } = new();

        /// <summary>
        /// The last list is the row being filled. TableCell appends to it.
        /// </summary>
        public List<List<TableCellModel>> Rows { get; } = new();
    }

    /// <summary>
    /// ColIndex is 0-based and converted to a 1-based QuestPDF column at render time. The spans are
    /// already clamped to at least 1 by the callers.
    /// </summary>
    private sealed record TableCellModel(
        int ColIndex,
        ResolvedStyle Style,
        string? Text,
        int ColSpan,
        int RowSpan = 1);
}

using NetReporter.Bindings;
using NetReporter.Bindings.Functions;
using NetReporter.Icons;
using NetReporter.Runtime.Abstractions;
using NetReporter.Styles;
using NetReporter.Template.Ast;
using NetReporter.Template.Parsing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetReporter.Runtime.Sorting;
using NetReporter.Payments;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NetReporter.Runtime;

/// <summary>
/// Projde AST šablony, vyhodnotí bindingy nad <see cref="DataContext"/>
/// a každý uzel předá do libovolného <see cref="IRenderSink"/>.
/// </summary>
public sealed class TemplateRuntimeEngine
{
    // Režimy se odvozují z <see cref="IBindingEvaluator"/>: produkční běh používá
    // <see cref="BindingEvaluator"/>, analytická echo-evaluace <see cref="BindingExpressionEchoEvaluator"/>.
    private readonly IStyleResolver _styles;
    /// <summary>
    /// Runtime used for everything the reader sees (text, headers, captions); under the echo
    /// evaluator it returns echo tokens instead of data.
    /// </summary>
    private readonly BindingRuntime _bindings;
    /// <summary>
    /// Runtime for values that must be real even in analytic mode; it is the same instance as
    /// _bindings except when the constructor replaced it, and that reference difference is what
    /// IsExpressionMode tests.
    /// </summary>
    private readonly BindingRuntime _bindingsForAssets;
    private readonly IRenderSink _sink;
    private readonly ILogger<TemplateRuntimeEngine> _logger;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Every evaluation appends here; entry points remember Count before rendering and report only
    /// the tail, so one list can serve many calls on the same engine.
    /// </summary>
    private readonly List<BindingDiagnostic> _bindingDiags;

    /// <summary>
    /// When no diagnostics list is passed a private one is created, so the caller only sees
    /// diagnostics through DiagnosticCollector; passing a list also exposes them directly.
    /// </summary>
    public TemplateRuntimeEngine(
        IStyleResolver styles,
        BindingRuntime bindings,
        IRenderSink sink,
        List<BindingDiagnostic>? bindingDiags = null,
        ILogger<TemplateRuntimeEngine>? logger = null,
        CancellationToken cancellationToken = default)
    {
        _styles = styles;
        _bindings = bindings;
        // Asset URL chceme v analytickém režimu vyřešit na skutečnou hodnotu i při echo-runtime.
        _bindingsForAssets = bindings.Evaluator is BindingExpressionEchoEvaluator
            ? new BindingRuntime(new BindingEvaluator())
            : bindings;
        _sink = sink;
        _bindingDiags = bindingDiags ?? new List<BindingDiagnostic>();
        _logger = logger ?? NullLogger<TemplateRuntimeEngine>.Instance;
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Optional sink for diagnostics; it is handed to BindingDiagnosticCollector.Report together
    /// with the start index after each entry-point render, and may stay null.
    /// </summary>
    internal BindingDiagnosticCollector? DiagnosticCollector { get; init; }

    /// <summary>
    /// Optional icon and emoji catalogue; when not set, IconSource falls back to
    /// IconCatalog.Default.
    /// </summary>
    internal IIconCatalog? Icons { get; init; }

    private IIconCatalog IconSource => Icons ?? IconCatalog.Default;

    /// <summary>
    /// Called at the top of renderers and inside every item, row and step loop, so a cancelled
    /// token stops long tables or charts between items rather than only between nodes.
    /// </summary>
    private void ThrowIfCancellationRequested() => _cancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Parsed data-source expressions keyed by their exact source text (null is stored under the
    /// empty string), together with the parser diagnostics, so each distinct source is parsed once
    /// per engine instance.
    /// </summary>
    private readonly Dictionary<string, (BindingExpression Expression, List<BindingDiagnostic> Diagnostics)> _expressionCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Remembers which (source, path) pairs have already had their parse diagnostics reported, so a
    /// repeat or table rendered many times reports once per template path instead of once per
    /// render.
    /// </summary>
    private readonly HashSet<(string Expression, string JsonPath)> _reportedExpressions = [];

    /// <summary>
    /// Caches the parsed sortBy spec, including a null for an invalid one, so the warning in
    /// GetSortSpec is added only the first time a given sortBy text is seen.
    /// </summary>
    private readonly Dictionary<string, SortSpec?> _sortSpecs = new(StringComparer.Ordinal);

    /// <summary>
    /// Used when a payment QR has no SizeMm or a value of zero or less.
    /// </summary>
    private const decimal DefaultPaymentQrSizeMm = 30m;

    /// <summary>
    /// Series without their own colour take palette[index % count], so with these ten entries the
    /// eleventh series reuses the first colour.
    /// </summary>
    private static readonly string[] DefaultChartPalette =
    [
        "#4E79A7", "#F28E2B", "#59A14F", "#E15759", "#76B7B2",
        "#EDC948", "#B07AA1", "#FF9DA7", "#9C755F", "#BAB0AC"
    ];

    /// <summary>
    /// True exactly when the constructor built a separate real-value runtime, i.e. when the display
    /// evaluator is BindingExpressionEchoEvaluator.
    /// </summary>
    private bool IsExpressionMode => !ReferenceEquals(_bindings, _bindingsForAssets);

    // --- Row rendering -------------------------------------------------------

    // Souhrnné řádky skupiny a celé tabulky se vyhodnocují nad kontextem se součty sloupců.
    private void RenderSummaryRow(TableColumnLayout layout, TableSummaryNode summary, DataContext ctx, string summaryPath, ResolvedStyle summaryStyle)
    {
        ThrowIfCancellationRequested();
        // Summary rows have no row-level styleRef and never carry merge keys, so EmitTableRow
        // writes them without row spans; cell paths end in ".cells" under the summary path.
        EmitTableRow(BuildTableCells(layout, summary.Cells, ctx, summaryStyle, null, $"{summaryPath}.cells", withMergeKeys: false));
    }

    /// <summary>Vykreslí buňky jednoho řádku (běžný řádek i souhrnný řádek) v pořadí tabulkového modelu,
    /// včetně sloučených buněk (<c>colSpan</c>); klíč sloučení přidá jen u běžných řádků.</summary>
    private List<TableCellOutput> BuildTableCells(
        TableColumnLayout layout,
        IReadOnlyDictionary<string, TableCellNode> cells,
        DataContext ctx,
        ResolvedStyle baseStyle,
        string? rowStyleRef,
        string cellsPath,
        bool withMergeKeys)
    {
        // The full model column list, hidden columns included, because cell keys and colSpan
        // counts refer to model positions; visible positions come from layout.VisibleIndexes.
        var columns = layout.Columns;
        var result = new List<TableCellOutput>(columns.Count);
        // Sloupce sloučeny do jedné buňky explicitním colSpan; následující pozice přeskočíme.
        for (var c = 0; c < columns.Count; c++)
        {
            ThrowIfCancellationRequested();
            var column = columns[c];
            // A column with no cell definition leaves src null and produces an empty cell further
            // down.
            cells.TryGetValue(column.Key, out var src);
            // Span is clamped to the columns still to the right. Example: five model columns, c =
            // 3 and colSpan 4 gives Math.Min(4, 2) = 2.
            var requestedSpan = src?.ColSpan is { } spanText
                ? Math.Min(EvalColSpan(spanText, ctx, $"{cellsPath}.{column.Key}.colSpan"), columns.Count - c)
                : 1;
            // Buňka se emituje jen s viditelnými pozicemi — skryté sloupce se nepočítají do šířky.
            var visibleStart = -1;
            // Example: VisibleIndexes [0, -1, 1, 2] with c = 0 and span 3 gives visibleStart 0 and
            // visibleSpan 2, because the hidden second column is skipped.
            var visibleSpan = 0;
            for (var i = c; i < c + requestedSpan; i++)
            {
                if (layout.VisibleIndexes[i] < 0)
                {
                    continue;
                }

                if (visibleStart < 0)
                {
                    visibleStart = layout.VisibleIndexes[i];
                }

                visibleSpan++;
            }

            // When every spanned column is hidden no cell is emitted at all, but the span is still
            // skipped below.
            if (visibleSpan > 0)
            {
                ResolvedStyle style;
                string text;
                // A null merge key means the cell never joins a vertical run in
                // EmitMergedTableRows.
                string? mergeKey = null;
                if (src is null)
                {
                    // An empty cell still receives the row styleRef overlay and the column
                    // alignment so it looks like its neighbours.
                    style = ApplyColumnAlign(OverlayTableCellStyle(baseStyle, rowStyleRef, null, null), column.Align);
                    text = string.Empty;
                    // Prázdná buňka se slučuje se sousedními prázdnými buňkami.
                    if (withMergeKeys && column.MergeEqual)
                    {
                        mergeKey = string.Empty;
                    }
                }
                else
                {
                    // A cell styleRef may itself be a binding; it is resolved per row through
                    // EvalStyleName.
                    var cellStyleRef = src.StyleRef is null ? null : EvalStyleName(src.StyleRef, ctx, $"{cellsPath}.{column.Key}.styleRef");
                    style = ApplyColumnAlign(OverlayTableCellStyle(baseStyle, rowStyleRef, cellStyleRef, src.Style), column.Align);
                    // A cell format takes precedence over the column format; with neither set the
                    // text is evaluated without a format.
                    var cellFormat = src.Format ?? column.Format;
                    var cellTextPath = $"{cellsPath}.{column.Key}.text";
                    text = _bindings.EvalStringWithFormat(src.Text, cellFormat, ctx, _bindingDiags, cellTextPath);
                    // Only single-column cells get a merge key; a cell with colSpan above 1 keeps
                    // null and therefore breaks any run in its column.
                    if (withMergeKeys && column.MergeEqual && requestedSpan == 1)
                    {
                        // Echo-runtime text je vždy mřížka echo tokenů; pro klíč sloučení použijeme
                        // skutečně vyhodnocený text, aby mezi echo tokeny nesplývaly různé hodnoty.
                        mergeKey = IsExpressionMode
                            ? _bindingsForAssets.EvalStringWithFormat(src.Text, cellFormat, ctx, _bindingDiags, cellTextPath)
                            : text;
                    }
                }

                // ColIndex and ColSpan are in visible-column coordinates, which is what the sink
                // and EmitMergedTableRows index by.
                result.Add(new TableCellOutput(ColIndex: visibleStart, ColSpan: visibleSpan, style, text, mergeKey));
            }

            // Skips the model columns consumed by the span; together with the loop's c++ this
            // lands on the next unspanned column. Example: span 3 at c = 1 sets c to 3, then the
            // loop moves to 4.
            c += requestedSpan - 1;
        }

        return result;
    }

    /// <summary>
    /// Built once per table in RenderTable from the unfiltered columns, so cell building walks
    /// model order while emitting visible positions.
    /// </summary>
    private sealed record TableColumnLayout(
        IReadOnlyList<TableColumnNode> Columns,
        /// <summary>Pro každý sloupec modelu pozice ve struktuře (záhlaví, podmínky šířek) — skrytý sloupec má -1.</summary>
        int[] VisibleIndexes);

    private sealed record TableCellOutput(int ColIndex, int ColSpan, ResolvedStyle Style, string Text, string? MergeKey);

    /// <summary>
    /// Key is the evaluated group.by text, or null when the table has no grouping and all rows form
    /// one group.
    /// </summary>
    private sealed record RowGroup(string? Key, IReadOnlyList<JsonElement> Rows);

    /// <summary>Vyhodnotí <c>colSpan</c> buňky: statický literál se převezme přímo,
    /// vazba se vyhodnotí za běhu s náhradní hodnotou 1.</summary>
    private int EvalColSpan(string colSpan, DataContext ctx, string jsonPath)
    {
        // A static literal returns its value as parsed without the range check below.
        if (TableCellSpans.TryGetStatic(colSpan, out var staticSpan))
        {
            return staticSpan;
        }

        // Evaluated with the real-value runtime, so even in analytic mode the span is a real
        // number rather than an echo token.
        var text = _bindingsForAssets.EvalString(colSpan, ctx, _bindingDiags, jsonPath).Trim();
        // A binding that produces only whitespace falls back to a span of 1 without a warning.
        if (text.Length == 0)
        {
            return 1;
        }

        // Číslo v jazyce šablony je vždy s tečkou desetinných míst, nezávisle na kultuře běhu.
        const NumberStyles style = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
        // Accepts whole numbers written with a decimal point but rejects fractions and values
        // below 1. Example: "2.0" gives 2, while "2.5", "0" or "-1" fail and fall through to the
        // warning with a span of 1.
        if (decimal.TryParse(text, style, System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value >= decimal.One && value <= int.MaxValue && value == decimal.Truncate(value))
        {
            return (int)value;
        }

        _bindingDiags.Add(BindingDiagnostic.Warning(
            $"colSpan se vyhodnotil na '{text}', což není celé číslo alespoň 1; buňka se neroztáhne.",
            jsonPath,
            "NRP047"));
        return 1;
    }

    /// <summary>
    /// Emits a buffered row cell by cell without any vertical span; used when no column merges and
    /// for summary rows.
    /// </summary>
    private void EmitTableRow(IReadOnlyList<TableCellOutput> cells)
    {
        _sink.BeginTableRow();
        foreach (var cell in cells)
        {
            _sink.TableCell(cell.ColIndex, cell.Style, cell.Text, cell.ColSpan);
        }

        _sink.EndTableRow();
    }

    /// <summary>Vykreslí skupinu řádků s doplněným sloučením po sobě jdoucích řádků (bez souhrnného řádku).</summary>
    private void EmitMergedTableRows(IReadOnlyList<List<TableCellOutput>> rows, IReadOnlyList<TableColumnNode> columns)
    {
        // rowSpans maps (row within the group, visible column) to the run length starting there;
        // consumed marks the cells swallowed by a run above them.
        var rowSpans = new Dictionary<(int Row, int Col), int>();
        var consumed = new HashSet<(int Row, int Col)>();
        // Indexed by row: true once any merge column has started a run at that row, so runs in
        // later merge columns must also break there. Example: merge columns A = x, x, y and B = p,
        // p, p; A starts runs at rows 0 and 2, so B yields spans rows 0–1 and row 2 even though
        // all three B values are equal.
        var columnHasRun = new bool[rows.Count];

        // Nejprve spočítám délky úseků stejných hodnot ve slučovaných sloupcích.
        for (var c = 0; c < columns.Count; c++)
        {
            if (!columns[c].MergeEqual)
            {
                continue;
            }

            int runStart = -1;
            string? runKey = null;
            for (var r = 0; r < rows.Count; r++)
            {
                // No cell at this position (covered by a colSpan or hidden) gives a null key,
                // which starts a new run and breaks the previous one.
                var cell = FindTableCell(rows[r], c);
                var mergeKey = cell?.MergeKey;
                // Řádek, na kterém začal úsek v dřívějším sloupci, začíná nový úsek i tady.
                if (mergeKey is not null && runKey is not null && !columnHasRun[r]
                    && string.Equals(mergeKey, runKey, StringComparison.Ordinal))
                {
                    // The span is counted on the run's first row; the continuing cell is marked
                    // consumed so it will not be emitted.
                    rowSpans[(runStart, c)]++;
                    consumed.Add((r, c));
                }
                else
                {
                    runStart = r;
                    runKey = mergeKey;
                    // Every run start, including a run of a single row, gets an entry of 1 and
                    // marks the row as a boundary for later columns.
                    rowSpans[(r, c)] = 1;
                    columnHasRun[r] = true;
                }
            }
        }

        for (var r = 0; r < rows.Count; r++)
        {
            ThrowIfCancellationRequested();
            _sink.BeginTableRow();
            foreach (var cell in rows[r])
            {
                // Consumed cells are left out entirely; the sink is expected to cover them with
                // the row span of the cell above.
                if (consumed.Contains((r, cell.ColIndex)))
                {
                    continue;
                }

                // Spans of 1 go through the overload without a row span, the same call
                // EmitTableRow makes.
                if (rowSpans.TryGetValue((r, cell.ColIndex), out var span) && span > 1)
                {
                    _sink.TableCell(cell.ColIndex, cell.Style, cell.Text, cell.ColSpan, span);
                }
                else
                {
                    _sink.TableCell(cell.ColIndex, cell.Style, cell.Text, cell.ColSpan);
                }
            }

            _sink.EndTableRow();
        }
    }

    /// <summary>
    /// Linear search by visible column index; returns null when no cell starts at that position,
    /// for example when it is covered by a colSpan cell to its left.
    /// </summary>
    private static TableCellOutput? FindTableCell(List<TableCellOutput> row, int colIndex)
    {
        foreach (var cell in row)
        {
            if (cell.ColIndex == colIndex)
            {
                return cell;
            }
        }

        return null;
    }

    // --- Node rendering ------------------------------------------------------

    /// <summary>Vykreslí jeden uzel v běžném kontextu (template-level API).</summary>
    public void RenderSingleNode(Node node, DataContext ctx, string path)
    {
        // Diagnostics are counted before rendering and reported in the finally block, so even a
        // render interrupted by cancellation or an exception reports what it produced.
        ThrowIfCancellationRequested();
        _logger.LogTrace("Render: start {Type} @ {Path}", node.Type, path);
        var rootStart = _bindingDiags.Count;

        try
        {
            RenderNode(node, ctx, path);
        }
        finally
        {
            BindingDiagnosticCollector.Report(DiagnosticCollector, _bindingDiags, rootStart, _logger);
        }
    }

    /// <summary>Vykreslí sekci: buď kompletní strom, nebo iteraci `perPage` na této stránce.</summary>
    public void RenderSection(SectionNode section, DataContext ctx, string path)
    {
        // Without perPage the whole root renders once, through RenderSingleNode so its diagnostics
        // are reported there.
        var perPage = section.PerPage;
        if (perPage is null)
        {
            RenderSingleNode(section.Root, ctx, path + ".root");
            return;
        }

        ThrowIfCancellationRequested();
        var sectionStart = _bindingDiags.Count;
        try
        {
            // The perPage source must parse to a plain path resolving to a JSON array; otherwise
            // the section renders nothing on this page.
            if (ParseSourceExpression(perPage.Source, path + ".perPage.source") is not PathExpr p
                || !TryResolveJson(p, ctx, out var arrJson)
                || arrJson.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // Filtering and sorting happen before the page picks its item, so page N always shows
            // the Nth item of the filtered, sorted list.
            var items = PrepareItems(arrJson, perPage.As, perPage.Filter, perPage.SortBy, ctx, path + ".perPage.filter", path + ".perPage.sortBy");

            // Page numbers are 1-based. Example: with three items page 1 renders item 0, and page
            // 4 gives idx 3, which is out of range, so nothing is rendered.
            var idx = ctx.Page.Number - 1;
            if (idx < 0 || idx >= items.Count)
            {
                return;
            }

            _logger.LogTrace("RenderSection: {Path} se stránkou {Page} z {Count} položek", path, ctx.Page.Number, items.Count);

            // The item is bound under the perPage alias, and the loop variable reports idx as the
            // position and the item count as the total.
            var itemCtx = WithLoop(ctx.WithLocal(perPage.As, items[idx]), perPage.As, idx, items.Count);
            RenderNode(section.Root, itemCtx, path + ".root");
        }
        finally
        {
            BindingDiagnosticCollector.Report(DiagnosticCollector, _bindingDiags, sectionStart, _logger);
        }
    }

    /// <summary>Vykreslí watermark jako rotovaný text nebo obrázek uprostřed stránky.</summary>
    internal void RenderWatermark(WatermarkNode watermark, DataContext ctx)
    {
        ThrowIfCancellationRequested();
        var path = watermark.JsonPath;
        _logger.LogTrace("Render: watermark @ {Path}", path);
        var watermarkStart = _bindingDiags.Count;

        try
        {
            // The condition uses real values; in analytic mode a hidden watermark is still
            // emitted, wrapped in a conditional that carries the real outcome.
            bool visible = watermark.VisibleIf is null || EvaluateCondition(watermark.VisibleIf, ctx, path + ".visibleIf");
            if (!visible && !IsExpressionMode)
            {
                return;
            }

            bool guardVisibility = watermark.VisibleIf is not null && IsExpressionMode;
            if (guardVisibility)
            {
                _sink.BeginConditional(watermark.VisibleIf!, visible);
            }

            // The outer box places the watermark by alignment (centre by default) and margin as
            // padding; the inner box applies the rotation, with WatermarkNode.DefaultRotateDeg
            // when none is set.
            _sink.BeginBox(_styles.ResolveForNode(new BoxNode { Type = "Box", Style = new StyleNode { Align = watermark.Align ?? "Center", AlignVertical = watermark.AlignVertical ?? "Center", PaddingMm = watermark.MarginMm } }));
            _sink.BeginBox(_styles.ResolveForNode(new BoxNode { Type = "Box", Style = new StyleNode { RotateDeg = watermark.RotateDeg ?? WatermarkNode.DefaultRotateDeg } }));

            // Text takes precedence; when Text is null the watermark is rendered as an image and
            // Image is taken as set.
            if (watermark.Text is not null)
            {
                // Unless overridden the watermark text is bold and uses the WatermarkNode default
                // size and colour, always centred.
                var textStyle = _styles.ResolveForNode(new TextNode
                {
                    Type = "Text",
                    Text = watermark.Text,
                    Style = new StyleNode
                    {
                        Font = watermark.Font,
                        FontSize = watermark.FontSize ?? WatermarkNode.DefaultFontSize,
                        Bold = watermark.Bold ?? true,
                        Color = watermark.Color ?? WatermarkNode.DefaultColor,
                        Align = "Center"
                    }
                });
                // Text is evaluated with the display runtime, so analytic mode shows echo tokens
                // here.
                _sink.Text(textStyle, _bindings.EvalString(watermark.Text, ctx, _bindingDiags, path + ".text"));
            }
            else
            {
                var imageStyle = _styles.ResolveForNode(new ImageNode { Type = "Image", Src = watermark.Image! });
                // The image source goes through the real-value runtime so the asset can be loaded
                // even in analytic mode; width and height come directly from the node.
                _sink.Image(imageStyle, _bindingsForAssets.EvalString(watermark.Image!, ctx, _bindingDiags, path + ".image"), watermark.WidthMm, watermark.HeightMm);
            }

            // Boxes close inner first, then outer, mirroring the two BeginBox calls.
            _sink.EndBox();
            _sink.EndBox();

            if (guardVisibility)
            {
                _sink.EndConditional();
            }
        }
        finally
        {
            BindingDiagnosticCollector.Report(DiagnosticCollector, _bindingDiags, watermarkStart, _logger);
        }
    }

    /// <summary>
    /// Returns false only when the node is hidden in normal mode; RenderRow uses that to insert a
    /// placeholder. A repeat node always returns true, even with zero items.
    /// </summary>
    private bool RenderNode(Node node, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        // Repeat is handled before visibleIf, so the condition is evaluated per item in that
        // item's context rather than once for the whole repeat.
        if (node.Repeat is not null)
        {
            RenderRepeat(node, ctx, path);
            return true;
        }

        // V analytickém režimu se skrytý uzel nevynechá, ale obalí se podmínkou (BeginConditional/EndConditional).
        bool visible = node.VisibleIf is null || EvaluateCondition(node.VisibleIf, ctx, path + ".visibleIf");
        if (!visible && !IsExpressionMode)
        {
            return false;
        }

        // The guard is opened only for nodes that actually have a condition and only in analytic
        // mode, and closed after the content.
        bool guardVisibility = node.VisibleIf is not null && IsExpressionMode;
        if (guardVisibility)
        {
            _sink.BeginConditional(node.VisibleIf!, visible);
        }

        // KeepTogether platí jen u uzlů, které ho podporují.
        if (node.KeepTogether == true && SupportsKeepTogether(node))
        {
            _sink.BeginKeepTogether();
            RenderNodeContent(node, ctx, path);
            _sink.EndKeepTogether();
        }
        else
        {
            RenderNodeContent(node, ctx, path);
        }

        if (guardVisibility)
        {
            _sink.EndConditional();
        }

        return true;
    }

    private bool EvaluateCondition(string condition, DataContext ctx, string jsonPath)
    {
        // Only one leading "!" is recognised; the rest is evaluated with the real-value runtime
        // and tested for truthiness in the context culture.
        var expression = condition.Trim();
        bool negated = expression.StartsWith('!');
        if (negated) expression = expression[1..];
        bool truthy = Truthiness.IsTruthy(_bindingsForAssets.EvalString(expression, ctx, _bindingDiags, jsonPath), ctx.Culture);
        // With a "!" prefix a truthy value gives false and a falsy one gives true; without it the
        // truthiness is returned as is.
        return truthy != negated;
    }

    // --- Repeat & iterace položek -----------------------------------------

    private List<JsonElement> PrepareItems(
        JsonElement array,
        string alias,
        string? filter,
        string? sortBy,
        DataContext ctx,
        string filterPath,
        string sortPath)
    {
        // The array is copied to a list so it can be filtered and reordered without touching the
        // source JSON.
        var items = array.EnumerateArray().ToList();

        // V analytickém (echo) režimu se nefiltruje, aby se zachytily všechny položky.
        if (!string.IsNullOrWhiteSpace(filter) && !IsExpressionMode)
        {
            var filtered = new List<JsonElement>(items.Count);
            foreach (var item in items)
            {
                ThrowIfCancellationRequested();
                var itemCtx = ctx.WithLocal(alias, item);
                if (EvaluateCondition(filter, itemCtx, filterPath))
                {
                    filtered.Add(item);
                }
            }

            items = filtered;
        }

        // Řazení se provádí v obou režimech, před stránkováním `perPage`.
        if (!string.IsNullOrWhiteSpace(sortBy) && items.Count > 1)
        {
            var sortSpec = GetSortSpec(sortBy, sortPath);
            if (sortSpec is not null)
            {
                // RowSorter asks for each key of each item through the callback, which evaluates
                // that key with the item bound under the alias; the context culture is passed for
                // comparisons.
                items = RowSorter.Sort(items, sortSpec.Keys, (item, key) =>
                {
                    ThrowIfCancellationRequested();
                    var itemCtx = ctx.WithLocal(alias, item);
                    return EvaluateSortKey(key, itemCtx, sortPath);
                }, ctx.Culture);
            }
        }

        return items;
    }

    /// <summary>
    /// The loop variable is added only when LoopVariable.IsAvailable accepts the alias; otherwise
    /// the context is returned unchanged. index0 is zero-based.
    /// </summary>
    private static DataContext WithLoop(DataContext ctx, string alias, int index0, int count)
    {
        if (!LoopVariable.IsAvailable(alias))
        {
            return ctx;
        }

        return ctx.WithLocal(LoopVariable.Name, LoopVariable.Create(index0, count));
    }

    private SortSpec? GetSortSpec(string sortBy, string sortPath)
    {
        if (_sortSpecs.TryGetValue(sortBy, out var cached))
        {
            return cached;
        }

        // The success flag is not used; a null spec is what signals a parse failure.
        SortSpec.TryParse(sortBy, out var spec, out var why);
        _sortSpecs[sortBy] = spec;
        if (spec is null)
        {
            // When the parser gives no reason, a generic invalid-sortBy message is used; the
            // warning is tied to the sortBy path of the first place this text was seen.
            _bindingDiags.Add(BindingDiagnostic.Warning(why ?? "Neplatný zápis řazení (sortBy).", sortPath));
        }

        return spec;
    }

    /// <summary>Vyhodnotí jeden klíč řazení pro jednu položku.</summary>
    private SortValue EvaluateSortKey(SortOrderKey key, DataContext itemCtx, string sortPath)
    {
        switch (key.Kind)
        {
            // A key that parses as a plain path is read straight from JSON so numbers keep their
            // numeric value; a path that does not resolve sorts as SortValue.Empty.
            case SortKeyKind.Path:
                if (ParseSourceExpression(key.Expression, sortPath) is PathExpr p)
                {
                    return TryResolveJson(p, itemCtx, out var element)
                        ? SortValue.FromJson(element, itemCtx.Culture)
                        : SortValue.Empty;
                }

                // A Path key that is not a plain path after all is evaluated as a single binding
                // by wrapping it in braces.
                return SortValue.FromText(_bindingsForAssets.EvalString("{{" + key.Expression + "}}", itemCtx, _bindingDiags, sortPath), itemCtx.Culture);

            case SortKeyKind.CSharp:
                // CSharp keys are always wrapped and evaluated as one binding with the real-value
                // runtime.
                return SortValue.FromText(_bindingsForAssets.EvalString("{{" + key.Expression + "}}", itemCtx, _bindingDiags, sortPath), itemCtx.Culture);

            default:
                // Any other kind is evaluated as template text exactly as written, so it must
                // bring its own braces.
                return SortValue.FromText(_bindingsForAssets.EvalString(key.Expression, itemCtx, _bindingDiags, sortPath), itemCtx.Culture);
        }
    }

    /// <summary>Rozřeší cestu nad kořenovým JSONem nebo nad lokální proměnnou.</summary>
    private bool TryResolveJson(PathExpr p, DataContext ctx, out JsonElement value)
    {
        ThrowIfCancellationRequested();
        JsonElement current;
        // A root path starts from the root JSON; any other path starts from a named local such as
        // a repeat alias, and an unknown local name fails the lookup.
        if (p.Root == PathRoot.Root)
        {
            current = ctx.RootJson;
        }
        else
        {
            if (!ctx.Locals.TryGetValue(p.RootName!, out current))
            {
                value = default;
                return false;
            }
        }

        foreach (var step in p.Steps)
        {
            ThrowIfCancellationRequested();
            switch (step)
            {
                case PropertyStep pr:
                    // Property steps need an object and use the exact, case-sensitive property
                    // name; any mismatch makes the whole path unresolved.
                    if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(pr.Name, out var next))
                    {
                        value = default;
                        return false;
                    }

                    current = next;
                    break;
                // Index steps need an array and count elements until the requested index; a
                // negative index or one past the end leaves found false and the path unresolved.
                case ArrayIndexStep aix:
                    if (current.ValueKind != JsonValueKind.Array)
                    {
                        value = default;
                        return false;
                    }

                    int i = 0;
                    var found = false;
                    JsonElement selected = default;
                    foreach (var child in current.EnumerateArray())
                    {
                        ThrowIfCancellationRequested();
                        if (i == aix.Index)
                        {
                            selected = child;
                            found = true;
                            break;
                        }

                        i++;
                    }

                    if (!found)
                    {
                        value = default;
                        return false;
                    }

                    current = selected;
                    break;
            }
        }

        value = current;
        return true;
    }

    /// <summary>
    /// Only the presence of "{{" marks a value as a binding; anything else is treated as static
    /// text.
    /// </summary>
    private static bool ContainsBinding(string? value) => value is not null && value.Contains("{{", StringComparison.Ordinal);

    /// <summary>
    /// True when at least one entry contains a binding; a null list counts as none.
    /// </summary>
    private static bool ContainsAnyBinding(IReadOnlyList<string>? values)
    {
        if (values is null)
        {
            return false;
        }

        for (var i = 0; i < values.Count; i++)
        {
            if (ContainsBinding(values[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Vyhodnotí odkaz na styl (<c>styleRef</c> nebo člen <c>styles</c>): statické jméno se jen ořízne,
    /// vazba se vyhodnotí nad datovým kontextem; prázdný výsledek znamená žádný styl.
    /// </summary>
    private string? EvalStyleName(string? raw, DataContext ctx, string jsonPath)
    {
        // Null, empty and whitespace-only names all mean no style.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // A static name is only trimmed and never evaluated.
        if (!ContainsBinding(raw))
        {
            return raw.Trim();
        }

        // A binding goes through the real-value runtime so analytic mode still resolves a real
        // style name; a result that trims to empty means no style.
        var evaluated = _bindingsForAssets.EvalString(raw, ctx, _bindingDiags, jsonPath).Trim();
        if (evaluated.Length != 0)
        {
            return evaluated;
        }

        return null;
    }

    /// <summary>Vrátí uzel s vyhodnocenými odkazy na styly; bez vazeb vrátí původní uzel.</summary>
    private T BindStyleRefs<T>(T node, DataContext ctx, string path) where T : Node
    {
        // Only text and hyperlink nodes carry a styles list; for every other node type only
        // StyleRef is considered.
        var styles = node switch
        {
            TextNode text => text.Styles,
            HttpLinkNode link => link.Styles,
            _ => null
        };
        // When neither the styleRef nor any styles entry contains a binding, the original node is
        // returned without copying.
        var hasStyleRef = ContainsBinding(node.StyleRef);
        var hasStyles = ContainsAnyBinding(styles);
        if (!hasStyleRef && !hasStyles)
        {
            return node;
        }

        // Records are copied with `with`, so the template node is never modified and the same
        // template can render many items.
        Node evaluated = node;
        if (hasStyleRef)
        {
            evaluated = evaluated with { StyleRef = EvalStyleName(node.StyleRef, ctx, path + ".styleRef") };
        }

        if (hasStyles && styles is not null)
        {
            var boundStyles = new List<string>(styles.Count);
            for (var i = 0; i < styles.Count; i++)
            {
                // Static entries are kept as written, untrimmed; bound entries that resolve to
                // nothing are dropped, so the list can become shorter.
                if (!ContainsBinding(styles[i]))
                {
                    boundStyles.Add(styles[i]);
                    continue;
                }

                var resolved = EvalStyleName(styles[i], ctx, $"{path}.styles[{i}]");
                if (resolved is not null)
                {
                    boundStyles.Add(resolved);
                }
            }

            evaluated = evaluated switch
            {
                TextNode text => text with { Styles = boundStyles },
                HttpLinkNode link => link with { Styles = boundStyles },
                _ => evaluated
            };
        }

        // The cast is valid because `with` keeps the runtime type of the node.
        return (T)evaluated;
    }

    /// <summary>Uzly, u kterých má KeepTogether smysl.</summary>
    private static bool SupportsKeepTogether(Node node) =>
        node is StackNode or RowNode or BoxNode or TableNode or TextNode or ParagraphNode;

    /// <summary>
    /// Each node type has its own renderer; an error node shows its message and any other type
    /// shows a placeholder naming the type, so unsupported content is visible instead of silently
    /// dropped.
    /// </summary>
    private void RenderNodeContent(Node node, DataContext ctx, string path)
    {
        switch (node)
        {
            case StackNode s: RenderStack(s, ctx, path); break;
            case RowNode r: RenderRow(r, ctx, path); break;
            case BoxNode b: RenderBox(b, ctx, path); break;
            case AbsoluteNode a: RenderAbsolute(a, ctx, path); break;
            case SpacerNode sp:
            {
                // Spacers and page breaks also get an element id, which is null when the node has
                // no Id.
                var spacerId = BuildElementId(sp, path);
                _sink.Spacer(_styles.ResolveForNode(BindStyleRefs(sp, ctx, path)), sp.HeightMm, sp.WidthMm, spacerId);
                break;
            }
            case PageBreakNode pb:
            {
                var pageBreakId = BuildElementId(pb, path);
                _sink.PageBreak(pageBreakId);
                break;
            }
            case PageNumbersNode pn: RenderPageNumbers(pn, ctx, path); break;
            case LineNode ln: RenderLine(ln, ctx, path); break;
            case TextNode t: RenderText(t, ctx, path); break;
            case ParagraphNode pg: RenderParagraph(pg, ctx, path); break;
            case HttpLinkNode h: RenderHttpLink(h, ctx, path); break;
            case ImageNode img: RenderImage(img, ctx, path); break;
            case BarcodeNode bc: RenderBarcode(bc, ctx, path); break;
            case Code2DNode cd: RenderCode2D(cd, ctx, path); break;
            case PaymentQrNode pq: RenderPaymentQr(pq, ctx, path); break;
            case CheckboxNode cb: RenderCheckbox(cb, ctx, path); break;
            case EmojiNode emoji: RenderEmoji(emoji, ctx, path); break;
            case IconNode icon: RenderIcon(icon, ctx, path); break;
            case ChartNode chart: RenderChart(chart, ctx, path); break;
            case TableNode tbl: RenderTable(tbl, ctx, path); break;
            case ErrorNode err:
                // Chybový uzel se vykreslí jako text s chybovou zprávou.
                _sink.Text(_styles.ResolveForNode(err), "[ERROR NODE] " + err.Message);
                break;
            default:
                _sink.Text(_styles.ResolveForNode(node), $"[Nepodporovaný uzel {node.Type}]");
                break;
        }
    }

    /// <summary>
    /// The source must parse to a plain path that resolves to a JSON array; otherwise the repeat
    /// renders nothing and adds no warning of its own beyond parse diagnostics.
    /// </summary>
    private void RenderRepeat(Node node, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        var rep = node.Repeat!;
        _logger.LogTrace("RenderRepeat: {Source} as {Alias} @ {Path}", rep.Source, rep.As, path);
        if (ParseSourceExpression(rep.Source, path + ".repeat.source") is not PathExpr p)
        {
            return;
        }

        if (!TryResolveJson(p, ctx, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // idx is zero-based; it feeds both the loop variable and the "repeat[idx]" path segment
        // that BuildElementId turns into an "-r" suffix, keeping element ids distinct per
        // iteration.
        var idx = 0;

        var items = PrepareItems(arr, rep.As, rep.Filter, rep.SortBy, ctx, path + ".repeat.filter", path + ".repeat.sortBy");

        // Každá položka se vykreslí jako tentýž uzel bez repeat.
        var itemNode = node with { Repeat = null };

        // The copy without Repeat still carries VisibleIf, KeepTogether and styles, so RenderNode
        // applies them afresh to every item.
        foreach (var item in items)
        {
            ThrowIfCancellationRequested();
            var itemCtx = WithLoop(ctx.WithLocal(rep.As, item), rep.As, idx, items.Count);

            RenderNode(itemNode, itemCtx, $"{path}.repeat[{idx}]");
            idx++;
        }

        // The logged count is the number of items rendered after filtering.
        _logger.LogTrace("RenderRepeat: hotovo, iterací {Count} @ {Path}", idx, path);
    }

    private void RenderStack(StackNode s, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        var items = s.Items ?? Array.Empty<Node>();
        _logger.LogTrace("RenderStack: {Count} items @ {Path}", items.Count, path);
        // An empty stack emits nothing at all, not even an empty Begin/EndStack pair.
        if (items.Count == 0)
        {
            return;
        }

        var elementId = BuildElementId(s, path);
        _sink.BeginStack(_styles.ResolveForNode(BindStyleRefs(s, ctx, path)), s.GapMm, elementId);
        for (int i = 0; i < items.Count; i++)
        {
            ThrowIfCancellationRequested();
            RenderNode(items[i], ctx, $"{path}.items[{i}]");
        }

        _sink.EndStack();
    }

    private void RenderRow(RowNode r, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        var items = r.Items ?? Array.Empty<Node>();
        _logger.LogTrace("RenderRow: {Count} items @ {Path}", items.Count, path);
        if (items.Count == 0)
        {
            return;
        }

        var elementId = BuildElementId(r, path);
        // Columns are handed to the sink so it can lay children out in fixed columns; the children
        // are rendered in order between BeginRow and EndRow.
        _sink.BeginRow(_styles.ResolveForNode(BindStyleRefs(r, ctx, path)), r.GapMm, r.Columns, elementId);
        for (int i = 0; i < items.Count; i++)
        {
            ThrowIfCancellationRequested();
            // A hidden child is replaced by an empty spacer when the row has columns, so the
            // following children stay in their own columns instead of shifting left.
            if (!RenderNode(items[i], ctx, $"{path}.items[{i}]"))
            {
                // Hidden cell -> preserve column spacing with an empty spacer.
                if (r.Columns is { Count: > 0 } && items[i].Repeat is null)
                {
                    // The placeholder spacer has a default style, no size and no element id.
                    _sink.Spacer(new ResolvedStyle(), null, null);
                }
            }
        }

        _sink.EndRow();
    }

    private void RenderBox(BoxNode b, DataContext ctx, string path)
    {
        _logger.LogTrace("RenderBox @ {Path}", path);
        var elementId = BuildElementId(b, path);
        // The box is emitted even when its child turns out hidden, leaving an empty box.
        _sink.BeginBox(_styles.ResolveForNode(BindStyleRefs(b, ctx, path)), elementId);
        RenderNode(b.Child, ctx, path + ".child");
        _sink.EndBox();
    }

    private void RenderAbsolute(AbsoluteNode abs, DataContext ctx, string path)
    {
        _logger.LogTrace("RenderAbsolute x={X}, y={Y} @ {Path}", abs.XMm, abs.YMm, path);
        var elementId = BuildElementId(abs, path);
        // Position, size, z-order and opacity come straight from the node; only the style
        // references are evaluated.
        _sink.BeginAbsolute(_styles.ResolveForNode(BindStyleRefs(abs, ctx, path)), abs.XMm, abs.YMm, abs.WidthMm, abs.HeightMm, abs.ZIndex, abs.Opacity, elementId);
        RenderNode(abs.Child, ctx, path + ".child");
        _sink.EndAbsolute();
    }

    private void RenderText(TextNode t, DataContext ctx, string path)
    {
        // Style references are evaluated before resolving, so a bound styleRef can pick a
        // different style per item.
        var style = _styles.ResolveForNode(BindStyleRefs(t, ctx, path));
        // `text` se vyhodnocuje tady — per-node, takže chyby jsou lokalizované.
        var text = _bindings.EvalStringWithFormat(t.Text, t.Format, ctx, _bindingDiags, path + ".text");
        _logger.LogTrace("RenderText @ {Path}: '{Text}'", path, text);
        var elementId = BuildElementId(t, path);
        // MaxLines is passed to the sink unchanged.
        _sink.Text(style, text, t.MaxLines, elementId);
    }

    /// <summary>
    /// Vykreslí odstavec ze spanů s vlastním stylem;
    /// vazby se vyhodnotí tady stejně jako u <see cref="TextNode.Text"/>.
    /// </summary>
    private void RenderParagraph(ParagraphNode paragraph, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        // The paragraph with bound style references is also used for every span, so spans inherit
        // the evaluated paragraph style.
        var boundParagraph = BindStyleRefs(paragraph, ctx, path);
        var style = _styles.ResolveForNode(boundParagraph);

        var spans = new List<ResolvedParagraphSpan>();
        for (var i = 0; i < paragraph.Spans.Count; i++)
        {
            ThrowIfCancellationRequested();
            var span = paragraph.Spans[i];
            // `text` i `styleRef` se vyhodnotí tady, per-span.
            var spanText = _bindings.EvalStringWithFormat(span.Text, span.Format, ctx, _bindingDiags, $"{path}.spans[{i}].text");
            // The span is copied only when its styleRef contains a binding; static span styleRefs
            // are passed as written.
            var boundSpan = !ContainsBinding(span.StyleRef) ? span : span with { StyleRef = EvalStyleName(span.StyleRef, ctx, $"{path}.spans[{i}].styleRef") };
            var spanStyle = _styles.ResolveForParagraphSpan(boundParagraph, boundSpan);
            spans.Add(new ResolvedParagraphSpan(spanText, spanStyle));
        }

        _logger.LogTrace("RenderParagraph @ {Path}: spans={Count}", path, spans.Count);
        var elementId = BuildElementId(paragraph, path);
        // The first-line indentation and MaxLines come straight from the node.
        _sink.Paragraph(style, spans, paragraph.FirstLineIndentationMm, paragraph.MaxLines, elementId);
    }

    private void RenderHttpLink(HttpLinkNode link, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(link, ctx, path));
        // text i url jsou raw bindingy — evaluují se tady, per-node.
        var text = _bindings.EvalString(link.Text, ctx, _bindingDiags, path + ".text");
        // Both text and URL use the display runtime, so in analytic mode the URL is an echo token
        // too.
        var url = _bindings.EvalString(link.Url, ctx, _bindingDiags, path + ".url");
        _logger.LogTrace("RenderHttpLink @ {Path}: text='{Text}', url='{Url}'", path, text, url);
        var elementId = BuildElementId(link, path);
        _sink.HttpLink(style, text, url, elementId);
    }

    private void RenderLine(LineNode line, DataContext ctx, string path)
    {
        // Barva čáry se převede přes resolver stylů.
        var style = _styles.ResolveForNode(BindStyleRefs(line, ctx, path));
        // The line colour is passed through the style resolver and the result replaces Color in a
        // copy of the node, which is what the sink receives.
        var color = _styles.ResolveColor(line.Color);
        var resolvedLine = line with { Color = color };
        _logger.LogTrace("RenderLine @ {Path}: orientation={Orientation}, thicknessMm={Thickness}, lineStyle={LineStyle}", path, line.Orientation, line.ThicknessMm, line.LineStyle);
        var elementId = BuildElementId(line, path);
        _sink.Line(style, resolvedLine, elementId);
    }

    /// <summary>
    /// Vykreslí stránkovací prvek; prefix, přípona i separátor jsou raw bindingy a evaluují se tady, per-node.
    /// </summary>
    private void RenderPageNumbers(PageNumbersNode node, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(node, ctx, path));
        _logger.LogTrace("RenderPageNumbers @ {Path}: mode={Mode}, section={Section}", path, node.Mode, node.Section);
        var elementId = BuildElementId(node, path);
        // A copy of the node carries the evaluated texts; mode and section are passed through as
        // they are.
        var resolvedNode = node with
        {
            Prefix = EvalPageNumberText(node.Prefix, ctx, path + ".prefix"),
            Suffix = EvalPageNumberText(node.Suffix, ctx, path + ".suffix"),
            Separator = EvalPageNumberText(node.Separator, ctx, path + ".separator")
        };

        _sink.PageNumbers(style, resolvedNode, elementId);
    }

    /// <summary>
    /// A null text stays null so the sink can tell an unset value from an empty one.
    /// </summary>
    private string? EvalPageNumberText(string? text, DataContext ctx, string jsonPath) =>
        text is null ? null : _bindings.EvalString(text, ctx, _bindingDiags, jsonPath);

    private void RenderImage(ImageNode img, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(img, ctx, path));
        // Zdroj obrázku se vyhodnotí na skutečnou hodnotu i v analytickém režimu.
        var resolvedSrc = _bindingsForAssets.EvalString(img.Src, ctx, _bindingDiags, path + ".src");
        _logger.LogTrace("RenderImage @ {Path}: src='{Src}'", path, resolvedSrc);
        var resolvedAlt = img.Alt is null ? null : _bindings.EvalString(img.Alt, ctx, _bindingDiags, path + ".alt");
        var resolvedImage = new ResolvedImage(
            resolvedSrc,
            img.WidthMm,
            img.HeightMm,
            resolvedAlt);
        var elementId = BuildElementId(img, path);
        _sink.Image(style, resolvedImage, elementId);
    }

    private void RenderBarcode(BarcodeNode barcode, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(barcode, ctx, path));
        // `Value` je raw výraz — evaluuje se per-node.
        var resolvedValue = _bindings.EvalString(barcode.Value, ctx, _bindingDiags, path + ".value");
        _logger.LogTrace("RenderBarcode @ {Path}: value='{Value}'", path, resolvedValue);
        var elementId = BuildElementId(barcode, path);
        _sink.Barcode(style, resolvedValue, barcode.Format, barcode.ShowValue, barcode.WidthMm, barcode.HeightMm, elementId);
    }

    private void RenderCode2D(Code2DNode code2D, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(code2D, ctx, path));
        // `Value` je raw výraz — evaluuje se per-node.
        var resolvedValue = _bindings.EvalString(code2D.Value, ctx, _bindingDiags, path + ".value");
        _logger.LogTrace("RenderCode2D @ {Path}: value='{Value}'", path, resolvedValue);
        var elementId = BuildElementId(code2D, path);
        _sink.Code2D(style, resolvedValue, code2D.Format, code2D.SizeMm, elementId);
    }

    private void RenderPaymentQr(PaymentQrNode qr, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(qr, ctx, path));
        // Standard is trimmed and compared without case. Anything other than "Epc", including
        // null, selects Spayd.
        bool epc = string.Equals(qr.Standard?.Trim(), "Epc", StringComparison.OrdinalIgnoreCase);
        // The enum value picks both the payload builder below and the name sent to the sink.
        var standard = epc ? PaymentQrStandard.Epc : PaymentQrStandard.Spayd;

        // Vyhodnotí jedno pole platby nad datovým kontextem uzlu; chybějící pole zůstane null.
        string? EvalPaymentDyn(string? text, string property) =>
            text is null ? null : _bindings.EvalString(text, ctx, _bindingDiags, path + "." + property);

        // Každé pole platby se vyhodnotí jako vazba nad datovým kontextem.
        var input = new PaymentQrInput
        {
            Iban = EvalPaymentDyn(qr.Iban, "iban"),
            Bic = EvalPaymentDyn(qr.Bic, "bic"),
            Amount = EvalPaymentDyn(qr.Amount, "amount"),
            Currency = EvalPaymentDyn(qr.Currency, "currency"),
            Vs = EvalPaymentDyn(qr.Vs, "vs"),
            Ss = EvalPaymentDyn(qr.Ss, "ss"),
            Ks = EvalPaymentDyn(qr.Ks, "ks"),
            Message = EvalPaymentDyn(qr.Message, "message"),
            RecipientName = EvalPaymentDyn(qr.RecipientName, "recipientName"),
            DueDate = EvalPaymentDyn(qr.DueDate, "dueDate"),
            Reference = EvalPaymentDyn(qr.Reference, "reference"),
            AltAccounts = EvalPaymentDyn(qr.AltAccounts, "altAccounts"),
            NotificationType = qr.NotificationType,
            NotificationAddress = EvalPaymentDyn(qr.NotificationAddress, "notificationAddress"),
            RetryDays = EvalPaymentDyn(qr.RetryDays, "retryDays"),
            Crc32 = qr.Crc32 ?? false,
            Purpose = EvalPaymentDyn(qr.Purpose, "purpose"),
        };

        // V analytickém režimu se payload nevaliduje; sestaví se náhled s echo tokeny místo dynamických hodnot.
        string? payload;
        // In analytic mode nothing is validated and no payment warnings are added; the preview
        // shows where each field value would go.
        if (IsExpressionMode)
        {
            payload = BuildPaymentQrPreview(standard, input);
        }
        else
        {
            // Each problem from the payload builder becomes a warning under the path of the
            // offending property, for example "qr.amount"; the payload itself may be null.
            var payment = PaymentQrPayloads.Build(standard, input, ctx.Culture);
            foreach (var problem in payment.Problems)
            {
                _bindingDiags.Add(BindingDiagnostic.Warning(problem.Message, path + "." + problem.Property));
            }

            payload = payment.Payload;
        }

        // An explicit caption is evaluated; without one, Spayd gets the default caption "QR
        // Platba" and Epc none. A caption that is blank after evaluation is dropped.
        var caption = qr.Caption is not null
            ? EvalPaymentDyn(qr.Caption, "caption")
            : (epc ? null : "QR Platba");
        if (string.IsNullOrWhiteSpace(caption))
        {
            caption = null;
        }

        var size = qr.SizeMm is { } s && s > 0 ? s : DefaultPaymentQrSizeMm;
        _logger.LogTrace("RenderPaymentQr @ {Path}: standard={Standard}, vykreslen={Rendered}", path, standard, payload is not null);
        // The standard goes to the sink by name, together with the analytic-mode flag so the sink
        // can treat the payload as a preview.
        _sink.PaymentQr(style, new ResolvedPaymentQr(standard.ToString(), payload, size, caption, IsExpressionMode), BuildElementId(qr, path));
    }

    /// <summary>Náhled payloadu v analytickém režimu — pole obsahují echo tokeny.</summary>
    private static string BuildPaymentQrPreview(PaymentQrStandard standard, PaymentQrInput input)
    {
        // Epc previews are fixed header lines followed by one field per line; an empty field keeps
        // its line so positions stay fixed, and the amount is prefixed with "EUR" only when
        // present.
        if (standard == PaymentQrStandard.Epc)
        {
            return string.Join('\n',
                "BCD", "002", "1", "SCT",
                input.Bic ?? string.Empty,
                input.RecipientName ?? string.Empty,
                input.Iban ?? string.Empty,
                string.IsNullOrWhiteSpace(input.Amount) ? string.Empty : "EUR" + input.Amount,
                input.Purpose ?? string.Empty,
                input.Reference ?? string.Empty,
                input.Message ?? string.Empty);
        }

        // Spayd previews start with the account, IBAN plus "+BIC" when a BIC is given. Example:
        // IBAN "{{iban}}" and amount "{{amt}}" with nothing else give
        // "SPD*1.0*ACC:{{iban}}*AM:{{amt}}*CC:CZK".
        var parts = new List<string> { "ACC:" + (string.IsNullOrWhiteSpace(input.Bic) ? input.Iban : input.Iban + "+" + input.Bic) };
        // Blank values are left out entirely, so the preview lists only fields that were set.
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add(key + ":" + value);
            }
        }

        Add("ALT-ACC", input.AltAccounts);
        Add("AM", input.Amount);
        // Currency defaults to CZK when none is set.
        Add("CC", string.IsNullOrWhiteSpace(input.Currency) ? "CZK" : input.Currency);
        Add("DT", input.DueDate);
        Add("MSG", input.Message);
        Add("NT", input.NotificationType);
        Add("NTA", input.NotificationAddress);
        Add("RF", input.Reference);
        Add("RN", input.RecipientName);
        Add("X-KS", input.Ks);
        Add("X-PER", input.RetryDays);
        Add("X-SS", input.Ss);
        Add("X-VS", input.Vs);
        return "SPD*1.0*" + string.Join('*', parts);
    }

    private void RenderCheckbox(CheckboxNode checkbox, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(checkbox, ctx, path));
        var rawValue = _bindings.EvalString(checkbox.Value, ctx, _bindingDiags, path + ".value");
        // The raw text is interpreted culture-independently by InterpretBoolean, not by the
        // template truthiness rules.
        bool isChecked = InterpretBoolean(rawValue);
        _logger.LogTrace("RenderCheckbox @ {Path}: raw='{Raw}', checked={Checked}", path, rawValue, isChecked);
        var elementId = BuildElementId(checkbox, path);
        _sink.Checkbox(style, isChecked, checkbox.Variant, checkbox.SizeMm, elementId);
    }

    /// <summary>Výchozí velikost značky: výška řádku (1,2 × velikost písma, výchozí 10 pt) převedená z bodů na milimetry.</summary>
    private static decimal DefaultSymbolSizeMm(ResolvedStyle style) =>
        Math.Round(style.FontSize.GetValueOrDefault(10) * 1.2m * 25.4m / 72m, 2);

    private void RenderEmoji(EmojiNode node, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(node, ctx, path));
        // `Emoji` je raw výraz — evaluuje se per-node.
        var emoji = _bindings.EvalString(node.Emoji, ctx, _bindingDiags, path + ".emoji").Trim();
        var elementId = BuildElementId(node, path);

        // V analytickém režimu se výraz s vazbou zachytí jako běžný text.
        if (IsExpressionMode && emoji.Contains("{{", StringComparison.Ordinal))
        {
            _sink.Text(style, emoji, null, elementId);
            return;
        }

        // A missing or non-positive size falls back to the line height of the resolved style;
        // emoji are always square.
        var size = node.SizeMm is { } s && s > 0 ? s : DefaultSymbolSizeMm(style);
        // An unknown or empty emoji still produces a symbol with empty SVG so layout keeps its
        // space, plus warning NRP039.
        if (!IconSource.TryGetEmojiSvg(emoji, out var svg))
        {
            svg = string.Empty;
            var message = emoji.Length == 0
                ? "Emoji je prázdné; vykreslí se prázdné místo."
                : $"Emoji '{emoji}' není v sadě emoji (musí to být jedno emoji a ne novější než Unicode 15); vykreslí se prázdné místo.";
            _bindingDiags.Add(BindingDiagnostic.Warning(message, path + ".emoji", "NRP039"));
        }

        _logger.LogTrace("RenderEmoji @ {Path}: emoji='{Emoji}', nalezeno={Found}", path, emoji, svg.Length > 0);
        _sink.Symbol(style, new ResolvedSymbol("Emoji", emoji, null, svg, size, size), elementId);
    }

    private void RenderIcon(IconNode node, DataContext ctx, string path)
    {
        var style = _styles.ResolveForNode(BindStyleRefs(node, ctx, path));
        // `Name`, `Variant` a `Version` jsou raw výrazy — evaluují se per-node.
        var name = _bindings.EvalString(node.Name, ctx, _bindingDiags, path + ".name").Trim();
        var variant = node.Variant is null ? null : _bindings.EvalString(node.Variant, ctx, _bindingDiags, path + ".variant").Trim();
        var version = node.Version is null ? null : _bindings.EvalString(node.Version, ctx, _bindingDiags, path + ".version").Trim();
        var elementId = BuildElementId(node, path);

        // V analytickém režimu nelze ikonu s vazbou dohledat, proto se zachytí jako běžný text.
        if (IsExpressionMode && name.Contains("{{", StringComparison.Ordinal))
        {
            _sink.Text(style, name, null, elementId);
            return;
        }

        var size = node.SizeMm is { } s && s > 0 ? s : DefaultSymbolSizeMm(style);
        var lookup = IconSource.FindIcon(name, variant, version);
        var glyph = lookup.Glyph;
        // When no glyph is found the catalogue message is extended and reported as NRP040, and an
        // empty square symbol of the requested size keeps the space.
        if (glyph is null)
        {
            _bindingDiags.Add(BindingDiagnostic.Warning(lookup.Message + " Vykreslí se prázdné místo.", path + ".name", "NRP040"));
            _sink.Symbol(style, new ResolvedSymbol("Icon", name, variant, string.Empty, size, size), elementId);
            return;
        }

        // An approximated match still renders, with warning NRP041 pointing at the variant path
        // when a variant was given and at the version path otherwise.
        if (lookup.Status == IconLookupStatus.Approximated && lookup.Message is not null)
        {
            _bindingDiags.Add(BindingDiagnostic.Warning(lookup.Message, (node.Variant is not null ? path + ".variant" : path + ".version"), "NRP041"));
        }

        // Height is the requested size and width follows the glyph's aspect ratio. Example: size 5
        // mm and a 640 × 512 shape give 5 × 1.25 = 6.25 mm.
        var widthMm = Math.Round(size * (decimal)(glyph.Shape.Width / glyph.Shape.Height), 3);
        _logger.LogTrace("RenderIcon @ {Path}: name='{Name}', varianta={Variant}, FontAwesome {Edition} {Version}", path, glyph.Name, glyph.Variant, glyph.Edition, glyph.Version);
        // Barva ikony se bere z vyhodnoceného stylu elementu.
        _sink.Symbol(style, new ResolvedSymbol("Icon", glyph.Name, glyph.Variant, SymbolSvg.BuildIcon(glyph.Shape, style.Color), widthMm, size), elementId);
    }

    private void RenderChart(ChartNode chart, DataContext ctx, string path)
    {
        // The chart type is normalised once; Pie and Donut change the defaults for legend and data
        // labels further down.
        var style = _styles.ResolveForNode(BindStyleRefs(chart, ctx, path));
        var type = ChartTypes.Normalize(chart.ChartType);
        var donutLike = type is "Pie" or "Donut";
        var supportsCombo = ChartTypes.SupportsCombo(type);
        var categories = new List<string>();
        // One value list per series, filled in step with categories so every series has exactly
        // one entry, possibly null, per item.
        var seriesValues = chart.Series.Select(_ => new List<decimal?>()).ToList();

        if (ParseSourceExpression(chart.Source, path + ".source") is PathExpr sourcePath &&
            TryResolveJson(sourcePath, ctx, out var arrayJson) &&
            arrayJson.ValueKind == JsonValueKind.Array)
        {
            // Without an alias items are bound as "item".
            var alias = string.IsNullOrWhiteSpace(chart.As) ? "item" : chart.As!;
            var categoryPath = path + ".category";
            // Prepared evaluation: the Value syntax tree of each series is parsed (and decides how it is evaluated)
            // once, not once per data point.
            var valuePaths = new string[chart.Series.Count];
            // Each series value is parsed once here, not once per data point; the paths double as
            // the diagnostic paths for the whole series.
            var valueSources = new ChartValueSource[chart.Series.Count];
            var nonNumericValues = new NonNumericChartValues[chart.Series.Count];
            for (var s = 0; s < chart.Series.Count; s++)
            {
                valuePaths[s] = $"{path}.series[{s}].value";
                valueSources[s] = PrepareChartValue(chart.Series[s].Value, valuePaths[s]);
                nonNumericValues[s] = new NonNumericChartValues();
            }

            var itemIndex = 0;

            // The chart honours the same filter and sortBy handling as repeats and tables, and the
            // loop variable counts the filtered items.
            var items = PrepareItems(arrayJson, alias, chart.Filter, chart.SortBy, ctx, path + ".filter", path + ".sortBy");
            foreach (var item in items)
            {
                ThrowIfCancellationRequested();
                var itemCtx = WithLoop(ctx.WithLocal(alias, item), alias, itemIndex, items.Count);
                // Bez výrazu kategorie se použije pořadové číslo položky.
                var category = string.IsNullOrEmpty(chart.Category)
                    ? (itemIndex + 1).ToString(ctx.Culture)
                    : _bindings.EvalString(chart.Category, itemCtx, _bindingDiags, categoryPath);
                categories.Add(category);
                for (var s = 0; s < chart.Series.Count; s++)
                {
                    seriesValues[s].Add(EvalChartValue(valueSources[s], itemCtx, valuePaths[s], nonNumericValues[s]));
                }

                itemIndex++;
            }

            // Values that cannot be converted to a number render as no value at all — see EvalChartValue.
            // Tell the author about what was dropped, once per series, rather than leaving the chart silently sparse.
            for (var s = 0; s < nonNumericValues.Length; s++)
            {
                // One warning per series at most, summarising how many values were dropped and
                // showing the first of them.
                if (nonNumericValues[s].Count > 0)
                {
                    _bindingDiags.Add(BindingDiagnostic.Warning(nonNumericValues[s].Describe(), valuePaths[s]));
                }
            }
        }
        else
        {
            // When the source does not resolve to an array the chart is still emitted, with no
            // categories and empty series.
            _bindingDiags.Add(BindingDiagnostic.Warning($"Zdroj grafu '{chart.Source}' se nepodařilo vyhodnotit na pole.", path + ".source"));
        }

        // An explicit palette replaces the default entirely; every entry goes through the colour
        // resolver and falls back to its raw text when the resolver returns null.
        var palette = chart.Palette is { Count: > 0 } p ? p : DefaultChartPalette;
        var resolvedPalette = palette.Select(c => _styles.ResolveColor(c) ?? c).ToList();
        var series = new List<ResolvedChartSeries>(chart.Series.Count);
        for (var s = 0; s < chart.Series.Count; s++)
        {
            var source = chart.Series[s];
            // A series without a name is labelled "Series" plus its 1-based number; a given name
            // is evaluated once in the chart context, not per item.
            var name = string.IsNullOrEmpty(source.Name) ? $"Series {s + 1}" : _bindings.EvalString(source.Name, ctx, _bindingDiags, $"{path}.series[{s}].name");
            // An explicit series colour wins; otherwise colours cycle through the palette.
            // Example: with the ten default colours the series at index 10 gets the first one.
            var color = _styles.ResolveColor(source.Color) ?? resolvedPalette[s % resolvedPalette.Count];
            // Only chart types that support combos let a series override its type; otherwise, or
            // when the override does not normalise, the chart type is used.
            var seriesType = supportsCombo ? ChartTypes.NormalizeSeriesType(source.Type) ?? type : type;
            // A series goes on the secondary axis only in a combo-capable chart, only when its
            // type is not Column, and only when its axis setting asks for it.
            series.Add(new ResolvedChartSeries(name, color, seriesValues[s])
            {
                LineWidth = source.LineWidth is decimal w ? (double)w : null,
                Markers = source.Markers == true,
                Dashed = source.Dashed == true,
                Type = seriesType,
                SecondaryAxis = supportsCombo && seriesType != "Column" && ChartTypes.IsSecondaryAxis(source.Axis)
            });
        }

        // Defaults: inner radius 0.5 for Donut and 0 otherwise, legend shown for Pie/Donut or more
        // than one series, data labels shown for Pie/Donut, percentages shown unless switched off.
        var resolved = new ResolvedChart
        {
            ChartType = type,
            Title = string.IsNullOrEmpty(chart.Title) ? null : _bindings.EvalString(chart.Title, ctx, _bindingDiags, path + ".title"),
            Categories = categories,
            Series = series,
            Palette = resolvedPalette,
            Stacked = chart.Stacked == true,
            InnerRadius = (double)(chart.InnerRadius ?? (type == "Donut" ? 0.5m : 0m)),
            LegendVisible = chart.Legend?.Visible ?? (donutLike || series.Count > 1),
            LegendPosition = NormalizeLegendPosition(chart.Legend?.Position),
            ValueAxis = ResolveChartAxis(chart.ValueAxis, ctx, path + ".valueAxis", defaultGridLines: true),
            SecondaryValueAxis = ResolveChartAxis(chart.SecondaryValueAxis, ctx, path + ".secondaryValueAxis", defaultGridLines: false),
            CategoryAxis = ResolveChartAxis(chart.CategoryAxis, ctx, path + ".categoryAxis", defaultGridLines: false),
            DataLabelsVisible = chart.DataLabels?.Visible ?? donutLike,
            DataLabelsFormat = chart.DataLabels?.Format,
            DataLabelsShowPercent = chart.DataLabels?.ShowPercent ?? true,
            Culture = ctx.Culture
        };
        _logger.LogTrace("RenderChart @ {Path}: type={Type}, categories={Categories}, series={Series}", path, type, categories.Count, series.Count);
        _sink.Chart(style, resolved, chart.WidthMm, chart.HeightMm, BuildElementId(chart, path));
    }

    /// <summary>
    /// Připraví hodnotu jedné datové série grafu pro vyhodnocení ve smyčce položek:
    /// čistá cesta se rozparsuje jednou a čte se přímo z JSONu, ostatní výrazy se vyhodnocují jako vazba.
    /// </summary>
    private ChartValueSource PrepareChartValue(string expression, string path)
    {
        // Text containing "{{" is kept as a template; text that parses as a plain path is stored
        // parsed and read straight from JSON; anything else is wrapped in braces and evaluated as
        // one binding.
        var trimmed = expression.Trim();
        if (trimmed.Contains("{{", StringComparison.Ordinal))
        {
            return new ChartValueSource(trimmed, null);
        }

        // Čistá cesta se čte přímo z JsonElement, takže číslo projde do série beze změny.
        if (ParseSourceExpression(trimmed, path) is PathExpr pathExpr)
        {
            return new ChartValueSource(null, pathExpr);
        }

        return new ChartValueSource("{{" + trimmed + "}}", null);
    }

    /// <summary>
    /// Vyhodnotí jednu hodnotu datového bodu grafu nad aktuálním kontextem položky.
    /// Číslo z JSONu se převezme přímo; text se zkusí převést v kultuře šablony a pak v invariantní kultuře,
    /// a co převést nejde, se v grafu vynechá.
    /// </summary>
    private decimal? EvalChartValue(in ChartValueSource source, DataContext ctx, string path, NonNumericChartValues nonNumeric)
    {
        string text;
        // For a prepared path: unresolved gives no value, a JSON number outside the decimal range
        // gives no value, a string is parsed like evaluated text, and null, booleans, objects and
        // arrays give no value; none of these are counted as non-numeric.
        if (source.Path is { } cached)
        {
            if (!TryResolveJson(cached, ctx, out var element))
            {
                return null;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.Number when element.TryGetDecimal(out var number):
                    return number;
                case JsonValueKind.Number:
                    return null;
                case JsonValueKind.String when element.GetString() is { } str:
                    text = str;
                    break;
                default:
                    return null;
            }
        }
        else
        {
            // Bound text goes through the display runtime, so in analytic mode it is an echo token
            // and fails the numeric parse below.
            text = _bindings.EvalString(source.BoundText!, ctx, _bindingDiags, path);
        }

        // Blank text means no data point and is not counted as non-numeric.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The context culture is tried first, but only when NumberText.GroupsMatchCulture accepts
        // the text; the invariant culture is the fallback. Both allow signs at either end,
        // thousands separators and exponents.
        if ((NumberText.GroupsMatchCulture(text, ctx.Culture.NumberFormat) && decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, ctx.Culture, out var parsed))
            || decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture, out parsed))
        {
            return parsed;
        }

        // Analytic mode: the value is an echoed binding, not a rendered data point; don't report it as non-numeric.
        if (_bindings.Evaluator is not BindingExpressionEchoEvaluator)
        {
            // Counted values feed the per-series warning added after the item loop in RenderChart.
            nonNumeric.Add(text);
        }

        return null;
    }

    /// <summary>Rozparsuje výraz zdroje dat (s cache); diagnostiky parseru se ke každé cestě hlásí jen jednou.</summary>
    private BindingExpression ParseSourceExpression(string? source, string path)
    {
        // A null source shares the cache entry of the empty string.
        var key = source ?? string.Empty;
        if (!_expressionCache.TryGetValue(key, out var entry))
        {
            var diagnostics = new List<BindingDiagnostic>();
            var expression = BindingExpressionParser.Parse(key, diagnostics, string.Empty);
            // A coalesce expression that otherwise parsed cleanly gets an explicit warning,
            // because callers only accept a plain path and would otherwise silently render
            // nothing.
            if (expression is CoalesceExpr && diagnostics.Count == 0)
            {
                diagnostics.Add(BindingDiagnostic.Warning("Operátor '??' se ve zdroji dat nepodporuje, zdroj musí být cesta (např. $.Items).", string.Empty));
            }

            entry = (expression, diagnostics);
            _expressionCache[key] = entry;
        }

        // Cached diagnostics carry an empty path and are stamped with the caller's path when
        // reported; they are reported once per source and path for the engine's lifetime.
        if (entry.Diagnostics.Count > 0 && _reportedExpressions.Add((key, path)))
        {
            foreach (var diagnostic in entry.Diagnostics)
            {
                _bindingDiags.Add(diagnostic with { JsonPath = path });
            }
        }

        // The expression is returned even when it has diagnostics; callers test for PathExpr and
        // treat anything else as no data.
        return entry.Expression;
    }

    /// <summary>Osy grafu bez explicitních hodnot dopočítá z dat; <c>gridLines</c> má smysl jen u hodnotové osy.</summary>
    private ResolvedChartAxis ResolveChartAxis(ChartAxisNode? axis, DataContext ctx, string path, bool defaultGridLines) => new()
    {
        Title = string.IsNullOrEmpty(axis?.Title) ? null : _bindings.EvalString(axis!.Title!, ctx, _bindingDiags, path + ".title"),
        Min = axis?.Min is decimal min ? (double)min : null,
        Max = axis?.Max is decimal max ? (double)max : null,
        GridLines = axis?.GridLines ?? defaultGridLines,
        LabelAngle = axis?.LabelAngle is decimal a ? (double)a : 0,
        Format = axis?.Format
    };

    /// <summary>Normalizuje pozici legendy; neznámá nebo chybějící hodnota znamená dole.</summary>
    private static string NormalizeLegendPosition(string? position) => position?.Trim().ToLowerInvariant() switch
    {
        "top" => "Top",
        "left" => "Left",
        "right" => "Right",
        _ => "Bottom"
    };

    /// <summary>Jazykově nezávislý převod textu na logickou hodnotu checkboxu (true/false, ano, on, ✓, ≠0 jako číslo).</summary>
    private static bool InterpretBoolean(string? value)
    {
        // Blank or null text is unchecked.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // "true" and "false" in any letter case are recognised first.
        if (bool.TryParse(trimmed, out var asBool))
        {
            return asBool;
        }

        // Any number in invariant format is checked when non-zero. Example: "0.0" is unchecked and
        // "-2" is checked.
        if (decimal.TryParse(trimmed, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var asDec))
        {
            return asDec != 0m;
        }

        // Words are compared lower-cased; anything not listed, for example "no", is unchecked.
        return trimmed.ToLowerInvariant() is "yes" or "y" or "ano" or "on" or "checked" or "1" or "x" or "✓" or "✔";
    }

    // --- Table rendering -----------------------------------------------------

    private void RenderTable(TableNode tbl, DataContext ctx, string path)
    {
        ThrowIfCancellationRequested();
        var original = tbl;
        // The filtered table is used for styles, headers and rendering, while original keeps the
        // full column model for cell layout and column sums.
        tbl = ApplyColumnVisibility(tbl, ctx, path, out var columnPathIndexes);
        if (tbl.Columns.Count == 0)
        {
            // When every column is hidden the table is dropped entirely, with a warning instead of
            // an empty table.
            _bindingDiags.Add(BindingDiagnostic.Warning("Všechny sloupce tabulky jsou skryté podmínkou visibleIf, tabulka se nevykreslí.", path + ".columns"));
            return;
        }

        var tableStyle = _styles.ResolveForNode(BindStyleRefs(tbl, ctx, path));
        var headerStyle = _styles.ResolveForTableHeader(tbl);
        var cellStyle = _styles.ResolveForTableCell(tbl);
        var group = tbl.Rows.Group;
        var groupHeaderStyle = group is not null ? _styles.ResolveForTableGroupHeader(tbl, group) : null;
        var groupSummaryStyle = group is not null ? _styles.ResolveForTableGroupSummary(tbl, group) : null;
        var totalSummaryStyle = _styles.ResolveForTableTotalSummary(tbl);
        _logger.LogTrace("RenderTable start @ {Path} ({Columns} sloupců)", path, tbl.Columns.Count);

        var repeatHeader = tbl.Pagination?.RepeatHeaderEveryPage ?? false;
        var elementId = BuildElementId(tbl, path);
        _sink.BeginTable(tableStyle, tbl.Columns, headerStyle, cellStyle, repeatHeader, elementId);
        // Layout uses the original columns so cell keys and colSpan refer to model positions,
        // mapped to visible positions by the index array.
        var layout = new TableColumnLayout(original.Columns, GetVisibleColumnIndexes(original.Columns.Count, columnPathIndexes));
        RenderTableHeaderGroups(tbl, headerStyle, ctx, path, columnPathIndexes);
        for (var c = 0; c < tbl.Columns.Count; c++)
        {
            ThrowIfCancellationRequested();
            // Diagnostic paths use the column's index in the template, not its visible position.
            var headerPath = $"{path}.columns[{(columnPathIndexes is null ? c : columnPathIndexes[c])}].header";
            var header = _bindings.EvalString(tbl.Columns[c].Header, ctx, _bindingDiags, headerPath);
            _sink.TableHeaderCell(c, ApplyColumnAlign(headerStyle, tbl.Columns[c].Align), header);
        }

        // When the row source is not a plain path, or does not resolve to an array, the table is
        // closed with headers only.
        if (ParseSourceExpression(tbl.Rows.Source, path + ".rows.source") is not PathExpr sourcePath)
        {
            _sink.EndTable();
            return;
        }

        if (!TryResolveJson(sourcePath, ctx, out var rowsJson) || rowsJson.ValueKind != JsonValueKind.Array)
        {
            _sink.EndTable();
            return;
        }

        // rowIndex runs across all groups, so the loop variable numbers rows through the whole
        // table and ends as the total row count.
        var rowIndex = 0;
        var items = PrepareItems(rowsJson, tbl.Rows.As, tbl.Rows.Filter, tbl.Rows.SortBy, ctx, path + ".rows.filter", path + ".rows.sortBy");
        var groups = BuildRowGroups(tbl, ctx, items, path);
        // When any visible column merges equal values, rows are buffered per group and merged
        // before emission; runs never cross a group boundary because each group is emitted
        // separately.
        var hasMerge = tbl.Columns.Any(column => column.MergeEqual);

        foreach (var rowGroup in groups)
        {
            ThrowIfCancellationRequested();
            if (group is not null)
            {
                // The group key is exposed as a JSON string local named "group"; a null key
                // becomes an empty string.
                var groupCtx = ctx.WithLocal("group", SerializeString(rowGroup.Key));
                string headerText;
                if (string.IsNullOrWhiteSpace(group.HeaderText))
                {
                    // Without a header text, analytic mode shows the echoed group.by expression
                    // while normal rendering shows the evaluated key.
                    headerText = IsExpressionMode
                        ? _bindings.EvalString(group.By, groupCtx, _bindingDiags, path + ".rows.group.by")
                        : rowGroup.Key ?? string.Empty;
                }
                else
                {
                    headerText = _bindings.EvalString(group.HeaderText, groupCtx, _bindingDiags, path + ".rows.group.headerText");
                }

                _sink.BeginTableRow();
                // The group header is one left-aligned cell spanning all visible columns, styled
                // as the group header or, when none is resolved, as a normal cell.
                _sink.TableCell(0, (groupHeaderStyle ?? cellStyle) with { Align = "Left" }, headerText, tbl.Columns.Count);
                _sink.EndTableRow();
            }

            var bufferedRows = hasMerge ? new List<List<TableCellOutput>>(rowGroup.Rows.Count) : null;
            foreach (var row in rowGroup.Rows)
            {
                ThrowIfCancellationRequested();
                var rowCtx = WithLoop(ctx.WithLocal(tbl.Rows.As, row), tbl.Rows.As, rowIndex, items.Count);
                if (group is not null)
                {
                    // Rows inside a group also see the "group" local, so cell bindings can refer
                    // to the current key.
                    rowCtx = rowCtx.WithLocal("group", SerializeString(rowGroup.Key));
                }

                var rowStyleRef = tbl.Rows.StyleRef is null ? null : EvalStyleName(tbl.Rows.StyleRef, rowCtx, path + ".rows.styleRef");
                // Merge keys are computed only when rows are buffered; otherwise they would never
                // be read.
                var cells = BuildTableCells(layout, tbl.Rows.Cells, rowCtx, cellStyle, rowStyleRef, path + ".rows.cells", bufferedRows is not null);
                if (bufferedRows is not null)
                {
                    bufferedRows.Add(cells);
                }
                else
                {
                    EmitTableRow(cells);
                }

                rowIndex++;
            }

            if (bufferedRows is not null)
            {
                EmitMergedTableRows(bufferedRows, tbl.Columns);
            }

            if (group?.Summary is not null)
            {
                var summaryCtx = ctx.WithLocal("group", SerializeString(rowGroup.Key));
                // Sums are taken from the raw JSON of the group's rows over all model columns,
                // hidden ones included, regardless of what the cells display; groupSubtotal is the
                // "total" column sum or 0 when there is no such column.
                var sums = ComputeColumnSums(original, ctx, rowGroup.Rows);
                var subtotal = sums.TryGetValue("total", out var total) ? total : 0m;
                // The summary sees the group key, its subtotal, a dictionary of all column sums
                // and the row count as JSON locals.
                summaryCtx = summaryCtx
                    .WithLocal("groupSubtotal", SerializeDecimal(subtotal))
                    .WithLocal("groupSums", SerializeDecimalDictionary(sums))
                    .WithLocal("groupCount", SerializeDecimal(rowGroup.Rows.Count));
                RenderSummaryRow(layout, group.Summary, summaryCtx, path + ".rows.group.summary", groupSummaryStyle ?? cellStyle);
            }
        }

        if (tbl.TotalSummary is not null)
        {
            // The total covers every row left after filtering, across all groups.
            var totalSums = ComputeColumnSums(original, ctx, groups.SelectMany(g => g.Rows).ToList());
            var totalCtx = ctx
                .WithLocal("totalSums", SerializeDecimalDictionary(totalSums))
                .WithLocal("totalCount", SerializeDecimal(rowIndex));
            RenderSummaryRow(layout, tbl.TotalSummary, totalCtx, path + ".totalSummary", totalSummaryStyle);
        }

        _sink.EndTable();
        _logger.LogTrace("RenderTable hotovo @ {Path}, řádků {RowCount}", path, rowIndex);
    }

    /// <summary>Vyřadí sloupce skryté podmínkou <c>visibleIf</c>; <paramref name="pathIndexes"/> drží původní indexy viditelných sloupců.</summary>
    private TableNode ApplyColumnVisibility(TableNode tbl, DataContext ctx, string path, out int[]? pathIndexes)
    {
        pathIndexes = null;
        // Analytic mode keeps every column; a null pathIndexes tells callers that no column was
        // removed and positions equal template indexes.
        if (IsExpressionMode || tbl.Columns.All(column => column.VisibleIf is null))
        {
            return tbl;
        }

        var visibleColumns = new List<TableColumnNode>(tbl.Columns.Count);
        var indexes = new List<int>(tbl.Columns.Count);
        for (var i = 0; i < tbl.Columns.Count; i++)
        {
            var column = tbl.Columns[i];
            if (column.VisibleIf is not null && !EvaluateCondition(column.VisibleIf, ctx, $"{path}.columns[{i}].visibleIf"))
            {
                continue;
            }

            visibleColumns.Add(column);
            indexes.Add(i);
        }

        if (visibleColumns.Count == tbl.Columns.Count)
        {
            return tbl;
        }

        // Example: four columns with the second hidden give visible columns 0, 2 and 3, so
        // pathIndexes is [0, 2, 3].
        pathIndexes = indexes.ToArray();
        return tbl with { Columns = visibleColumns };
    }

    /// <summary>
    /// Inverts pathIndexes into a per-model-column visible position. Example: four columns with
    /// pathIndexes [0, 2, 3] give [0, -1, 1, 2]; with no pathIndexes every column maps to itself.
    /// </summary>
    private static int[] GetVisibleColumnIndexes(int columnCount, int[]? pathIndexes)
    {
        var result = new int[columnCount];
        if (pathIndexes is null)
        {
            for (var i = 0; i < columnCount; i++)
            {
                result[i] = i;
            }

            return result;
        }

        Array.Fill(result, -1);
        for (var i = 0; i < pathIndexes.Length; i++)
        {
            result[pathIndexes[i]] = i;
        }

        return result;
    }

    /// <summary>Vykreslí nadpisy skupin sloupců nad záhlavím: sousední sloupce se stejnou <c>headerGroup</c> sdílí jednu buňku.</summary>
    private void RenderTableHeaderGroups(TableNode tbl, ResolvedStyle headerStyle, DataContext ctx, string path, int[]? columnPathIndexes)
    {
        // Only adjacent visible columns with the same group text, compared ordinally, share a
        // cell; columns without a group get no header-group cell. Example: groups [null, "A", "A",
        // "B"] give "A" at 1 spanning 2 and "B" at 3 spanning 1.
        var start = 0;
        while (start < tbl.Columns.Count)
        {
            var headerGroup = tbl.Columns[start].HeaderGroup;
            var end = start + 1;
            if (headerGroup is null)
            {
                start = end;
                continue;
            }

            while (end < tbl.Columns.Count && string.Equals(tbl.Columns[end].HeaderGroup, headerGroup, StringComparison.Ordinal))
            {
                end++;
            }

            var groupPath = $"{path}.columns[{(columnPathIndexes is null ? start : columnPathIndexes[start])}].headerGroup";
            var text = _bindings.EvalString(headerGroup, ctx, _bindingDiags, groupPath);
            // Header-group cells are always centred, whatever the header style's own alignment.
            _sink.TableHeaderGroup(start, end - start, headerStyle with { Align = "Center" }, text);
            start = end;
        }
    }

    /// <summary>Rozdělí řádky na po sobě jdoucí skupiny se stejným klíčem <c>group.by</c>; bez skupin vrátí jednu skupinu.</summary>
    private IReadOnlyList<RowGroup> BuildRowGroups(TableNode tbl, DataContext ctx, IReadOnlyList<JsonElement> rows, string path)
    {
        ThrowIfCancellationRequested();
        var group = tbl.Rows.Group;
        if (group is null)
        {
            // Without grouping all rows form one unnamed group, even when there are none.
            return new List<RowGroup> { new RowGroup(null, rows.ToList()) };
        }

        var result = new List<RowGroup>();
        string? currentKey = null;
        List<JsonElement>? currentRows = null;
        var index = 0;
        foreach (var row in rows)
        {
            ThrowIfCancellationRequested();
            var rowCtx = ctx.WithLocal(tbl.Rows.As, row);
            // The key uses the real-value runtime so analytic mode still splits rows by actual
            // values; each row's diagnostic path carries its index.
            var key = _bindingsForAssets.EvalString(group.By, rowCtx, _bindingDiags, $"{path}.rows.group.by[{index}]");
            // Only consecutive rows with equal keys share a group. Example: keys a, a, b, a give
            // three groups a(2), b(1), a(1); sort the rows by the same key to get one group per
            // value.
            if (!string.Equals(currentKey, key, StringComparison.Ordinal))
            {
                if (currentRows is not null)
                {
                    result.Add(new RowGroup(currentKey, currentRows));
                }

                currentKey = key;
                currentRows = new List<JsonElement>();
            }

            currentRows!.Add(row);
            index++;
        }

        // With grouping and no rows the result is empty, so no group header or group summary is
        // rendered.
        if (currentRows is not null)
        {
            result.Add(new RowGroup(currentKey, currentRows));
        }

        return result;
    }

    /// <summary>Sečte číselné hodnoty všech sloupců přes zadané řádky.</summary>
    private Dictionary<string, decimal> ComputeColumnSums(TableNode tbl, DataContext ctx, IReadOnlyList<JsonElement> rows)
    {
        ThrowIfCancellationRequested();
        // Keys match case-insensitively, and every column starts at 0 so a summary can read any
        // column sum even when no row had a number for it.
        var sums = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in tbl.Columns)
        {
            ThrowIfCancellationRequested();
            sums[column.Key] = 0m;
        }

        var hasVatRate = TryGetVatRate(ctx, out var vatRate);
        foreach (var row in rows)
        {
            ThrowIfCancellationRequested();
            // Rows that are not JSON objects contribute nothing.
            if (row.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var column in tbl.Columns)
            {
                ThrowIfCancellationRequested();
                if (TryGetNumericForColumn(row, column.Key, hasVatRate, vatRate) is { } value)
                {
                    sums[column.Key] += value;
                }
            }
        }

        return sums;
    }

    /// <summary>
    /// Číselná hodnota sloupce z JSONu řádku (název bez ohledu na velikost písmen);
    /// pro <c>qty</c> zkusí i <c>Quantity</c>, pro <c>vat</c> i <c>Vat</c> nebo <c>Total</c> × sazba DPH.
    /// </summary>
    private static decimal? TryGetNumericForColumn(JsonElement row, string columnKey, bool hasVatRate, decimal vatRate)
    {
        // The column key is matched against the row's properties ignoring case; only JSON numbers
        // count, so numeric strings are not summed.
        if (TryGetPropertyIgnoreCase(row, columnKey, out var val) && val.ValueKind == JsonValueKind.Number)
            return ToDecimal(val);

        if (string.Equals(columnKey, "qty", StringComparison.OrdinalIgnoreCase) &&
            TryGetPropertyIgnoreCase(row, "Quantity", out var qtyVal) && qtyVal.ValueKind == JsonValueKind.Number)
            return ToDecimal(qtyVal);

        if (string.Equals(columnKey, "vat", StringComparison.OrdinalIgnoreCase))
        {
            if (TryGetPropertyIgnoreCase(row, "Vat", out var vatVal) && vatVal.ValueKind == JsonValueKind.Number)
                return ToDecimal(vatVal);

            // A vat column without its own number is derived from Total and the root VAT rate.
            // Example: Total 200 with VatRate 0.21 gives 42.
            if (hasVatRate && TryGetPropertyIgnoreCase(row, "Total", out var totalVal) && totalVal.ValueKind == JsonValueKind.Number)
            {
                var total = ToDecimal(totalVal);
                if (total.HasValue)
                    return total.Value * vatRate;
            }
        }

        return null;
    }

    private static decimal? ToDecimal(JsonElement value)
    {
        // Decimal is tried first to keep exact values; the double fallback is converted with a
        // cast, which throws OverflowException for doubles beyond the decimal range.
        if (value.TryGetDecimal(out var d)) return d;
        if (value.TryGetDouble(out var dbl)) return (decimal)dbl;
        return null;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string propertyName, out JsonElement value)
    {
        // A linear scan over all properties; when several differ only in letter case the first one
        // wins.
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A null value becomes an empty JSON string, so bindings on "group" always see a string.
    /// </summary>
    private static JsonElement SerializeString(string? value) =>
        JsonSerializer.SerializeToElement(value ?? string.Empty);

    private static JsonElement SerializeDecimal(decimal value) =>
        JsonSerializer.SerializeToElement(value);

    private static JsonElement SerializeDecimalDictionary(IDictionary<string, decimal> values) =>
        JsonSerializer.SerializeToElement(values);

    /// <summary>Sazba DPH z <c>Invoice.VatRate</c> v kořenovém JSONu.</summary>
    private static bool TryGetVatRate(DataContext ctx, out decimal vatRate)
    {
        vatRate = default;
        // Reads the rate from Invoice.VatRate in the root JSON with case-sensitive names; any
        // other shape or a non-number leaves hasVatRate false and vat derivation off.
        if (ctx.RootJson.ValueKind == JsonValueKind.Object &&
            ctx.RootJson.TryGetProperty("Invoice", out var invoice) &&
            invoice.ValueKind == JsonValueKind.Object &&
            invoice.TryGetProperty("VatRate", out var rate) &&
            rate.ValueKind == JsonValueKind.Number)
        {
            var r = ToDecimal(rate);
            if (r.HasValue)
            {
                vatRate = r.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A blank alignment keeps the style unchanged; otherwise the column alignment replaces the
    /// style's own.
    /// </summary>
    private static ResolvedStyle ApplyColumnAlign(ResolvedStyle style, string? align) =>
        string.IsNullOrWhiteSpace(align) ? style : style with { Align = align };

    /// <summary>Překrytí stylu buňky (tělo tabulky): výchozí buněčný styl nahradí <c>styleRef</c> řádku a buňky, nad nimi se případně uplatní vnitřní styl buňky (<c>style</c>).</summary>
    private ResolvedStyle OverlayTableCellStyle(ResolvedStyle baseStyle, string? rowStyleRef, string? cellStyleRef, StyleNode? cellStyle) =>
        rowStyleRef is null && cellStyleRef is null && cellStyle is null
            ? baseStyle
            : _styles.ResolveTableCellOverlay(baseStyle, rowStyleRef, cellStyleRef, cellStyle);

    /// <summary>Indexy opakování v cestě uzlu (`repeat[3]`), které se připojí k id elementu.</summary>
    private static readonly Regex RepeatIndexPattern = new(@"repeat\[(\d+)\]", RegexOptions.Compiled);

    private static string? BuildElementId(Node node, string path)
    {
        // Nodes without an Id get no element id.
        if (node.Id == Guid.Empty)
        {
            return null;
        }

        var id = new StringBuilder();
        // The id is "nr-" plus the Guid as 32 hex digits, then "-r" and each repeat index found in
        // the path, outermost first. Example: path "root.repeat[2].child.repeat[5]" appends
        // "-r2-r5".
        id.Append("nr-").Append(node.Id.ToString("N"));
        foreach (Match match in RepeatIndexPattern.Matches(path))
        {
            if (match.Groups.Count > 1)
            {
                id.Append("-r").Append(match.Groups[1].Value);
            }
        }

        return id.ToString();
    }

    /// <summary>
    /// Exactly one member is set: BoundText for bindings or Path for plain paths read from JSON.
    /// </summary>
    private readonly record struct ChartValueSource(string? BoundText, PathExpr? Path);

    /// <summary>Počítá hodnoty série, které nešly převést na číslo, a pamatuje si první z nich jako příklad.</summary>
    private sealed class NonNumericChartValues
    {
        private string? _example;

        public int Count { get; private set; }

        public void Add(string value)
        {
            // Only the first value is kept as an example, cut to 50 characters plus an ellipsis;
            // every value still increments the count.
            _example ??= value.Length <= 50 ? value : value[..50] + "…";
            Count++;
        }

        /// <summary>
        /// A single dropped value is quoted on its own; several are reported with their count and
        /// the first one as example.
        /// </summary>
        public string Describe() => Count == 1
            ? "Hodnotu '" + _example + "' nelze převést na číslo; v grafu bude vynechána."
            : $"V sérii je {Count} hodnot, které nelze převést na číslo (např. '{_example}'); v grafu jsou vynechány.";
    }
}

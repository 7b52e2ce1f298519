// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Elements with several children: columns, rows, tables, layers, decorations, and the dynamic
// element that composes a component on each page.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>Stacks items; splits between items and inside the item that reaches the page end.</summary>
internal sealed class ColumnElement(List<Element> items) : Element
{
    public List<Element> Items => items;
    public float Spacing;
    private int _next;

    protected override IEnumerable<Element> Children => items;

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        float y = 0, w = 0;
        for (var i = _next; i < items.Count; i++)
        {
            var gap = i > _next ? Spacing : 0;
            var p = height - y - gap < -Eps ? Plan.Wrap : items[i].Measure(ctx, width, height - y - gap);
            if (p.Fit == Fit.Wrap) return i == _next ? Plan.Wrap : new(w, y, Fit.Partial);
            y += gap + p.Height;
            w = Math.Max(w, p.Width);
            if (p.Fit == Fit.Partial) return new(w, y, Fit.Partial);
        }
        return new(w, y, Fit.Full);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        float y = 0;
        for (var first = true; _next < items.Count; first = false)
        {
            var gap = first ? 0 : Spacing;
            var p = r.Height - y - gap < -Eps ? Plan.Wrap : items[_next].Measure(ctx, r.Width, r.Height - y - gap);
            if (p.Fit == Fit.Wrap) return;
            items[_next].Draw(ctx, SKRect.Create(r.Left, r.Top + y + gap, r.Width, p.Height));
            y += gap + p.Height;
            if (p.Fit == Fit.Partial) return;
            _next++;
        }
    }

    public override void Reset(bool all)
    {
        _next = 0;
        base.Reset(all);
    }
}

/// <summary>Items side by side: constant widths first, relative items share the rest; as tall as the tallest.</summary>
internal sealed class RowElement : Element
{
    public readonly List<(float Size, bool Constant, Container Slot)> Items = [];
    public float Spacing;
    private readonly HashSet<int> _done = [];

    protected override IEnumerable<Element> Children => Items.Select(i => i.Slot);

    private float[] Widths(float width)
    {
        var fixedWidth = Items.Where(i => i.Constant).Sum(i => i.Size) + Spacing * Math.Max(Items.Count - 1, 0);
        var weights = Items.Where(i => !i.Constant).Sum(i => i.Size);
        var rest = Math.Max(width - fixedWidth, 0);
        return Items.Select(i => i.Constant ? i.Size : weights > 0 ? rest * i.Size / weights : 0).ToArray();
    }

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var widths = Widths(width);
        float h = 0;
        var fit = Fit.Full;
        for (var i = 0; i < Items.Count; i++)
        {
            if (_done.Contains(i)) continue;
            var p = Items[i].Slot.Measure(ctx, widths[i], height);
            if (p.Fit == Fit.Wrap) return Plan.Wrap;
            h = Math.Max(h, p.Height);
            if (p.Fit == Fit.Partial) fit = Fit.Partial;
        }
        return new(width, h, fit);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        var widths = Widths(r.Width);
        var x = r.Left;
        for (var i = 0; i < Items.Count; x += widths[i] + Spacing, i++)
        {
            if (_done.Contains(i)) continue;
            var p = Items[i].Slot.Measure(ctx, widths[i], r.Height);
            if (p.Fit == Fit.Wrap) continue;
            Items[i].Slot.Draw(ctx, SKRect.Create(x, r.Top, widths[i], r.Height));
            if (p.Fit == Fit.Full) _done.Add(i);
        }
    }

    public override void Reset(bool all)
    {
        _done.Clear();
        base.Reset(all);
    }
}

/// <summary>A cell at a 1-based row and column with spans.</summary>
internal sealed class TableCellElement : Container, Fluent.ITableCellContainer
{
    public uint RowIndex = 1, ColumnIndex = 1, Rows = 1, Columns = 1;

    public Fluent.ITableCellContainer Row(uint value) { RowIndex = Math.Max(value, 1); return this; }
    public Fluent.ITableCellContainer Column(uint value) { ColumnIndex = Math.Max(value, 1); return this; }
    public Fluent.ITableCellContainer RowSpan(uint value) { Rows = Math.Max(value, 1); return this; }
    public Fluent.ITableCellContainer ColumnSpan(uint value) { Columns = Math.Max(value, 1); return this; }
}

/// <summary>
/// Relative column widths; rows joined by row spans move to the next page together, and the
/// header is drawn again at the top of every page the table spans.
/// </summary>
internal sealed class TableElement : Element
{
    public readonly List<float> ColumnWeights = [];
    public readonly List<TableCellElement> HeaderCells = [], Cells = [];
    private int _next = 1;
    private readonly HashSet<TableCellElement> _done = [];
    private (PageContext Context, int Page, int Row)? _moved;

    protected override IEnumerable<Element> Children => HeaderCells.Concat(Cells);

    private Dictionary<List<TableCellElement>, (int Rows, ILookup<uint, TableCellElement> ByRow)>? _index;

    /// <summary>The number of rows and the cells by their first row, built once the table is complete.</summary>
    private (int Rows, ILookup<uint, TableCellElement> ByRow) Index(List<TableCellElement> cells)
    {
        _index ??= new() { [HeaderCells] = default, [Cells] = default };
        if (_index[cells].ByRow is null)
            _index[cells] = (cells.Count == 0 ? 0 : cells.Max(c => (int)(c.RowIndex + c.Rows - 1)), cells.ToLookup(c => c.RowIndex));
        return _index[cells];
    }

    private int RowCount(List<TableCellElement> cells) => Index(cells).Rows;

    private IEnumerable<TableCellElement> CellsIn(List<TableCellElement> cells, int first, int last) =>
        Enumerable.Range(first, last - first + 1).SelectMany(r => Index(cells).ByRow[(uint)r]);

    private float[] Widths(float width)
    {
        var sum = ColumnWeights.Sum();
        return ColumnWeights.Select(w => sum > 0 ? width * w / sum : 0).ToArray();
    }

    /// <summary>Rows first..last, extended until no row span crosses the end, with their heights.</summary>
    private (int Last, float[] Heights) Group(PageContext ctx, List<TableCellElement> cells, int first, float[] widths)
    {
        var last = first;
        for (var r = first; r <= last; r++)
            foreach (var c in Index(cells).ByRow[(uint)r]) last = Math.Max(last, (int)(c.RowIndex + c.Rows - 1));
        var heights = new float[last - first + 1];
        foreach (var c in CellsIn(cells, first, last).Where(c => !_done.Contains(c)).OrderBy(c => c.Rows))
        {
            var h = c.Measure(ctx, CellWidth(c, widths), Big).Height;
            var top = (int)c.RowIndex - first;
            var bottom = top + (int)c.Rows - 1;
            var have = heights[top..(bottom + 1)].Sum();
            if (h > have) heights[bottom] += h - have;
        }
        return (last, heights);
    }

    private static float CellWidth(TableCellElement c, float[] widths) =>
        widths.Skip((int)c.ColumnIndex - 1).Take((int)c.Columns).Sum();

    /// <summary>
    /// The header height and the rows from the next one that fit under it. Rows taller than a page
    /// are split: their cells continue page by page.
    /// </summary>
    private (float Header, List<(int First, int Last, float[] Heights)> Groups, bool Complete, bool Split) Plan(PageContext ctx, float width, float height)
    {
        var widths = Widths(width);
        var header = RowCount(HeaderCells) > 0 ? Group(ctx, HeaderCells, 1, widths).Heights.Sum() : 0;
        var groups = new List<(int, int, float[])>();
        var y = header;
        var rows = RowCount(Cells);
        var row = _next;
        while (row <= rows)
        {
            var (last, heights) = Group(ctx, Cells, row, widths);
            if (y + heights.Sum() > height + Eps)
            {
                if (groups.Count > 0) break;
                // Rows that would fit on a fresh page move there (once); taller ones split here.
                var movedBefore = _moved is (var c, var n, var movedRow) && c == ctx && movedRow == row && n < ctx.PageNumber;
                if (!movedBefore && header + heights.Sum() <= ctx.ContentHeight + Eps)
                {
                    if (_moved?.Context != ctx || _moved?.Row != row) _moved = (ctx, ctx.PageNumber, row);
                    break;
                }
                groups.Add((row, last, heights));
                return (header, groups, false, true);
            }
            groups.Add((row, last, heights));
            y += heights.Sum();
            row = last + 1;
        }
        return (header, groups, row > rows, false);
    }

    /// <summary>The cells of a splitting row group, each cut to the space left on the page.</summary>
    private IEnumerable<(TableCellElement Cell, SKRect Rect)> SplitCells(int first, float[] heights, SKRect r, float[] widths) =>
        CellsIn(Cells, first, first + heights.Length - 1).Where(c => !_done.Contains(c)).Select(c =>
        {
            var row = (int)c.RowIndex - first;
            var y = heights.Take(row).Sum();
            var h = Math.Min(heights.Skip(row).Take((int)c.Rows).Sum(), r.Height - y);
            return (c, SKRect.Create(r.Left + widths.Take((int)c.ColumnIndex - 1).Sum(), r.Top + y, CellWidth(c, widths), h));
        }).Where(x => x.Item2.Height > 0);

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var (header, groups, complete, split) = Plan(ctx, width, height);
        if (header > height + Eps || (groups.Count == 0 && !complete)) return Drawing.Plan.Wrap;
        if (!split) return new(width, header + groups.Sum(g => g.Heights.Sum()), complete ? Fit.Full : Fit.Partial);
        var widths = Widths(width);
        return SplitCells(groups[0].First, groups[0].Heights, SKRect.Create(0, header, width, height - header), widths)
            .Any(x => x.Cell.Measure(ctx, x.Rect.Width, x.Rect.Height).Fit != Fit.Wrap) ? new(width, height, Fit.Partial) : Drawing.Plan.Wrap;
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        var (header, groups, _, split) = Plan(ctx, r.Width, r.Height);
        if (header > r.Height + Eps || (groups.Count == 0 && _next <= RowCount(Cells))) return;
        var widths = Widths(r.Width);
        if (RowCount(HeaderCells) > 0)
        {
            DrawCells(ctx, HeaderCells, 1, Group(ctx, HeaderCells, 1, widths).Heights, r.Left, r.Top, widths);
            foreach (var c in HeaderCells) c.Reset(false);
        }
        if (split)
        {
            var (first, last, heights) = groups[0];
            foreach (var (cell, rect) in SplitCells(first, heights, SKRect.Create(r.Left, r.Top + header, r.Width, r.Height - header), widths).ToList())
            {
                var p = cell.Measure(ctx, rect.Width, rect.Height);
                if (p.Fit == Fit.Wrap) continue;
                cell.Draw(ctx, rect);
                if (p.Fit == Fit.Full) _done.Add(cell);
            }
            if (CellsIn(Cells, first, last).All(_done.Contains)) _next = last + 1;
            return;
        }
        var y = r.Top + header;
        foreach (var (first, last, heights) in groups)
        {
            DrawCells(ctx, Cells, first, heights, r.Left, y, widths);
            y += heights.Sum();
            _next = last + 1;
        }
        if (groups.Count == 0) _next = RowCount(Cells) + 1;
    }

    private void DrawCells(PageContext ctx, List<TableCellElement> cells, int first, float[] heights, float left, float top, float[] widths)
    {
        foreach (var c in CellsIn(cells, first, first + heights.Length - 1).Where(c => !_done.Contains(c)))
        {
            var row = (int)c.RowIndex - first;
            var x = left + widths.Take((int)c.ColumnIndex - 1).Sum();
            var y = top + heights.Take(row).Sum();
            c.Draw(ctx, SKRect.Create(x, y, CellWidth(c, widths), heights.Skip(row).Take((int)c.Rows).Sum()));
        }
    }

    public override void Reset(bool all)
    {
        _next = 1;
        _done.Clear();
        _moved = null;
        base.Reset(all);
    }
}

/// <summary>The primary layer sets the size and flow; the other layers are drawn over the same box on every page.</summary>
internal sealed class LayersElement : Element
{
    public readonly List<(Container Slot, bool Primary)> Layers = [];

    protected override IEnumerable<Element> Children => Layers.Select(l => l.Slot);

    private Container? Primary => Layers.FirstOrDefault(l => l.Primary).Slot;

    public override Plan Measure(PageContext ctx, float width, float height) =>
        Primary?.Measure(ctx, width, height) ?? Plan.Empty;

    public override void Draw(PageContext ctx, SKRect r)
    {
        foreach (var (slot, primary) in Layers)
        {
            slot.Draw(ctx, r);
            if (!primary) slot.Reset(false);
        }
    }
}

/// <summary>Content, followed by the After slot on every page the content reaches.</summary>
internal sealed class DecorationElement : Element
{
    public readonly Container Content = new(), After = new();

    protected override IEnumerable<Element> Children => [Content, After];

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var a = After.Measure(ctx, width, height);
        if (a.Fit == Fit.Wrap) return a;
        var c = Content.Measure(ctx, width, height - a.Height);
        return c.Fit == Fit.Wrap ? c : new(Math.Max(a.Width, c.Width), c.Height + a.Height, c.Fit);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        var a = After.Measure(ctx, r.Width, r.Height);
        var c = Content.Measure(ctx, r.Width, r.Height - a.Height);
        if (a.Fit == Fit.Wrap || c.Fit == Fit.Wrap) return;
        Content.Draw(ctx, SKRect.Create(r.Left, r.Top, r.Width, c.Height));
        After.Draw(ctx, SKRect.Create(r.Left, r.Top + c.Height, r.Width, a.Height));
        After.Reset(false);
    }
}

/// <summary>
/// Composes its component when it is laid out, with the page number, the total and the space
/// offered; it draws the content composed last on the same page.
/// </summary>
internal sealed class DynamicElementHost(IDynamicComponent component) : Element
{
    private TextStyle _style = TextStyle.Root;
    private (PageContext Context, int Page, float Width, float Height, Element Content)? _composed;
    private bool _done;

    public override void Prepare(TextStyle style) => _style = style;

    private Element Compose(PageContext ctx, float width, float height)
    {
        if (_composed is (var c, var page, var w, var h, var content) && c == ctx && page == ctx.PageNumber && w == width && h == height) return content;
        var result = component.Compose(new DynamicContext(ctx, _style, new Size(width, height)));
        content = result.Content?.Root ?? new Container();
        _composed = (ctx, ctx.PageNumber, width, height, content);
        return content;
    }

    public override Plan Measure(PageContext ctx, float width, float height) =>
        _done ? Plan.Empty : Compose(ctx, width, height).Measure(ctx, width, height);

    public override void Draw(PageContext ctx, SKRect r)
    {
        if (_done) return;
        var content = _composed is (var c, var page, _, _, var last) && c == ctx && page == ctx.PageNumber ? last : Compose(ctx, r.Width, r.Height);
        content.Draw(ctx, r);
        _done = true;
    }

    public override void Reset(bool all)
    {
        _done = false;
        _composed = null;
    }
}

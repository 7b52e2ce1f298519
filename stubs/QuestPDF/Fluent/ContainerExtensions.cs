// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// The container calls: each one puts an element into the container and returns the slot of
// its child. Accepted and ignored: SemanticImage (no tagged PDF), and Repeat (table cells never
// split in this layout, so there is nothing to repeat).
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    /// <summary>
    /// Only Millimetre is converted here (25.4 mm is 72 points), and any other unit passes through
    /// unchanged as if it were points. QuestPDF converts each of its units, such as inches and
    /// centimetres, to points.
    /// </summary>
    private static float Points(float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;

    /// <summary>Runs the handler on this container at once.</summary>
    public static void Element(this IContainer container, Action<IContainer> handler, string? label = null) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor(Container.Add(container, new ColumnElement([]))));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(new RowDescriptor(Container.Add(container, new RowElement())));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        handler(new TableDescriptor(Container.Add(container, new TableElement())));

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler) =>
        handler(new LayersDescriptor(Container.Add(container, new LayersElement())));

    public static void Decoration(this IContainer container, Action<DecorationDescriptor> handler) =>
        handler(new DecorationDescriptor(Container.Add(container, new DecorationElement())));

    public static void Dynamic(this IContainer container, Elements.IDynamicComponent component) =>
        Container.Add(container, new DynamicElementHost(component));

    public static ImageDescriptor Image(this IContainer container, byte[] data) => container.Image(Infrastructure.Image.FromBinaryData(data));

    public static ImageDescriptor Image(this IContainer container, Image image) =>
        new(Container.Add(container, new ImageElement(image.Skia)));

    /// <summary>Parses the SVG at once; data that is no SVG throws before anything is added.</summary>
    public static void Svg(this IContainer container, string svg) => Container.Add(container, new SvgElement(svg));

    /// <summary>The SVG is built for the size the element is drawn at.</summary>
    public static void Svg(this IContainer container, Func<Size, string> svg) => Container.Add(container, new SvgElement(svg));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Container.Add(container, new LineElement(false, thickness)));

    public static LineDescriptor LineVertical(this IContainer container, float thickness) => new(Container.Add(container, new LineElement(true, thickness)));

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        Container.Add(container, new SizeElement(Points(value, unit), null, null));

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        Container.Add(container, new SizeElement(null, Points(value, unit), null));

    public static IContainer MinHeight(this IContainer container, float value, Unit unit = Unit.Point) =>
        Container.Add(container, new SizeElement(null, null, Points(value, unit)));

    public static IContainer Padding(this IContainer container, float value) => Container.Add(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingLeft(this IContainer container, float value) => Container.Add(container, new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingTop(this IContainer container, float value) => Container.Add(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingRight(this IContainer container, float value) => Container.Add(container, new PaddingElement(0, 0, value, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => Container.Add(container, new PaddingElement(0, 0, 0, value));

    public static IContainer AlignLeft(this IContainer container) => Container.Add(container, new AlignElement(0, null));
    public static IContainer AlignCenter(this IContainer container) => Container.Add(container, new AlignElement(0.5f, null));
    public static IContainer AlignRight(this IContainer container) => Container.Add(container, new AlignElement(1, null));
    public static IContainer AlignTop(this IContainer container) => Container.Add(container, new AlignElement(null, 0));
    public static IContainer AlignMiddle(this IContainer container) => Container.Add(container, new AlignElement(null, 0.5f));
    public static IContainer AlignBottom(this IContainer container) => Container.Add(container, new AlignElement(null, 1));

    public static IContainer ExtendHorizontal(this IContainer container) => Container.Add(container, new ExtendElement(true, false));
    public static IContainer ExtendVertical(this IContainer container) => Container.Add(container, new ExtendElement(false, true));

    public static IContainer OffsetX(this IContainer container, float value) => Container.Add(container, new OffsetElement(value, 0));
    public static IContainer OffsetY(this IContainer container, float value) => Container.Add(container, new OffsetElement(0, value));

    public static IContainer Background(this IContainer container, string color)
    {
        Container.Color(color);
        return Container.Add(container, new BackgroundElement(color));
    }

    /// <summary>The Border calls on the container a Border call returned change that same border.</summary>
    private static IContainer Border(IContainer container, Action<BorderElement> change)
    {
        var border = container as BorderElement ?? Container.Add(container, new BorderElement());
        change(border);
        return border;
    }

    public static IContainer Border(this IContainer container, float value) => Border(container, b => b.Top = b.Right = b.Bottom = b.Left = value);
    public static IContainer BorderTop(this IContainer container, float value) => Border(container, b => b.Top = value);
    public static IContainer BorderRight(this IContainer container, float value) => Border(container, b => b.Right = value);
    public static IContainer BorderBottom(this IContainer container, float value) => Border(container, b => b.Bottom = value);
    public static IContainer BorderLeft(this IContainer container, float value) => Border(container, b => b.Left = value);

    public static IContainer BorderColor(this IContainer container, string color)
    {
        Container.Color(color);
        return Border(container, b => b.BorderColor = color);
    }

    public static IContainer Shadow(this IContainer container, BoxShadowStyle style) => Container.Add(container, new ShadowElement(style));

    public static IContainer Rotate(this IContainer container, float degrees) => Container.Add(container, new RotateElement(degrees));
    public static IContainer RotateLayoutClockwise(this IContainer container) => Container.Add(container, new RotateLayoutElement(true));
    public static IContainer RotateLayoutCounterclockwise(this IContainer container) => Container.Add(container, new RotateLayoutElement(false));

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) => Container.Add(container, new TextStyleElement(style));

    public static IContainer Hyperlink(this IContainer container, string url) => Container.Add(container, new HyperlinkElement(url));

    public static IContainer SemanticImage(this IContainer container, string alternativeText) => container;

    public static IContainer ShowOnce(this IContainer container) => Container.Add(container, new ShowOnceElement());

    public static IContainer PreventPageBreak(this IContainer container) => Container.Add(container, new PreventPageBreakElement());

    public static IContainer Repeat(this IContainer container) => container;

    public static void PageBreak(this IContainer container) => Container.Add(container, new PageBreakElement());

    /// <summary>A text block of one span.</summary>
    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var element = Container.Add(container, new TextElement());
        return new TextBlockDescriptor(element, new TextDescriptor(element).AddSpan(text ?? ""));
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content) =>
        content(new TextDescriptor(Container.Add(container, new TextElement())));
}

public sealed class ColumnDescriptor
{
    private readonly ColumnElement _column;

    internal ColumnDescriptor(ColumnElement column) => _column = column;

    public void Spacing(float value) => _column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        _column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    private readonly RowElement _row;

    internal RowDescriptor(RowElement row) => _row = row;

    public void Spacing(float value) => _row.Spacing = value;

    public IContainer RelativeItem(float size = 1) => Add(size, false);

    public IContainer ConstantItem(float size) => Add(size, true);

    private Container Add(float size, bool constant)
    {
        var slot = new Container();
        _row.Items.Add((size, constant, slot));
        return slot;
    }
}

public interface ITableCellContainer : IContainer
{
    ITableCellContainer Row(uint value);
    ITableCellContainer Column(uint value);
    ITableCellContainer RowSpan(uint value);
    ITableCellContainer ColumnSpan(uint value);
}

public sealed class TableDescriptor
{
    private readonly TableElement _table;

    internal TableDescriptor(TableElement table) => _table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(_table));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.HeaderCells));

    public ITableCellContainer Cell()
    {
        var cell = new TableCellElement();
        _table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float size = 1) => _table.ColumnWeights.Add(size);
}

/// <summary>Cells of the table header.</summary>
public sealed class TableCellDescriptor
{
    private readonly List<TableCellElement> _cells;

    internal TableCellDescriptor(List<TableCellElement> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new TableCellElement();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class LayersDescriptor
{
    private readonly LayersElement _layers;

    internal LayersDescriptor(LayersElement layers) => _layers = layers;

    public IContainer PrimaryLayer() => Add(true);

    public IContainer Layer() => Add(false);

    private Container Add(bool primary)
    {
        var slot = new Container();
        _layers.Layers.Add((slot, primary));
        return slot;
    }
}

public sealed class DecorationDescriptor
{
    private readonly DecorationElement _decoration;

    internal DecorationDescriptor(DecorationElement decoration) => _decoration = decoration;

    public IContainer Content() => _decoration.Content;

    public IContainer After() => _decoration.After;
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;

    internal ImageDescriptor(ImageElement image) => _image = image;

    public ImageDescriptor FitWidth() => Set(ImageScaling.FitWidth);
    public ImageDescriptor FitHeight() => Set(ImageScaling.FitHeight);
    public ImageDescriptor FitArea() => Set(ImageScaling.FitArea);

    private ImageDescriptor Set(ImageScaling scaling)
    {
        _image.Scaling = scaling;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        Container.Color(color);
        _line.Color = color;
        return this;
    }

    public LineDescriptor LineDashPattern(float[] dashPattern)
    {
        _line.Dashes = dashPattern;
        return this;
    }
}

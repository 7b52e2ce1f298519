// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Components composed while the pages are laid out. HasMoreContent is accepted and ignored:
// a component's content is drawn once, on the page where it is composed.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

public interface IDynamicComponent
{
    DynamicComponentComposeResult Compose(DynamicContext context);
}

public sealed class DynamicComponentComposeResult
{
    public DynamicElement? Content { get; init; }
    public bool HasMoreContent { get; init; }
}

/// <summary>Content composed for one page, measured at the width offered.</summary>
public sealed class DynamicElement
{
    internal Element Root { get; }

    public Size Size { get; }

    internal DynamicElement(Element root, Size size)
    {
        Root = root;
        Size = size;
    }
}

public sealed class DynamicContext
{
    private readonly PageContext _page;
    private readonly TextStyle _style;

    internal DynamicContext(PageContext page, TextStyle style, Size availableSize)
    {
        _page = page;
        _style = style;
        AvailableSize = availableSize;
    }

    /// <summary>1-based number of the page being laid out.</summary>
    public int PageNumber => _page.PageNumber;

    /// <summary>The final page count (the pages are laid out once more when it is known).</summary>
    public int TotalPages => _page.TotalPages;

    public Size AvailableSize { get; }

    /// <summary>Builds content in the inherited text style; null gives an empty element.</summary>
    public DynamicElement CreateElement(Action<IContainer>? content)
    {
        var root = new Container();
        content?.Invoke(root);
        root.Prepare(_style);
        var plan = root.Measure(_page, AvailableSize.Width, Element.Big);
        root.Reset(true);
        return new DynamicElement(root, new Size(plan.Width, plan.Height));
    }
}

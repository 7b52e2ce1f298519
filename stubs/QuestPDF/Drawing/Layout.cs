// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// The plain top-down layout: every element measures itself in the space offered (fits fully,
// fits partly and continues on the next page, or does not fit at all) and draws what fits,
// remembering how far it got.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal enum Fit { Full, Partial, Wrap }

internal readonly record struct Plan(float Width, float Height, Fit Fit)
{
    public static Plan Empty => new(0, 0, Fit.Full);
    public static Plan Wrap => new(0, 0, Fit.Wrap);
}

/// <summary>One page of one layout pass; Canvas is null in the counting pass.</summary>
internal sealed class PageContext
{
    public SKCanvas? Canvas;
    public int PageNumber;
    public int TotalPages;
    /// <summary>Height of the page's content area, to tell whether something fits on a fresh page.</summary>
    public float ContentHeight;
}

internal abstract class Element
{
    /// <summary>Height offered for measuring a natural size.</summary>
    public const float Big = 1_000_000f;
    public const float Eps = 0.01f;

    public abstract Plan Measure(PageContext ctx, float width, float height);

    /// <summary>Draws what fits in <paramref name="r"/> and advances past it.</summary>
    public abstract void Draw(PageContext ctx, SKRect r);

    protected virtual IEnumerable<Element> Children => [];

    /// <summary>Forgets progress so the element draws again; <paramref name="all"/> also forgets ShowOnce.</summary>
    public virtual void Reset(bool all)
    {
        foreach (var child in Children) child.Reset(all);
    }

    /// <summary>Hands the inherited text style down, once the tree is complete.</summary>
    public virtual void Prepare(TextStyle style)
    {
        foreach (var child in Children) child.Prepare(style);
    }

    protected static SKRect Rect(float x, float y, float w, float h) => SKRect.Create(x, y, w, h);
}

/// <summary>
/// A slot that the Fluent calls fill; it stays fillable until layout. Several children stack
/// like a column.
/// </summary>
internal class Container : Element, IContainer
{
    public readonly List<Element> Items = [];
    private ColumnElement? _stack;

    protected Element? Child => Items.Count switch
    {
        0 => null,
        1 => Items[0],
        _ => _stack ??= new ColumnElement(Items),
    };

    protected override IEnumerable<Element> Children => Child is { } c ? [c] : [];

    public override Plan Measure(PageContext ctx, float width, float height) =>
        Child?.Measure(ctx, width, height) ?? Plan.Empty;

    public override void Draw(PageContext ctx, SKRect r) => Child?.Draw(ctx, r);

    public static T Add<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Items.Add(element);
        return element;
    }

    internal static SKColor Color(string color)
    {
        var hex = color.Trim().TrimStart('#');
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6) hex = "FF" + hex;
        if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var argb))
            throw new ArgumentException($"'{color}' is no colour (#RGB, #ARGB, #RRGGBB or #AARRGGBB).", nameof(color));
        return new SKColor(argb);
    }

    internal static SKPaint Fill(string color) => new() { Color = Color(color), IsAntialias = true };
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Container
{
    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var w = width - left - right;
        var h = height - top - bottom;
        if (w < -Eps || h < -Eps) return Plan.Wrap;
        var p = base.Measure(ctx, Math.Max(w, 0), Math.Max(h, 0));
        return p.Fit == Fit.Wrap ? p : new(p.Width + left + right, p.Height + top + bottom, p.Fit);
    }

    public override void Draw(PageContext ctx, SKRect r) =>
        base.Draw(ctx, Rect(r.Left + left, r.Top + top, Math.Max(r.Width - left - right, 0), Math.Max(r.Height - top - bottom, 0)));
}

/// <summary>Width and Height are exact, MinHeight a minimum. Content a fixed height cannot hold is left out.</summary>
internal sealed class SizeElement(float? width, float? height, float? minHeight) : Container
{
    public override Plan Measure(PageContext ctx, float w, float h)
    {
        if (height > h + Eps) return Plan.Wrap;
        var p = base.Measure(ctx, width ?? w, height ?? h);
        if (height is { } fixedHeight) return new(width ?? p.Width, fixedHeight, Fit.Full);
        if (p.Fit == Fit.Wrap) return p;
        var ph = Math.Max(p.Height, minHeight ?? 0);
        return ph > h + Eps ? Plan.Wrap : new(width ?? p.Width, ph, p.Fit);
    }

    public override void Draw(PageContext ctx, SKRect r) => base.Draw(ctx, Rect(r.Left, r.Top, width ?? r.Width, height ?? r.Height));
}

/// <summary>Places the child at its natural size; a null factor leaves that direction as offered.</summary>
internal sealed class AlignElement(float? horizontal, float? vertical) : Container
{
    public override void Draw(PageContext ctx, SKRect r)
    {
        var p = base.Measure(ctx, r.Width, r.Height);
        if (p.Fit == Fit.Wrap) return;
        var w = horizontal is null ? r.Width : p.Width;
        var h = vertical is null ? r.Height : p.Height;
        base.Draw(ctx, Rect(r.Left + (r.Width - w) * (horizontal ?? 0), r.Top + (r.Height - h) * (vertical ?? 0), w, h));
    }
}

internal sealed class ExtendElement(bool horizontal, bool vertical) : Container
{
    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var p = base.Measure(ctx, width, height);
        return p.Fit == Fit.Wrap ? p : new(horizontal ? width : p.Width, vertical ? height : p.Height, p.Fit);
    }
}

internal sealed class OffsetElement(float x, float y) : Container
{
    public override void Draw(PageContext ctx, SKRect r) => base.Draw(ctx, Rect(r.Left + x, r.Top + y, r.Width, r.Height));
}

internal sealed class BackgroundElement(string color) : Container
{
    public override void Draw(PageContext ctx, SKRect r)
    {
        if (ctx.Canvas is { } canvas)
        {
            using var paint = Fill(color);
            canvas.DrawRect(r, paint);
        }
        base.Draw(ctx, r);
    }
}

/// <summary>Border lines centred on the edges; they take no room in the layout.</summary>
internal sealed class BorderElement : Container
{
    public float Top, Right, Bottom, Left;
    public string BorderColor = "#000000";

    public override void Draw(PageContext ctx, SKRect r)
    {
        base.Draw(ctx, r);
        if (ctx.Canvas is not { } canvas) return;
        using var paint = Fill(BorderColor);
        if (Top > 0) canvas.DrawRect(SKRect.Create(r.Left - Left / 2, r.Top - Top / 2, r.Width + (Left + Right) / 2, Top), paint);
        if (Bottom > 0) canvas.DrawRect(SKRect.Create(r.Left - Left / 2, r.Bottom - Bottom / 2, r.Width + (Left + Right) / 2, Bottom), paint);
        if (Left > 0) canvas.DrawRect(SKRect.Create(r.Left - Left / 2, r.Top - Top / 2, Left, r.Height + (Top + Bottom) / 2), paint);
        if (Right > 0) canvas.DrawRect(SKRect.Create(r.Right - Right / 2, r.Top - Top / 2, Right, r.Height + (Top + Bottom) / 2), paint);
    }
}

/// <summary>A shadow around the box, drawn outside it so it never covers what lies under the box.</summary>
internal sealed class ShadowElement(BoxShadowStyle shadow) : Container
{
    public override void Draw(PageContext ctx, SKRect r)
    {
        if (ctx.Canvas is { } canvas)
        {
            using var paint = Fill(shadow.Color);
            if (shadow.Blur > 0) paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, shadow.Blur / 2);
            var box = r;
            box.Offset(shadow.OffsetX, shadow.OffsetY);
            box.Inflate(shadow.Spread, shadow.Spread);
            canvas.Save();
            canvas.ClipRect(r, SKClipOperation.Difference);
            canvas.DrawRect(box, paint);
            canvas.Restore();
        }
        base.Draw(ctx, r);
    }
}

/// <summary>Turns the drawing around the box centre; the layout keeps the unturned box.</summary>
internal sealed class RotateElement(float degrees) : Container
{
    public override void Draw(PageContext ctx, SKRect r)
    {
        ctx.Canvas?.Save();
        ctx.Canvas?.RotateDegrees(degrees, r.MidX, r.MidY);
        base.Draw(ctx, r);
        ctx.Canvas?.Restore();
    }
}

/// <summary>A quarter turn that swaps the width and height the child is laid out in.</summary>
internal sealed class RotateLayoutElement(bool clockwise) : Container
{
    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var p = base.Measure(ctx, height, width);
        return p.Fit == Fit.Wrap ? p : new(p.Height, p.Width, p.Fit);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        ctx.Canvas?.Save();
        ctx.Canvas?.Translate(clockwise ? r.Right : r.Left, clockwise ? r.Top : r.Bottom);
        ctx.Canvas?.RotateDegrees(clockwise ? 90 : -90);
        base.Draw(ctx, Rect(0, 0, r.Height, r.Width));
        ctx.Canvas?.Restore();
    }
}

internal sealed class TextStyleElement(Func<TextStyle, TextStyle> style) : Container
{
    public override void Prepare(TextStyle inherited) => base.Prepare(style(TextStyle.Empty).Over(inherited));
}

internal sealed class HyperlinkElement(string url) : Container
{
    public override void Draw(PageContext ctx, SKRect r)
    {
        base.Draw(ctx, r);
        ctx.Canvas?.DrawUrlAnnotation(r, url);
    }
}

/// <summary>Draws its content on the first page it reaches only.</summary>
internal sealed class ShowOnceElement : Container
{
    private bool _shown;

    public override Plan Measure(PageContext ctx, float width, float height) =>
        _shown ? Plan.Empty : base.Measure(ctx, width, height);

    public override void Draw(PageContext ctx, SKRect r)
    {
        if (_shown) return;
        var p = base.Measure(ctx, r.Width, r.Height);
        base.Draw(ctx, r);
        _shown = p.Fit == Fit.Full;
    }

    public override void Reset(bool all)
    {
        if (all) _shown = false;
        base.Reset(all);
    }
}

/// <summary>
/// Moves content that does not fit here, but would fit on a fresh page, to the next page whole;
/// it defers once, so content that fits nowhere splits as usual.
/// </summary>
internal sealed class PreventPageBreakElement : Container
{
    private (PageContext Context, int Page)? _deferred;

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var p = base.Measure(ctx, width, height);
        if (p.Fit == Fit.Full || (_deferred is (var c, var n) && c == ctx && n < ctx.PageNumber)) return p;
        var fresh = base.Measure(ctx, width, ctx.ContentHeight);
        p = base.Measure(ctx, width, height);
        if (fresh.Fit != Fit.Full) return p;
        if (_deferred?.Context != ctx) _deferred = (ctx, ctx.PageNumber);
        return Plan.Wrap;
    }

    public override void Reset(bool all)
    {
        _deferred = null;
        base.Reset(all);
    }
}

internal sealed class PageBreakElement : Element
{
    private bool _done;

    public override Plan Measure(PageContext ctx, float width, float height) => _done ? Plan.Empty : new(0, 0, Fit.Partial);

    public override void Draw(PageContext ctx, SKRect r) => _done = true;

    public override void Reset(bool all) => _done = false;
}

internal sealed class LineElement(bool vertical, float thickness) : Element
{
    public string Color = "#000000";
    public float[]? Dashes;

    public override Plan Measure(PageContext ctx, float width, float height) =>
        vertical ? new(thickness, 0, Fit.Full) : thickness > height + Eps ? Plan.Wrap : new(width, thickness, Fit.Full);

    public override void Draw(PageContext ctx, SKRect r)
    {
        if (ctx.Canvas is not { } canvas) return;
        using var paint = new SKPaint { Color = Container.Color(Color), StrokeWidth = thickness, Style = SKPaintStyle.Stroke, IsAntialias = true };
        if (Dashes is { Length: > 0 }) paint.PathEffect = SKPathEffect.CreateDash(Dashes.Length % 2 == 0 ? Dashes : [.. Dashes, .. Dashes], 0);
        if (vertical) canvas.DrawLine(r.Left + thickness / 2, r.Top, r.Left + thickness / 2, r.Bottom, paint);
        else canvas.DrawLine(r.Left, r.Top + thickness / 2, r.Right, r.Top + thickness / 2, paint);
    }
}

internal enum ImageScaling { FitWidth, FitHeight, FitArea }

/// <summary>
/// A raster image keeping its aspect ratio. FitWidth takes the full width and moves to the next
/// page when too tall; FitArea and FitHeight shrink into the space. Drawing never overflows the box.
/// </summary>
internal sealed class ImageElement(SKImage image) : Element
{
    public ImageScaling Scaling = ImageScaling.FitWidth;

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        if (Scaling == ImageScaling.FitWidth)
        {
            var h = width * image.Height / image.Width;
            return h > height + Eps ? Plan.Wrap : new(width, h, Fit.Full);
        }
        var s = Math.Min(width / image.Width, height / image.Height);
        return new(image.Width * s, image.Height * s, Fit.Full);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        var s = Math.Min(r.Width / image.Width, r.Height / image.Height);
        ctx.Canvas?.DrawImage(image, Rect(r.Left, r.Top, image.Width * s, image.Height * s), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}

/// <summary>An SVG picture (Svg.Skia) scaled into the space, keeping its aspect ratio.</summary>
internal sealed class SvgElement : Element
{
    private readonly Svg.Skia.SKSvg? _svg;
    private readonly Func<Size, string>? _source;
    private (Size Size, Svg.Skia.SKSvg Svg)? _sized;

    /// <summary>Parses at once and throws on data that is no SVG.</summary>
    public SvgElement(string svg) => _svg = Parse(svg);

    /// <summary>The SVG is built for the space the element is drawn in.</summary>
    public SvgElement(Func<Size, string> source) => _source = source;

    private static Svg.Skia.SKSvg Parse(string text)
    {
        var svg = new Svg.Skia.SKSvg();
        if (svg.FromSvg(text) is not { } picture || picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0)
            throw new ArgumentException("The SVG cannot be read or has no size.");
        return svg;
    }

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        if (_svg?.Picture is not { } picture) return new(width, height >= Big / 2 ? 0 : height, Fit.Full);
        var s = Math.Min(width / picture.CullRect.Width, height / picture.CullRect.Height);
        return new(picture.CullRect.Width * s, picture.CullRect.Height * s, Fit.Full);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        if (ctx.Canvas is not { } canvas || r.Width <= 0 || r.Height <= 0) return;
        var svg = _svg;
        if (_source is not null)
        {
            var size = new Size(r.Width, r.Height);
            if (_sized?.Size != size) _sized = (size, Parse(_source(size)));
            svg = _sized.Value.Svg;
        }
        var picture = svg!.Picture!;
        var cull = picture.CullRect;
        var s = Math.Min(r.Width / cull.Width, r.Height / cull.Height);
        canvas.Save();
        canvas.Translate(r.Left - cull.Left * s, r.Top - cull.Top * s);
        canvas.Scale(s);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }
}

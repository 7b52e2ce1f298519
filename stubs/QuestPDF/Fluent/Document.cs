// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Pages and output. The pages are laid out twice: a counting pass finds the page count, and the
// drawing pass gives every page number and dynamic component the final total. PDF goes through
// SkiaSharp's PDF document, SVG through one SKSvgCanvas per page, images through a raster
// surface at RasterDpi / 72 pixels per point.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>A page template: size, margins and its slots; it repeats until the content is placed.</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float Top, Right, Bottom, Left;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new(), BackgroundSlot = new(), ForegroundSlot = new();

    internal Container[] Slots => [BackgroundSlot, HeaderSlot, ContentSlot, FooterSlot, ForegroundSlot];

    private static float Points(float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;

    public void Size(PageSize size) => PageSize = size;
    public void MarginTop(float value, Unit unit = Unit.Point) => Top = Points(value, unit);
    public void MarginRight(float value, Unit unit = Unit.Point) => Right = Points(value, unit);
    public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = Points(value, unit);
    public void MarginLeft(float value, Unit unit = Unit.Point) => Left = Points(value, unit);

    /// <summary>Repeated at the top of the margin box on every page.</summary>
    public IContainer Header() => HeaderSlot;
    /// <summary>Flows between header and footer.</summary>
    public IContainer Content() => ContentSlot;
    /// <summary>Repeated at the bottom of the margin box on every page.</summary>
    public IContainer Footer() => FooterSlot;
    /// <summary>Under everything, the whole page, on every page.</summary>
    public IContainer Background() => BackgroundSlot;
    /// <summary>Over everything, the whole page, composed on every page as it is produced.</summary>
    public IContainer Foreground() => ForegroundSlot;
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }

    /// <summary>
    /// Writes the PDF to <paramref name="stream"/> and leaves it open. SkiaSharp's PDF/A mode
    /// writes PDF/A-2b; PDF/A-3b (2b that may carry attachments) gets part 3 in the XMP metadata.
    /// </summary>
    public static void GeneratePdf(this IDocument document, Stream stream)
    {
        var metadata = document.GetMetadata();
        var settings = document.GetSettings();
        var pages = Compose(document);
        using var buffer = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(buffer, new SKDocumentPdfMetadata(SKDocumentPdfMetadata.DefaultRasterDpi, SKDocumentPdfMetadata.DefaultEncodingQuality)
        {
            Title = metadata.Title,
            Author = metadata.Author,
            Subject = metadata.Subject,
            Keywords = metadata.Keywords,
            Creator = metadata.Creator,
            Producer = metadata.Producer,
            Creation = DateTime.Now,
            Modified = DateTime.Now,
            PdfA = settings.PDFA_Conformance != PDFA_Conformance.None,
        }))
        {
            Render(pages, (w, h) => pdf.BeginPage(w, h), () => pdf.EndPage());
            pdf.Close();
        }
        var bytes = buffer.ToArray();
        var part = bytes.AsSpan().IndexOf("<pdfaid:part>2<"u8);
        if (settings.PDFA_Conformance == PDFA_Conformance.PDFA_3B && part >= 0) bytes[part + 13] = (byte)'3';
        stream.Write(bytes);
    }

    /// <summary>One SVG document per page.</summary>
    public static IEnumerable<string> GenerateSvg(this IDocument document)
    {
        var result = new List<string>();
        MemoryStream? buffer = null;
        SKCanvas? canvas = null;
        Render(Compose(document), (w, h) => canvas = SKSvgCanvas.Create(SKRect.Create(w, h), buffer = new MemoryStream()), () =>
        {
            canvas!.Dispose();
            result.Add(System.Text.Encoding.UTF8.GetString(buffer!.ToArray()));
        });
        return result;
    }

    /// <summary>One encoded image per page.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        var result = new List<byte[]>();
        var scale = settings.RasterDpi / 72f;
        SKSurface? surface = null;
        var format = settings.ImageFormat switch
        {
            ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            ImageFormat.Webp => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        var quality = settings.ImageCompressionQuality switch
        {
            ImageCompressionQuality.Best => 100,
            ImageCompressionQuality.VeryHigh => 90,
            ImageCompressionQuality.High => 75,
            ImageCompressionQuality.Medium => 50,
            ImageCompressionQuality.Low => 35,
            _ => 20,
        };
        Render(Compose(document), (w, h) =>
        {
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, () =>
        {
            using var image = surface!.Snapshot();
            using var data = image.Encode(format, quality);
            result.Add(data.ToArray());
            surface.Dispose();
        });
        return result;
    }

    private static List<PageDescriptor> Compose(IDocument document)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        foreach (var slot in container.Pages.SelectMany(p => p.Slots)) slot.Prepare(TextStyle.Root);
        return container.Pages;
    }

    private static void Render(List<PageDescriptor> pages, Func<float, float, SKCanvas> begin, Action end)
    {
        var total = Layout(pages, null, null, 0);
        Layout(pages, begin, end, total);
    }

    /// <summary>Lays out (and with <paramref name="begin"/> draws) the pages; returns the page count.</summary>
    private static int Layout(List<PageDescriptor> pages, Func<float, float, SKCanvas>? begin, Action? end, int total)
    {
        var ctx = new PageContext();
        if (pages.Count == 0) pages = [new PageDescriptor()];
        foreach (var page in pages)
        {
            foreach (var slot in page.Slots) slot.Reset(true);
            var (width, height) = (page.PageSize.Width, page.PageSize.Height);
            var (cw, ch) = (width - page.Left - page.Right, height - page.Top - page.Bottom);
            var whole = SKRect.Create(0, 0, width, height);
            while (true)
            {
                ctx.PageNumber++;
                // The counting pass does not know the total yet and offers the page number instead.
                ctx.TotalPages = total > 0 ? total : ctx.PageNumber;
                var header = page.HeaderSlot.Measure(ctx, cw, ch);
                var footer = page.FooterSlot.Measure(ctx, cw, ch - header.Height);
                ctx.ContentHeight = ch - header.Height - footer.Height;
                var content = page.ContentSlot.Measure(ctx, cw, ctx.ContentHeight);
                if (header.Fit == Fit.Wrap || footer.Fit == Fit.Wrap || content.Fit == Fit.Wrap)
                    throw new InvalidOperationException($"The content does not fit on page {ctx.PageNumber}: an element needs more space than the page offers, so no page can make progress.");

                ctx.Canvas = begin?.Invoke(width, height);
                Draw(ctx, page.BackgroundSlot, whole);
                Draw(ctx, page.HeaderSlot, SKRect.Create(page.Left, page.Top, cw, header.Height));
                page.ContentSlot.Draw(ctx, SKRect.Create(page.Left, page.Top + header.Height, cw, ctx.ContentHeight));
                Draw(ctx, page.FooterSlot, SKRect.Create(page.Left, page.Top + ch - footer.Height, cw, footer.Height));
                Draw(ctx, page.ForegroundSlot, whole);
                end?.Invoke();
                ctx.Canvas = null;
                if (content.Fit == Fit.Full) break;
            }
        }
        return ctx.PageNumber;
    }

    /// <summary>Draws a slot that repeats on every page.</summary>
    private static void Draw(PageContext ctx, Container slot, SKRect r)
    {
        slot.Draw(ctx, r);
        slot.Reset(false);
    }
}

// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// The document model: units, output settings, metadata, sizes and images.
// Accepted and ignored: DocumentMetadata.Language (the PDF writer has no field for it).
using SkiaSharp;

namespace QuestPDF.Infrastructure;

public enum Unit { Point, Millimetre }

public enum PDFA_Conformance { None, PDFA_2B, PDFA_3B }

public enum ImageFormat { Png, Jpeg, Webp }

public enum ImageCompressionQuality { Best, VeryHigh, High, Medium, Low, VeryLow }

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
    /// <summary>Pixels per inch; a page of W points becomes W * RasterDpi / 72 pixels wide.</summary>
    public int RasterDpi { get; set; } = 144;
}

public interface IDocument
{
    DocumentMetadata GetMetadata();
    DocumentSettings GetSettings();
    void Compose(IDocumentContainer container);
}

/// <summary>Receives the pages of a document (see the Page extension).</summary>
public interface IDocumentContainer;

/// <summary>A slot of the element tree; the Fluent extensions fill it.</summary>
public interface IContainer;

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public string? Keywords { get; set; }
    public string? Language { get; set; }

    /// <summary>A new instance on every call, so callers may change it.</summary>
    public static DocumentMetadata Default => new();
}

public sealed class DocumentSettings
{
    public PDFA_Conformance PDFA_Conformance { get; set; }

    /// <summary>A new instance on every call, so callers may change it.</summary>
    public static DocumentSettings Default => new();
}

public readonly record struct Size(float Width, float Height);

/// <summary>A shadow under a box; colours are hex strings.</summary>
public sealed class BoxShadowStyle
{
    public float Blur { get; set; }
    public float Spread { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public string Color { get; set; } = "#000000";
}

/// <summary>A decoded raster image that several elements may share.</summary>
public sealed class Image : IDisposable
{
    internal SKImage Skia { get; }

    private Image(SKImage image) => Skia = image;

    /// <summary>Decodes the bytes at once and throws when they are no image SkiaSharp reads.</summary>
    public static Image FromBinaryData(byte[] data) =>
        new(SKImage.FromEncodedData(data) ?? throw new ArgumentException("The data is not an image that can be decoded.", nameof(data)));

    public void Dispose() => Skia.Dispose();
}

public sealed class FontInfo
{
    public string FamilyName { get; init; } = "";
}

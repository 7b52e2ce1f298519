using System.IO.Compression;
using NetReporter.Generation;
using NetReporter.Utility;

namespace NetReporter.Icons;

/// <summary>Jedna ikona v balíčku.</summary>
public sealed record IconDefinition(
    string Name,
    string Label,
    string? Unicode,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> SearchTerms,
    IReadOnlyDictionary<string, IconShape> Variants);

public static class IconGlyphExtensions
{
    /// <summary>Vrací ikonu jako samostatné SVG s volitelnou barvou.</summary>
    public static string ToSvg(this IconGlyph glyph, string? color = null)
    {
        // A null glyph fails here. A null color is passed on as it is.
        ArgumentNullException.ThrowIfNull(glyph);
        return SymbolSvg.BuildIcon(glyph.Shape, color);
    }
}

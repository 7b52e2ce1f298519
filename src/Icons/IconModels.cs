using System.IO.Compression;

namespace NetReporter.Icons;

/// <summary>Jedna ikona v balíčku.</summary>
public sealed record IconDefinition(
    string Name,
    string Label,
    string? Unicode,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> SearchTerms,
    IReadOnlyDictionary<string, IconShape> Variants);

/// <summary>Jedna vrstva ikony: data cesty SVG; sekundární vrstvy duotone ikon se kreslí tlumeně.</summary>
public sealed record IconPath(string D, bool Secondary);

/// <summary>Tvar jedné varianty ikony: rozměry viewBoxu a jeho cesty.</summary>
public sealed record IconShape(double Width, double Height, IReadOnlyList<IconPath> Paths);

/// <summary>Nalezená ikona: název, varianta, edice a verze balíčku, ze kterého pochází, a její tvar.</summary>
public sealed record IconGlyph(string Name, string Variant, string Edition, string Version, IconShape Shape);

/// <summary>Výsledek hledání ikony v katalogu.</summary>
public enum IconLookupStatus
{
    /// <summary>Ikona nalezena v požadované variantě a verzi.</summary>
    Exact,

    /// <summary>Ikona nalezena, ale v náhradní variantě nebo verzi (popis v <see cref="IconLookup.Message"/>).</summary>
    Approximated,

    /// <summary>Ikona v katalogu není.</summary>
    Missing,
}

/// <summary>Výsledek <see cref="IIconCatalog.FindIcon"/>: stav, nalezená ikona a případné upozornění.</summary>
public sealed record IconLookup(IconLookupStatus Status, IconGlyph? Glyph, string? Message);

/// <summary>Zdroj ikon a emoji pro vykreslování.</summary>
public interface IIconCatalog
{
    /// <summary>SVG emoji; <c>false</c>, když v sadě emoji není.</summary>
    bool TryGetEmojiSvg(string emoji, out string svg);

    /// <summary>Vyhledá ikonu podle názvu, volitelně varianty a verze FontAwesome.</summary>
    IconLookup FindIcon(string name, string? variant = null, string? version = null);
}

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

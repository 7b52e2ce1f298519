using NetReporter.Icons;
using NetReporter.Rendering.Resources;
using NetReporter.Template.Parsing;

namespace NetReporter;

/// <summary>
/// Volby jednoho renderu: výstupní formát, validace šablony, limity, PDF post-processing
/// a politika zdrojů (lokální soubory, vzdálené adresy).
/// </summary>
public sealed class RenderOptions
{
    /// <summary>Výstupní formát; výchozí PDF.</summary>
    public RenderFormat Format { get; init; } = RenderFormat.Pdf;

    /// <summary>Režim validace šablony při parsování.</summary>
    public ParserValidationMode ValidationMode { get; init; } = ParserValidationMode.Strict;

    /// <summary>Text vodoznaku přidaný za vodoznaky šablony; prázdný text se ignoruje.</summary>
    public string? Watermark { get; init; }

    /// <summary>Bindingy se vykreslí jako výrazy místo hodnot (náhled šablony).</summary>
    public bool RenderBindingsAsExpressions { get; init; }

    /// <summary>Strop počtu různých C# výrazů v šabloně.</summary>
    public int MaxCSharpExpressions { get; init; } = Bindings.CSharpExpressionEvaluator.DefaultMaxCachedExpressions;

    /// <summary>Katalog ikon pro uzly Icon; null = bez katalogu.</summary>
    public IIconCatalog? Icons { get; init; }

    /// <summary>Nejvýš tolik diagnostik bindingů se předá; 0 nebo méně sběr vypne.</summary>
    public int MaxBindingDiagnostics { get; init; } = 100;

    /// <summary>Dostane diagnostiky bindingů na konci renderu, i neúspěšného.</summary>
    public BindingDiagnosticsCallback? OnBindingDiagnostics { get; init; }

    /// <summary>Bezpečnostní strop počtu stránek.</summary>
    public int MaxPages { get; init; } = 10_000;

    /// <summary>Shoda PDF s PDF/A.</summary>
    public PdfConformance PdfConformance { get; init; } = PdfConformance.None;

    /// <summary>HTML výstup nese ladicí CSS a skript.</summary>
    public bool DebugMode { get; init; }

    /// <summary>Kvalita komprese rastrových výstupů.</summary>
    public ImageQuality ImageQuality { get; init; } = ImageQuality.High;

    /// <summary>Rozlišení rastrových výstupů (PNG, JPEG, WEBP) v DPI.</summary>
    public int ImageDpi { get; init; } = 144;

    /// <summary>Přílohy vložené do PDF.</summary>
    public IReadOnlyList<PdfAttachment>? Attachments { get; init; }

    /// <summary>Vložit vstupní data jako přílohu data.json; null = podle šablony.</summary>
    public bool? EmbedData { get; init; }

    /// <summary>Vložit ISDOC ze šablony; null = podle šablony.</summary>
    public bool? EmbedIsdoc { get; init; }

    /// <summary>Šifrování výsledného PDF; null = bez šifrování.</summary>
    public PdfEncryption? Encryption { get; init; }

    /// <summary>Smí se číst PDF podklady a připojená PDF z lokálních souborů.</summary>
    public bool AllowLocalPdfSources { get; init; } = true;

    /// <summary>Smí se číst obrázky (a písma) z lokálních souborů.</summary>
    public bool AllowLocalImageSources { get; init; } = true;

    /// <summary>Smí se stahovat zdroje z http(s) adres.</summary>
    public bool AllowRemoteSources { get; init; } = true;

    /// <summary>
    /// Vzdálené zdroje smějí mířit i na neveřejné adresy (tento stroj, vnitřní síť). Bez toho
    /// se stahuje jen z veřejných adres (ochrana proti SSRF).
    /// </summary>
    public bool AllowPrivateNetworkSources { get; init; }

    /// <summary>Registrované resolvery zdrojů; zkoušejí se v pořadí před http a soubory.</summary>
    internal IReadOnlyList<IResourceResolver>? ResourceResolvers { get; init; }
}

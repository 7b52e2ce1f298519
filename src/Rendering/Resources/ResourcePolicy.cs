using NetReporter.Resources;

namespace NetReporter.Rendering.Resources;

/// <summary>Odkud se smějí zdroje načítat a jak velké smějí být.</summary>
internal sealed record ResourcePolicy(
    bool AllowLocalImages,
    bool AllowLocalPdfs,
    bool AllowRemote,
    bool AllowPrivateNetwork,
    ResourceLimits Limits)
{
    public static ResourcePolicy From(RenderOptions options) => new(
        options.AllowLocalImageSources,
        options.AllowLocalPdfSources,
        options.AllowRemoteSources,
        options.AllowPrivateNetworkSources,
        ResourceLimits.Default);

    /// <summary>Lokální soubory: PDF podle <see cref="AllowLocalPdfs"/>, obrázky i písma podle <see cref="AllowLocalImages"/>.</summary>
    public bool AllowsLocal(ResourceKind kind) => kind == ResourceKind.Pdf ? AllowLocalPdfs : AllowLocalImages;
}

/// <summary>Limity velikosti zdrojů v bajtech a obrázků v bodech; <see cref="MaxFontBytes"/> 0 vlastní písma zakáže.</summary>
internal sealed record ResourceLimits(long MaxImageBytes, long MaxFontBytes, long MaxPdfBytes, long MaxImagePixels)
{
    public static ResourceLimits Default { get; } = new(20L * 1024 * 1024, 10L * 1024 * 1024, 50L * 1024 * 1024, 100_000_000);

    public long MaxBytesFor(ResourceKind kind) => kind switch
    {
        ResourceKind.Font => MaxFontBytes,
        ResourceKind.Pdf => MaxPdfBytes,
        _ => MaxImageBytes,
    };
}

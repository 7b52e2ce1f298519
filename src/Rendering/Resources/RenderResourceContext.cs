using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetReporter.Bindings;
using NetReporter.Resources;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// Zdroje jednoho renderu: registrované resolvery, politika (lokální soubory, vzdálené adresy,
/// limity) a jediné místo, kde se obrázky, písma a PDF stahují a čtou ze souborů.
/// </summary>
internal sealed class RenderResourceContext
{
    private readonly IReadOnlyList<IResourceResolver> _resolvers;
    private readonly bool _allowHtmlImageAssets;
    private readonly CancellationToken _cancellationToken;
    private readonly ILogger _logger;

    /// <param name="resolvers">Registrované resolvery v pořadí, ve kterém se zkoušejí.</param>
    /// <param name="allowQuestPdfNamedFonts">Písma smějí nést jména písem QuestPDF; tato verze ho nečte.</param>
    /// <param name="allowHtmlImageAssets">HTML výstup smí vložit obrázky, které dodá resolver.</param>
    /// <param name="policy">Politika zdrojů; null = výchozí volby renderu.</param>
    /// <param name="cancellationToken">Zrušení pro volání bez vlastního tokenu (stažení obrázku).</param>
    /// <param name="logger">Log odmítnutých a nedostupných zdrojů.</param>
    public RenderResourceContext(
        IReadOnlyList<IResourceResolver>? resolvers = null,
        bool allowQuestPdfNamedFonts = false,
        bool allowHtmlImageAssets = false,
        ResourcePolicy? policy = null,
        CancellationToken cancellationToken = default,
        ILogger? logger = null)
    {
        _resolvers = resolvers ?? [];
        _allowHtmlImageAssets = allowHtmlImageAssets;
        Policy = policy ?? ResourcePolicy.From(new RenderOptions());
        _cancellationToken = cancellationToken;
        _logger = logger ?? NullLogger.Instance;
    }

    public static RenderResourceContext Create(RenderOptions options, ILogger logger, CancellationToken cancellationToken) =>
        new(options.ResourceResolvers, allowQuestPdfNamedFonts: true, allowHtmlImageAssets: true,
            ResourcePolicy.From(options), cancellationToken, logger);

    public ResourcePolicy Policy { get; }

    public bool HasResolver => _resolvers.Count > 0;

    /// <summary>Vzdálené zdroje jsou politikou zakázané.</summary>
    public bool RemoteDenied => !Policy.AllowRemote;

    public async Task PrefetchAsync(string templateJson, string dataJson, List<BindingDiagnostic> diagnostics, CancellationToken cancellationToken)
    {
        foreach (var resolver in _resolvers)
        {
            await resolver.PrefetchAsync(templateJson, dataJson, diagnostics, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Zeptá se registrovaných resolverů v pořadí; první, který zdroj nepředá dál, rozhodne.</summary>
    public ResolveOutcome TryResolve(string source, ResourceKind kind, out ResolvedResource? resource, out string? error)
    {
        foreach (var resolver in _resolvers)
        {
            var outcome = resolver.TryResolve(source, kind, out resource, out error);
            if (outcome != ResolveOutcome.NotHandled)
            {
                return outcome;
            }
        }

        resource = null;
        error = null;
        return ResolveOutcome.NotHandled;
    }

    /// <summary>Stáhne http(s) zdroj: jen veřejné adresy, pokud politika nepovolí i neveřejné.</summary>
    public bool TryDownload(Uri uri, ResourceKind kind, CancellationToken cancellationToken, out byte[] data, out string? error)
    {
        data = [];
        if (RemoteDenied)
        {
            error = "vzdálené zdroje jsou zakázané";
            _logger.LogWarning("Remote resource refused by policy: {Source}", uri);
            return false;
        }

        var client = Policy.AllowPrivateNetwork ? ResourceHttp.Unrestricted : ResourceHttp.PublicOnly;
        try
        {
            return ResourceHttp.TryDownload(client, uri, Policy.Limits.MaxBytesFor(kind), cancellationToken, out data, out error);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            error = "zdroj nejde stáhnout: " + ex.Message;
            _logger.LogWarning("Resource download failed: {Source}: {Error}", uri, ex.Message);
            return false;
        }
    }

    /// <summary>Přečte lokální soubor (cestu nebo file: URI), pokud to politika pro daný druh dovolí.</summary>
    public bool TryReadLocalFile(string source, ResourceKind kind, out byte[] data, out string? error)
    {
        data = [];
        if (!Policy.AllowsLocal(kind))
        {
            error = "lokální soubory jsou zakázané";
            _logger.LogWarning("Local {Kind} source refused by policy: {Source}", kind, source);
            return false;
        }

        try
        {
            var path = ToLocalPath(source);
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                error = "soubor neexistuje";
                return false;
            }

            var maxBytes = Policy.Limits.MaxBytesFor(kind);
            if (file.Length > maxBytes)
            {
                error = $"soubor je větší než {maxBytes / (1024 * 1024)} MB";
                return false;
            }

            data = File.ReadAllBytes(path);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = "soubor nejde přečíst: " + ex.Message;
            return false;
        }
    }

    /// <summary>HTML: zdroj z resolveru, http(s) nebo lokálního souboru se vloží jako data URI.</summary>
    public ResolveOutcome TryResolveForHtml(string source, int maxBytes, out string resolved)
    {
        resolved = string.Empty;
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveOutcome.NotHandled;
        }

        byte[] data;
        string? contentType = null;
        var outcome = TryResolve(source, ResourceKind.Image, out var resource, out _);
        if (outcome == ResolveOutcome.Resolved && _allowHtmlImageAssets)
        {
            data = resource!.Data;
            contentType = resource.ContentType;
        }
        else if (outcome != ResolveOutcome.NotHandled)
        {
            return ResolveOutcome.Failed;
        }
        else if (IsHttp(source, out _))
        {
            if (!TryDownloadImage(source, out data))
            {
                return ResolveOutcome.Failed;
            }
        }
        else if (!IsLocal(source) || !TryReadLocalFile(source, ResourceKind.Image, out data, out _)
                 || !(ResourceContent.IsSvg(null, data) || (ImageFileCheck.IsRaster(data) && TryAcceptImage(data, out _))))
        {
            return ResolveOutcome.Failed;
        }

        contentType = ResourceContent.IsSvg(contentType, data) ? "image/svg+xml"
            : ResourceContent.GuessImageContentType(data);
        if (contentType is null || data.Length > maxBytes)
        {
            _logger.LogWarning("Image not embedded in HTML (unknown type or over {MaxBytes} B): {Source}", maxBytes, source);
            return ResolveOutcome.Failed;
        }

        resolved = $"data:{contentType};base64,{Convert.ToBase64String(data)}";
        return ResolveOutcome.Resolved;
    }

    /// <summary>HTML smí odkazovat jen na obrázková data URI; vše ostatní se předem vloží nebo nahradí.</summary>
    public bool AllowsHtmlImageSource(string source) =>
        source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Stáhne obrázek z http(s) adresy přes sdílenou cache stažených obrázků.</summary>
    public bool TryDownloadImage(string source, out byte[] data)
    {
        data = [];
        if (RemoteDenied || !IsHttp(source, out var uri))
        {
            return false;
        }

        // The cache is shared by the process. Downloads allowed to reach non-public addresses are
        // kept under their own key, so a public-only render never gets them from the cache.
        var cacheKey = Policy.AllowPrivateNetwork ? "private|" + source : source;
        if (RenderImageSourceHelper.TryGetDownloaded(cacheKey, out data))
        {
            return true;
        }

        if (!TryDownload(uri, ResourceKind.Image, _cancellationToken, out data, out _) || !TryAcceptImage(data, out _))
        {
            data = [];
            return false;
        }

        data = RenderImageSourceHelper.CacheDownloaded(cacheKey, data);
        return true;
    }

    /// <summary>Zda lokální obrázek existuje; <see cref="LocalImageProbe.Disabled"/>, když lokální soubory zakazuje politika.</summary>
    public LocalImageProbe ProbeLocalImage(string source)
    {
        if (!Policy.AllowLocalImages)
        {
            _logger.LogWarning("Local image source refused by policy: {Source}", source);
            return LocalImageProbe.Disabled;
        }

        try
        {
            return File.Exists(ToLocalPath(source)) ? LocalImageProbe.Exists : LocalImageProbe.NotFound;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or UriFormatException)
        {
            return LocalImageProbe.NotFound;
        }
    }

    /// <summary>SVG z registrovaného resolveru.</summary>
    public bool TryResolveSvg(string source, out string svg)
    {
        svg = string.Empty;
        if (TryResolve(source, ResourceKind.Image, out var resource, out _) != ResolveOutcome.Resolved
            || !ResourceContent.IsSvg(resource!.ContentType, resource.Data))
        {
            return false;
        }

        svg = ResourceContent.ReadSvgText(resource.Data);
        return true;
    }

    /// <summary>SVG z lokálního souboru (podle obsahu, ne přípony).</summary>
    public bool TryReadSvgFile(string source, out string svg)
    {
        svg = string.Empty;
        if (!TryReadSvgBytes(source, out var data))
        {
            return false;
        }

        svg = ResourceContent.ReadSvgText(data);
        return true;
    }

    /// <summary>Rastrový obrázek z lokálního souboru v rámci limitů.</summary>
    public bool TryReadImageFile(string source, out byte[] data)
    {
        if (!IsLocal(source) || !TryReadLocalFile(source, ResourceKind.Image, out data, out _)
            || !ImageFileCheck.IsRaster(data) || !TryAcceptImage(data, out _))
        {
            data = [];
            return false;
        }

        return true;
    }

    /// <summary>Obrázek projde, když nepřesáhne limit bajtů a bodů.</summary>
    public bool TryAcceptImage(byte[] data, out string? reason)
    {
        if (data.Length > Policy.Limits.MaxImageBytes)
        {
            reason = $"obrázek je větší než {Policy.Limits.MaxImageBytes / (1024 * 1024)} MB";
        }
        else if (ImageFileCheck.TryValidate(data, Policy.Limits.MaxImagePixels, out reason))
        {
            return true;
        }

        _logger.LogWarning("Image refused: {Reason}", reason);
        return false;
    }

    private bool TryReadSvgBytes(string source, out byte[] data)
    {
        if (!IsLocal(source) || !TryReadLocalFile(source, ResourceKind.Image, out data, out _) || !ResourceContent.IsSvg(null, data))
        {
            data = [];
            return false;
        }

        return true;
    }

    private static bool IsHttp(string source, out Uri uri) =>
        Uri.TryCreate(source, UriKind.Absolute, out uri!) && uri.Scheme is "http" or "https";

    /// <summary>Cesta nebo file: URI; data URI a jiná schémata souborem nejsou.</summary>
    private static bool IsLocal(string source) =>
        !source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
        && (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.IsFile);

    private static string ToLocalPath(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : source;
}

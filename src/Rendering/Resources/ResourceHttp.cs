using System.Net;
using System.Net.Http;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// HTTP(S) klienti pro stahování zdrojů. Externí cíle se omezují na veřejné adresy
/// vlastní připojovací fází jako ochrana proti SSRF.
/// </summary>
internal static class ResourceHttp
{
    private const int MaxRedirects = 3;

    /// <summary>
    /// No overall client timeout, so request duration is bounded only by the caller's cancellation
    /// token.
    /// </summary>
    private static HttpClient Create(HttpMessageHandler? handler = null) => new(handler ?? new HttpClientHandler())
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Uses the default handler settings, with no address check in the connect step.
    /// </summary>
    internal static readonly HttpClient Unrestricted = Create();

    // Protokolem povolené přesměrování musí projít kontrolou stejné adresy jako první dotaz.
    internal static readonly HttpClient NoRedirect = Create(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    });

    // Zdroje zadané lidmi mají být typicky veřejně dostupné; tohle odstřihne DNS rebinding a stažení z vnitřní sítě.
    internal static readonly HttpClient PublicOnly = Create(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectCallback = ResourceNetworkGuard.ConnectPublicOnlyAsync,
    });

    /// <summary>
    /// Only these five codes count as redirects; 300 and 304 do not.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode status) => status
        is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
        or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}

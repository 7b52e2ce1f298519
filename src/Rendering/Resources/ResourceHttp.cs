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
    /// Stáhne zdroj daným klientem. Přesměrování (nejvýš <see cref="MaxRedirects"/>) jde znovu
    /// týmž klientem, takže každý cíl projde stejnou kontrolou adresy jako první dotaz.
    /// </summary>
    internal static bool TryDownload(HttpClient client, Uri uri, long maxBytes, CancellationToken cancellationToken, out byte[] data, out string? error)
    {
        data = [];
        for (var redirects = 0; ; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (IsRedirect(response.StatusCode) && response.Headers.Location is { } location)
            {
                uri = new Uri(uri, location);
                if (redirects == MaxRedirects || uri.Scheme is not ("http" or "https"))
                {
                    error = "příliš mnoho přesměrování nebo přesměrování mimo http(s)";
                    return false;
                }

                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                error = $"server vrátil {(int)response.StatusCode}";
                return false;
            }

            using var stream = response.Content.ReadAsStream(cancellationToken);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = stream.Read(chunk)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > maxBytes)
                {
                    error = $"soubor je větší než {maxBytes / (1024 * 1024)} MB";
                    return false;
                }
            }

            data = buffer.ToArray();
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Only these five codes count as redirects; 300 and 304 do not.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode status) => status
        is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
        or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}

using System.Net.Http;
using NetReporter.Resources;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// Jediné místo, kde engine bytes skutečně stahuje a čte — všechny renderery (SVG, HTML→PDF, PDF→PDF)
/// musí projít stejnou cestou a stejnou bránou politiky, aby se nezavedlo renderer-specifické obcházení SSRF ochrany.
/// </summary>
internal static class ResourceSourceLoader
{
    /// <summary>
    /// Vyřeší <paramref name="source"/> podle <see cref="RenderResourceContext.Policy"/> a stáhne bajty.
    /// <paramref name="error"/> nese lidsky čitelný důvod selhání.
    /// </summary>
    public static bool TryLoad(
        string source,
        ResourceKind kind,
        RenderResourceContext resources,
        CancellationToken cancellationToken,
        out byte[] data,
        out string? error)
    {
        // data is never left null. Every failure path returns an empty array.
        data = [];
        error = null;
        cancellationToken.ThrowIfCancellationRequested();

        var src = source.Trim();
        if (src.Length == 0)
        {
            error = "zdroj je prázdný";
            return false;
        }

        // Limit velikosti podle druhu zdroje z politiky.
        var maxBytes = resources.Policy.Limits.MaxBytesFor(kind);

        ResolvedResource? resolved = null;

        // data: URI registrované resolvery neřeší; dekóduje se přímo níže.
        var outcome = src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? ResolveOutcome.NotHandled
            : resources.TryResolve(src, kind, out resolved, out error);
        // Registered resolvers are consulted before any http or file loading. Only NotHandled
        // falls through.
        if (outcome == ResolveOutcome.Resolved)
        {
            data = resolved!.Data;
            return true;
        }

        // Registrovaný resolver zdroj odmítl; `TryResolve` už nese důvod odmítnutí.
        if (outcome == ResolveOutcome.Failed)
        {
            return false;
        }

        bool loaded;
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            loaded = TryLoadDataUri(src, maxBytes, out data, out error);
        }
        else if (Uri.TryCreate(src, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            // Uri lowercases the scheme, so "HTTP:" sources match too. Relative paths and all
            // other schemes go to the local file reader.
            loaded = resources.TryDownload(uri, kind, cancellationToken, out data, out error);
        }
        else
        {
            loaded = resources.TryReadLocalFile(src, kind, out data, out error);
        }

        if (!loaded)
        {
            // Resets anything a failing loader may have left behind.
            data = [];
        }

        return loaded;
    }

    // Dekóduje data URI s kontrolou velikosti.
    private static bool TryLoadDataUri(string src, long maxBytes, out byte[] data, out string? error)
    {
        data = [];
        error = null;

        // base64 má cca 4/3 velikosti payloadu; hrubá kontrola délky ještě před dekódováním,
        // skutečná velikost se ověří po dekódování.
        if (src.Length > maxBytes / 3 * 4 + 256)
        {
            // Example: with maxBytes 3,145,728 the limit is 4,194,304 + 256 characters, leaving
            // room for the "data:…;base64," prefix. The message rounds down to whole megabytes.
            error = $"data URI je větší než {maxBytes / (1024 * 1024)} MB";
            return false;
        }

        if (!RenderImageSourceHelper.TryDecodeBase64(src, out data))
        {
            data = [];
            error = "data URI nejde dekódovat (očekává se base64)";
            return false;
        }

        // The decoded length is the binding check. The length check above only avoids decoding
        // oversized input.
        if (data.Length > maxBytes)
        {
            data = [];
            error = $"soubor je větší než {maxBytes / (1024 * 1024)} MB";
            return false;
        }

        return true;
    }
}

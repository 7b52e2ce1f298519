using System.Text;
using System.Threading;
using NetReporter.Rendering.Resources;
using NetReporter.Resources;

namespace NetReporter.Rendering.Pdf;

/// <summary>
/// Načte PDF zdroj podkladu nebo připojení stejnou cestou jako ostatní zdroje a ověří,
/// že obsah nese hlavičku PDF.
/// </summary>
internal static class PdfSourceLoader
{
    /// <summary>
    /// Kolik úvodních bajtů se prohledává při hledání hlavičky <c>%PDF-</c>.
    /// </summary>
    public const int HeaderSearchBytes = 1024;

    /// <summary>
    /// The header is matched as raw ASCII bytes.
    /// </summary>
    private static readonly byte[] PdfHeader = Encoding.ASCII.GetBytes("%PDF-");

    /// <summary>
    /// Načte zdroj a ověří hlavičku <c>%PDF-</c> v prvních <see cref="HeaderSearchBytes"/> bajtech.
    /// </summary>
    public static bool TryLoad(string source, RenderResourceContext resources, CancellationToken cancellationToken, out byte[] data, out string? error)
    {
        if (!ResourceSourceLoader.TryLoad(source, ResourceKind.Pdf, resources, cancellationToken, out data, out error)) return false;
        // The header check runs only after a successful load. A load error is passed on unchanged.
        if (!HasPdfHeader(data))
        {
            // Rejected content is cleared so callers never get non-PDF bytes.
            data = Array.Empty<byte>();
            error = "obsah není PDF (chybí hlavička %PDF-)";
            return false;
        }
        return true;
    }

    internal static bool HasPdfHeader(ReadOnlySpan<byte> data) =>
        data[..Math.Min(data.Length, HeaderSearchBytes)].IndexOf(PdfHeader) >= 0;
}

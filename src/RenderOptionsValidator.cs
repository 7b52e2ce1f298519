/*
 * Checks RenderOptions against the chosen format before rendering and throws on the first problem
 * it finds. Checks for every format come first; the DPI check applies only to PNG, JPEG and WEBP.
 * Encryption and attachment rules run only for PDF, so other formats return early and those
 * settings are not checked for them.
 */
namespace NetReporter;

/// <summary>
/// Kontrola voleb renderu před startem pipeline; neplatné volby vyhodí výjimku dřív,
/// než observer dostane jakoukoli událost.
/// </summary>
internal static class RenderOptionsValidator
{
    public static void Validate(RenderOptions options, RenderFormat format)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(format))
        {
            throw new ArgumentOutOfRangeException(nameof(format), format, "Neznámý výstupní formát.");
        }

        // MaxPages must be at least 1, while a MaxCSharpExpressions of 0 passes because only
        // negative values throw.
        if (options.MaxPages <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.MaxPages, "RenderOptions.MaxPages musí být kladné.");
        }

        if (options.MaxCSharpExpressions < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.MaxCSharpExpressions, "RenderOptions.MaxCSharpExpressions nesmí být záporné.");
        }

        if (format is RenderFormat.Png or RenderFormat.Jpeg or RenderFormat.Webp && options.ImageDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.ImageDpi, "RenderOptions.ImageDpi musí být kladné.");
        }

        if (format != RenderFormat.Pdf)
        {
            return;
        }

        if (options.Encryption is { } encryption)
        {
            // Only the owner password is required; an empty or null user password is accepted.
            if (string.IsNullOrEmpty(encryption.OwnerPassword))
            {
                throw new ArgumentException("RenderOptions.Encryption potřebuje heslo vlastníka (OwnerPassword).", nameof(options));
            }

            if (options.PdfConformance != PdfConformance.None)
            {
                throw new ArgumentException("PDF/A nepovoluje šifrování; RenderOptions.Encryption a PdfConformance nejdou spojit.", nameof(options));
            }
        }

        if (options.Attachments is { Count: > 0 } attachments)
        {
            // A null entry in the list is rejected as well as a blank file name, and this is
            // checked before the conformance rule.
            if (attachments.Any(a => a is null || string.IsNullOrWhiteSpace(a.FileName)))
            {
                throw new ArgumentException("Každá příloha v RenderOptions.Attachments potřebuje název souboru.", nameof(options));
            }

            // Only PdfA2B is refused, so attachments with PdfA3B or no conformance pass.
            if (options.PdfConformance == PdfConformance.PdfA2B)
            {
                throw new ArgumentException("PDF/A-2b nepovoluje přílohy (PDF/A-3b ano).", nameof(options));
            }
        }
    }
}

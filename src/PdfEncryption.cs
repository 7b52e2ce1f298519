namespace NetReporter;

/// <summary>
/// Šifrování výsledného PDF (AES-256) s hesly a oprávněními.
/// </summary>
public sealed class PdfEncryption
{
    /// <summary>Heslo pro otevření; null nebo prázdné = dokument se otevře bez hesla.</summary>
    public string? UserPassword { get; init; }

    /// <summary>Heslo vlastníka pro změnu oprávnění.</summary>
    public required string OwnerPassword { get; init; }

    public bool AllowPrinting { get; init; } = true;
    public bool AllowContentExtraction { get; init; } = true;
    public bool AllowFillingForms { get; init; } = true;
    public bool AllowModification { get; init; } = true;
    public bool AllowAnnotation { get; init; } = true;
    public bool AllowAssembly { get; init; } = true;
    public bool EncryptMetadata { get; init; } = true;
}

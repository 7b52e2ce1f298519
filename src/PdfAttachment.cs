namespace NetReporter;

/// <summary>
/// A file embedded in the rendered PDF (e.g. the ISDOC invoice data).
/// </summary>
public sealed class PdfAttachment
{
    /// <summary>File name shown in the PDF viewer's attachment list.</summary>
    public required string FileName { get; init; }

    /// <summary>The file's bytes.</summary>
    public ReadOnlyMemory<byte> Content { get; init; }

    /// <summary>MIME type; when null it is derived from the file extension.</summary>
    public string? MimeType { get; init; }

    /// <summary>Description stored with the attachment.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>How the attachment relates to the document.</summary>
    public PdfAttachmentRelationship Relationship { get; init; }
}

namespace NetReporter.Template.Ast;

/// <summary>
/// Renders a checkbox.
/// </summary>
public sealed record CheckboxNode : Node
{
    /// <summary>
    /// Value associated with the checkbox.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// Optional visual variant of the checkbox.
    /// </summary>
    public string? Variant { get; init; }

    /// <summary>
    /// Side length of the checkbox in millimetres.
    /// </summary>
    public decimal? SizeMm { get; init; }
}

/// <summary>
/// Renders a 2D barcode / QR code.
/// </summary>
public sealed record Code2DNode : Node
{
    /// <summary>
    /// Content to encode.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// Barcode format name (e.g. <c>"QRCode"</c>).
    /// </summary>
    public string? Format { get; init; }

    /// <summary>
    /// Side length of the barcode in millimetres.
    /// </summary>
    public decimal? SizeMm { get; init; }
}

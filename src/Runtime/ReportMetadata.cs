namespace NetReporter.Runtime;

/// <summary>A paragraph whose runs may carry different fonts or colors.</summary>
/// <param name="Text">Text fragment.</param>
/// <param name="Style">Merged document/element style.</param>
public sealed record ResolvedParagraphSpan(string Text, Styles.ResolvedStyle Style);

/// <summary>A bundled map or architecture symbol prepared for PDF drawing.</summary>
/// <param name="NodeType">Manifest node type.</param>
/// <param name="Name">Configured symbol name.</param>
/// <param name="Variant">Configured variant.</param>
/// <param name="Svg">Sanitized embedded SVG markup.</param>
/// <param name="WidthMm">Configured width.</param>
/// <param name="HeightMm">Configured height.</param>
public sealed record ResolvedSymbol(string NodeType, string Name, string Variant, string Svg, decimal WidthMm, decimal HeightMm);

/// <summary>A payment QR code selected by the renderer.</summary>
/// <param name="Standard">Swiss-QR-bill or EPC069-12.</param>
/// <param name="Payload">Exact deterministic QR text.</param>
/// <param name="SizeMm">Rendered QR square size in millimetres.</param>
/// <param name="Caption">Payment message shown with the code.</param>
/// <param name="IsPreview">Whether omitted values were filled with preview data.</param>
public sealed record ResolvedPaymentQr(string Standard, string Payload, decimal SizeMm, string Caption, bool IsPreview);

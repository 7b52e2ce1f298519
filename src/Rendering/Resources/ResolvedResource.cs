namespace NetReporter.Rendering.Resources;

/// <summary>
/// Načtený zdroj (SVG i raster) s jeho content typem.
/// </summary>
internal sealed record ResolvedResource(byte[] Data, string ContentType);

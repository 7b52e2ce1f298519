namespace NetReporter.Runtime;

/// <summary>
/// Printable definition produced from a &lt;Picture&gt; after expression, data-context, group,
/// canvas and style-sheet resolution. <see cref="Src"/> is either a data URI or a local path.
/// </summary>
public sealed record ResolvedImage(
    string Src,
    decimal? WidthMm,
    decimal? HeightMm,
    string? Alt = null);

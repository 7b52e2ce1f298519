namespace NetReporter.Rendering.Html;

/// <summary>The three physical page layers.</summary>
internal enum PageLayerKind
{
    /// <summary>A non-interactive layer drawn behind body content (<c>background:</c>).</summary>
    Background,

    /// <summary>A non-interactive layer drawn in front of body content (<c>overlay:</c>).</summary>
    Overlay,

    /// <summary>The first page's own lower footer band.</summary>
    FirstPageFooter,
}

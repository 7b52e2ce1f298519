namespace NetReporter.Rendering.Resources;

/// <summary>Whether a local image path denotes an existing file, or that the probe is disabled.</summary>
internal enum LocalImageProbe
{
    /// <summary>
    /// Disabled is zero, so an unset probe result reads as disabled, not found.
    /// </summary>
    Disabled,
    Exists,
    NotFound,
}

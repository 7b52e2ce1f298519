using System.Reflection;
using System.Text;

namespace NetReporter.Rendering;

/// <summary>
/// Helper for loading embedded resources (SVG assets, etc.)
/// </summary>
internal static class EmbeddedResourceHelper
{
    /// <summary>The assembly that carries the embedded resources.</summary>
    private static readonly Assembly Assembly = typeof(EmbeddedResourceHelper).Assembly;

    /// <summary>
    /// Loads an SVG file from the embedded resources.
    /// </summary>
    /// <param name="resourceName">The SVG file name (without the NetReporter.assets. prefix).</param>
    /// <returns>The SVG file content.</returns>
    public static string LoadSvgResource(string resourceName)
    {
        // Callers pass only the file name, and the assets prefix is always added here.
        string logicalName = "NetReporter.assets." + resourceName;

        // Any failure, including a missing resource, yields an empty string, so
        // GetFallbackImageSvg can substitute the built-in SVG. Callers cannot tell a missing
        // resource from an empty one.
        try
        {
            using Stream? stream = Assembly.GetManifestResourceStream(logicalName);
            if (stream == null)
            {
                return string.Empty;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Loads a text resource from the embedded resources.
    /// </summary>
    public static string LoadTextResource(string logicalName)
    {
        using Stream stream = Assembly.GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException($"Embedded resource '{logicalName}' nebyl nalezen.");
        // Unlike SVG assets, a missing text resource throws. StreamReader still honours a
        // byte-order mark if one is present.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Gets the fallback SVG for an unavailable image.
    /// </summary>
    /// <returns>The SVG for the fallback image.</returns>
    public static string GetFallbackImageSvg()
    {
        string svg = LoadSvgResource("fallback-image.svg");
        // Whitespace-only content also counts as missing. The inline SVG keeps a placeholder
        // available even when no assets are embedded.
        if (string.IsNullOrWhiteSpace(svg))
        {
            // Fallback to a basic SVG if the resource couldn't be loaded
            return """
<?xml version="1.0" encoding="UTF-8"?>
<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 200 150">
  <rect fill="#f0f0f0" stroke="#cccccc" stroke-width="2" width="200" height="150"/>
  <text x="100" y="75" text-anchor="middle" font-family="Arial" font-size="14" fill="#999999">Obrázek nenalezen</text>
  <text x="100" y="95" text-anchor="middle" font-family="Arial" font-size="10" fill="#bbbbbb">Image not available</text>
</svg>
""";
        }
        return svg;
    }
}

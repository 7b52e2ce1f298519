namespace NetReporter.Template.Schema;

/// <summary>Closed <c>format</c> vocabulary for color-shaped extension attributes.</summary>
internal static class ColorFormats
{
    /// <summary>A structural hex color - <c>#RRGGBB</c> or <c>#RGB</c>.</summary>
    internal const string Hex = "hex";

    /// <summary>Explicitly opts a column out of the color check (e.g. a category label).</summary>
    internal const string Unchecked = "unchecked";
}

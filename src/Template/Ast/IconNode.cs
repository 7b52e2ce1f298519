using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Inline run carrier for a vector icon.
/// </summary>
public sealed record IconNode : Node
{
    /// <summary>Registry name of the icon.</summary>
    public string Name { get; init; }

    /// <summary>Variant tag; null when not set.</summary>
    public string? Variant { get; init; }

    /// <summary>Version label; null when not set.</summary>
    public string? Version { get; init; }

    /// <summary>Glyph size in mm; null when not set.</summary>
    public decimal? SizeMm { get; init; }
}

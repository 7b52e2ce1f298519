using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Raster image carrier.
/// </summary>
public sealed record ImageNode : Node
{
    /// <summary>Source path the author supplied.</summary>
    public string Src { get; init; }

    /// <summary>Alt text. Null when the author didn't supply one.</summary>
    public string? Alt { get; init; }

    /// <summary>Width in mm; null when not set.</summary>
    public decimal? WidthMm { get; init; }

    /// <summary>Height in mm; null when not set.</summary>
    public decimal? HeightMm { get; init; }
}

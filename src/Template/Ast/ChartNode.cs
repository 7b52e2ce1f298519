/*
 * Immutable template node describing a chart through data-source, filter and sort strings, a
 * category, a series list, and optional size, palette, legend, axis and data-label settings.
 */
namespace NetReporter.Template.Ast;

public sealed record ChartNode : Node {
    /// <summary>
    /// Defaults to "Column" when no chart type is given.
    /// </summary>
    public string ChartType { get; init; } = "Column";
    public string? Source { get; init; }
    public string? As { get; init; }
    public string? Filter { get; init; }
    public string? SortBy { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null, so Series can be enumerated without a null check,
    /// unlike Palette.
    /// </summary>
    public IReadOnlyList<ChartSeriesNode> Series { get; init; } = Array.Empty<ChartSeriesNode>();
    public string? Title { get; init; }
    public decimal? WidthMm { get; init; }
    public decimal? HeightMm { get; init; }
    public bool? Stacked { get; init; }
    public decimal? InnerRadius { get; init; }
    public IReadOnlyList<string>? Palette { get; init; }
    public ChartLegendNode? Legend { get; init; }
    public ChartAxisNode? ValueAxis { get; init; }
    public ChartAxisNode? SecondaryValueAxis { get; init; }
    public ChartAxisNode? CategoryAxis { get; init; }
    public ChartDataLabelsNode? DataLabels { get; init; }
}

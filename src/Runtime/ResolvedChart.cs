using System.Globalization;

namespace NetReporter.Runtime;

/// <summary>
/// Chart definition after expression, data-context and style-sheet resolution.
/// The QuestPDF chart renderer consumes this runtime model directly.
/// </summary>
public sealed record ResolvedChart
{
    public string ChartType { get; init; } = "Column";

    public string Title { get; init; } = "";

    public IReadOnlyList<string> Categories { get; init; } = [];

    public IReadOnlyList<ResolvedChartSeries> Series { get; init; } = [];

    public IReadOnlyList<string> Palette { get; init; } = [];

    public bool Stacked { get; init; }

    /// <summary>Pie or doughnut inner radius as a fraction of the outer radius.</summary>
    public double InnerRadius { get; init; }

    public bool LegendVisible { get; init; }

    public string LegendPosition { get; init; } = "Bottom";

    /// <summary>
    /// Each axis defaults to its own empty axis instance, never null.
    /// </summary>
    public ResolvedChartAxis ValueAxis { get; init; } = new();

    public ResolvedChartAxis SecondaryValueAxis { get; init; } = new();

    public ResolvedChartAxis CategoryAxis { get; init; } = new();

    public bool DataLabelsVisible { get; init; }

    public string DataLabelsFormat { get; init; } = "";

    /// <summary>
    /// Defaults to true, unlike the other boolean switches in this record, which default to false.
    /// </summary>
    public bool DataLabelsShowPercent { get; init; } = true;

    /// <summary>
    /// Defaults to the invariant culture rather than the current thread culture.
    /// </summary>
    public CultureInfo Culture { get; init; } = CultureInfo.InvariantCulture;
}

/// <summary>
/// One series of chart values after resolving holes, counter data-source name and range reference.
/// <see cref="Values"/> is index-aligned with <see cref="ResolvedChart.Categories"/>; null entries
/// are omitted data points.
/// </summary>
public sealed record ResolvedChartSeries(
    string Name,
    string Color,
    IReadOnlyList<decimal?> Values)
{
    public double? LineWidth { get; init; }

    public bool Markers { get; init; }

    /// <summary>Dash pattern of a line; only "Dash" is supported, everything else is continuous.</summary>
    public bool Dashed { get; init; }

    /// <summary>Per-series chart type for combined charts ("Column" or "Line"); empty inherits the chart type.</summary>
    public string? Type { get; init; }

    public bool SecondaryAxis { get; init; }
}

/// <summary>
/// Records compare by value, so two axes with equal settings are equal.
/// </summary>
public sealed record ResolvedChartAxis
{
    public string? Title { get; init; }

    public string? Format { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public bool GridLines { get; init; }

    public double LabelAngle { get; init; }
}

using System;

namespace NetReporter.Template.Ast;

/// <summary>
/// A single data series in a chart.
/// </summary>
public sealed record ChartSeriesNode
{
    /// <summary>Series name (shown in legend).</summary>
    public string? Name { get; init; }

    /// <summary>Property path or literal for the series values.</summary>
    public string? Value { get; init; }

    /// <summary>Hex color (e.g. "#FF0000").</summary>
    public string? Color { get; init; }

    /// <summary>Line thickness.</summary>
    public decimal? LineWidth { get; init; }

    /// <summary>Whether to draw markers at data points.</summary>
    public bool? Markers { get; init; }

    /// <summary>Whether to draw the series dashed.</summary>
    public bool? Dashed { get; init; }

    /// <summary>Per-series override for combo charts: "Column", "Line", or "Area".</summary>
    public string? Type { get; init; }

    /// <summary>"Primary" (default) or "Secondary" for combo charts with mixed scales.</summary>
    public string? Axis { get; init; }
}

/// <summary>
/// Defines chart legend visibility and position.
/// </summary>
public sealed record ChartLegendNode
{
    /// <summary>Whether to show a legend.</summary>
    public bool? Visible { get; init; }

    /// <summary>"Top", "Bottom", "Left", or "Right".</summary>
    public string? Position { get; init; }
}

/// <summary>
/// Chart axis configuration: title, range, grid lines, and label angle.
/// </summary>
public sealed record ChartAxisNode
{
    /// <summary>Axis title/caption.</summary>
    public string? Title { get; init; }

    /// <summary>Numeric format string for tick labels (e.g., "C", "F1").</summary>
    public string? Format { get; init; }

    /// <summary>Minimum axis value.</summary>
    public decimal? Min { get; init; }

    /// <summary>Maximum axis value.</summary>
    public decimal? Max { get; init; }

    /// <summary>Whether to draw grid lines.</summary>
    public bool? GridLines { get; init; }

    /// <summary>Rotation angle for category labels (in degrees).</summary>
    public decimal? LabelAngle { get; init; }
}

/// <summary>
/// Data labels configuration for chart series.
/// </summary>
public sealed record ChartDataLabelsNode
{
    /// <summary>Whether to show data labels.</summary>
    public bool? Visible { get; init; }

    /// <summary>Numeric format string for labels (e.g., "C", "F1").</summary>
    public string? Format { get; init; }

    /// <summary>Pie/donut only: append a value's share of the total — value (21%).</summary>
    public bool? ShowPercent { get; init; }
}

/// <summary>
/// Maps free-form template strings onto canonical chart and series type names.
/// </summary>
internal static class ChartTypes
{
    /// <summary>
    /// Matching ignores case and surrounding whitespace, and any null, blank or unrecognised value
    /// falls back to "Column", so this never returns null. Both "donut" and "doughnut" map to
    /// "Donut".
    /// </summary>
    public static string Normalize(string? chartType) =>
        chartType?.Trim().ToLowerInvariant() switch
        {
            "bar" => "Bar",
            "line" => "Line",
            "area" => "Area",
            "pie" => "Pie",
            "donut" or "doughnut" => "Donut",
            _ => "Column",
        };

    /// <summary>
    /// The comparison is case-sensitive, so pass the output of Normalize. Bar, Pie and Donut return
    /// false.
    /// </summary>
    public static bool SupportsCombo(string chartType) =>
        chartType is "Column" or "Line" or "Area";

    /// <summary>
    /// Unlike Normalize, unknown or missing input yields null rather than a default, so a series
    /// without a valid override stays distinguishable. "Bar" and "Pie" are not accepted per series.
    /// </summary>
    public static string? NormalizeSeriesType(string? seriesType) =>
        seriesType?.Trim().ToLowerInvariant() switch
        {
            "column" => "Column",
            "line" => "Line",
            "area" => "Area",
            _ => null,
        };

    /// <summary>
    /// Null and any value other than "Secondary" (trimmed, any case) count as the primary axis.
    /// </summary>
    public static bool IsSecondaryAxis(string? axis) =>
        string.Equals(axis?.Trim(), "Secondary", StringComparison.OrdinalIgnoreCase);
}

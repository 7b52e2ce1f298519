/*
 * Turns a resolved chart into SVG text through OxyPlot. Render clamps the size and has BuildModel
 * assemble a PlotModel from the chart and the style. It then draws the model into an in-memory SVG
 * context, rethrows any exception OxyPlot recorded, and passes the markup to NormalizeSvg.
 * BuildModel chooses a pie, a horizontal bar or a column/line/area layout from the chart type, and
 * the axis key constants tie each series to its axes by name. NormalizeSvg cuts any prologue
 * before the root, ensures a viewBox, rewrites zero-width strokes and replaces dominant-baseline
 * on text with explicit translations.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NetReporter.Runtime;
using NetReporter.Styles;
using NetReporter.Template.Ast;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace NetReporter.Rendering.Charts;

/// <summary>
/// Renders a <see cref="ResolvedChart"/> to a self-contained SVG with OxyPlot.
/// The SVG keeps its <c>viewBox</c>, so it scales sharply at any size.
/// </summary>
internal static class OxyChartSvgRenderer
{
    /// <summary>
    /// Bar series use the value key as X and the category key as Y; line and area series use the
    /// reverse.
    /// </summary>
    private const string CategoryAxisKey = "category";
    private const string ValueAxisKey = "value";
    private const string SecondaryValueAxisKey = "value2";

    public static string Render(ResolvedChart chart, ResolvedStyle style, double widthPt, double heightPt)
    {
        // Each side is at least 20, so a requested width of 0 or -5 renders as 20.
        double width = Math.Max(20, widthPt);
        double height = Math.Max(20, heightPt);
        PlotModel model = BuildModel(chart, style);
        using MemoryStream stream = new();
        // Update(true) refreshes the data and axes before Render draws into the full rectangle.
        // The inner using closes the context before the stream's bytes are read below.
        using (MeasuringSvgRenderContext context = new(stream, width, height))
        {
            ((IPlotModel)model).Update(true);
            ((IPlotModel)model).Render(context, new OxyRect(0, 0, width, height));
            context.Complete();
            context.Flush();
        }

        // OxyPlot captures an exception thrown while rendering instead of
        // propagating it — surface it.
        Exception? plotError = model.GetLastPlotException();
        if (plotError is not null)
        {
            throw new InvalidOperationException($"Graf se nepodařilo vykreslit: {plotError.Message}", plotError);
        }

        string svg = Encoding.UTF8.GetString(stream.ToArray());
        return NormalizeSvg(svg, width, height);
    }

    // ---- model construction ---------------------------------------------

    private static PlotModel BuildModel(ResolvedChart chart, ResolvedStyle style)
    {
        OxyColor text = ParseColor(style.Color, OxyColor.FromRgb(0x33, 0x33, 0x33));
        OxyColor axis = OxyColor.FromRgb(0x9E, 0x9E, 0x9E);
        // The font size defaults to 9 when the style gives none, and the title is a quarter
        // larger, e.g. 9 gives 11.25.
        double fontSize = (double)style.FontSize.GetValueOrDefault(9m);
        PlotModel model = new()
        {
            Title = chart.Title,
            TitleFontSize = fontSize * 1.25,
            DefaultFontSize = fontSize,
            DefaultFont = string.IsNullOrWhiteSpace(style.Font) ? "Arial" : style.Font,
            TextColor = text,
            TitleColor = text,
            PlotAreaBorderThickness = new OxyThickness(0),
            Padding = new OxyThickness(4),
            Culture = chart.Culture,
            IsLegendVisible = chart.LegendVisible,
        };

        if (chart.LegendVisible)
        {
            model.Legends.Add(BuildLegend(chart, text));
        }

        // Chart type strings are matched exactly. Any other value, including an unknown one, takes
        // the vertical category-axis path, where each series chooses its own type.
        switch (chart.ChartType)
        {
            case "Pie":
            case "Donut":
                AddPie(model, chart, text);
                break;
            case "Bar":
                // In Bar layout the true flag puts the categories on the left, every series is
                // drawn as bars whatever its own type, and no secondary axis is added.
                AddCategoryAxes(model, chart, true, axis, text);
                foreach (ResolvedChartSeries series in chart.Series)
                {
                    model.Series.Add(CreateBarSeries(chart, series));
                }
                break;
            default:
                AddCategoryAxes(model, chart, false, axis, text);
                AddCartesianSeries(model, chart);
                break;
        }

        return model;
    }

    /// <summary>
    /// Any position other than Top, Left or Right, including null, puts the legend below the plot
    /// in a row, always outside the plot area.
    /// </summary>
    private static Legend BuildLegend(ResolvedChart chart, OxyColor textColor)
    {
        (LegendPosition position, LegendOrientation orientation) = chart.LegendPosition switch
        {
            "Top" => (LegendPosition.TopCenter, LegendOrientation.Horizontal),
            "Left" => (LegendPosition.LeftMiddle, LegendOrientation.Vertical),
            "Right" => (LegendPosition.RightMiddle, LegendOrientation.Vertical),
            _ => (LegendPosition.BottomCenter, LegendOrientation.Horizontal),
        };

        return new Legend
        {
            LegendPosition = position,
            LegendOrientation = orientation,
            LegendPlacement = LegendPlacement.Outside,
            LegendBorderThickness = 0,
            LegendTextColor = textColor,
            LegendPadding = 4,
            LegendItemSpacing = 12,
        };
    }

    private static void AddCategoryAxes(PlotModel model, ResolvedChart chart, bool horizontal, OxyColor axisColor, OxyColor textColor)
    {
        CategoryAxis categoryAxis = new()
        {
            Key = CategoryAxisKey,
            Position = horizontal ? AxisPosition.Left : AxisPosition.Bottom,
            Title = chart.CategoryAxis.Title,
            Angle = chart.CategoryAxis.LabelAngle,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = axisColor,
            TicklineColor = axisColor,
            TextColor = textColor,
            MajorGridlineStyle = chart.CategoryAxis.GridLines ? LineStyle.Solid : LineStyle.None,
            MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6),
            IsPanEnabled = false,
            IsZoomEnabled = false,
        };
        // Labels keep their order, and each series value at index i is drawn against the i-th
        // label.
        categoryAxis.Labels.AddRange(chart.Categories);
        if (horizontal)
        {
            // Horizontal bars list the first category at the top.
            categoryAxis.StartPosition = 1;
            categoryAxis.EndPosition = 0;
        }

        LinearAxis valueAxis = CreateValueAxis(ValueAxisKey, horizontal ? AxisPosition.Bottom : AxisPosition.Left, chart.ValueAxis, axisColor, textColor);
        // Minimum padding is removed when the layout is horizontal or a series without the
        // secondary flag is a column, so the value range starts at the data minimum rather than
        // below it.
        if (horizontal || chart.Series.Any(s => !s.SecondaryAxis && GetSeriesType(chart, s) == "Column"))
        {
            valueAxis.MinimumPadding = 0;
        }

        model.Axes.Add(categoryAxis);
        model.Axes.Add(valueAxis);

        // The right-hand axis is added only in vertical layouts where at least one non-column
        // series is flagged secondary. Columns always stay on the primary axis.
        if (!horizontal && chart.Series.Any(s => IsOnSecondaryAxis(chart, s)))
        {
            model.Axes.Add(CreateValueAxis(SecondaryValueAxisKey, AxisPosition.Right, chart.SecondaryValueAxis, axisColor, textColor));
        }
    }

    /// <summary>
    /// Min and Max replace OxyPlot's automatic range only when they are set. MaximumPadding leaves
    /// 6% of the range as headroom above the largest value.
    /// </summary>
    private static LinearAxis CreateValueAxis(string key, AxisPosition position, ResolvedChartAxis settings, OxyColor axisColor, OxyColor textColor)
    {
        LinearAxis axis = new()
        {
            Key = key,
            Position = position,
            Title = settings.Title,
            StringFormat = settings.Format,
            AxislineStyle = LineStyle.None,
            TicklineColor = axisColor,
            TickStyle = TickStyle.None,
            TextColor = textColor,
            MajorGridlineStyle = settings.GridLines ? LineStyle.Solid : LineStyle.None,
            MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6),
            MinorGridlineStyle = LineStyle.None,
            MaximumPadding = 0.06,
            IsPanEnabled = false,
            IsZoomEnabled = false,
        };

        if (settings.Min is double min)
        {
            axis.Minimum = min;
        }

        if (settings.Max is double max)
        {
            axis.Maximum = max;
        }

        return axis;
    }

    /// <summary>
    /// OrderBy is stable, so series of the same kind keep their original relative order.
    /// </summary>
    private static void AddCartesianSeries(PlotModel model, ResolvedChart chart)
    {
        // Areas are drawn first, then columns, then lines on top.
        IEnumerable<ResolvedChartSeries> ordered = chart.Series.OrderBy(s => GetSeriesType(chart, s) switch
        {
            "Area" => 0,
            "Column" => 1,
            _ => 2,
        });

        foreach (ResolvedChartSeries series in ordered)
        {
            string type = GetSeriesType(chart, series);
            // Columns reuse CreateBarSeries. With the category axis at the bottom, OxyPlot draws
            // the same bar series upright.
            model.Series.Add(type == "Column"
                ? CreateBarSeries(chart, series)
                : CreateLineSeries(chart, series, type == "Area"));
        }
    }

    /// <summary>
    /// The series' own type wins, then the chart type, then Column. For example, an untyped series
    /// in a chart whose type normalises to null is drawn as a column.
    /// </summary>
    private static string GetSeriesType(ResolvedChart chart, ResolvedChartSeries series)
    {
        return ChartTypes.NormalizeSeriesType(series.Type)
            ?? ChartTypes.NormalizeSeriesType(chart.ChartType)
            ?? "Column";
    }

    private static bool IsOnSecondaryAxis(ResolvedChart chart, ResolvedChartSeries series)
    {
        return series.SecondaryAxis && GetSeriesType(chart, series) != "Column";
    }

    private static BarSeries CreateBarSeries(ResolvedChart chart, ResolvedChartSeries s)
    {
        BarSeries series = new()
        {
            Title = s.Name,
            FillColor = ParseColor(s.Color, OxyColors.SteelBlue),
            StrokeThickness = 0,
            XAxisKey = ValueAxisKey,
            YAxisKey = CategoryAxisKey,
            IsStacked = chart.Stacked,
            BarWidth = 0.8,
        };

        // Stacked bars are labelled in the middle of each segment, and unstacked bars beyond their
        // ends. Argument 0 of a bar label is the bar's value.
        if (chart.DataLabelsVisible)
        {
            series.LabelFormatString = BuildFormatString(0, chart.DataLabelsFormat);
            series.LabelPlacement = chart.Stacked ? LabelPlacement.Middle : LabelPlacement.Outside;
        }

        // There is one item per category. Missing or null values become NaN, so later values keep
        // their category index; three categories with two values give a NaN third item.
        for (int i = 0; i < chart.Categories.Count; i++)
        {
            double value = i < s.Values.Count && s.Values[i] is decimal v ? (double)v : double.NaN;
            series.Items.Add(new BarItem(value) { CategoryIndex = i });
        }

        return series;
    }

    private static LineSeries CreateLineSeries(ResolvedChart chart, ResolvedChartSeries s, bool area)
    {
        OxyColor color = ParseColor(s.Color, OxyColors.SteelBlue);
        LineSeries series;
        if (area)
        {
            // The area fills from the line down to zero (ConstantY2) in the series colour at alpha
            // 80 of 255. The transparent Color2 hides the line along that baseline.
            series = new AreaSeries
            {
                Fill = OxyColor.FromAColor(80, color),
                ConstantY2 = 0,
                Color2 = OxyColors.Transparent,
            };
        }
        else
        {
            series = new LineSeries();
        }

        series.Title = s.Name;
        series.Color = color;
        // The line width defaults to 1.5. Markers scale with it by 1.8 but never go below 2, so
        // width 1 gives size 2 and width 1.5 gives 2.7.
        series.StrokeThickness = s.LineWidth.GetValueOrDefault(1.5);
        series.LineStyle = s.Dashed ? LineStyle.Dash : LineStyle.Solid;
        series.XAxisKey = CategoryAxisKey;
        series.YAxisKey = IsOnSecondaryAxis(chart, s) ? SecondaryValueAxisKey : ValueAxisKey;

        if (s.Markers)
        {
            series.MarkerType = MarkerType.Circle;
            series.MarkerSize = Math.Max(2, series.StrokeThickness * 1.8);
            series.MarkerFill = color;
        }

        if (chart.DataLabelsVisible)
        {
            // A line label formats argument 1, the y value, whereas bar labels use argument 0.
            series.LabelFormatString = BuildFormatString(1, chart.DataLabelsFormat);
        }

        // X is the category index. Missing or null values become DataPoint.Undefined, which
        // OxyPlot leaves as a gap in the line.
        for (int i = 0; i < chart.Categories.Count; i++)
        {
            series.Points.Add(i < s.Values.Count && s.Values[i] is decimal v
                ? new DataPoint(i, (double)v)
                : DataPoint.Undefined);
        }

        return series;
    }

    private static void AddPie(PlotModel model, ResolvedChart chart, OxyColor textColor)
    {
        // Only the first series feeds the pie, and a chart without series yields an empty pie.
        ResolvedChartSeries? source = chart.Series.Count > 0 ? chart.Series[0] : null;
        // The inner radius is clamped to 0–0.95 and used as the inner diameter fraction, so 0
        // gives a full pie and 0.5 a donut. Slices start at the top (-90°). Outside labels show
        // the category only when there is no legend. Inside labels show the value, or the
        // percentage rounded to a whole number when percent is requested.
        PieSeries pie = new()
        {
            InnerDiameter = Math.Clamp(chart.InnerRadius, 0, 0.95),
            StrokeThickness = 1,
            Stroke = OxyColors.White,
            AngleSpan = 360,
            StartAngle = -90,
            TickHorizontalLength = 4,
            TickRadialLength = 4,
            InsideLabelColor = OxyColors.White,
            TextColor = textColor,
            FontSize = model.DefaultFontSize,
            OutsideLabelFormat = chart.LegendVisible ? null : "{1}",
            InsideLabelFormat = chart.DataLabelsVisible
                ? (chart.DataLabelsShowPercent ? "{2:0} %" : BuildFormatString(0, chart.DataLabelsFormat))
                : null,
            AreInsideLabelsAngled = false,
        };

        if (source is not null)
        {
            for (int i = 0; i < chart.Categories.Count; i++)
            {
                // Zero, negative and null values are skipped. Palette colours are still picked by
                // category index and cycle, so with three colours the fourth category takes the
                // first.
                if (i < source.Values.Count && source.Values[i] is decimal value && value > 0)
                {
                    string? paletteColor = chart.Palette.Count > 0 ? chart.Palette[i % chart.Palette.Count] : null;
                    pie.Slices.Add(new PieSlice(chart.Categories[i], (double)value)
                    {
                        Fill = ParseColor(paletteColor, OxyColors.SteelBlue),
                    });
                }
            }
        }

        model.Series.Add(pie);
        if (chart.LegendVisible)
        {
            AddPieLegendEntries(model, pie);
        }
    }

    // A pie series has no legend entries of its own: hidden axes carry one
    // empty bar series per slice so that the legend lists the slices.
    private static void AddPieLegendEntries(PlotModel model, PieSeries pie)
    {
        // Pie layout adds no other axes, so these hidden axes with the standard keys are the ones
        // the empty bar series resolve to.
        model.Axes.Add(new CategoryAxis
        {
            Key = CategoryAxisKey,
            Position = AxisPosition.Left,
            IsAxisVisible = false,
        });
        model.Axes.Add(new LinearAxis
        {
            Key = ValueAxisKey,
            Position = AxisPosition.Bottom,
            IsAxisVisible = false,
        });

        foreach (PieSlice slice in pie.Slices)
        {
            // Each entry copies the slice's label and fill, so the legend swatches match the
            // slices.
            model.Series.Add(new BarSeries
            {
                Title = slice.Label,
                FillColor = slice.Fill,
                StrokeThickness = 0,
                XAxisKey = ValueAxisKey,
                YAxisKey = CategoryAxisKey,
            });
        }
    }

    /// <summary>
    /// The tripled braces yield literal braces around the interpolated parts: index 1 with "N2"
    /// gives "{1:N2}", and with no format gives "{1}".
    /// </summary>
    private static string BuildFormatString(int argumentIndex, string? format)
    {
        return string.IsNullOrWhiteSpace(format)
            ? $"{{{argumentIndex}}}"
            : $"{{{argumentIndex}:{format}}}";
    }

    private static OxyColor ParseColor(string? color, OxyColor fallback)
    {
        return ChartColors.TryParse(color, out OxyColor parsed) ? parsed : fallback;
    }

    // ---- SVG post-processing ---------------------------------------------

    internal static string NormalizeSvg(string svg, double width, double height)
    {
        // Anything before the root element, such as an XML declaration, is cut off. A start of 0
        // needs nothing, and -1 (no root found) leaves the text unchanged.
        int start = svg.IndexOf("<svg", StringComparison.Ordinal);
        if (start > 0)
        {
            svg = svg.Substring(start);
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        // Only the first svg tag is touched. If its text lacks viewBox, one is inserted right
        // after "<svg" (index 4) from the clamped size, e.g. 200 by 150.5 gives viewBox="0 0 200
        // 150.5".
        svg = SvgRootRegex.Replace(svg, m => m.Value.Contains("viewBox", StringComparison.Ordinal)
            ? m.Value
            : m.Value.Insert(4, $" viewBox=\"0 0 {width.ToString("0.###", inv)} {height.ToString("0.###", inv)}\""), 1);
        // A declared stroke colour followed by stroke-width:0 collapses to stroke:none, e.g.
        // "stroke:#000;stroke-width:0". The lookahead leaves widths such as 0.5 or 05 untouched.
        svg = ZeroStrokeRegex.Replace(svg, "stroke:none");
        return TextTagRegex.Replace(svg, m => NormalizeTextTag(m.Value));
    }

    // Replaces dominant-baseline, which not every SVG consumer honours, with
    // an equivalent vertical shift relative to the font size.
    private static string NormalizeTextTag(string tag)
    {
        // Only the first dominant-baseline attribute is removed. Values other than the four listed
        // drop the attribute and add no shift.
        Match baseline = BaselineAttrRegex.Match(tag);
        if (!baseline.Success)
        {
            return tag;
        }

        tag = BaselineAttrRegex.Replace(tag, string.Empty, 1);
        double factor = baseline.Groups["v"].Value switch
        {
            "hanging" or "text-before-edge" => 0.8,
            "middle" or "central" => 0.35,
            _ => 0,
        };
        if (factor == 0)
        {
            return tag;
        }

        Match fontSizeMatch = FontSizeAttrRegex.Match(tag);
        // The font size falls back to 12 when the tag has no plain numeric font-size. A middle
        // baseline at size 10 shifts by 3.5, and a hanging one at size 9 by 7.2.
        double fontSize = fontSizeMatch.Success
            && double.TryParse(fontSizeMatch.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : 12;
        string shift = "translate(0," + (fontSize * factor).ToString("0.###", CultureInfo.InvariantCulture) + ")";

        // Without a transform, one is inserted after "<text" (index 5). An existing transform gets
        // the translation appended, so it moves the text along its own, possibly rotated,
        // vertical.
        if (!TransformAttrRegex.IsMatch(tag))
        {
            return tag.Insert(5, " transform=\"" + shift + "\"");
        }

        return TransformAttrRegex.Replace(tag, m => $"transform=\"{m.Groups["v"].Value} {shift}\"", 1);
    }

    /// <summary>
    /// These patterns expect double-quoted values. The font-size pattern accepts only digits and
    /// dots, so a value with a unit such as "12px" does not match and falls back to 12.
    /// </summary>
    private static readonly Regex TextTagRegex = new("<text\\b[^>]*>", RegexOptions.Compiled);
    private static readonly Regex BaselineAttrRegex = new("\\s+dominant-baseline=\"(?<v>[^\"]*)\"", RegexOptions.Compiled);
    private static readonly Regex FontSizeAttrRegex = new("\\bfont-size=\"(?<v>[0-9.]+)\"", RegexOptions.Compiled);
    private static readonly Regex TransformAttrRegex = new("\\btransform=\"(?<v>[^\"]*)\"", RegexOptions.Compiled);
    private static readonly Regex SvgRootRegex = new("<svg\\b[^>]*>", RegexOptions.Compiled);
    private static readonly Regex ZeroStrokeRegex = new("stroke:[^;\"]+;stroke-width:0(?![.\\d])", RegexOptions.Compiled);
}

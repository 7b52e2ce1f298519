using OxyPlot;

namespace NetReporter.Rendering.Charts;

/// <summary>
/// OxyPlot SVG context that measures its own text. The SVG context cannot measure text, so an
/// off-screen PDF context of OxyPlot.Core measures it with the metrics of the standard PDF fonts
/// (Helvetica for Arial and unknown families).
/// </summary>
internal sealed class MeasuringSvgRenderContext : SvgRenderContext
{
    public MeasuringSvgRenderContext(Stream stream, double width, double height)
        : base(stream, width, height, true, new PdfRenderContext(width, height, OxyColors.Undefined), OxyColors.Undefined)
    {
    }
}

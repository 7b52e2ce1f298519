using OxyPlot;

namespace NetReporter.Rendering.Charts;

/// <summary>
/// OxyPlot SVG context that measures its own text. The SVG context cannot measure text, so an
/// off-screen PDF context of OxyPlot.Core measures it with the metrics of the standard PDF fonts
/// (Helvetica for Arial and unknown families). That context gives its sizes in points of 96
/// per inch, three quarters of the SVG's units, so they are scaled back.
/// </summary>
internal sealed class MeasuringSvgRenderContext : SvgRenderContext
{
    public MeasuringSvgRenderContext(Stream stream, double width, double height)
        : base(stream, width, height, true, new PdfRenderContext(width, height, OxyColors.Undefined), OxyColors.Undefined)
    {
    }

    public override OxySize MeasureText(string text, string? fontFamily = null, double fontSize = 10, double fontWeight = 500)
    {
        var size = base.MeasureText(text, fontFamily, fontSize, fontWeight);
        return new OxySize(size.Width * 96 / 72, size.Height * 96 / 72);
    }
}

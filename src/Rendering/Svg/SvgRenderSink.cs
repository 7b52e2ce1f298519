/*
 * Renders a report as one SVG document sized 210 mm by 297 mm. Of the render-sink calls, only
 * SetSection changes state: it stores the latest section name in _currentSection, which
 * BuildDocument later prints. The layout and content calls (stacks, rows, tables, text, images,
 * charts and the rest) discard their arguments. So the string from BuildDocument holds just a
 * white background, a heading, the escaped title and the last section name, whatever was sent
 * before it. BuildDocument reads the section without clearing it, so it can be called at any point
 * and any number of times.
 */
using System.Globalization;
using System.Text;
using NetReporter.Runtime;
using NetReporter.Runtime.Abstractions;
using NetReporter.Styles;
using NetReporter.Template.Ast;

namespace NetReporter.Rendering.Svg;

internal sealed class SvgRenderSink : RenderSinkBase, IRenderSink
{
    /// <summary>
    /// Holds the name from the most recent SetSection call, or null when that name was null, empty
    /// or whitespace; nothing resets it, so it carries across BuildDocument calls.
    /// </summary>
    private string? _currentSection;

    public void SetSection(string sectionName)
    {
        // Blank names become null so that BuildDocument needs one IsNullOrWhiteSpace check; for
        // example SetSection("  ") makes the document show "none".
        _currentSection = string.IsNullOrWhiteSpace(sectionName) ? null : sectionName;
    }

    public string BuildDocument(string title, MarginsMmNode? margins)
    {
        // These sizes are fixed; the margins argument is discarded below, so neither the page size
        // nor the text positions depend on it.
        var widthMm = 210m;
        var heightMm = 297m;
        var viewBoxWidth = 793.700787390m;
        var viewBoxHeight = 1122.519685023m;
        // Baseline y of the next text line in viewBox units; it starts at 24 and grows by 28 and
        // then 22, giving baselines 24, 52 and 74.
        var yCursor = 24m;
        _ = margins;
        // A blank title falls back to fixed text with no XML-special characters, so it is not
        // escaped; any other title is escaped once and reused in both the title element and the
        // visible text line.
        var safeTitle = string.IsNullOrWhiteSpace(title) ? "SVG Placeholder" : EscapeXml(title);
        var safeSection = string.IsNullOrWhiteSpace(_currentSection) ? "none" : EscapeXml(_currentSection);

        var sb = new StringBuilder();
        // Parts are appended with no line breaks, so the result is a single line, and the XML
        // declaration must stay first for the output to be well-formed XML.
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\"");
        sb.Append($" width=\"{widthMm.ToString(CultureInfo.InvariantCulture)}mm\"");
        sb.Append($" height=\"{heightMm.ToString(CultureInfo.InvariantCulture)}mm\"");
        // The "0.###" format keeps at most three decimals and drops trailing zeros, so
        // 793.700787390 is written as 793.701 and 1122.519685023 as 1122.52.
        sb.Append($" viewBox=\"0 0 {viewBoxWidth.ToString("0.###", CultureInfo.InvariantCulture)} {viewBoxHeight.ToString("0.###", CultureInfo.InvariantCulture)}\">");
        sb.Append($"<title>{safeTitle}</title>");
        // Percent sizes make the white rectangle cover the whole viewBox; it is appended before
        // the text, so the text is drawn on top of it.
        sb.Append("<rect x=\"0\" y=\"0\" width=\"100%\" height=\"100%\" fill=\"white\" />");
        sb.Append($"<text x=\"24\" y=\"{yCursor}\" font-family=\"Segoe UI, Arial\" font-size=\"16\" fill=\"#111\">SVG sink placeholder</text>");
        yCursor += 28;
        sb.Append($"<text x=\"24\" y=\"{yCursor}\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#444\">Title: {safeTitle}</text>");
        yCursor += 22;
        sb.Append($"<text x=\"24\" y=\"{yCursor}\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#444\">Last section: {safeSection}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Like the other layout and content calls below, this only discards its arguments; no nesting
    /// depth is tracked, so Begin and End calls are not checked for balance and leave nothing in
    /// the output.
    /// </summary>
    public void BeginStack(ResolvedStyle style, decimal? gapMm, string? elementId = null)
    {
        _ = style;
        _ = gapMm;
        _ = elementId;
    }

    public void EndStack()
    {
    }

    public void BeginRow(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns, string? elementId = null)
    {
        _ = style;
        _ = gapMm;
        _ = columns;
        _ = elementId;
    }

    public void EndRow()
    {
    }

    public void BeginBox(ResolvedStyle style, string? elementId = null)
    {
        _ = style;
        _ = elementId;
    }

    public void EndBox()
    {
    }

    public void BeginAbsolute(ResolvedStyle style, decimal xMm, decimal yMm, decimal? widthMm, decimal? heightMm, int? zIndex, decimal? opacity, string? elementId = null)
    {
        _ = style;
        _ = xMm;
        _ = yMm;
        _ = widthMm;
        _ = heightMm;
        _ = zIndex;
        _ = opacity;
        _ = elementId;
    }

    public void EndAbsolute()
    {
    }

    public void Spacer(ResolvedStyle style, decimal? heightMm, decimal? widthMm, string? elementId = null)
    {
        _ = style;
        _ = heightMm;
        _ = widthMm;
        _ = elementId;
    }

    /// <summary>
    /// A page break does not start a new page; BuildDocument emits one svg element whatever is sent
    /// here.
    /// </summary>
    public void PageBreak(string? elementId = null)
    {
        _ = elementId;
    }

    public void PageNumbers(ResolvedStyle style, PageNumbersNode node, string? elementId = null)
    {
        _ = style;
        _ = node;
        _ = elementId;
    }

    public void Line(ResolvedStyle style, LineNode node, string? elementId = null)
    {
        _ = style;
        _ = node;
        _ = elementId;
    }

    /// <summary>
    /// Text sent here never reaches the document; only the title and the stored section appear in
    /// BuildDocument's output.
    /// </summary>
    public void Text(ResolvedStyle style, string text, int? maxLines, string? elementId = null)
    {
        _ = style;
        _ = text;
        _ = maxLines;
        _ = elementId;
    }

    public void HttpLink(ResolvedStyle style, string text, string url, string? elementId = null)
    {
        _ = style;
        _ = text;
        _ = url;
        _ = elementId;
    }

    public void Image(ResolvedStyle style, string src, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        _ = style;
        _ = src;
        _ = widthMm;
        _ = heightMm;
        _ = elementId;
    }

    public void Barcode(ResolvedStyle style, string value, string? format, bool? showValue, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        _ = style;
        _ = value;
        _ = format;
        _ = showValue;
        _ = widthMm;
        _ = heightMm;
        _ = elementId;
    }

    public void Code2D(ResolvedStyle style, string value, string? format, decimal? sizeMm, string? elementId = null)
    {
        _ = style;
        _ = value;
        _ = format;
        _ = sizeMm;
        _ = elementId;
    }

    public void Checkbox(ResolvedStyle style, bool isChecked, string variant, decimal? sizeMm, string? elementId = null)
    {
        _ = style;
        _ = isChecked;
        _ = variant;
        _ = sizeMm;
        _ = elementId;
    }

    public void Chart(ResolvedStyle style, ResolvedChart chart, decimal? widthMm, decimal? heightMm, string? elementId = null)
    {
        _ = style;
        _ = chart;
        _ = widthMm;
        _ = heightMm;
        _ = elementId;
    }

    public void Paragraph(ResolvedStyle style, IReadOnlyList<ResolvedParagraphSpan> spans, decimal? firstLineIndentationMm, int? maxLines, string? elementId = null)
    {
        _ = style;
        _ = spans;
        _ = firstLineIndentationMm;
        _ = maxLines;
        _ = elementId;
    }

    /// <summary>
    /// Table calls keep no row or column state, so the colIndex and colSpan values passed to the
    /// cell calls that follow are not checked against the columns given here.
    /// </summary>
    public void BeginTable(ResolvedStyle tableStyle, IReadOnlyList<TableColumnNode> columns, ResolvedStyle headerStyle, ResolvedStyle cellStyle, bool repeatHeaderEveryPage, string? elementId = null)
    {
        _ = tableStyle;
        _ = columns;
        _ = headerStyle;
        _ = cellStyle;
        _ = repeatHeaderEveryPage;
        _ = elementId;
    }

    public void TableHeaderCell(int colIndex, ResolvedStyle style, string text)
    {
        _ = colIndex;
        _ = style;
        _ = text;
    }

    public void BeginTableRow()
    {
    }

    public void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan = 1)
    {
        _ = colIndex;
        _ = style;
        _ = text;
        _ = colSpan;
    }

    public void EndTableRow()
    {
    }

    public void EndTable()
    {
    }

    /// <summary>
    /// All five XML-special characters are replaced, so the result is valid both as element content
    /// and inside quoted attribute values.
    /// </summary>
    private static string EscapeXml(string value)
    {
        // The ampersand must be replaced first; otherwise the entities produced by the later
        // replacements would have their own "&" escaped again, so "<" would end up as "&amp;lt;".
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&apos;", StringComparison.Ordinal);
    }
}

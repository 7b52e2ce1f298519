/*
 * Receives a report's render output as a flat stream of calls. Container elements (stack, row,
 * box, absolute) open with a Begin call and close with the matching End call, so the calls must
 * nest, and leaf elements are emitted between them. A table runs BeginTable, then header cells,
 * then BeginTableRow, cells and EndTableRow for each row, then EndTable. The members with bodies
 * are built only from the required ones, so an implementation that supplies just the required
 * members still renders payment QR codes, symbols, sized images and row-spanning cells in a
 * reduced form.
 */
using NetReporter.Runtime;
using NetReporter.Runtime.Session;
using NetReporter.Styles;
using NetReporter.Template.Ast;

namespace NetReporter.Runtime.Abstractions;

public interface IRenderSink
{
    void BeginStack(ResolvedStyle style, decimal? gapMm, string? elementId = null);
    void EndStack();

    void BeginRow(ResolvedStyle style, decimal? gapMm, IReadOnlyList<decimal> columns, string? elementId = null);
    void EndRow();

    void BeginBox(ResolvedStyle style, string? elementId = null);
    void EndBox();

    /// <summary>
    /// Position and size are in millimetres; the optional arguments are nullable so an
    /// implementation can tell an unset value from zero.
    /// </summary>
    void BeginAbsolute(ResolvedStyle style, decimal xMm, decimal yMm, decimal? widthMm, decimal? heightMm, int? zIndex, decimal? opacity, string? elementId = null);
    void EndAbsolute();

    void Spacer(ResolvedStyle style, decimal? heightMm, decimal? widthMm, string? elementId = null);
    void PageBreak(string? elementId = null);
    void PageNumbers(ResolvedStyle style, PageNumbersNode node, string? elementId = null);
    void Line(ResolvedStyle style, LineNode node, string? elementId = null);
    void Text(ResolvedStyle style, string text, int? maxLines = null, string? elementId = null);
    void HttpLink(ResolvedStyle style, string text, string url, string? elementId = null);
    void Image(ResolvedStyle style, string src, decimal? widthMm, decimal? heightMm, string? elementId = null);
    void Barcode(ResolvedStyle style, string value, string? format, bool? showValue, decimal? widthMm, decimal? heightMm, string? elementId = null);
    void Code2D(ResolvedStyle style, string value, string? format, decimal? sizeMm, string? elementId = null);
    void Checkbox(ResolvedStyle style, bool isChecked, string variant, decimal? sizeMm, string? elementId = null);
    void Chart(ResolvedStyle style, ResolvedChart chart, decimal? widthMm, decimal? heightMm, string? elementId = null);
    void Paragraph(ResolvedStyle style, IReadOnlyList<ResolvedParagraphSpan> spans, decimal? firstLineIndentationMm, int? maxLines, string? elementId = null);

    /// <summary>
    /// Header and cell styles come with the table and serve as the base for the per-cell styles
    /// passed to TableHeaderCell and TableCell.
    /// </summary>
    void BeginTable(ResolvedStyle tableStyle, IReadOnlyList<TableColumnNode> columns, ResolvedStyle headerStyle, ResolvedStyle cellStyle, bool repeatHeaderEveryPage, string? elementId = null);
    void TableHeaderCell(int colIndex, ResolvedStyle style, string text);
    void BeginTableRow();
    /// <summary>
    /// colSpan defaults to 1, so a plain cell covers exactly its own column at colIndex.
    /// </summary>
    void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan = 1);
    void EndTableRow();
    void EndTable();
    // Sekce, která se má na stránce držet pohromadě: posune se celá, když se nevejde.
    // Výchozí no-op drží zpětnou kompatibilitu.
    void BeginKeepTogether() { }
    void EndKeepTogether() { }

    // Výrazem řízená sekce (visibleWhen); výchozí implementace nedělá nic.
    void BeginConditional(string condition, bool visible) { }
    void EndConditional() { }

    // Obrázek s rozměry; výchozí implementace předá zdroj a rozměry.
    void Image(ResolvedStyle style, ResolvedImage image, string? elementId = null)
        => Image(style, image.Src, image.WidthMm, image.HeightMm, elementId);

    // Platební QR: kód s volitelným popiskem pod ním; bez payloadu se nevykreslí nic.
    void PaymentQr(ResolvedStyle style, ResolvedPaymentQr qr, string? elementId = null)
    {
        // A missing payload emits nothing at all, not even an empty stack, so a caption without a
        // payload is dropped too.
        if (qr.Payload is null)
        {
            return;
        }

        // The elementId goes on the wrapping stack only, so the code and the caption inside carry
        // no id of their own.
        BeginStack(style, null, elementId);
        // The code gets a fresh default style and the fixed format "QrCode" instead of the outer
        // style, so the outer style applies only to the stack.
        Code2D(new ResolvedStyle(), qr.Payload, "QrCode", qr.SizeMm);
        if (!string.IsNullOrWhiteSpace(qr.Caption))
        {
            // A blank or whitespace-only caption is skipped; a real caption is centred under the
            // code.
            Text(new ResolvedStyle { Align = "Center" }, qr.Caption, null);
        }

        EndStack();
    }

    // Symbol: bez SVG jen mezera, jinak obrázek jako data URI.
    void Symbol(ResolvedStyle style, ResolvedSymbol symbol, string? elementId = null)
    {
        if (string.IsNullOrWhiteSpace(symbol.Svg))
        {
            // Spacer takes height before width, which is why the symbol's height is passed first
            // here.
            Spacer(style, symbol.HeightMm, symbol.WidthMm, elementId);
            return;
        }

        // The SVG text is encoded as UTF-8 and then base64 into a data URI, and passed to the
        // string-source Image overload.
        Image(style, "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(symbol.Svg)), symbol.WidthMm, symbol.HeightMm, elementId);
    }

    // Skupinové záhlaví přes více sloupců; výchozí implementace nedělá nic.
    void TableHeaderGroup(int colIndex, int colSpan, ResolvedStyle style, string text) { }

    // Buňka s rowSpan; výchozí implementace rowSpan ignoruje.
    void TableCell(int colIndex, ResolvedStyle style, string text, int colSpan, int rowSpan) => TableCell(colIndex, style, text, colSpan);
}

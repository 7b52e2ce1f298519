/*
 * Unit tests for RenderSinkBase's static helpers: Roman numerals, alignment keywords, binding
 * detection, and the SVG builders for QR codes, barcodes, 2D codes, checkboxes and charts. Decode
 * turns a code's SVG rectangles back into pixels and reads them with ZXing, so these tests check
 * what is drawn as well as the markup. Extent measures how far the drawn modules reach, which is
 * compared with the viewBox to check quiet zones.
 */
using System.Globalization;
using System.Xml.Linq;
using NetReporter.Rendering;
using NetReporter.Runtime;
using NetReporter.Styles;
using Xunit;
using ZXing;
using ZXing.Common;

namespace NetReporter.Tests;

public class SinkBaseTests
{
    /// <summary>
    /// The generated rect and text elements are in the SVG namespace, so lookups must use it.
    /// </summary>
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// 72 / 25.4 = 2.83465 pt per mm, passed to the barcode builder as its conversion.
    /// </summary>
    private static float MmToPt(decimal mm) => (float)(mm * 2.83465m);

    [Fact]
    public void ToRomanNumber_WritesSubtractiveFormsAndKeepsZeroInDigits()
    {
        // 1994 is M + CM + XC + IV.
        Assert.Equal("MCMXCIV", RenderSinkBase.ToRomanNumber(1994, upperCase: true));
        Assert.Equal("xliv", RenderSinkBase.ToRomanNumber(44, upperCase: false));
        // Zero has no Roman numeral, so it is written in digits.
        Assert.Equal("0", RenderSinkBase.ToRomanNumber(0, upperCase: true));
    }

    [Fact]
    public void AlignmentHelpers_MapTemplateKeywords()
    {
        Assert.Equal("right", RenderSinkBase.NormalizeHorizontalAlignValue("End"));
        Assert.Equal("center", RenderSinkBase.NormalizeHorizontalAlignValue(" Center "));
        // Justify gives "left" as the horizontal value; IsJustify detects it separately, ignoring
        // case.
        Assert.Equal("left", RenderSinkBase.NormalizeHorizontalAlignValue("Justify"));
        Assert.True(RenderSinkBase.IsJustify("JUSTIFY"));
        Assert.Equal("center", RenderSinkBase.NormalizeVerticalAlignValue("middle"));
        Assert.Equal("bottom", RenderSinkBase.NormalizeVerticalAlignValue("End"));
        Assert.Equal("top", RenderSinkBase.NormalizeVerticalAlignValue(null));
        // CSS vertical-align uses "middle" where the other helper uses "center".
        Assert.Equal("middle", RenderSinkBase.NormalizeCssVerticalAlignValue("Center"));
        Assert.Equal("bottom", RenderSinkBase.NormalizeCssVerticalAlignValue("Bottom"));
    }

    [Fact]
    public void IsBindingExpression_NeedsAnOpenedAndClosedBinding()
    {
        Assert.True(RenderSinkBase.IsBindingExpression("Celkem {{ invoice.total }} Kč"));
        // A closing "}}" before the opening "{{" does not count as a binding.
        Assert.False(RenderSinkBase.IsBindingExpression("}} before {{"));
        Assert.False(RenderSinkBase.IsBindingExpression(null));
    }

    [Fact]
    public void RenderQrCodeSvg_EpcPayloadWithAccentsDecodesBack()
    {
        // The accented name checks that non-ASCII text survives encoding; EPC character set 1 is
        // UTF-8.
        const string payload = "BCD\n002\n1\nSCT\n\nJosef Nováček\nCZ5855000000001265098001\nEUR12.30";

        var svg = RenderSinkBase.RenderQrCodeSvg(payload, epc: true);

        var result = Decode(svg!);
        Assert.Equal(BarcodeFormat.QR_CODE, result.BarcodeFormat);
        Assert.Equal(payload, result.Text);
    }

    [Fact]
    public void RenderBarcodeSvg_EncodesEan13AndRejectsAWrongCheckDigit()
    {
        // 160 x 60 is the box size in points.
        var svg = RenderSinkBase.RenderBarcodeSvg("5901234123457", "EAN-13", false, null, null, 160f, 60f, MmToPt);

        var result = Decode(svg!);
        Assert.Equal(BarcodeFormat.EAN_13, result.BarcodeFormat);
        Assert.Equal("5901234123457", result.Text);
        // The valid check digit is 7, so ending in 8 gives null; a value of only whitespace also
        // gives null.
        Assert.Null(RenderSinkBase.RenderBarcodeSvg("5901234123458", "EAN-13", null, null, null, 160f, 60f, MmToPt));
        Assert.Null(RenderSinkBase.RenderBarcodeSvg(" ", null, null, null, null, 160f, 60f, MmToPt));
    }

    [Fact]
    public void Codes_FillTheirBoxLessTheQuietZones()
    {
        // 60 and 15 give a viewBox with a ratio of 4:1, as asserted below.
        var barcode = XDocument.Parse(RenderSinkBase.RenderBarcodeSvg("ABC-12345", "Code128", null, 60m, 15m, 160f, 60f, MmToPt)!).Root!;
        var qr = XDocument.Parse(RenderSinkBase.RenderCode2DSvg("https://example.org/invoice/2026001", null)!).Root!;

        var box = barcode.Attribute("viewBox")!.Value.Split(' ').Select(double.Parse).ToArray();
        Assert.Equal(4, box[2] / box[3], 0.1);
        // The bars span more than 80% of the width; the rest is quiet zone.
        Assert.True(Extent(barcode, "x", "width") > 0.8 * box[2]);
        // The QR viewBox is the module extent plus 8 units of quiet zone in total.
        Assert.Equal(qr.Attribute("viewBox")!.Value.Split(' ')[2], (Extent(qr, "x", "width") + 8).ToString());
        Assert.Equal("ABC-12345", Decode(barcode.ToString()).Text);
    }

    /// <summary>The span, in SVG units, from the first to the last edge the rectangles reach.</summary>
    private static int Extent(XElement svg, string position, string size)
    {
        // Each rect gives a start and an end on one axis. For example, rects at x=4 width 2 and
        // x=10 width 3 give 13 − 4 = 9.
        var rects = svg.Elements(Svg + "rect").Select(r => (Start: int.Parse(r.Attribute(position)!.Value), End: int.Parse(r.Attribute(position)!.Value) + int.Parse(r.Attribute(size)!.Value))).ToList();
        return rects.Max(r => r.End) - rects.Min(r => r.Start);
    }

    [Fact]
    public void RenderCode2DSvg_DataMatrixIsSquareAndDecodes()
    {
        var svg = RenderSinkBase.RenderCode2DSvg("Hello DataMatrix", "DataMatrix");

        var viewBox = XDocument.Parse(svg!).Root!.Attribute("viewBox")!.Value.Split(' ');
        Assert.Equal(viewBox[2], viewBox[3]);
        Assert.Equal(BarcodeFormat.DATA_MATRIX, Decode(svg!).BarcodeFormat);
        // An unknown 2D format falls back to QR, and a missing 1D format falls back to Code 128.
        Assert.Equal(BarcodeFormat.QR_CODE, RenderSinkBase.MapBarcodeFormat("unknown", is2D: true));
        Assert.Equal(BarcodeFormat.CODE_128, RenderSinkBase.MapBarcodeFormat(null, is2D: false));
    }

    [Fact]
    public void RenderCheckboxSvg_DrawsFrameOnlyWhenBorderedAndMarkOnlyWhenChecked()
    {
        var plainUnchecked = XDocument.Parse(RenderSinkBase.RenderCheckboxSvg(false, false, null, 12f)).Root!;
        var borderedChecked = XDocument.Parse(RenderSinkBase.RenderCheckboxSvg(true, true, "#cc0000", 12f)).Root!;

        // Unbordered and unchecked draws no child elements; bordered and checked draws a frame,
        // then a mark, both in the given colour.
        Assert.Empty(plainUnchecked.Elements());
        Assert.Equal(["rect", "path"], borderedChecked.Elements().Select(e => e.Name.LocalName));
        Assert.All(borderedChecked.Elements(), e => Assert.Equal("#cc0000", e.Attribute("stroke")!.Value));
    }

    [Fact]
    public void RenderChartSvg_DrawsTitleCategoriesAndBarsInAViewBox()
    {
        var chart = new ResolvedChart
        {
            Title = "Tržby",
            Categories = ["Q1", "Q2", "Q3"],
            Series = [new ResolvedChartSeries("2025", "#1F77B4", [10m, 20m, 15m])],
        };

        var svg = XDocument.Parse(RenderSinkBase.RenderChartSvg(chart, new ResolvedStyle(), 453.5, 198.4)).Root!;

        // The viewBox takes the given width and height as written.
        Assert.Equal("0 0 453.5 198.4", svg.Attribute("viewBox")!.Value);
        var texts = svg.Descendants(Svg + "text").Select(t => t.Value).ToList();
        Assert.Contains("Tržby", texts);
        Assert.Contains("Q3", texts);
        Assert.Contains(svg.Descendants(), e => e.Name.LocalName is "polygon" or "rect");
    }

    /// <summary>Rasterises the rectangles of a ZXing SVG (4 px per unit, white border) and decodes them.</summary>
    private static Result Decode(string svg)
    {
        // 4 px per unit, and a 40 px white border gives the decoder a quiet zone around the code.
        const int scale = 4, border = 40;
        var root = XDocument.Parse(svg).Root!;
        // viewBox values are parsed as ints, so the code SVGs must use whole units.
        var box = root.Attribute("viewBox")!.Value.Split(' ').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        // For example, a 29-unit box gives 29 × 4 + 2 × 40 = 196 px.
        int width = box[2] * scale + 2 * border, height = box[3] * scale + 2 * border;
        var pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
        foreach (var rect in root.Elements(Svg + "rect"))
        {
            int Read(string name) => int.Parse(rect.Attribute(name)!.Value, CultureInfo.InvariantCulture) * scale;
            for (var y = Read("y"); y < Read("y") + Read("height"); y++)
            {
                // Fills one black pixel row of the rect, offset by the border on both axes.
                Array.Fill(pixels, (byte)0, (y + border) * width + Read("x") + border, Read("width"));
            }
        }

        // Gray8 is one byte per pixel, with 255 as white and 0 as black.
        var bitmap = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8)));
        // A null result from the reader becomes an exception with a clear message.
        return new MultiFormatReader().decode(bitmap)
            ?? throw new InvalidOperationException("The SVG does not decode.");
    }
}

using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using NetReporter.Rendering.Charts;
using NetReporter.Runtime;
using NetReporter.Styles;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace NetReporter.Rendering;

/// <summary>
/// Shared helpers of the render sinks: alignment keywords, binding detection, and the SVG of
/// codes, checkboxes and charts.
/// </summary>
public abstract class RenderSinkBase
{
    private const string DataUriPrefix = "data:image/svg+xml;base64,";

    private static readonly (int Value, string Numeral)[] RomanNumerals =
    [
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
        (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    ];

    /// <summary>
    /// Maps an alignment to "left", "center" or "right". "End" counts as right; anything else,
    /// including null, "Start" and "Auto", is left.
    /// </summary>
    internal static string NormalizeHorizontalAlignValue(string? align) =>
        align?.Trim().ToLowerInvariant() switch
        {
            "center" => "center",
            "right" or "end" => "right",
            _ => "left",
        };

    /// <summary>
    /// Maps a vertical alignment to "top", "center" or "bottom". "Middle" counts as center and
    /// "End" as bottom; anything else is top.
    /// </summary>
    internal static string NormalizeVerticalAlignValue(string? align) =>
        align?.Trim().ToLowerInvariant() switch
        {
            "center" or "middle" => "center",
            "bottom" or "end" => "bottom",
            _ => "top",
        };

    /// <summary>The CSS <c>vertical-align</c> keyword: "top", "middle" or "bottom".</summary>
    internal static string NormalizeCssVerticalAlignValue(string? align) =>
        NormalizeVerticalAlignValue(align) == "center" ? "middle" : NormalizeVerticalAlignValue(align);

    internal static bool IsJustify(string? align) =>
        string.Equals(align?.Trim(), "justify", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the text still holds an unevaluated <c>{{…}}</c> binding.</summary>
    internal static bool IsBindingExpression(string? text)
    {
        int start = text?.IndexOf("{{", StringComparison.Ordinal) ?? -1;
        return start >= 0 && text!.IndexOf("}}", start + 2, StringComparison.Ordinal) >= 0;
    }

    /// <summary>Wraps SVG markup in a base64 <c>data:</c> URI; null stays null.</summary>
    internal static string? SvgToBase64DataUri(string? svg) =>
        svg is null ? null : DataUriPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));

    internal static string GetFallbackImageSvg() => EmbeddedResourceHelper.GetFallbackImageSvg();

    /// <summary>Roman numeral of a positive number; zero and negative numbers stay in digits.</summary>
    internal static string ToRomanNumber(int number, bool upperCase)
    {
        if (number <= 0)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var sb = new StringBuilder();
        foreach (var (value, numeral) in RomanNumerals)
        {
            for (; number >= value; number -= value)
            {
                sb.Append(numeral);
            }
        }

        return upperCase ? sb.ToString() : sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// A 16-unit square checkbox scaled to <paramref name="size"/>: an optional frame and, when
    /// checked, a check mark, both in <paramref name="color"/> (black by default).
    /// </summary>
    internal static string RenderCheckboxSvg(bool isChecked, bool bordered, string? color, float size)
    {
        var stroke = SecurityElement.Escape(string.IsNullOrWhiteSpace(color) ? "#000000" : color.Trim());
        var px = size.ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{px}\" height=\"{px}\" viewBox=\"0 0 16 16\">");
        if (bordered)
        {
            sb.Append($"<rect x=\"0.75\" y=\"0.75\" width=\"14.5\" height=\"14.5\" rx=\"1.5\" fill=\"none\" stroke=\"{stroke}\" stroke-width=\"1.5\"/>");
        }

        if (isChecked)
        {
            sb.Append($"<path d=\"M3.5 8.5 L6.5 11.5 L12.5 4.5\" fill=\"none\" stroke=\"{stroke}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
        }

        return sb.Append("</svg>").ToString();
    }

    internal static string RenderChartSvg(ResolvedChart chart, ResolvedStyle style, double widthPt, double heightPt) =>
        OxyChartSvgRenderer.Render(chart, style, widthPt, heightPt);

    /// <summary>
    /// Payment QR code with error correction level M. EPC payloads are UTF-8 (their second line says
    /// so, so no ECI segment is added); SPAYD payloads are ASCII.
    /// </summary>
    internal static string? RenderQrCodeSvg(string payload, bool epc) =>
        WriteSvg(payload, BarcodeFormat.QR_CODE, new QrCodeEncodingOptions
        {
            ErrorCorrection = ErrorCorrectionLevel.M,
            CharacterSet = epc ? "UTF-8" : null,
            DisableECI = true,
        });

    /// <summary>
    /// A 1D barcode in the proportions of the box given in millimetres or the defaults; the value is
    /// printed under the bars unless <paramref name="showValue"/> is false. ZXing draws whole-unit
    /// bars, so the code keeps its own width and the drawing scales it to the box. Null when the value
    /// is blank or the format cannot encode it.
    /// </summary>
    internal static string? RenderBarcodeSvg(
        string value, string? format, bool? showValue, decimal? widthMm, decimal? heightMm,
        float defaultWidthPt, float defaultHeightPt, Func<decimal, float> mmToPt)
    {
        var barcodeFormat = MapBarcodeFormat(format, is2D: false);
        var options = new EncodingOptions { Height = 1, PureBarcode = showValue == false };
        // A first drawing with one-unit bars gives the code's width and the height the value text adds.
        if (WriteSvg(value, barcodeFormat, options) is not { } probe) return null;
        var viewBox = Regex.Match(probe, "viewBox=\"0 0 (\\d+) (\\d+)\"");
        var ratio = (heightMm is { } h ? mmToPt(h) : defaultHeightPt) / (widthMm is { } w ? mmToPt(w) : defaultWidthPt);
        options.Height = Math.Max(1, (int)Math.Round(int.Parse(viewBox.Groups[1].Value) * ratio) - int.Parse(viewBox.Groups[2].Value) + 1);
        return WriteSvg(value, barcodeFormat, options);
    }

    /// <summary>
    /// A square 2D code (QR code by default) at ZXing's own size, which the drawing scales to the box;
    /// null when the value is blank or cannot be encoded.
    /// </summary>
    internal static string? RenderCode2DSvg(string value, string? format)
    {
        var options = new EncodingOptions();
        // Data Matrix would otherwise pick a rectangular symbol for some values.
        options.Hints[EncodeHintType.DATA_MATRIX_SHAPE] = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE;
        return WriteSvg(value, MapBarcodeFormat(format, is2D: true), options);
    }

    /// <summary>
    /// Maps a format name to the barcode format, ignoring case and punctuation ("EAN-13", "Code128",
    /// "QRCode", "DataMatrix"). Unknown names give Code 128, or QR code for 2D codes.
    /// </summary>
    internal static BarcodeFormat MapBarcodeFormat(string? format, bool is2D)
    {
        var key = new string((format ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        foreach (var candidate in Enum.GetValues<BarcodeFormat>())
        {
            if (string.Equals(candidate.ToString().Replace("_", string.Empty), key, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return is2D ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128;
    }

    private static string? WriteSvg(string value, BarcodeFormat format, EncodingOptions options)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return new BarcodeWriterSvg { Format = format, Options = options }.Write(value).Content;
        }
        catch (Exception ex) when (ex is ArgumentException or WriterException)
        {
            // The value does not fit the format, e.g. a wrong EAN-13 check digit.
            return null;
        }
    }
}

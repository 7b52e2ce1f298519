/*
 * Turns a description of four page-border sides into an SVG string that QuestPDF draws as an extra
 * layer on a page. Parse maps a style name to a LineStyleKind, and DashPattern derives the dash
 * lengths. AddBorderLayer hooks BuildBorderSvg into a Layers element, so the SVG is built from the
 * layer's actual size. BuildBorderSvg draws one rectangle when all four sides are equal and
 * separate lines otherwise, and AppendStroke adds the stroke attributes to each shape. Numbers are
 * formatted with the invariant culture, so the decimal separator is always a dot.
 */
using System.Globalization;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Jeden okraj stránky: typ čáry, barva a tloušťka.
/// </summary>
internal readonly record struct BorderSide(float Width, string Color, LineStyleKind Kind);

/// <summary>
/// Popisný model čáry, který každý renderer převede na své vykreslení.
/// </summary>
internal static class LineStyles
{
    /// <summary>
    /// Case and surrounding whitespace are ignored, so " Dashed " gives Dashed; null, empty or
    /// unrecognised names fall back to Solid.
    /// </summary>
    public static LineStyleKind Parse(string? style) => style?.Trim().ToLowerInvariant() switch
    {
        "dashed" => LineStyleKind.Dashed,
        "dotted" => LineStyleKind.Dotted,
        "double" => LineStyleKind.Double,
        _ => LineStyleKind.Solid,
    };

    /// <summary>
    /// Vzor čárkování v bodech SVG; null u plné a dvojité čáry.
    /// </summary>
    public static float[]? DashPattern(LineStyleKind kind, float widthPt) => kind switch
    {
        LineStyleKind.Dashed => [Math.Max(3f * widthPt, 3f), Math.Max(2f * widthPt, 2f)],
        LineStyleKind.Dotted => [widthPt, Math.Max(widthPt, 1f)],
        _ => null,
    };

    /// <summary>
    /// Okraj je svrchní <c>Layers</c> vrstva s dynamickým Svg rozměřeným podle skutečné
    /// velikosti stránky. Vrací primární vrstvu pro obsah stránky.
    /// </summary>
    public static IContainer AddBorderLayer(IContainer container, BorderSide? top, BorderSide? right, BorderSide? bottom, BorderSide? left)
    {
        // The lambda below replaces this with the primary layer; callers must put page content
        // into the returned container, not into the one they passed in.
        IContainer primary = container;
        container.Layers(layers =>
        {
            primary = layers.PrimaryLayer();
            // The border layer is declared after the primary layer, so it sits above the content,
            // and the size callback makes the SVG match the layer's real dimensions.
            layers.Layer().Svg(size => BuildBorderSvg(size.Width, size.Height, top, right, bottom, left));
        });
        return primary;
    }

    /// <summary>
    /// Sestaví SVG rámečku. Čtyři shodné strany jdou jedním <c>&lt;rect&gt;</c>, dvojitá čára
    /// jako dva obdélníky o třetinové tloušťce; jinak se kreslí každá strana zvlášť.
    /// </summary>
    internal static string BuildBorderSvg(float width, float height, BorderSide? top, BorderSide? right, BorderSide? bottom, BorderSide? left)
    {
        // The width, height and viewBox use the same numbers, so one SVG unit equals one point.
        var svg = new StringBuilder();
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"")
            .Append(F(width)).Append("\" height=\"").Append(F(height))
            .Append("\" viewBox=\"0 0 ").Append(F(width)).Append(' ').Append(F(height)).Append("\">");

        // Record struct equality compares width, colour and kind; a null top or any side that
        // differs takes the per-side branch.
        if (top is { } t && t == right && t == bottom && t == left)
        {
            if (t.Kind == LineStyleKind.Double)
            {
                // Example: with width 3, third is 1, so the outer rectangle starts at (-1,-1) and
                // measures width+2 by height+2. The inner one starts at (1,1) and measures width-2
                // by height-2, and both are stroked 1 wide.
                var third = t.Width / 3f;

                AppendRect(svg, -third, -third, width + 2f * third, height + 2f * third,
                    t with { Width = third });

                // The inner rectangle is skipped when the area cannot fit it, which would
                // otherwise give a zero or negative size.
                if (width > 2f * third && height > 2f * third)
                {
                    AppendRect(svg, third, third, width - 2f * third, height - 2f * third,
                        t with { Width = third });
                }
            }
            else
            {
                AppendRect(svg, 0f, 0f, width, height, t);
            }
        }
        else
        {
            // The sides run clockwise from the top-left corner; AppendSide skips any side that is
            // null.
            AppendSide(svg, 0f, 0f, width, 0f, horizontal: true, top);
            AppendSide(svg, width, 0f, width, height, horizontal: false, right);
            AppendSide(svg, width, height, 0f, height, horizontal: true, bottom);
            AppendSide(svg, 0f, height, 0f, 0f, horizontal: false, left);
        }

        svg.Append("</svg>");
        return svg.ToString();
    }

    // Jeden okraj; dvojitá čára jako dvě rovnoběžné čáry o třetinové tloušťce.
    private static void AppendSide(StringBuilder svg, float x1, float y1, float x2, float y2, bool horizontal, BorderSide? side)
    {
        if (side is not { } s)
        {
            return;
        }

        if (s.Kind != LineStyleKind.Double)
        {
            AppendLine(svg, x1, y1, x2, y2, s);
            return;
        }

        // A horizontal side is shifted up and down by a third, and a vertical side left and right;
        // for a top side of width 3 this gives lines at y=-1 and y=1.
        var third = s.Width / 3f;
        var seg = s with { Width = third };
        float dx;
        float dy;
        if (horizontal)
        {
            dx = 0f;
            dy = third;
        }
        else
        {
            dy = 0f;
            dx = third;
        }

        AppendLine(svg, x1 - dx, y1 - dy, x2 - dx, y2 - dy, seg);
        AppendLine(svg, x1 + dx, y1 + dy, x2 + dx, y2 + dy, seg);
    }

    private static void AppendRect(StringBuilder svg, float x, float y, float width, float height, BorderSide side)
    {
        svg.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y))
            .Append("\" width=\"").Append(F(width)).Append("\" height=\"").Append(F(height)).Append('"');
        AppendStroke(svg, side);
        svg.Append("/>");
    }

    private static void AppendLine(StringBuilder svg, float x1, float y1, float x2, float y2, BorderSide side)
    {
        svg.Append("<line x1=\"").Append(F(x1)).Append("\" y1=\"").Append(F(y1))
            .Append("\" x2=\"").Append(F(x2)).Append("\" y2=\"").Append(F(y2)).Append('"');
        AppendStroke(svg, side);
        svg.Append("/>");
    }

    private static void AppendStroke(StringBuilder svg, BorderSide side)
    {
        // The opacity is written only when it is below 1, so fully opaque colours carry no
        // stroke-opacity attribute.
        var (rgb, opacity) = NetReporter.Icons.SymbolSvg.ParseColor(side.Color);
        svg.Append(" fill=\"none\" stroke=\"").Append(rgb).Append('"');
        if (opacity < 1.0)
        {
            svg.Append(" stroke-opacity=\"").Append(opacity.ToString("0.###", CultureInfo.InvariantCulture)).Append('"');
        }
        svg.Append(" stroke-width=\"").Append(F(side.Width)).Append('"');

        // Example: a dashed width of 1 gives "3 2", and a dotted width of 0.5 gives "0.5 1"; solid
        // and double lines add no dasharray.
        if (LineStyles.DashPattern(side.Kind, side.Width) is { } dashes)
        {
            svg.Append(" stroke-dasharray=\"").Append(string.Join(' ', dashes.Select(F))).Append('"');
        }
    }

    /// <summary>
    /// Keeps up to three decimals and drops trailing zeros, e.g. 2.5f gives "2.5" and 1f/3 gives
    /// "0.333".
    /// </summary>
    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

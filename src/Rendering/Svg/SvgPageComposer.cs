using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace NetReporter.Rendering.Svg;

/// <summary>
/// Stitches per-page SVG documents into one continuous-scroll document.
/// <para/>
/// The composer only looks at how each page's markup is structured, not at how it was
/// produced.
/// <para/>
/// Two things make a naive concatenation unsound, and both are handled here:
/// <list type="bullet">
/// <item><description>Every page declares its own <c>width</c>/<c>height</c> on the root
/// <c>&lt;svg&gt;</c>, so the root is split off and each page is re-hosted as a nested
/// <c>&lt;svg&gt;</c> placed below the previous one, with the page's own size.</description></item>
/// <item><description>Page content points at its own definitions with <c>url(#…)</c> and
/// <c>href</c>, and two pages may use the same ids, so every id and every such reference is
/// namespaced per page.</description></item>
/// </list>
/// </summary>
internal static class SvgPageComposer
{
    /// <summary>
    /// The vertical gap, in user units, drawn between two consecutive pages in the continuous
    /// scroll.
    /// </summary>
    public const double PageGap = 16;

    /// <summary>
    /// A4 portrait in points, used only when a page SVG fails to declare a parseable
    /// width/height on its root <c>&lt;svg&gt;</c>.
    /// </summary>
    private const double FallbackWidth = 595;
    private const double FallbackHeight = 842;

    private static readonly Regex RootTagRegex = new(@"<svg\b[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Only the leading digits and dots are captured, and only the first match in the root tag is
    /// used.
    /// </summary>
    private static readonly Regex WidthAttrRegex = new(@"\bwidth=""(?<v>[0-9.]+)", RegexOptions.Compiled);
    private static readonly Regex HeightAttrRegex = new(@"\bheight=""(?<v>[0-9.]+)", RegexOptions.Compiled);
    private static readonly Regex ViewBoxAttrRegex = new(@"\bviewBox=""(?<v>[^""]+)""", RegexOptions.Compiled);
    private static readonly Regex IdAttrRegex = new(@"\bid=""(?<v>[^""]+)""", RegexOptions.Compiled);
    private static readonly Regex UrlRefRegex = new(@"url\(\s*#(?<v>[^)\s]+)\s*\)", RegexOptions.Compiled);
    private static readonly Regex HrefRefRegex = new(@"\b(?<attr>(?:xlink:)?href)=""#(?<v>[^""]+)""", RegexOptions.Compiled);
    /// <summary>
    /// Anchored to the end, so only the page's final closing tag is removed and nested &lt;/svg&gt;
    /// elements stay intact.
    /// </summary>
    private static readonly Regex ClosingRootRegex = new(@"</svg>\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Joins <paramref name="pages"/> into a single <c>&lt;svg&gt;</c>, page <c>p1</c> at the
    /// top, each following page below a <see cref="PageGap"/> gap.
    /// </summary>
    /// <param name="pages">The per-page SVG markup, in document order. May be empty.</param>
    /// <param name="title">Optional accessible title emitted as the root <c>&lt;title&gt;</c>.</param>
    public static string Compose(IReadOnlyList<string> pages, string? title = null)
    {
        var invariant = CultureInfo.InvariantCulture;
        var body = new System.Text.StringBuilder();
        // Running top offset of the next page. It already includes the gap after every page placed
        // so far.
        double y = 0;
        double maxWidth = 0;

        for (var p = 0; p < pages.Count; p++)
        {
            var pageNumber = p + 1;
            var (root, content) = SplitRoot(pages[p]);

            var width = ReadDimension(WidthAttrRegex, root, FallbackWidth);
            var height = ReadDimension(HeightAttrRegex, root, FallbackHeight);
            // Pages narrower than the widest one stay left-aligned at x=0.
            maxWidth = Math.Max(maxWidth, width);

            var w = Format(width);
            var h = Format(height);
            var viewBoxMatch = ViewBoxAttrRegex.Match(root);
            var viewBox = viewBoxMatch.Success ? viewBoxMatch.Groups["v"].Value : $"0 0 {w} {h}";

            // A white page plate with a light border, drawn behind the page content.
            body.Append($"<rect x=\"0\" y=\"{Format(y)}\" width=\"{w}\" height=\"{h}\" fill=\"#FFFFFF\" stroke=\"#D0D0D0\" stroke-width=\"1\"/>\n");
            // A nested <svg> places the page at its vertical offset; the page's own viewBox, or a
            // 1:1 one when it declares none, keeps the page's own coordinate system.
            body.Append($"<svg x=\"0\" y=\"{Format(y)}\" width=\"{w}\" height=\"{h}\" viewBox=\"{viewBox}\" data-page=\"{pageNumber.ToString(invariant)}\">\n");
            // For example, page 2's id="clip0" becomes id="p2-clip0", and url(#clip0) becomes
            // url(#p2-clip0).
            body.Append(PrefixIds(content, "p" + pageNumber.ToString(invariant) + "-"));
            body.Append("\n</svg>\n");

            // For example, two 842-high pages place the second at y=858, and the total height is
            // 842+16+842=1700.
            y += height + PageGap;
        }

        // Drop the trailing gap: there is no page after the last one.
        var totalHeight = pages.Count > 0 ? y - PageGap : 0;
        var totalWidth = pages.Count > 0 ? maxWidth : 0;

        var sb = new System.Text.StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        // Page roots and their namespace declarations are discarded. Both namespaces are declared
        // here so that prefixed xlink:href attributes in page content still resolve.
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{Format(totalWidth)}\" height=\"{Format(totalHeight)}\" viewBox=\"0 0 {Format(totalWidth)} {Format(totalHeight)}\" data-pages=\"{pages.Count.ToString(invariant)}\">\n");
        if (!string.IsNullOrWhiteSpace(title))
        {
            // Encoding keeps characters such as < and & in the title from breaking the markup.
            sb.Append($"<title>{WebUtility.HtmlEncode(title)}</title>\n");
        }
        sb.Append(body);
        sb.Append("</svg>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Separates a page's root <c>&lt;svg …&gt;</c> element from its inner content, without
    /// parsing the document. Returns an empty root when there is none.
    /// </summary>
    private static (string Root, string Content) SplitRoot(string page)
    {
        var match = RootTagRegex.Match(page);
        // Without a root tag the whole page becomes content, and both dimensions fall back to A4.
        if (!match.Success)
        {
            return (string.Empty, page);
        }

        // Everything before the root tag, such as an XML declaration, is dropped along with it.
        var content = page[(match.Index + match.Length)..];
        // Strip the closing tag and the surrounding line breaks so the join below does not
        // stack stray blank lines.
        content = ClosingRootRegex.Replace(content, string.Empty);
        // Only line breaks are trimmed; leading spaces or tabs are kept.
        return (match.Value, content.Trim('\r', '\n'));
    }

    /// <summary>
    /// Namespaces every id declared on a page and every reference —
    /// both <c>url(#id)</c> and <c>href</c>/<c>xlink:href</c> — with <paramref name="prefix"/>,
    /// so two pages that each carry the same id no longer collide.
    /// </summary>
    internal static string PrefixIds(string content, string prefix)
    {
        // Each regex rewrites a different form, so no id or reference is prefixed twice.
        // References are prefixed even when their target id is not declared on the page.
        content = IdAttrRegex.Replace(content, m => "id=\"" + prefix + m.Groups["v"].Value + "\"");
        content = UrlRefRegex.Replace(content, m => "url(#" + prefix + m.Groups["v"].Value + ")");
        // Only local "#…" references match; external hrefs are left as written.
        return HrefRefRegex.Replace(content, m => $"{m.Groups["attr"].Value}=\"#{prefix}{m.Groups["v"].Value}\"");
    }

    private static double ReadDimension(Regex regex, string root, double fallback)
    {
        var match = regex.Match(root);
        // A missing, unparseable, zero or negative value yields the fallback.
        return match.Success
            && double.TryParse(match.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value > 0
                ? value
                : fallback;
    }

    /// <summary>
    /// Formats a measurement compactly and locale-invariantly.
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}

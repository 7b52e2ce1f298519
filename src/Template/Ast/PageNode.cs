/*
 * Maps page size names to millimetre dimensions and turns a page node's size, orientation and
 * custom dimensions into a concrete width and height. PageNode.ResolveDimensionsMm hands off to
 * PageFormats.Resolve. Resolve uses the custom dimensions when both are positive, otherwise a
 * named size looked up case-insensitively, falling back to A4. It then applies orientation through
 * PageDimensionsMm.WithOrientation, which orders the short and long sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetReporter.Template.Ast
{
    // Canonical A-/B-/C-series and US page sizes (millimetres), plus the "Custom" sentinel
    // for user-defined dimensions.
    public static class PageFormats
    {
        public const string Custom = "Custom";
        public const string Portrait = "Portrait";
        public const string Landscape = "Landscape";

        public static readonly decimal MinDimensionMm = 10m;
        public static readonly decimal MaxDimensionMm = 5000m;

        private static readonly (string Name, PageDimensionsMm Dimensions)[] Named =
        {
            ("A0", new PageDimensionsMm(841m, 1189m)),
            ("A1", new PageDimensionsMm(594m, 841m)),
            ("A2", new PageDimensionsMm(420m, 594m)),
            ("A3", new PageDimensionsMm(297m, 420m)),
            ("A4", new PageDimensionsMm(210m, 297m)),
            ("A5", new PageDimensionsMm(148m, 210m)),
            ("A6", new PageDimensionsMm(105m, 148m)),
            ("A7", new PageDimensionsMm(74m, 105m)),
            ("B4", new PageDimensionsMm(250m, 353m)),
            ("B5", new PageDimensionsMm(176m, 250m)),
            ("C4", new PageDimensionsMm(229m, 324m)),
            ("C5", new PageDimensionsMm(162m, 229m)),
            ("C6", new PageDimensionsMm(114m, 162m)),
            ("DL", new PageDimensionsMm(110m, 220m)),
            ("Letter", new PageDimensionsMm(215.9m, 279.4m)),
            ("Legal", new PageDimensionsMm(215.9m, 355.6m)),
            ("Tabloid", new PageDimensionsMm(279.4m, 431.8m)),
            ("Executive", new PageDimensionsMm(184.15m, 266.7m)),
        };

        /// <summary>
        /// Keyed case-insensitively, so "a4" finds the A4 entry while the stored tuple keeps the
        /// canonical spelling. ToDictionary throws on duplicate keys, so every name in Named must
        /// be distinct ignoring case.
        /// </summary>
        private static readonly Dictionary<string, (string Name, PageDimensionsMm Dimensions)> ByName =
            Named.ToDictionary(n => n.Name, n => n, StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<string> NamedSizes { get; } = Named.Select(n => n.Name).ToArray();

        // "Custom" sits after the named sizes.
        public static IReadOnlyList<string> AllSizes { get; } = NamedSizes.Append(Custom).ToArray();

        public static IReadOnlyList<string> Orientations { get; } = new[] { Portrait, Landscape };

        public static bool IsCustom(string? size) =>
            string.Equals(size?.Trim(), Custom, StringComparison.OrdinalIgnoreCase);

        public static bool TryGetNamed(
            string? size,
            out string canonicalName,
            out PageDimensionsMm dimensions)
        {
            // The input is trimmed before lookup, so " letter " yields canonical "Letter" at 215.9
            // by 279.4. On null or no match, the outputs are an empty string and default
            // dimensions of 0 by 0.
            if (size is not null && ByName.TryGetValue(size.Trim(), out var found))
            {
                canonicalName = found.Name;
                dimensions = found.Dimensions;
                return true;
            }

            canonicalName = string.Empty;
            dimensions = default;
            return false;
        }

        // Resolves a page node to concrete dimensions. Unknown sizes fall back to A4.
        public static PageDimensionsMm Resolve(PageNode page)
        {
            PageDimensionsMm native;

            // Both WidthMm and HeightMm must be above zero. A custom page missing either one falls
            // through to TryGetNamed, which fails on "Custom", so it gets A4.
            if (IsCustom(page.Size) && page.WidthMm is > 0 && page.HeightMm is > 0)
            {
                native = new PageDimensionsMm(page.WidthMm.Value, page.HeightMm.Value);
            }
            else if (!TryGetNamed(page.Size, out _, out native))
            {
                native = ByName["A4"].Dimensions;
            }

            // A custom page keeps its entered dimensions unless landscape is requested.
            if (IsCustom(page.Size) && !string.Equals(page.Orientation?.Trim(), Landscape, StringComparison.OrdinalIgnoreCase))
            {
                // A custom page that is not landscape keeps its entered order, so 300 wide by 200
                // high stays 300 by 200 even though that is landscape-shaped.
                return native;
            }

            // Named sizes, including the A4 fallback, always pass through here, so landscape A4
            // becomes 297 by 210.
            return native.WithOrientation(page.Orientation);
        }
    }

    // AST node for the page settings: size, orientation, custom dimensions, margins
    // and letterhead.
    public sealed record PageNode : IEquatable<PageNode>
    {
        // Canonical value from PageFormats, or the "Custom" sentinel requiring
        // WidthMm/HeightMm.
        public string Size { get; init; }

        public string? Orientation { get; init; }

        // Both required together, only when Size is "Custom".
        public decimal? WidthMm { get; init; }
        public decimal? HeightMm { get; init; }

        public MarginsMmNode? MarginsMm { get; init; }

        public LetterheadNode? Letterhead { get; init; }

        public PageDimensionsMm ResolveDimensionsMm() => PageFormats.Resolve(this);
    }

    // Page size in millimetres.
    public readonly record struct PageDimensionsMm(decimal Width, decimal Height)
    {
        public PageDimensionsMm WithOrientation(string? orientation)
        {
            var landscape = string.Equals(orientation?.Trim(), "Landscape", StringComparison.OrdinalIgnoreCase);

            // Sides are sorted whatever order they were stored in. A 300 by 200 page becomes 200
            // by 300 for null or any value other than landscape, and 300 by 200 for landscape.
            var shortSide = Width <= Height ? Width : Height;
            var longSide = Width <= Height ? Height : Width;

            return landscape ? new PageDimensionsMm(longSide, shortSide) : new PageDimensionsMm(shortSide, longSide);
        }
    }
}

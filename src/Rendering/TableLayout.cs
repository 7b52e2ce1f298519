using System.Globalization;
using NetReporter.Styles;

namespace NetReporter.Rendering;

/// <summary>Logika rozložení tabulek, sdílená renderery (native f:table i f:dynamicTable).</summary>
internal static class TableLayout
{
    /// <summary>
    /// Pevná šířka sloupce v tisícinách dokumentu (1 mm = 1000 jednotek, jednotně pro XPS i Fast Report).
    /// Hodnoty bez přípony <c>*</c> a mimo rozsah 0,1–500 mm se (konzervativní volba) ponechají v
    /// Auto-lince a zpracují se jako váha, jako kdyby atribut <c>width</c> vůbec nebyl přítomen.
    /// </summary>
    public static bool TryParseFixedWidthUnits(string? width, out int units)
    {
        units = 0;
        if (string.IsNullOrWhiteSpace(width))
        {
            return false;
        }

        string trimmed = width.Trim();
        if (trimmed.EndsWith('*'))
        {
            return false; // Proporcionální váha.
        }

        // With NumberStyles.Float a comma is not allowed, so "12,5" fails and the value falls back
        // to a weight.
        if (!decimal.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal mm))
        {
            return false;
        }
        // The range is inclusive: "25.4" gives 25 400 units, and "0.05" stays a weight.
        if (mm < 0.1m || mm > 500m)
        {
            return false;
        }

        // Rounding is to the nearest unit, with halves going to even.
        units = (int)Math.Round(mm * 1000m);
        return true;
    }

    /// <summary>
    /// Parsuje šířku sloupce. Hodnota s příponou <c>*</c> je vážený (proporcionální) sloupec.
    /// Hodnota bez <c>*</c> se ignoruje (buňka se sama natáhne podle obsahu) a zpracuje jako výchozí
    /// vážený sloupec — viz <see cref="TryParseFixedWidthUnits"/> pro pevnou šířku v milimetrech.
    /// </summary>
    public static float ParseStarWidth(string? width, float fallback = 1f)
    {
        if (string.IsNullOrWhiteSpace(width))
        {
            return fallback;
        }

        width = width.Trim();
        if (!width.EndsWith('*'))
        {
            return fallback; // Bez podpory fixních pixelů — zůstane jako vážený.
        }

        // "2.5*" gives 2.5. A bare "*" leaves nothing to parse and gets the fallback. Zero or
        // negative weights are returned as parsed.
        return float.TryParse(width[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Styl buňky s odsazením tabulky: deklarované <c>cell-padding</c> nahradí odsazení prvku
    /// (Padding*); bez něj zůstane styl beze změny.
    /// </summary>
    public static ResolvedStyle WithCellPadding(ResolvedStyle style) =>
        style.CellPaddingMm is null && style.CellPaddingTopMm is null && style.CellPaddingRightMm is null
        && style.CellPaddingBottomMm is null && style.CellPaddingLeftMm is null
            ? style
            : style with
            {
                PaddingMm = style.CellPaddingMm,
                PaddingTopMm = style.CellPaddingTopMm,
                PaddingRightMm = style.CellPaddingRightMm,
                PaddingBottomMm = style.CellPaddingBottomMm,
                PaddingLeftMm = style.CellPaddingLeftMm,
            };
}

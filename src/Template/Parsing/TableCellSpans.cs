using System.Globalization;
using System.Text.Json;

namespace NetReporter.Template.Parsing;

/// <summary>
/// Rozpětí buněk tabulky (<c>colSpan</c>/<c>rowSpan</c>) a jeho čistá mapovací logika. Statické rozpětí
/// je celé kladné číslo (v JSONu číslo, jinak text); vazba je při načtení neznámá a vyhodnotí se až
/// za běhu. Všechny metody jsou čisté.
/// </summary>
internal static class TableCellSpans
{
    /// <summary>
    /// <c>true</c>, když hodnota rozpětí je statické celé kladné číslo.
    /// </summary>
    public static bool TryGetStatic(JsonElement value, out int span)
    {
        span = 1;
        // When this returns false, span may hold 0 or the rejected value, such as -3, not 1.
        // Callers must ignore it.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out span) && span >= 1;
    }

    /// <summary>
    /// <c>true</c>, když hodnota rozpětí je statické celé kladné číslo.
    /// <see cref="NumberStyles.None"/> záměrně zakazuje znaménko i mezery.
    /// </summary>
    public static bool TryGetStatic(string? value, out int span)
    {
        span = 1;
        // "+2", " 2" and "2.0" are rejected; "02" is accepted as 2.
        return value is not null
               && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out span)
               && span >= 1;
    }

    /// <summary>Vazba (neznámé rozpětí) je jakýkoliv text s výskytem <c>{{</c>.</summary>
    public static bool IsBinding(string? value) => value is not null && value.Contains("{{", StringComparison.Ordinal);

    /// <summary>
    /// Podle statických rozpětí mapuje každý <b>krytý</b> sloupec na jeho ukotvující (první) sloupec –
    /// renderer pak krytou buňku nevykreslí. Sloupec bez uvedeného rozpětí se počítá jako 1. Rozpětí se
    /// drží v mezích zbývajících sloupců (včetně ukotvujícího). Klíče se porovnávají bez ohledu na
    /// velikost písmen.
    /// </summary>
    public static Dictionary<string, string> GetCoveredColumns(
        IReadOnlyList<string> columnKeys, Func<string, int?> staticSpan)
    {
        var result = new Dictionary<string, string>(columnKeys.Count, StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < columnKeys.Count)
        {
            // Example: for keys A, B, C, D where A spans 3 and D spans 5, the result is {B→A,
            // C→A}, and D is clamped to 1. Spans of covered columns are never read, and values of
            // 0 or less count as 1.
            var span = Math.Clamp(staticSpan(columnKeys[i]) ?? 1, 1, columnKeys.Count - i);
            for (var k = i + 1; k < i + span; k++)
            {
                // With duplicate keys (case ignored), the first anchor found wins.
                result.TryAdd(columnKeys[k], columnKeys[i]);
            }

            i += span;
        }

        return result;
    }
}

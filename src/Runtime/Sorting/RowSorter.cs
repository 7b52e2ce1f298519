/*
 * Sorts report rows by one or more keys and keeps the order stable. SortSpec.TryParse turns a
 * sortBy text into SortOrderKey entries, each a path, a template text or a '#' C# expression with
 * an asc or desc direction. The caller's evaluate callback turns a row and a key into a SortValue,
 * usually through FromJson or FromText, which classify the value as Empty, Number, Date, Text or
 * Bool. RowSorter.Sort evaluates every key for every row once up front, then orders the rows key
 * by key with Compare and falls back to their original index.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NetReporter.Bindings;
using NetReporter.Bindings.Functions;

namespace NetReporter.Runtime.Sorting;

/// <summary>
/// One classified value; only the member that matches Kind carries meaning, and the others keep
/// their defaults.
/// </summary>
internal readonly struct SortValue
{
    private SortValue(SortValueKind kind, decimal number = 0, DateTime date = default, string text = "", bool flag = false)
    {
        Kind = kind;
        Number = number;
        Date = date;
        Text = text;
        Flag = flag;
    }

    public SortValueKind Kind { get; }

    public decimal Number { get; }

    public DateTime Date { get; }

    public string Text { get; }

    public bool Flag { get; }

    public static SortValue Empty => new(SortValueKind.Empty);

    /// <summary>
    /// Null, undefined, an empty array and an empty object all become Empty; a non-empty array or
    /// object sorts as its raw JSON text.
    /// </summary>
    public static SortValue FromJson(JsonElement element, CultureInfo culture)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                // A number beyond decimal's range is tried as a double; if it is also too large it
                // goes to FromText as its raw JSON text.
                if (element.TryGetDecimal(out var exact))
                {
                    return new SortValue(SortValueKind.Number, number: exact);
                }

                // Mimo rozsah decimal se zkusí double, jinak se hodnota řadí jako text.
                return element.TryGetDouble(out var approx) && Math.Abs(approx) < (double)decimal.MaxValue
                    ? new SortValue(SortValueKind.Number, number: (decimal)approx)
                    : FromText(element.GetRawText(), culture);
            case JsonValueKind.True:
                return new SortValue(SortValueKind.Bool, flag: true);
            case JsonValueKind.False:
                return new SortValue(SortValueKind.Bool);
            case JsonValueKind.String:
                return FromText(element.GetString(), culture);
            case JsonValueKind.Array:
                return element.GetArrayLength() == 0 ? Empty : new SortValue(SortValueKind.Text, text: element.GetRawText());
            case JsonValueKind.Object:
                return !element.EnumerateObject().Any() ? Empty : new SortValue(SortValueKind.Text, text: element.GetRawText());
            default:
                return Empty;
        }
    }

    /// <summary>
    /// Tries number first, then date, then plain text, so "42" sorts as 42 and never as text; null
    /// or whitespace gives Empty.
    /// </summary>
    public static SortValue FromText(string value, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Empty;
        }

        var s = value.Trim();
        // The culture parse runs only when NumberText.GroupsMatchCulture accepts the text, and the
        // invariant parse is the fallback, so a text the culture rejects can still become a
        // number.
        if ((NumberText.GroupsMatchCulture(s, culture.NumberFormat) && decimal.TryParse(s, NumberParseStyles, culture, out var number))
            || decimal.TryParse(s, NumberParseStyles, CultureInfo.InvariantCulture, out number))
        {
            return new SortValue(SortValueKind.Number, number: number);
        }

        // Jako datum se zkouší jen text, který obsahuje číslici.
        if (s.Any(char.IsDigit) && TryParseDate(s, culture, out var date))
        {
            return new SortValue(SortValueKind.Date, date: date);
        }

        return new SortValue(SortValueKind.Text, text: s);
    }

    /// <summary>
    /// Thousands and exponent are allowed, so under the invariant culture "1,000" and "1e3" both
    /// parse to 1000.
    /// </summary>
    private const NumberStyles NumberParseStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
        | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint
        | NumberStyles.AllowThousands | NumberStyles.AllowExponent;

    /// <summary>
    /// Matches a date with an optional time, fraction of seconds, and Z or a numeric offset, e.g.
    /// 2000-01-31T08:00:00+02:00.
    /// </summary>
    private static readonly Regex IsoDate = new(
        @"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:?\d{2})?)?$", RegexOptions.Compiled);

    // Nejdřív ISO zápis invariantně, potom podle kultury.
    private static bool TryParseDate(string text, CultureInfo culture, out DateTime date)
    {
        // An ISO text is read invariantly so that the culture's day and month order cannot change
        // it; AdjustToUniversal converts offsets to UTC so dates from different offsets compare on
        // one clock.
        if (IsoDate.IsMatch(text)
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite
                | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AdjustToUniversal, out date))
        {
            return true;
        }

        return DateTime.TryParse(text, culture, DateTimeStyles.AllowLeadingWhite
            | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AdjustToUniversal, out date);
    }
}

/// <summary>
/// For a Text key built from a '??' path, Expression already includes the surrounding {{ }}.
/// </summary>
internal sealed record SortOrderKey(string Expression, SortKeyKind Kind, bool Descending);

internal static class RowSorter
{
    /// <summary>Porovná dvě hodnoty; prázdné hodnoty jsou vždy na konci.</summary>
    public static int Compare(SortValue a, SortValue b, bool descending, CompareInfo compareInfo)
    {
        // Empties are handled before the direction is applied, so they stay last in descending
        // order too: Compare(Empty, Number 5, descending) returns 1.
        var empty = a.Kind == SortValueKind.Empty;
        var otherEmpty = b.Kind == SortValueKind.Empty;
        if (empty || otherEmpty)
        {
            return empty == otherEmpty ? 0 : (empty ? 1 : -1);
        }

        // Values of different kinds order by their SortValueKind value; text compares
        // case-insensitively under the culture, and for Bool false comes before true.
        var byKind = a.Kind != b.Kind
            ? a.Kind.CompareTo(b.Kind)
            : a.Kind switch
            {
                SortValueKind.Number => a.Number.CompareTo(b.Number),
                SortValueKind.Date => a.Date.CompareTo(b.Date),
                SortValueKind.Text => compareInfo.Compare(a.Text, b.Text, CompareOptions.IgnoreCase),
                _ => a.Flag.CompareTo(b.Flag),
            };

        return descending ? -byKind : byKind;
    }

    /// <summary>
    /// evaluate is called once for each item and key, items.Count × keys.Count times in all, before
    /// any comparison is made.
    /// </summary>
    public static List<T> Sort<T>(IReadOnlyList<T> items, IReadOnlyList<SortOrderKey> keys,
        Func<T, SortOrderKey, SortValue> evaluate, CultureInfo culture)
    {
        // Array.Sort is not stable, so each row keeps its original index as the last tie-breaker.
        var rows = new (T Item, SortValue[] Values, int Original)[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            var values = new SortValue[keys.Count];
            for (var k = 0; k < keys.Count; k++)
            {
                values[k] = evaluate(items[i], keys[k]);
            }

            rows[i] = (items[i], values, i);
        }

        var compareInfo = culture.CompareInfo;
        Array.Sort(rows, (x, y) =>
        {
            for (var k = 0; k < keys.Count; k++)
            {
                var byKey = Compare(x.Values[k], y.Values[k], keys[k].Descending, compareInfo);
                if (byKey != 0)
                {
                    return byKey;
                }
            }

            return x.Original.CompareTo(y.Original);
        });

        // Returns a new list; the input list is left untouched.
        return rows.Select(row => row.Item).ToList();
    }
}

/// <summary>Rozparsovaný výraz řazení: klíče oddělené čárkou, každý s volitelným směrem asc/desc.</summary>
internal sealed class SortSpec
{
    private SortSpec(IReadOnlyList<SortOrderKey> keys)
    {
        Keys = keys;
    }

    public IReadOnlyList<SortOrderKey> Keys { get; }

    /// <summary>
    /// On failure spec is null and error holds the message of the first key that failed; a null or
    /// blank text is rejected outright.
    /// </summary>
    public static bool TryParse(string? text, out SortSpec? spec, out string? error)
    {
        spec = null;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Řazení (sortBy) je prázdné; zadejte klíč, např. 'item.Name desc'.";
            return false;
        }

        var keys = new List<SortOrderKey>();
        foreach (var part in SplitKeys(text))
        {
            if (!TryParseKey(part.Trim(), out var key, out error))
            {
                return false;
            }

            keys.Add(key!);
        }

        spec = new SortSpec(keys);
        return true;
    }

    private static bool TryParseKey(string part, out SortOrderKey? key, out string? error)
    {
        key = null;
        error = null;
        if (part.Length == 0)
        {
            error = "Prázdný klíč řazení (zbytečná čárka?).";
            return false;
        }

        var descending = false;
        var expression = part;
        // The direction is the last whitespace-separated word, compared case-insensitively and
        // taken only when something precedes it: "item.Name DESC" gives item.Name in descending
        // order, while a bare "desc" stays the expression.
        var lastSpace = part.LastIndexOfAny([' ', '\t']);
        if (lastSpace > 0)
        {
            var trailing = part[(lastSpace + 1)..];
            var head = part[..lastSpace].TrimEnd();
            if (trailing.Equals("desc", StringComparison.OrdinalIgnoreCase) && head.Length > 0)
            {
                descending = true;
                expression = head;
            }
            else if (trailing.Equals("asc", StringComparison.OrdinalIgnoreCase) && head.Length > 0)
            {
                expression = head;
            }
        }

        // The '#' stays in the stored expression; only an empty body after it is rejected.
        if (expression.StartsWith('#'))
        {
            if (expression[1..].Trim().Length == 0)
            {
                error = $"Klíč řazení '{part}' obsahuje prázdný C# výraz.";
                return false;
            }

            key = new SortOrderKey(expression, SortKeyKind.CSharp, descending);
            return true;
        }

        // Šablonový text {{...}} se řadí podle vyhodnoceného textu.
        if (expression.Contains("{{", StringComparison.Ordinal))
        {
            // A template followed by anything other than asc or desc, such as "{{x}} down", does
            // not end with "}}" and is reported as an unknown direction.
            if (!expression.EndsWith("}}", StringComparison.Ordinal))
            {
                error = $"Neznámý směr řazení v klíči '{part}' (platí asc a desc).";
                return false;
            }

            key = new SortOrderKey(expression, SortKeyKind.Text, descending);
            return true;
        }

        // Mezera mimo výraz s '??' znamená neznámé slovo za cestou.
        if (!expression.Contains("??", StringComparison.Ordinal) && expression.Any(char.IsWhiteSpace))
        {
            // Reports the last word, e.g. "item.Name up" names 'up'.
            var word = expression[(expression.LastIndexOfAny([' ', '\t']) + 1)..];
            error = $"Neznámý směr řazení '{word}' v klíči '{part}' (platí asc a desc).";
            return false;
        }

        var diagnostics = new List<BindingDiagnostic>();
        // Only the first diagnostic is reported, even when the parser produced several.
        var expr = BindingExpressionParser.Parse(expression, diagnostics, string.Empty);
        if (diagnostics.Count > 0)
        {
            error = $"Klíč řazení '{expression}' není platná cesta: {diagnostics[0].Message}";
            return false;
        }

        // Výraz s '??' se vyhodnocuje jako šablonový text, prostá cesta jako cesta.
        key = expr is CoalesceExpr
            ? new SortOrderKey("{{" + expression + "}}", SortKeyKind.Text, descending)
            : new SortOrderKey(expression, SortKeyKind.Path, descending);
        return true;
    }

    // Dělí text podle čárek, které nejsou v závorkách ani v uvozovkách.
    private static List<string> SplitKeys(string text)
    {
        // Example: "a, f(b, c) desc" splits into "a" and " f(b, c) desc"; the caller trims each
        // part.
        var parts = new List<string>();
        var depth = 0;
        char quote = '\0';
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == '\\')
                {
                    // A backslash inside quotes skips the next character, so an escaped quote does
                    // not end the quoted text.
                    i++;
                }
                else if (c == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            switch (c)
            {
                case '"' or '\'':
                    quote = c;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    // An unmatched closing bracket is ignored, so depth never drops below zero.
                    if (depth > 0)
                    {
                        depth--;
                    }

                    break;
                case ',' when depth == 0:
                    parts.Add(text[start..i]);
                    start = i + 1;
                    break;
            }
        }

        // The last segment is always added, so text without commas yields one part and "a," yields
        // "a" and an empty part, which TryParseKey rejects.
        parts.Add(text[start..]);
        return parts;
    }
}

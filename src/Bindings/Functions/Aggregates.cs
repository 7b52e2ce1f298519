using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace NetReporter.Bindings.Functions;

/// <summary>Collects the numbers an aggregate (Sum, Avg, Min, Max) works over.</summary>
internal static class Aggregates
{
    /// <summary>
    /// The numeric values of <paramref name="items"/> (a JSON array or any collection), read at the
    /// dotted <paramref name="field"/> path of each item when given; values that are not numbers are skipped.
    /// </summary>
    public static IReadOnlyList<decimal> Numbers(object items, string? field, CultureInfo culture)
    {
        var numbers = new List<decimal>();
        if (items is string || items is not IEnumerable sequence)
        {
            return numbers;
        }

        // Empty segments are dropped, so "a..b" reads a, then b.
        var steps = string.IsNullOrEmpty(field) ? [] : field.Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in sequence)
        {
            var value = item;
            foreach (var step in steps)
            {
                value = value is JsonDynamicValue { Element.ValueKind: JsonValueKind.Object } obj && obj.Element.TryGetProperty(step, out var prop)
                    ? JsonDynamicValue.Wrap(prop)
                    : null;
            }

            if (NumberText.TryConvert(value, culture, out var number))
            {
                numbers.Add(number);
            }
        }

        return numbers;
    }
}

using System.Globalization;
using System.Text.Json;

namespace NetReporter.Bindings.Functions;

/// <summary>Locale-aware number parsing shared by the template functions and the runtime argument validation, so the two
/// never drift apart.</summary>
internal static class NumberText
{
    /// <summary>
    /// Accepts signs at either end, exponents and thousands separators, but no currency symbols or
    /// parentheses.
    /// </summary>
    private const NumberStyles Styles =
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
        | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
        | NumberStyles.AllowExponent;

    /// <summary>Parses a number written with the given culture, falling back to the invariant culture. All whitespace is
    /// removed first, so a space used as the thousands separator is accepted.</summary>
    public static bool TryParse(string? text, CultureInfo culture, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Strips every whitespace character, not just the ends, so "1 234,50" parses; "1 2" also
        // becomes 12.
        var trimmed = string.Concat(System.Linq.Enumerable.Where(text, c => !char.IsWhiteSpace(c)));
        // The culture is tried first, so when both readings accept the text the culture's reading
        // wins; a group separator not followed by a group of the culture's size makes it fail.
        return (GroupsMatchCulture(trimmed, culture.NumberFormat) && decimal.TryParse(trimmed, Styles, culture, out value))
            || decimal.TryParse(trimmed, Styles, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Every group separator in the integer part must be followed by a group of digits of a size the culture
    /// uses, so under a dot-grouping culture "12.50" is not read as 1250.</summary>
    internal static bool GroupsMatchCulture(string text, NumberFormatInfo format)
    {
        var group = format.NumberGroupSeparator;
        if (group.Length == 0)
        {
            return true;
        }

        var end = text.IndexOf(format.NumberDecimalSeparator, StringComparison.Ordinal);
        var parts = (end < 0 ? text : text[..end]).Split(group);
        for (var i = 1; i < parts.Length; i++)
        {
            var digits = 0;
            while (digits < parts[i].Length && char.IsAsciiDigit(parts[i][digits]))
            {
                digits++;
            }

            if (digits == 0 || Array.IndexOf(format.NumberGroupSizes, digits) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Converts a runtime value (a .NET number, text, or the number and string tokens of the render-time JSON) to a
    /// decimal.</summary>
    public static bool TryConvert(object? value, CultureInfo culture, out decimal number)
    {
        number = 0;
        switch (value)
        {
            case null:
                return false;
            case decimal d:
                number = d;
                return true;
            case double d:
                return TryFromDouble(d, out number);
            case float f:
                return TryFromDouble(f, out number);
            case int or long or short or byte or sbyte or ushort or uint or ulong:
                // Every listed integer type, up to ulong's maximum, fits a decimal exactly.
                number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            case string s:
                return TryParse(s, culture, out number);
            case JsonDynamicValue dynamic:
                return TryConvert(dynamic.Element, culture, out number);
            case JsonElement element:
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String: return TryParse(element.GetString(), culture, out number);
                    case JsonValueKind.Number:
                        // Decimal first keeps the literal's exact digits; double is only the
                        // fallback and is still range-checked.
                        if (element.TryGetDecimal(out number))
                        {
                            return true;
                        }

                        return element.TryGetDouble(out var asDouble) && TryFromDouble(asDouble, out number);
                    default: return false;
                }
            }
            default:
                return false;
        }
    }

    private static bool TryFromDouble(double value, out decimal number)
    {
        number = 0;
        // Casting NaN, infinity or an out-of-range double to decimal throws; these cases return
        // false instead.
        if (!double.IsFinite(value) || Math.Abs(value) >= (double)decimal.MaxValue)
        {
            return false;
        }

        number = (decimal)value;
        return true;
    }
}

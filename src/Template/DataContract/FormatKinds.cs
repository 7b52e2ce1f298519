/*
 * Guesses a field's data kind from a .NET format string and returns the first match. It tries
 * single-character standard formats first, then D with digits as integers, then other standard
 * numeric formats, then time and date pattern letters, and finally custom numeric symbols.
 */
using System.Text.RegularExpressions;

namespace NetReporter.Template.DataContract;

internal static partial class FormatKinds
{
    [GeneratedRegex("^[CNFPEGRcnfpegr]\\d*$")]
    private static partial Regex StandardNumeric();

    [GeneratedRegex("^[Dd]\\d+$")]
    private static partial Regex IntegerDigits();

    [GeneratedRegex("^[#0,.%‰ ]+$")]
    private static partial Regex CustomNumeric();

    public static DataFieldKind Infer(string format)
    {
        var text = format.Trim();
        if (text.Length == 0)
        {
            return DataFieldKind.Unknown;
        }

        // A lone letter is read as a standard format, so "d" alone is Date, while "D5" is Integer.
        if (text.Length == 1)
        {
            switch (text[0])
            {
                case 'd' or 'D' or 'm' or 'M' or 'y' or 'Y':
                    return DataFieldKind.Date;
                case 'o' or 'O' or 's' or 't' or 'T' or 'u' or 'U':
                    return DataFieldKind.DateTime;
                default:
                    return StandardNumeric().IsMatch(text) ? DataFieldKind.Decimal : DataFieldKind.Unknown;
            }
        }

        if (IntegerDigits().IsMatch(text))
        {
            return DataFieldKind.Integer;
        }

        if (StandardNumeric().IsMatch(text))
        {
            return DataFieldKind.Decimal;
        }

        // Time letters are tested first, so "dd.MM.yyyy HH:mm" is DateTime and "dd.MM.yyyy" is
        // Date. The checks are case-sensitive: "MM" marks months and "mm" minutes.
        if (text.Contains("HH", StringComparison.Ordinal) || text.Contains("hh", StringComparison.Ordinal)
            || text.Contains("mm", StringComparison.Ordinal) || text.Contains("ss", StringComparison.Ordinal))
        {
            return DataFieldKind.DateTime;
        }

        if (text.Contains("yy", StringComparison.Ordinal) || text.Contains("MM", StringComparison.Ordinal)
            || text.Contains("dd", StringComparison.Ordinal))
        {
            return DataFieldKind.Date;
        }

        // Besides patterns like "#,##0.00", any remaining format containing 0 or #, such as "0
        // pcs", counts as numeric.
        if (CustomNumeric().IsMatch(text) || text.Contains('0') || text.Contains('#'))
        {
            return DataFieldKind.Decimal;
        }

        return DataFieldKind.Unknown;
    }
}

/*
 * Checks Czech bank account numbers and builds IBANs from them, and validates IBANs and ISO 11649
 * creditor references. Input first goes through Normalize, then either the Czech account path
 * (regex split, weighted mod 11 checks on prefix and number, BBAN assembly, check digits) or the
 * IBAN path (shape regex plus the mod 97 test). Both paths end in Mod97, which works digit by
 * digit so strings of any length can be checked. The methods keep no state between calls.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NetReporter.Payments;

/// <summary>
/// Převod českého čísla účtu [předčíslí-]číslo/banka na IBAN a ověření IBANu i referenčních čísel věřitele
/// (mod 97 podle ISO 13616 / ISO 11649).
/// </summary>
internal static class IbanTools
{
    /// <summary>
    /// Six weights, one per digit of the longest allowed prefix. PassesMod11 pads shorter prefixes
    /// to this length.
    /// </summary>
    private static readonly int[] PrefixWeights = [10, 5, 8, 4, 2, 1];
    /// <summary>
    /// Ten weights, one per digit of the longest allowed account number.
    /// </summary>
    private static readonly int[] NumberWeights = [6, 3, 7, 9, 10, 5, 8, 4, 2, 1];

    /// <summary>
    /// Matched against normalized text, so spaces around the dash or slash have already been
    /// removed. The prefix is optional, the number has 2 to 10 digits and the bank code exactly 4.
    /// </summary>
    private static readonly Regex CzechAccount = new(@"^(?:(?<prefix>\d{1,6})-)?(?<number>\d{2,10})/(?<bank>\d{4})$", RegexOptions.Compiled);
    /// <summary>
    /// Two letters, two check digits and 1 to 30 alphanumerics give 5 to 34 characters, the same
    /// bounds IsValidIban checks on length.
    /// </summary>
    private static readonly Regex IbanShape = new(@"^[A-Z]{2}\d{2}[A-Z0-9]{1,30}$", RegexOptions.Compiled);
    private static readonly Regex RfShape = new(@"^RF\d{2}[A-Z0-9]{1,21}$", RegexOptions.Compiled);

    /// <summary>
    /// Removes every whitespace character, including ones inside the text, and upper-cases
    /// invariantly, so "cz65 0800" becomes "CZ650800". Null gives an empty string.
    /// </summary>
    public static string Normalize(string? text) =>
        text is null ? string.Empty : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The first four characters are moved to the end before the mod 97 test. For "AB12CDEF" the
    /// text checked is "CDEFAB12". The IBAN is valid only when the remainder is 1.
    /// </summary>
    public static bool IsValidIban(string normalized) =>
        normalized.Length is >= 5 and <= 34 && IbanShape.IsMatch(normalized) && Mod97(normalized[4..] + normalized[..4]) == 1;

    /// <summary>
    /// Same rotation and remainder-1 rule as IsValidIban, but the text must start with "RF" and be
    /// 5 to 25 characters long.
    /// </summary>
    public static bool IsValidRfReference(string normalized) =>
        normalized.Length is >= 5 and <= 25 && RfShape.IsMatch(normalized) && Mod97(normalized[4..] + normalized[..4]) == 1;

    /// <summary>IBAN po čtyřech znacích (psaná forma).</summary>
    public static string Group(string iban)
    {
        // Capacity allows one space per four characters. For "ABCDEFGHIJ" the loop yields "ABCD
        // EFGH IJ".
        var builder = new System.Text.StringBuilder(iban.Length + iban.Length / 4);
        for (var i = 0; i < iban.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                builder.Append(' ');
            }
            builder.Append(iban[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Vezme IBAN nebo číslo účtu ve tvaru [předčíslí-]číslo/banka. Z čísla účtu odvodí IBAN
    /// doplněním kontrolního součtu mod 97.
    /// </summary>
    public static bool TryToIban(string? input, out string iban, out string error)
    {
        // The slash is looked for in the raw input, before normalization. Any text containing '/'
        // takes the Czech account path, even if it is otherwise IBAN-shaped.
        if (input is not null && input.Contains('/'))
        {
            return TryFromCzechAccount(input, out iban, out error);
        }

        iban = Normalize(input);
        error = string.Empty;
        if (iban.Length == 0)
        {
            error = "IBAN ani číslo účtu není zadané.";
            return false;
        }
        if (IsValidIban(iban))
        {
            return true;
        }
        error = $"'{iban}' není platný IBAN (tvar nebo kontrolní součet modulo 97).";
        // Cleared so a caller never gets back a value that failed the check.
        iban = string.Empty;
        return false;
    }

    /// <summary>
    /// Z [předčíslí-]číslo/banka spočítá kontrolní součet a sestaví IBAN. Předčíslí i číslo účtu projdou
    /// kontrolou modulo 11 (váhy 10-5-8-4-2-1 a 6-3-7-9-10-5-8-4-2-1), kód banky je čtyřmístný.
    /// </summary>
    public static bool TryFromCzechAccount(string? account, out string iban, out string error)
    {
        iban = string.Empty;
        error = string.Empty;
        var normalized = Normalize(account);
        var match = CzechAccount.Match(normalized);
        if (!match.Success)
        {
            error = $"Číslo účtu '{normalized}' nemá tvar [předčíslí-]číslo/kód banky (číslo má 2 až 10 číslic, kód banky 4).";
            return false;
        }

        // The prefix group only succeeds when a prefix and dash were present. Otherwise prefix
        // stays empty and skips its mod 11 check.
        var prefix = match.Groups["prefix"].Success ? match.Groups["prefix"].Value : string.Empty;
        var number = match.Groups["number"].Value;
        var bank = match.Groups["bank"].Value;
        // Example: prefix "19" pads to "000019", the sum is 1*2 + 9*1 = 11, and 11 % 11 = 0, so it
        // passes.
        if (prefix.Length > 0 && !PassesMod11(prefix, PrefixWeights))
        {
            error = $"Předčíslí '{prefix}' neprošlo kontrolou modulo 11.";
            return false;
        }
        if (!PassesMod11(number, NumberWeights))
        {
            error = $"Číslo účtu '{number}' neprošlo kontrolou modulo 11.";
            return false;
        }

        // BBAN = banka(4) + předčíslí(6) + číslo(10); kontrolní součet z BBAN + "123500" (CZ00).
        var bban = bank + prefix.PadLeft(6, '0') + number.PadLeft(10, '0');
        // Mod97 returns 0 to 96 here because the BBAN is all digits, so check lies between 2 and
        // 98.
        var check = 98 - Mod97(bban + "123500");
        // The "00" format keeps two check digits. A check of 5 is written as "05".
        iban = "CZ" + check.ToString("00", CultureInfo.InvariantCulture) + bban;
        return true;
    }

    private static bool PassesMod11(string digits, int[] weights)
    {
        // Leading zeros add nothing to the sum, so padding does not change the result for short
        // inputs.
        var padded = digits.PadLeft(weights.Length, '0');
        var sum = 0;
        for (var i = 0; i < weights.Length; i++)
        {
            sum += (padded[i] - '0') * weights[i];
        }
        return sum % 11 == 0;
    }

    /// <summary>Zbytek po dělení 97 (písmena jako 10–35); nevalidní znak vrací -1.</summary>
    private static int Mod97(string text)
    {
        var remainder = 0;
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9')
            {
                // Taking the remainder at each step keeps the value below 97 before each multiply,
                // so long strings cannot overflow an int.
                remainder = (remainder * 10 + (c - '0')) % 97;
            }
            else if (c is >= 'A' and <= 'Z')
            {
                // A letter counts as a two-digit number from 10 to 35, hence the multiply by 100.
                // For "A1", A gives 10, then (10*10 + 1) % 97 = 4.
                remainder = (remainder * 100 + (c - 'A' + 10)) % 97;
            }
            else
            {
                // -1 can never equal 1, so any character outside 0-9 and A-Z makes the IBAN and RF
                // checks fail.
                return -1;
            }
        }
        return remainder;
    }
}

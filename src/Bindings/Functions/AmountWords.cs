/*
 * Spells a decimal amount in Czech words, with the currency's noun forms for one, for two to four
 * and for five or more. Format rounds the absolute value to two decimals, splits it into whole
 * units and hundredths, and spells each part through Words. Words takes the scale groups from
 * Scales, largest first, recursing for each group's count, and passes the remainder below a
 * thousand to BelowThousand. Grammatical gender is passed down each call so that one and two agree
 * with the noun they count.
 */
using System.Text;

namespace NetReporter.Bindings.Functions;

/// <summary>An amount written in words, as printed on Czech payment documents: "sto dvacet tři koruny české a padesát haléřů".</summary>
internal static class AmountWords
{
    private enum Gender { Masculine, Feminine, Neuter }

    /// <summary>Noun forms for one, two to four, and five or more, with the gender the numeral agrees with.</summary>
    private sealed record Noun(Gender Gender, string One, string Few, string Many)
    {
        /// <summary>
        /// The first part of the &amp;&amp; checks the last digit and the second the last two
        /// digits, so 22 gives Few ("dvacet dva koruny české"), 12 gives Many, 21 gives Many, and
        /// only exactly 1 gives One.
        /// </summary>
        public string For(decimal n) =>
            n == 1 ? One : n % 10 is >= 2 and <= 4 && n % 100 is < 10 or >= 20 ? Few : Many;
    }

    private static readonly Dictionary<string, (Noun Main, Noun Sub)> Currencies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CZK"] = (new(Gender.Feminine, "koruna česká", "koruny české", "korun českých"), new(Gender.Masculine, "haléř", "haléře", "haléřů")),
        ["EUR"] = (new(Gender.Neuter, "euro", "eura", "eur"), new(Gender.Masculine, "cent", "centy", "centů")),
    };

    /// <summary>Scales above the thousands group, largest first.</summary>
    private static readonly (decimal Size, Noun Name)[] Scales =
    [
        (1_000_000_000_000m, new(Gender.Masculine, "bilion", "biliony", "bilionů")),
        (1_000_000_000m, new(Gender.Feminine, "miliarda", "miliardy", "miliard")),
        (1_000_000m, new(Gender.Masculine, "milion", "miliony", "milionů")),
        (1_000m, new(Gender.Masculine, "tisíc", "tisíce", "tisíc")),
    ];

    private static readonly string[] Units =
    [
        "nula", "jeden", "dva", "tři", "čtyři", "pět", "šest", "sedm", "osm", "devět", "deset",
        "jedenáct", "dvanáct", "třináct", "čtrnáct", "patnáct", "šestnáct", "sedmnáct", "osmnáct", "devatenáct",
    ];

    private static readonly string[] Tens = ["", "", "dvacet", "třicet", "čtyřicet", "padesát", "šedesát", "sedmdesát", "osmdesát", "devadesát"];

    private static readonly string[] Hundreds = ["", "sto", "dvě stě", "tři sta", "čtyři sta", "pět set", "šest set", "sedm set", "osm set", "devět set"];

    /// <summary>The amount, rounded to two decimals, in words with the currency's noun forms; the fraction follows after "a".</summary>
    /// <exception cref="ArgumentException">The language or currency is not supported.</exception>
    public static string Format(decimal value, string currency = "CZK", string language = "cs")
    {
        if (!string.Equals(language, "cs", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Jazyk '{language}' není pro částku slovy podporován (jen cs).", nameof(language));
        }

        if (!Currencies.TryGetValue(currency, out var nouns))
        {
            throw new ArgumentException($"Měna '{currency}' není pro částku slovy podporována (CZK, EUR).", nameof(currency));
        }

        // Midpoint rounding away from zero on the absolute value turns 1.005 into 1.01; the sign
        // is handled on its own below.
        var amount = Math.Round(Math.Abs(value), 2, MidpointRounding.AwayFromZero);
        var whole = decimal.Truncate(amount);
        var cents = (amount - whole) * 100;
        // The sign is added only when the rounded amount is nonzero, so -0.001 prints "nula korun
        // českých" with no "minus".
        var sb = new StringBuilder(value < 0 && amount > 0 ? "minus " : "");
        sb.Append(Words(whole, nouns.Main.Gender)).Append(' ').Append(nouns.Main.For(whole));
        // A zero fraction is left out, so 5.00 CZK reads "pět korun českých"; cents is a whole
        // number here because amount has at most two decimals.
        if (cents > 0)
        {
            sb.Append(" a ").Append(Words(cents, nouns.Sub.Gender)).Append(' ').Append(nouns.Sub.For(cents));
        }

        return sb.ToString();
    }

    private static string Words(decimal n, Gender gender)
    {
        if (n == 0)
        {
            return Units[0];
        }

        var parts = new List<string>();
        // For 2 001 000: the million step gives count 2 and appends "dva miliony"; the thousand
        // step gives count 1, whose masculine numeral is dropped, so it appends just "tisíc".
        foreach (var (size, name) in Scales)
        {
            // Only the largest scale can leave a count of a thousand or more, and the recursive
            // Words call spells such a count with the scales again.
            var count = decimal.Truncate(n / size);
            n -= count * size;
            if (count == 0)
            {
                continue;
            }

            // "tisíc", "milion", but "dva tisíce", "jedna miliarda".
            if (count != 1 || name.Gender == Gender.Feminine)
            {
                parts.Add(Words(count, name.Gender));
            }

            parts.Add(name.For(count));
        }

        if (n > 0)
        {
            // After every scale has been taken off, n is a whole number below 1000, so the int
            // cast cannot overflow.
            parts.Add(BelowThousand((int)n, gender));
        }

        return string.Join(' ', parts);
    }

    private static string BelowThousand(int n, Gender gender)
    {
        var parts = new List<string>();
        if (n >= 100)
        {
            parts.Add(Hundreds[n / 100]);
        }

        n %= 100;
        // 10 to 19 are single words in Units, so a tens word is added only from 20 up.
        if (n >= 20)
        {
            parts.Add(Tens[n / 10]);
            n %= 10;
        }

        if (n > 0)
        {
            // Gender changes only one and two: two euros read "dvě eura" because EUR is neuter,
            // while 2 CZK reads "dvě koruny české" because CZK is feminine.
            parts.Add((n, gender) switch
            {
                (1, Gender.Feminine) => "jedna",
                (1, Gender.Neuter) => "jedno",
                (2, not Gender.Masculine) => "dvě",
                _ => Units[n],
            });
        }

        return string.Join(' ', parts);
    }
}

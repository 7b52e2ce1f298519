/*
 * Guesses what a data field holds from its name alone. Tokenize strips diacritics and splits
 * separators, camel-case humps and acronyms into lowercase words. Classify tests the first word,
 * the last word and all words joined against fixed English and Czech word lists in a set priority
 * order, and returns the first match. InferKind reduces that category to a data kind. The sets use
 * ordinal comparison, so entries must stay lowercase and diacritic-free to match tokens.
 */
using System.Text;

namespace NetReporter.Template.DataContract;

internal static class FieldNameHeuristics
{
    /// <summary>
    /// Prefixes count as flags only when more words follow, so "isPaid" is Boolean but a bare "is"
    /// is not.
    /// </summary>
    private static readonly HashSet<string> BooleanFirst = new(StringComparer.Ordinal)
    {
        "is", "has", "show", "can", "allow", "use", "enable", "enabled", "hide",
    };

    private static readonly HashSet<string> BooleanWhole = new(StringComparer.Ordinal)
    {
        "paid", "zaplaceno", "active", "aktivni", "visible", "checked", "hidden",
        "approved", "schvaleno", "cancelled", "storno",
    };

    /// <summary>
    /// These also need a preceding word: "createdAt" is DateTime, while a lone "at" or "time" is
    /// not.
    /// </summary>
    private static readonly HashSet<string> DateTimeLast = new(StringComparer.Ordinal)
    {
        "time", "at", "cas", "timestamp",
    };

    private static readonly HashSet<string> DateFirst = new(StringComparer.Ordinal)
    {
        "datum", "date", "due", "valid", "splatnost", "duzp",
    };

    private static readonly HashSet<string> DateWhole = new(StringComparer.Ordinal)
    {
        "created", "issued", "updated", "expiry", "expiration", "splatnost",
        "duzp", "vystaveno", "datum", "date",
    };

    private static readonly HashSet<string> DateLast = new(StringComparer.Ordinal)
    {
        "date", "datum", "splatnost", "duzp",
    };

    private static readonly HashSet<string> RateLast = new(StringComparer.Ordinal)
    {
        "rate", "sazba", "percent", "procento", "discount", "sleva", "margin", "marze", "ratio",
    };

    private static readonly HashSet<string> QuantityLast = new(StringComparer.Ordinal)
    {
        "qty", "quantity", "mnozstvi", "count", "pocet", "index", "no", "poradi", "pos", "position",
    };

    private static readonly HashSet<string> MoneyLast = new(StringComparer.Ordinal)
    {
        "price", "cena", "amount", "castka", "total", "celkem", "sum", "subtotal",
        "base", "zaklad", "vat", "dph", "revenue", "value", "cost", "naklady",
        "balance", "fee", "tax",
    };

    /// <summary>
    /// The first passing test decides, so order matters. "showTotal" is Boolean before Money is
    /// tried, and "vatId" is VatId although "vat" is a money word. "totalCount" is Quantity, and
    /// "addressCity" is Street because the address prefix is tested before City. A name with no
    /// letters or digits gives Other.
    /// </summary>
    public static NameCategory Classify(string name)
    {
        var words = Tokenize(name);
        if (words.Count == 0)
        {
            return NameCategory.Other;
        }

        var first = words[0];
        var last = words[^1];
        // Joining lets "VAT_ID", "vatId" and "VatID" all compare as "vatid".
        var joined = string.Concat(words);

        if ((BooleanFirst.Contains(first) && words.Count > 1) || BooleanWhole.Contains(joined))
        {
            return NameCategory.Boolean;
        }

        if (joined is "dic" or "vatid" or "taxid" or "vatnumber" || last is "dic")
        {
            return NameCategory.VatId;
        }

        if (joined is "ico" or "ic" or "companyid" or "icoid" || last is "ico")
        {
            return NameCategory.CompanyId;
        }

        if (last is "iban")
        {
            return NameCategory.Iban;
        }

        if (last is "bic" or "swift")
        {
            return NameCategory.Bic;
        }

        if (last is "account" or "ucet")
        {
            return NameCategory.Account;
        }

        if (joined is "vs" or "ks" or "ss" or "variabilnisymbol" or "konstantnisymbol" or "specifickysymbol"
            || last is "vs" or "ks" or "ss")
        {
            return NameCategory.Symbol;
        }

        // The substring test also catches names whose last word is not email, such as
        // "emailAddress".
        if (last is "email" or "mail" || joined.Contains("email", StringComparison.Ordinal))
        {
            return NameCategory.Email;
        }

        if (last is "phone" or "tel" or "telefon" or "mobil" or "mobile" or "gsm" || first is "tel")
        {
            return NameCategory.Phone;
        }

        if (last is "url" or "web" or "link" or "website" or "odkaz")
        {
            return NameCategory.Url;
        }

        if (last is "street" or "ulice" || first is "address" or "adresa")
        {
            return NameCategory.Street;
        }

        if (last is "city" or "mesto" or "obec")
        {
            return NameCategory.City;
        }

        if (last is "zip" or "psc" or "postcode" or "postalcode")
        {
            return NameCategory.Zip;
        }

        if (last is "country" or "zeme" or "stat")
        {
            return NameCategory.Country;
        }

        if (last is "currency" or "mena")
        {
            return NameCategory.Currency;
        }

        if (last is "unit" or "mj" or "jednotka")
        {
            return NameCategory.Unit;
        }

        // The joined check keeps a lone "timestamp" as DateTime, since the last-word rule needs
        // two words.
        if ((DateTimeLast.Contains(last) && words.Count > 1) || joined is "timestamp")
        {
            return NameCategory.DateTime;
        }

        // The first-word test runs before Money, so "dueAmount" is a Date.
        if (DateFirst.Contains(first) || DateWhole.Contains(joined) || DateLast.Contains(last))
        {
            return NameCategory.Date;
        }

        if (RateLast.Contains(last))
        {
            return NameCategory.Rate;
        }

        if (QuantityLast.Contains(last))
        {
            return NameCategory.Quantity;
        }

        if (MoneyLast.Contains(last))
        {
            return NameCategory.Money;
        }

        if (last is "name" or "nazev" or "title" or "jmeno" or "prijmeni")
        {
            return NameCategory.Name;
        }

        if (last is "note" or "text" or "poznamka" or "komentar" or "description" or "popis" or "comment")
        {
            return NameCategory.Note;
        }

        if (last is "number" or "cislo" or "code" or "kod" or "id")
        {
            return NameCategory.Code;
        }

        return NameCategory.Other;
    }

    /// <summary>
    /// Only date, time, numeric and flag categories carry a kind. Text categories such as Email,
    /// Name or Code give Unknown.
    /// </summary>
    public static DataFieldKind InferKind(string name) => Classify(name) switch
    {
        NameCategory.Date => DataFieldKind.Date,
        NameCategory.DateTime => DataFieldKind.DateTime,
        NameCategory.Money or NameCategory.Rate => DataFieldKind.Decimal,
        NameCategory.Quantity => DataFieldKind.Integer,
        NameCategory.Boolean => DataFieldKind.Boolean,
        _ => DataFieldKind.Unknown,
    };

    /// <summary>
    /// Non-alphanumeric characters end a word and are dropped. An uppercase letter starts a new
    /// word after a lowercase letter or digit, or when it ends an acronym before a lowercase
    /// letter. "invoiceDueDate" gives invoice, due, date, and "HTMLParser" gives html, parser.
    /// "VAT2Rate" gives vat2, rate, since a digit after letters does not split.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string name)
    {
        var text = RemoveDiacritics(name);
        var words = new List<string>();
        var current = new StringBuilder();

        void Flush()
        {
            if (current.Length == 0)
            {
                return;
            }

            words.Add(current.ToString());
            current.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (!char.IsLetterOrDigit(ch))
            {
                Flush();
                continue;
            }

            // A non-empty buffer means i is at least 1, so text[i - 1] is in range. The '\0' used
            // at the end is not lowercase, so a trailing capital stays in its acronym.
            if (current.Length > 0 && char.IsUpper(ch))
            {
                var prev = text[i - 1];
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                var boundary = char.IsLower(prev) || char.IsDigit(prev)
                               || (char.IsUpper(prev) && char.IsLower(next));
                if (boundary)
                {
                    Flush();
                }
            }

            current.Append(char.ToLowerInvariant(ch));
        }

        Flush();
        return words;
    }

    /// <summary>
    /// Form D splits accented letters into a base letter plus combining marks, which are dropped
    /// before recomposing: "Částka" becomes "Castka".
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}

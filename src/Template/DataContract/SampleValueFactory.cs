/*
 * Produces placeholder JSON values for template data fields so a report can render without real
 * data. Create decides in priority order: the field's hint, then supplied example values for
 * untyped or string fields, then a value built from the kind. Any remaining text is chosen by
 * classifying the field name. The english flag switches samples between English and Czech
 * variants, referenceDate anchors dates, and index varies values between rows.
 */
using System.Text.Json.Nodes;

namespace NetReporter.Template.DataContract;

internal sealed class SampleValueFactory
{
    internal const string CompanyId = "12345679";
    internal const string Iban = "CZ6508000000192000145399";
    internal const string Ean13 = "5901234123457";

    private const string PlaceholderSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"160\" height=\"60\" viewBox=\"0 0 160 60\">"
        + "<rect width=\"160\" height=\"60\" rx=\"6\" fill=\"#E5E7EB\"/>"
        + "<text x=\"80\" y=\"36\" font-size=\"16\" text-anchor=\"middle\" fill=\"#6B7280\" font-family=\"sans-serif\">OBRÁZEK</text></svg>";

    private readonly bool english;
    private readonly DateOnly referenceDate;

    public SampleValueFactory(bool english, DateOnly referenceDate)
    {
        this.english = english;
        this.referenceDate = referenceDate;
    }

    /// <summary>
    /// Example values cycle by index modulo their count, so with three examples index 4 gets the
    /// second. Group keys change every two rows: 0 and 1 give A, 2 and 3 give B, wrapping after Z.
    /// Booleans alternate starting with true.
    /// </summary>
    public JsonNode? Create(DataField field, string name, string? parentName, int index) => field.Hint switch
    {
        DataFieldHint.ImageSource => "data:image/svg+xml;base64,"
                               + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(PlaceholderSvg)),
        DataFieldHint.Url => english ? "https://www.example.com" : "https://www.example.cz",
        DataFieldHint.Barcode => Ean13,
        DataFieldHint.StyleName => field.ExampleValues.Count > 0 ? field.ExampleValues[index % field.ExampleValues.Count] : "base",
        DataFieldHint.Language => english ? "en-US" : "cs-CZ",
        DataFieldHint.GroupKey => (english ? "Group " : "Skupina ") + (char)('A' + (index / 2) % 26),
        DataFieldHint.CountValue => 1,
        _ when field.ExampleValues.Count > 0 && (field.Kind is DataFieldKind.Unknown or DataFieldKind.String)
            => field.ExampleValues[index % field.ExampleValues.Count],
        _ => field.Kind switch
        {
            DataFieldKind.Boolean => index % 2 == 0,
            DataFieldKind.Date => FormatDate(DateFor(name, index)),
            DataFieldKind.DateTime => FormatDate(DateFor(name, index)) + "T09:30:00",
            DataFieldKind.Integer => index + 1,
            DataFieldKind.Decimal => NumberFor(field, name, index),
            _ => Text(name, parentName, index),
        },
    };

    /// <summary>
    /// Due-date names shift 14 days past the reference date, plus one day per row: "dueDate" at
    /// index 2 lands 16 days after it.
    /// </summary>
    private DateOnly DateFor(string name, int index)
    {
        var words = FieldNameHeuristics.Tokenize(name);
        var offset = words.Contains("due") || words.Contains("splatnost") ? 14 : 0;
        return referenceDate.AddDays(offset + index);
    }

    private static string FormatDate(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The name is classified again because a field can be Decimal for other reasons, such as its
    /// format. Money grows per row, so index 1 gives 2501.00. A P format multiplies by 100 when
    /// printed, so such rates get 0.21. Other decimals lie from 100 + 40 × (index + 1) up to 29
    /// above it.
    /// </summary>
    private static JsonNode? NumberFor(DataField field, string name, int index)
    {
        return FieldNameHeuristics.Classify(name) switch
        {
            NameCategory.Money => Decimal(1250.50m * (index + 1)),
            NameCategory.Rate => field.Format is { Length: > 0 } format
                                 && char.ToUpperInvariant(format[0]) == 'P'
                ? Decimal(0.21m) : Decimal(21m),
            NameCategory.Quantity => index + 1,
            _ => Decimal(100m + (index + 1) * 40m + StableHash(name) % 30),
        };
    }

    private static JsonNode? Decimal(decimal value) => JsonValue.Create(value);

    /// <summary>
    /// Uses FNV-1a over UTF-16 characters, masked non-negative so % 30 stays within 0 to 29. Unlike
    /// string.GetHashCode, it is the same in every process, keeping samples repeatable.
    /// </summary>
    private static int StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 16777619;
        }

        return (int)(hash & 0x7fffffff);
    }

    /// <summary>
    /// Symbol names ending in "ks" get a short constant. Code values end in the row number padded
    /// to four digits, so index 6 ends in 0007. Other text falls back to the field name plus the
    /// row number.
    /// </summary>
    private string Text(string name, string? parentName, int index)
    {
        var n = index + 1;
        return FieldNameHeuristics.Classify(name) switch
        {
            NameCategory.Email => english ? "info@example.com" : "info@example.cz",
            NameCategory.Phone => english ? "+44 20 7946 0958" : "+420 777 123 456",
            NameCategory.CompanyId => CompanyId,
            NameCategory.VatId => "CZ12345679",
            NameCategory.Iban => Iban,
            NameCategory.Bic => "GIBACZPX",
            // Czech bank accounts and Czech variable symbols can appear in English reports too.
            NameCategory.Account => "19-2000145399/0800",
            NameCategory.Symbol => FieldNameHeuristics.Tokenize(name)[^1] is "ks" ? "0308" : "2026000123",
            NameCategory.Url => english ? "https://www.example.com" : "https://www.example.cz",
            NameCategory.Street => english ? "1 Main Street" : "Václavské náměstí 1",
            NameCategory.City => english ? "London" : "Praha",
            NameCategory.Zip => english ? "SW1A 1AA" : "110 00",
            NameCategory.Country => english ? "United Kingdom" : "Česká republika",
            NameCategory.Currency => english ? "EUR" : "CZK",
            NameCategory.Unit => english ? "pcs" : "ks",
            NameCategory.Name => PersonOrCompany(parentName, n),
            NameCategory.Note => english ? "Sample note." : "Ukázková poznámka.",
            NameCategory.Code => $"2026-{n:D4}",
            _ => $"{name} {n}",
        };
    }

    /// <summary>
    /// Supplier words are checked before customer words, then item collections. The literal parent
    /// "[*]" tokenizes to nothing, so it is compared whole.
    /// </summary>
    private string PersonOrCompany(string? parentName, int n)
    {
        var parent = FieldNameHeuristics.Tokenize(parentName ?? "");
        if (parent.Contains("supplier") || parent.Contains("dodavatel") || parent.Contains("seller"))
        {
            return english ? "Supplier Ltd." : "Dodavatel s.r.o.";
        }

        if (parent.Contains("customer") || parent.Contains("odberatel") || parent.Contains("buyer") || parent.Contains("client"))
        {
            return english ? "Customer Inc." : "Odběratel a.s.";
        }

        if (parentName == "[*]" || parent.Contains("items") || parent.Contains("item")
            || parent.Contains("polozky") || parent.Contains("polozka"))
        {
            return english ? $"Item {n}" : $"Položka {n}";
        }

        return english ? $"Name {n}" : $"Název {n}";
    }
}

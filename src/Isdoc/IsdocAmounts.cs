using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace NetReporter.Isdoc;

/// <summary>
/// Amount, date, text and identifier helpers for ISDOC output.
/// </summary>
internal static class IsdocAmounts
{
    /// <summary>
    /// Street is matched lazily, then a trailing number like "12", "12a" or "1234/5b". "Dlouhá
    /// 12/3a" gives ("Dlouhá", "12/3a").
    /// </summary>
    private static readonly Regex StreetAndNumber = new(@"^(?<street>.*?)\s*(?<number>\d+[A-Za-z]?(?:/\d+[A-Za-z]?)?)$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Midpoints move away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Základ daně; když není ruční, odvodíme ho z množství a ceny.</summary>
    public static decimal Base(IsdocInvoiceLine line)
        => Round(line.BaseAmount ?? line.Quantity * line.UnitPrice);

    /// <summary>Výše daně; když není ruční, odvodíme ji ze základu a sazby.</summary>
    public static decimal Vat(IsdocInvoiceLine line)
        => Round(line.VatAmount ?? Base(line) * line.VatRate / 100m);

    /// <summary>Celková cena s daní.</summary>
    public static decimal Total(IsdocInvoiceLine line) => Base(line) + Vat(line);

    /// <summary>Jednotková cena s daní.</summary>
    public static decimal UnitPriceWithVat(IsdocInvoiceLine line)
        => decimal.Round(line.UnitPrice * (1m + line.VatRate / 100m), 6, MidpointRounding.AwayFromZero);

    /// <summary>Desetinné číslo s tečkou bez ohledu na kulturu.</summary>
    public static string Number(decimal value) => value.ToString("0.00####", CultureInfo.InvariantCulture);

    /// <summary>Datum ve formátu yyyy-MM-dd.</summary>
    public static string Date(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Odstraní znaky zakázané v XML a okolní mezery.</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
            {
                builder.Append(c);
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>Rozdělí ulici a číslo popisné.</summary>
    public static (string Street, string HouseNumber) SplitStreet(string? street)
    {
        string full = Clean(street);
        Match match = StreetAndNumber.Match(full);
        // The street group must be non-empty, so a bare "12" stays as the street with no house
        // number.
        if (match.Success && match.Groups["street"].Length > 0)
        {
            return (match.Groups["street"].Value, match.Groups["number"].Value);
        }
        return (full, string.Empty);
    }

    /// <summary>Stabilní identifikátor dokumentu odvozený z IČ dodavatele a čísla dokladu.</summary>
    public static Guid DeriveUuid(IsdocInvoice invoice)
    {
        // The same supplier ID and number always give the same Guid. The prefix and "|" separators
        // keep the fields apart.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"isdoc|{Clean(invoice.Supplier.CompanyId)}|{Clean(invoice.Number)}"));
        byte[] bytes = hash[..16];
        // Verze 5 a varianta RFC 4122.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        // The top two bits of byte 8 become 10.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // bigEndian keeps byte 6 where the version digit shows in the text form
        // "xxxxxxxx-xxxx-5xxx-...".
        return new Guid(bytes, bigEndian: true);
    }

    /// <summary>
    /// Codes match case-insensitively. Unknown codes return null.
    /// </summary>
    public static string? KnownCountryName(string code) => code.ToUpperInvariant() switch
    {
        "CZ" => "Česká republika",
        "SK" => "Slovensko",
        "DE" => "Německo",
        "AT" => "Rakousko",
        "PL" => "Polsko",
        "HU" => "Maďarsko",
        "FR" => "Francie",
        "IT" => "Itálie",
        "ES" => "Španělsko",
        "NL" => "Nizozemsko",
        "BE" => "Belgie",
        "GB" => "Spojené království",
        "US" => "Spojené státy americké",
        "CH" => "Švýcarsko",
        _ => null,
    };
}

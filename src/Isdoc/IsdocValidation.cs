/*
 * Checks a finished IsdocInvoice against rules that go beyond the XSD and throws ArgumentException
 * with a Czech message at the first failure. Validate checks the top-level fields first, then both
 * parties, then every line, then whether the VAT recap covers the line rates, and last the
 * optional payment. This order decides which error is reported when several apply.
 */
using System.Text.RegularExpressions;
using NetReporter.Payments;

namespace NetReporter.Isdoc;

/// <summary>
/// Kontrola dokladu nad rámec XSD: povinný název a kód země stran, popis a sazba DPH řádků, rekapitulace DPH,
/// kontrolní číslice IBAN a povolené druhy dokladů a způsoby platby.
/// </summary>
internal static class IsdocValidation
{
    /// <summary>
    /// These patterns accept ASCII letters only, in any case, so "czk" and "cz" pass.
    /// </summary>
    private static readonly Regex Letters3 = new("^[A-Za-z]{3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Letters2 = new("^[A-Za-z]{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// These are the allowed payment means codes; the builder's default of 42 is among them.
    /// </summary>
    private static readonly int[] MeansCodes = [10, 20, 31, 42, 48, 49, 50, 97];

    /// <summary>Ověří doklad; při chybě vyhodí <see cref="ArgumentException"/>.</summary>
    public static void Validate(IsdocInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        // The number is checked after IsdocAmounts.Clean, so text that is blank once cleaned is
        // rejected.
        if (string.IsNullOrWhiteSpace(IsdocAmounts.Clean(invoice.Number)))
        {
            throw Invalid("Číslo dokladu (Number) nesmí být prázdné.");
        }

        // This catches integer values cast to the enum that match none of its members.
        if (!Enum.IsDefined(invoice.DocumentType))
        {
            throw Invalid("Druh dokladu " + (int)invoice.DocumentType + " není v ISDOC (povoleno 1 až 7).");
        }

        if (invoice.CurrencyCode is null || !Letters3.IsMatch(invoice.CurrencyCode))
        {
            throw Invalid("Měna '" + invoice.CurrencyCode + "' musí mít tři písmena (ISO 4217).");
        }

        // A null IssuingSystem passes; only a length above 80 characters fails.
        if (invoice.IssuingSystem is { Length: > 80 })
        {
            throw Invalid("Název vystavujícího systému (IssuingSystem) smí mít nejvýše 80 znaků.");
        }

        if (invoice.PaidDeposits < 0m)
        {
            throw Invalid("Odečtené zálohy (PaidDeposits) nesmí být záporné.");
        }

        ValidateParty(invoice.Supplier, "Dodavatel (Supplier)");
        ValidateParty(invoice.Customer, "Odběratel (Customer)");

        if (invoice.Lines is null || invoice.Lines.Count == 0)
        {
            throw Invalid("Doklad musí mít alespoň jeden řádek (Lines).");
        }

        for (var index = 0; index < invoice.Lines.Count; index++)
        {
            var line = invoice.Lines[index] ?? throw Invalid("Řádek " + (index + 1) + " je prázdný.");
            if (string.IsNullOrWhiteSpace(IsdocAmounts.Clean(line.Description)))
            {
                throw Invalid("Řádek " + (index + 1) + " nemá popis (Description).");
            }

            // Both bounds are inclusive: 0 and 100 pass, and 100.01 fails.
            if (line.VatRate < 0m || line.VatRate > 100m)
            {
                throw Invalid("Řádek " + (index + 1) + ": sazba DPH " + line.VatRate + " musí být v rozsahu 0 až 100 %.");
            }

            if (!invoice.VatApplicable && line.VatRate != 0m)
            {
                throw Invalid("Řádek " + (index + 1) + ": dodavatel není plátce DPH (VatApplicable = false), sazba DPH musí být 0.");
            }
        }

        var recap = invoice.VatRecap;
        if (recap is not null)
        {
            // Each distinct line rate needs a recap entry with an equal Rate. Decimal equality
            // ignores scale, so 21 matches 21.00. Extra recap rates are not rejected. An empty
            // recap list fails, because All on an empty list is true.
            foreach (var rate in invoice.Lines.Select(line => line.VatRate).Distinct())
            {
                if (recap.All(summary => summary.Rate != rate))
                {
                    throw Invalid("Rekapitulace DPH (VatRecap) neobsahuje sazbu " + rate + " %, kterou mají řádky.");
                }
            }
        }

        if (invoice.Payment is { } payment)
        {
            ValidatePayment(payment);
        }
    }

    private static void ValidateParty(IsdocParty? party, string what)
    {
        if (party is null || string.IsNullOrWhiteSpace(IsdocAmounts.Clean(party.Name)))
        {
            throw Invalid(what + " musí mít název (Name).");
        }

        if (party.CountryCode is null || !Letters2.IsMatch(party.CountryCode))
        {
            throw Invalid(what + ": kód země '" + party.CountryCode + "' musí mít dvě písmena (ISO 3166).");
        }
    }

    private static void ValidatePayment(IsdocPayment payment)
    {
        // The IBAN is normalized before the mod-97 check, but the error message shows the raw
        // value.
        if (!IbanTools.IsValidIban(IbanTools.Normalize(payment.Iban)))
        {
            throw Invalid("IBAN '" + payment.Iban + "' v platbě (Payment.Iban) není platný (kontrolní číslice modulo 97).");
        }

        if (Array.IndexOf(MeansCodes, payment.MeansCode) < 0)
        {
            throw Invalid("Způsob platby " + payment.MeansCode + " není v ISDOC (povoleno " + string.Join(", ", MeansCodes) + ").");
        }
    }

    /// <summary>
    /// This helper only builds the exception; callers throw it, including through the ?? throw in
    /// the line loop.
    /// </summary>
    private static ArgumentException Invalid(string message) => new(message);
}

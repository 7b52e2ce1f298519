/*
 * Builds ISDOC invoices, writes them to XML and checks line amounts, VAT subtotals, totals and
 * rounding, plus the rejection of an incomplete VAT recap and of a bad payment account.
 */
using System.Xml.Linq;
using NetReporter.Isdoc;
using Xunit;

namespace NetReporter.Tests;

public class IsdocTests
{
    /// <summary>
    /// Every element lookup must carry this namespace, or Element finds nothing.
    /// </summary>
    private static readonly XNamespace Ns = IsdocWriter.Namespace;

    /// <summary>
    /// Parties and payment are fixed here; tests vary only the lines or replace fields with a
    /// with-expression.
    /// </summary>
    private static IsdocInvoice Invoice(params IsdocInvoiceLine[] lines) => new()
    {
        Number = "FV/2026/001",
        IssueDate = new DateOnly(2026, 12, 13),
        Supplier = new IsdocParty { Name = "Dodavatel s.r.o.", CompanyId = "12345678", VatId = "CZ12345678" },
        Customer = new IsdocParty { Name = "Odběratel a.s." },
        Lines = lines,
        Payment = new IsdocPayment { DueDate = new DateOnly(2026, 12, 27), Iban = "CZ6508000000192000145399", VariableSymbol = "2026001" },
    };

    [Fact]
    public void Writer_emits_a_two_line_invoice_with_computed_totals()
    {
        var invoice = Invoice(
            new IsdocInvoiceLine { Description = "Konzultace", Quantity = 2, UnitCode = "HUR", UnitPrice = 1000m, VatRate = 21m },
            new IsdocInvoiceLine { Description = "Kniha", UnitPrice = 450m, VatRate = 12m });

        var xml = XDocument.Parse(IsdocWriter.ToXml(invoice));
        string Value(string name) => xml.Root!.Element(Ns + "LegalMonetaryTotal")!.Element(Ns + name)!.Value;

        Assert.Equal("FV/2026/001", xml.Root!.Element(Ns + "ID")!.Value);
        var lines = xml.Root.Element(Ns + "InvoiceLines")!.Elements(Ns + "InvoiceLine").ToList();
        // 2 × 1000 gives 2000; the second line has no quantity and counts as 1, so 450.
        Assert.Equal(["2000.00", "450.00"], lines.Select(l => l.Element(Ns + "LineExtensionAmount")!.Value));
        // A line without a unit code gets C62.
        Assert.Equal(["HUR", "C62"], lines.Select(l => l.Element(Ns + "InvoicedQuantity")!.Attribute("unitCode")!.Value));
        // 12% of 450 is 54 and 21% of 2000 is 420; the 12% subtotal comes first although its line
        // is second.
        Assert.Equal(["54.00", "420.00"], xml.Root.Element(Ns + "TaxTotal")!.Elements(Ns + "TaxSubTotal").Select(s => s.Element(Ns + "TaxAmount")!.Value));
        Assert.Equal("2450.00", Value("TaxExclusiveAmount"));
        // 2450 plus 474 VAT gives 2924, which with no rounding is also payable.
        Assert.Equal("2924.00", Value("TaxInclusiveAmount"));
        Assert.Equal("2924.00", Value("PayableAmount"));
        Assert.Contains("CZ6508000000192000145399", xml.Root.Element(Ns + "PaymentMeans")!.ToString());

        var attachment = IsdocWriter.CreateAttachment(invoice);
        // The number's slashes become hyphens in the attachment file name.
        Assert.Equal("FV-2026-001.isdoc", attachment.FileName);
        Assert.Equal(PdfAttachmentRelationship.Data, attachment.Relationship);
    }

    [Fact]
    public void Totals_prefer_line_vat_and_explicit_recap_and_round_the_payable_amount()
    {
        // Line A states VAT 2 instead of 21% of 10.10, and the recap gives 11 for the 12% base of
        // 100 instead of 12; the recap omits the 21% rate, which the next assertion expects to
        // throw.
        var invoice = Invoice(
            new IsdocInvoiceLine { Description = "A", UnitPrice = 10.10m, VatRate = 21m, VatAmount = 2m },
            new IsdocInvoiceLine { Description = "B", UnitPrice = 100m, VatRate = 12m }) with
        {
            VatRecap = [new IsdocVatSummary(12m, 100m, 11m)],
            RoundPayable = true,
            Payment = null,
        };
        // A recap must name every line rate.
        Assert.Throws<ArgumentException>(() => invoice.CalculateTotals());

        // With both rates named, 110.10 net plus 11 and 2 VAT gives 123.10, rounded to 123 payable
        // by −0.10.
        var totals = (invoice with { VatRecap = [new(12m, 100m, 11m), new(21m, 10.10m, 2m)] }).CalculateTotals();
        Assert.Equal(123.10m, totals.TaxInclusive);
        Assert.Equal(-0.10m, totals.Rounding);
        Assert.Equal(123m, totals.Payable);

        var lineVat = (invoice with { VatRecap = null }).CalculateTotals();
        // Without a recap VAT comes from the lines: 12% of 100 is 12, and line A keeps its stated
        // 2.
        Assert.Equal([12m, 2m], lineVat.VatSummaries.Select(s => s.Vat));

        // This account differs from the helper's only in its last digit, and ToXml rejects it.
        Assert.Throws<ArgumentException>(() => IsdocWriter.ToXml(Invoice(new IsdocInvoiceLine { Description = "A", UnitPrice = 1, VatRate = 21 }) with
        {
            Payment = new IsdocPayment { DueDate = new DateOnly(2026, 1, 1), Iban = "CZ6508000000192000145398" },
        }));
    }
}

using System.Globalization;
using System.Text;
using System.Xml;
using NetReporter.Payments;

namespace NetReporter.Isdoc;

/// <summary>Writes an <see cref="IsdocInvoice"/> as an ISDOC 6.0.2 XML document.</summary>
/// <remarks>
/// <para>Deliberately minimal and dependency-free: a handful of
/// <see cref="XmlWriter"/> calls, no schema, no third-party object model.</para>
/// <para>Element order is the sequence declared by the ISDOC schema and must not be
/// changed — a validating consumer rejects a reordered document outright. The order, in brief:
/// identification, then the supplier, then the customer, then the line items, then the tax totals,
/// then the legal totals, then the payment.</para>
/// <para>ISDOC carries every VAT rate <b>inline on the line item</b> in <c>ClassifiedTaxCategory</c>.
/// The <c>TaxTotal</c> rate summaries come from the invoice's calculated totals.</para>
/// </remarks>
public static class IsdocWriter
{
    /// <summary>The ISDOC 6.0.2 document namespace.</summary>
    public const string Namespace = "http://isdoc.cz/namespace/2013";

    /// <summary>The ISDOC schema version this writer emits.</summary>
    public const string Version = "6.0.2";

    /// <summary>Extension for the ISDOC invoice document.</summary>
    public const string FileExtension = ".isdoc";

    /// <summary>Serializes the invoice to an ISDOC XML string (UTF-8, no byte order mark).</summary>
    /// <param name="invoice">The invoice to export.</param>
    public static string ToXml(IsdocInvoice invoice) =>
        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(ToBytes(invoice));

    /// <summary>Serializes the invoice to ISDOC XML bytes (UTF-8, no byte order mark).</summary>
    /// <param name="invoice">The invoice to export.</param>
    public static byte[] ToBytes(IsdocInvoice invoice)
    {
        using MemoryStream stream = new();
        Write(invoice, stream);
        // Write has already disposed its XmlWriter when this runs, so everything the writer
        // buffered is in the stream before it is copied out.
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the invoice as ISDOC XML to an arbitrary output stream (left open). UTF-8, indented with
    /// two spaces for readability.
    /// </summary>
    /// <param name="invoice">The invoice to export.</param>
    /// <param name="output">Destination stream; not closed.</param>
    public static void Write(IsdocInvoice invoice, Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // Totals are calculated once, so the tax totals, the legal totals and the payment's
        // PaidAmount all use the same figures.
        IsdocTotals totals = invoice.CalculateTotals();
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            CloseOutput = false,
        };
        using XmlWriter writer = XmlWriter.Create(output, settings);
        // The using above disposes the writer after this call returns, which flushes the last
        // bytes to the output.
        new Composer(writer, invoice, totals).Write();
    }

    /// <summary>
    /// Wraps the invoice as a PDF attachment named after its number with the standard
    /// <c>.isdoc</c> extension, for embedding in the invoice PDF.
    /// </summary>
    /// <param name="invoice">The invoice to export.</param>
    /// <param name="fileName">Attachment file name; defaults to <c>&lt;Number&gt;.isdoc</c>, sanitised for file systems.</param>
    public static PdfAttachment CreateAttachment(IsdocInvoice invoice, string? fileName = null) => new()
    {
        FileName = string.IsNullOrWhiteSpace(fileName) ? FileNameFor(invoice) : fileName!,
        Content = ToBytes(invoice),
        MimeType = "application/xml",
        Description = "ISDOC " + IsdocAmounts.Clean(invoice.Number),
        Relationship = PdfAttachmentRelationship.Data,
    };

    /// <summary>The suggested file name for an invoice's ISDOC export, derived from its number.</summary>
    public static string FileNameFor(IsdocInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // A number may contain "/" — unsafe as a file name — so sanitise while keeping it recognisable.
        char[] invalid = Path.GetInvalidFileNameChars();
        // '/' and '\' are replaced explicitly because the invalid-character list depends on the
        // platform. For example, "FV/15" becomes "FV-15.isdoc".
        string safe = new(IsdocAmounts.Clean(invoice.Number)
            .Select(c => invalid.Contains(c) || c is '/' or '\\' ? '-' : c)
            .ToArray());
        // A number that cleans to nothing still gets a fixed base name, so the result is never
        // just ".isdoc".
        return (safe.Length == 0 ? "doklad" : safe) + FileExtension;
    }

    /// <summary>Writes one invoice as ISDOC XML.</summary>
    private sealed class Composer(XmlWriter w, IsdocInvoice invoice, IsdocTotals totals)
    {
        public void Write()
        {
            w.WriteStartDocument();
            w.WriteStartElement("Invoice", Namespace);
            w.WriteAttributeString("version", Version);

            // The element carries the enum's integer value. Renumbering IsdocDocumentType members
            // changes the exported code.
            Element(nameof(IsdocInvoice.DocumentType), ((int)invoice.DocumentType).ToString(CultureInfo.InvariantCulture));
            Element("ID", IsdocAmounts.Clean(invoice.Number));
            // The derived UUID is used only when the invoice has none. It is written in hyphenated
            // 8-4-4-4-12 form in upper case.
            Element("UUID", (invoice.Uuid ?? IsdocAmounts.DeriveUuid(invoice)).ToString("D").ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(invoice.IssuingSystem))
            {
                Element(nameof(IsdocInvoice.IssuingSystem), IsdocAmounts.Clean(invoice.IssuingSystem));
            }
            Element(nameof(IsdocInvoice.IssueDate), IsdocAmounts.Date(invoice.IssueDate));
            if (invoice.TaxPointDate is { } taxPoint)
            {
                Element(nameof(IsdocInvoice.TaxPointDate), IsdocAmounts.Date(taxPoint));
            }
            Element("VATApplicable", Bool(invoice.VatApplicable));
            Element("ElectronicPossibilityAgreementReference", IsdocAmounts.Clean(invoice.ElectronicAgreementReference));
            if (!string.IsNullOrWhiteSpace(IsdocAmounts.Clean(invoice.Note)))
            {
                Element(nameof(IsdocInvoice.Note), IsdocAmounts.Clean(invoice.Note));
            }
            Element("LocalCurrencyCode", invoice.CurrencyCode.ToUpperInvariant());
            // ISDOC mandates both rate elements. v1 is single-currency, so the conversion is unity.
            Element("CurrRate", "1");
            Element("RefCurrRate", "1");

            // The supplier gets a VAT scheme only for VAT-applicable invoices. The customer is
            // always eligible but still needs a VAT ID to get one.
            WriteParty("AccountingSupplierParty", invoice.Supplier, invoice.VatApplicable);
            WriteParty("AccountingCustomerParty", invoice.Customer, true);
            WriteLines();
            WriteTaxTotal();
            WriteLegalTotal();
            WritePayment();

            w.WriteEndElement();
            w.WriteEndDocument();
        }

        private void WriteParty(string wrapper, IsdocParty party, bool withVatScheme)
        {
            w.WriteStartElement(wrapper, Namespace);
            w.WriteStartElement("Party", Namespace);

            // The party is identified by its company ID; VAT is carried separately below.
            w.WriteStartElement("PartyIdentification", Namespace);
            Element("ID", IsdocAmounts.Clean(party.CompanyId));
            w.WriteEndElement();

            w.WriteStartElement("PartyName", Namespace);
            Element("Name", IsdocAmounts.Clean(party.Name));
            w.WriteEndElement();

            // A structurally separated building number wins; otherwise recover it from the street line.
            string street;
            string buildingNumber;
            // A non-null building number counts as separated even when it is empty. The street is
            // then written whole, and no split is attempted.
            if (party.BuildingNumber is not null)
            {
                street = IsdocAmounts.Clean(party.Street);
                buildingNumber = IsdocAmounts.Clean(party.BuildingNumber);
            }
            else
            {
                (street, buildingNumber) = IsdocAmounts.SplitStreet(party.Street);
            }

            w.WriteStartElement("PostalAddress", Namespace);
            Element("StreetName", street);
            Element("BuildingNumber", buildingNumber);
            Element("CityName", IsdocAmounts.Clean(party.City));
            Element("PostalZone", IsdocAmounts.Clean(party.PostalCode));
            w.WriteStartElement("Country", Namespace);
            string countryCode = party.CountryCode.ToUpperInvariant();
            Element("IdentificationCode", countryCode);
            // The fallback order is the explicit name, then the known name for the code, then the
            // code itself.
            Element("Name", IsdocAmounts.Clean(party.CountryName) is { Length: > 0 } named
                ? named
                : IsdocAmounts.KnownCountryName(countryCode) ?? countryCode);
            w.WriteEndElement(); // Country
            w.WriteEndElement(); // PostalAddress

            // PartyTaxScheme is emitted only when a scheme applies and a VAT ID is present.
            if (withVatScheme && !string.IsNullOrWhiteSpace(IsdocAmounts.Clean(party.VatId)))
            {
                w.WriteStartElement("PartyTaxScheme", Namespace);
                Element("CompanyID", IsdocAmounts.Clean(party.VatId));
                Element("TaxScheme", "VAT");
                w.WriteEndElement();
            }

            // The Contact block is written only when at least one field is non-blank. Each child
            // element is then filtered again on its cleaned value.
            if (!string.IsNullOrWhiteSpace(party.ContactName)
                || !string.IsNullOrWhiteSpace(party.Phone)
                || !string.IsNullOrWhiteSpace(party.Email))
            {
                w.WriteStartElement("Contact", Namespace);
                OptionalElement("Name", party.ContactName);
                OptionalElement("Telephone", party.Phone);
                OptionalElement("ElectronicMail", party.Email);
                w.WriteEndElement();
            }

            w.WriteEndElement(); // Party
            w.WriteEndElement();
        }

        private void WriteLines()
        {
            w.WriteStartElement("InvoiceLines", Namespace);
            for (int i = 0; i < invoice.Lines.Count; i++)
            {
                IsdocInvoiceLine line = invoice.Lines[i];
                w.WriteStartElement("InvoiceLine", Namespace);
                // Line IDs are 1-based list positions, so reordering Lines renumbers them.
                Element("ID", (i + 1).ToString(CultureInfo.InvariantCulture));

                w.WriteStartElement("InvoicedQuantity", Namespace);
                if (!string.IsNullOrWhiteSpace(IsdocAmounts.Clean(line.UnitCode)))
                {
                    w.WriteAttributeString("unitCode", IsdocAmounts.Clean(line.UnitCode));
                }
                // Up to six decimals are kept, and further digits are rounded: 3.0 gives "3", 2.50
                // gives "2.5".
                w.WriteString(line.Quantity.ToString("0.######", CultureInfo.InvariantCulture)); // typed xs:decimal
                w.WriteEndElement();

                Element("LineExtensionAmount", IsdocAmounts.Number(IsdocAmounts.Base(line)));
                Element("LineExtensionAmountTaxInclusive", IsdocAmounts.Number(IsdocAmounts.Total(line)));
                Element("LineExtensionTaxAmount", IsdocAmounts.Number(IsdocAmounts.Vat(line)));
                Element("UnitPrice", IsdocAmounts.Number(line.UnitPrice));
                Element("UnitPriceTaxInclusive", IsdocAmounts.Number(IsdocAmounts.UnitPriceWithVat(line)));

                // Inline rate: VATCalculationMethod 0 is "amounts are tax exclusive".
                w.WriteStartElement("ClassifiedTaxCategory", Namespace);
                Element("Percent", Percent(line.VatRate));
                Element("VATCalculationMethod", "0");
                Element("VATApplicable", Bool(invoice.VatApplicable));
                w.WriteEndElement();

                OptionalElement("Note", line.Note);
                w.WriteStartElement("Item", Namespace);
                Element("Description", IsdocAmounts.Clean(line.Description));
                w.WriteEndElement();

                w.WriteEndElement(); // InvoiceLine
            }
            w.WriteEndElement();
        }

        private void WriteTaxTotal()
        {
            w.WriteStartElement("TaxTotal", Namespace);
            // There is one TaxSubTotal per rate summary. When the invoice has no summaries, only
            // the overall TaxAmount is written.
            foreach (IsdocVatSummary summary in totals.VatSummaries)
            {
                w.WriteStartElement("TaxSubTotal", Namespace);
                Element("TaxableAmount", IsdocAmounts.Number(summary.Base));
                Element("TaxAmount", IsdocAmounts.Number(summary.Vat));
                Element("TaxInclusiveAmount", IsdocAmounts.Number(summary.Total));
                // v1 issues full invoices only, so nothing is claimed against an earlier trigger event.
                Element("AlreadyClaimedTaxableAmount", IsdocAmounts.Number(0m));
                Element("AlreadyClaimedTaxAmount", IsdocAmounts.Number(0m));
                Element("AlreadyClaimedTaxInclusiveAmount", IsdocAmounts.Number(0m));
                // With nothing already claimed, each difference equals the full amount for the
                // rate.
                Element("DifferenceTaxableAmount", IsdocAmounts.Number(summary.Base));
                Element("DifferenceTaxAmount", IsdocAmounts.Number(summary.Vat));
                Element("DifferenceTaxInclusiveAmount", IsdocAmounts.Number(summary.Total));
                w.WriteStartElement("TaxCategory", Namespace);
                Element("Percent", Percent(summary.Rate));
                Element("TaxScheme", "VAT");
                Element("VATApplicable", Bool(invoice.VatApplicable));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            // The invoice-level TaxAmount must follow all subtotals in schema order.
            Element("TaxAmount", IsdocAmounts.Number(totals.TaxAmount));
            w.WriteEndElement();
        }

        private void WriteLegalTotal()
        {
            w.WriteStartElement("LegalMonetaryTotal", Namespace);
            Element("TaxExclusiveAmount", IsdocAmounts.Number(totals.TaxExclusive));
            Element("TaxInclusiveAmount", IsdocAmounts.Number(totals.TaxInclusive));
            // v1 issues full invoices only, so nothing is claimed against an earlier trigger event.
            Element("AlreadyClaimedTaxExclusiveAmount", IsdocAmounts.Number(0m));
            Element("AlreadyClaimedTaxInclusiveAmount", IsdocAmounts.Number(0m));
            Element("DifferenceTaxExclusiveAmount", IsdocAmounts.Number(totals.TaxExclusive));
            Element("DifferenceTaxInclusiveAmount", IsdocAmounts.Number(totals.TaxInclusive));
            // The rounding element is optional and is left out when there is no rounding. Deposits
            // are always written, even when zero.
            if (totals.Rounding != 0m)
            {
                Element("PayableRoundingAmount", IsdocAmounts.Number(totals.Rounding));
            }
            Element("PaidDepositsAmount", IsdocAmounts.Number(totals.PaidDeposits));
            Element("PayableAmount", IsdocAmounts.Number(totals.Payable));
            w.WriteEndElement();
        }

        private void WritePayment()
        {
            IsdocPayment? payment = invoice.Payment;
            if (payment is null)
            {
                return;
            }

            // The IBAN is normalized once, so the Czech account split and the IBAN element work
            // from the same string.
            string cleanIban = IbanTools.Normalize(payment.Iban);
            (string czechAccount, string czechBankCode) = CzechAccountFromIban(cleanIban);

            w.WriteStartElement("PaymentMeans", Namespace);
            w.WriteStartElement("Payment", Namespace);
            // The paid amount is the same figure as LegalMonetaryTotal's PayableAmount.
            Element("PaidAmount", IsdocAmounts.Number(totals.Payable));
            Element("PaymentMeansCode", payment.MeansCode.ToString(CultureInfo.InvariantCulture));
            w.WriteStartElement("Details", Namespace);
            Element("PaymentDueDate", IsdocAmounts.Date(payment.DueDate));
            // "ID" and "BankCode" are the Czech-specific members. Order is the schema's: ID, BankCode, Name, IBAN, BIC.
            Element("ID", IsdocAmounts.Clean(payment.AccountNumber) is { Length: > 0 } account ? account : czechAccount);
            Element("BankCode", IsdocAmounts.Clean(payment.BankCode) is { Length: > 0 } bank ? bank : czechBankCode);
            Element("Name", IsdocAmounts.Clean(payment.BankName));
            Element("IBAN", cleanIban);
            Element("BIC", IbanTools.Normalize(payment.Bic));
            OptionalElement("VariableSymbol", payment.VariableSymbol);
            OptionalElement("ConstantSymbol", payment.ConstantSymbol);
            OptionalElement("SpecificSymbol", payment.SpecificSymbol);
            w.WriteEndElement(); // Details
            w.WriteEndElement(); // Payment
            w.WriteEndElement(); // PaymentMeans
        }

        /// <summary>Recovers a Czech account and bank code from a Czechia IBAN; empty strings when not derivable.</summary>
        private static (string Account, string BankCode) CzechAccountFromIban(string iban)
        {
            // CZ kk BBBB PPPPPP AAAAAAAAAA: 2-digit check, bank code, 6-digit prefix, 10-digit account number.
            if (iban.Length != 24 || !iban.StartsWith("CZ", StringComparison.Ordinal))
            {
                return (string.Empty, string.Empty);
            }
            // Characters 4–7 are the bank code, 8–13 the prefix and 14–23 the account number.
            string bank = iban.Substring(4, 4);
            string prefix = iban.Substring(8, 6).TrimStart('0');
            string number = iban.Substring(14, 10).TrimStart('0');
            // An all-zero account number is kept as "0" so the ID is never empty.
            if (number.Length == 0)
            {
                number = "0";
            }
            // A prefix "000019" with number "0000123457" gives "19-123457". An all-zero prefix
            // gives just "123457".
            return (prefix.Length == 0 ? number : prefix + "-" + number, bank);
        }

        /// <summary>Always writes the element (empty when null) — for members the schema declares required.</summary>
        private void Element(string name, string? value)
        {
            w.WriteStartElement(name, Namespace);
            w.WriteString(value ?? string.Empty);
            w.WriteEndElement();
        }

        /// <summary>Writes the element only when there is a value — for the schema's optional members.</summary>
        private void OptionalElement(string name, string? value)
        {
            // The emptiness test uses the cleaned value, and that same cleaned value is what gets
            // written.
            string clean = IsdocAmounts.Clean(value);
            if (clean.Length > 0)
            {
                Element(name, clean);
            }
        }

        private static string Bool(bool value) => value ? "true" : "false";

        /// <summary>Renders a rate as plain text with no trailing zeros: 21, 12.5, 0.</summary>
        private static string Percent(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

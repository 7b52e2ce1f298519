/*
 * Tests for TemplateTools, which reads a template and optionally data from streams and validates
 * the template, validates data by rendering it, lists the data contract, generates sample data and
 * composes an ISDOC invoice. One inline template and one matching data set are shared, and each
 * failing case is made by a string replacement. The tests assert validity flags, error and warning
 * counts, diagnostic JSON paths and computed invoice totals.
 */
using System.Text;
using System.Xml.Linq;
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Isdoc;
using NetReporter.Template.DataContract;
using Xunit;

namespace NetReporter.Tests;

public class TemplateToolsTests
{
    /// <summary>
    /// meta.document.isdoc maps data paths to invoice fields, and its lines iterate $.Items as
    /// item, the same source the table rows use. The last text uses a {{# ...}} expression.
    /// </summary>
    private const string Template = """
        {
          "version": "1.0",
          "meta": { "name": "Faktura", "culture": "cs-CZ",
            "document": { "isdoc": {
              "number": "{{$.Number}}", "issueDate": "{{$.IssueDate}}", "currency": "CZK",
              "supplier": { "name": "{{$.Supplier.Name}}", "companyId": "{{$.Supplier.CompanyId}}", "vatId": "{{$.Supplier.VatId}}" },
              "customer": { "name": "{{$.Customer.Name}}" },
              "lines": { "source": "$.Items", "as": "item", "description": "{{item.Name}}", "quantity": "{{item.Quantity}}", "unitPrice": "{{item.Price}}", "vatRate": "{{item.VatRate}}" }
            } } },
          "page": { "size": "A4", "orientation": "Portrait", "marginsMm": { "top": 15, "right": 15, "bottom": 15, "left": 15 } },
          "styles": { "base": {} },
          "content": { "root": { "type": "Stack", "items": [
            { "type": "Text", "text": "Faktura {{$.Number}} pro {{$.Customer.Name}}" },
            { "type": "Table", "columns": [ { "key": "name", "header": "Položka" }, { "key": "price", "header": "Cena" } ],
              "rows": { "source": "$.Items", "as": "item", "cells": { "name": { "text": "{{item.Name}}" }, "price": { "text": "{{item.Price}}" } } } },
            { "type": "Text", "text": "Celkem {{# Sum(root.Items, \"Price\") }}" }
          ] } }
        }
        """;

    /// <summary>
    /// Two items, worth 2 × 1000 and 1 × 450, so the net total is 2450. VAT of 21 % on 2000 (420)
    /// and 12 % on 450 (54) gives 2924 payable.
    /// </summary>
    private const string Data = """
        { "Number": "FV2026001", "IssueDate": "2026-12-13",
          "Supplier": { "Name": "Dodavatel s.r.o.", "CompanyId": "12345678", "VatId": "CZ12345678" },
          "Customer": { "Name": "Odběratel a.s." },
          "Items": [ { "Name": "Konzultace", "Quantity": 2, "Price": 1000, "VatRate": 21 },
                     { "Name": "Kniha", "Quantity": 1, "Price": 450, "VatRate": 12 } ] }
        """;

    /// <summary>
    /// One instance serves all tests, so the tests rely on it keeping no per-call state between
    /// them.
    /// </summary>
    private static readonly TemplateTools Tools = new();

    /// <summary>
    /// A new stream is made per call, so no tool call sees a position left by another.
    /// </summary>
    private static MemoryStream S(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ValidateTemplate_CountsTheExpressionsNoteAndReportsTheErrorPath()
    {
        var valid = await Tools.ValidateTemplateAsync(S(Template));
        Assert.True(valid.IsValid);
        // The expression text yields a warning, not an error, so the template stays valid with
        // exactly one diagnostic.
        Assert.Equal((0, 1), (valid.ErrorCount, valid.WarningCount));
        Assert.Equal("$.content.root.items[2].text", Assert.Single(valid.Diagnostics).JsonPath);

        // A number where orientation expects text is a single error at $.page.orientation, and one
        // error is enough to make the template invalid.
        var broken = await Tools.ValidateTemplateAsync(S(Template.Replace("\"orientation\": \"Portrait\"", "\"orientation\": 5")));
        Assert.False(broken.IsValid);
        Assert.Equal(1, broken.ErrorCount);
        Assert.Contains(broken.Diagnostics, d => d.Severity == DiagnosticSeverity.Error && d.JsonPath == "$.page.orientation");

        // A bound notification channel is checked only at render time.
        var boundChannel = await Tools.ValidateTemplateAsync(S(Template.Replace("{ \"type\": \"Text\", \"text\": \"Faktura",
            "{ \"type\": \"PaymentQr\", \"iban\": \"CZ6508000000192000145399\", \"amount\": \"100\", \"notificationType\": \"{{$.Channel}}\", \"notificationAddress\": \"a@b.cz\" }, { \"type\": \"Text\", \"text\": \"Faktura")));
        Assert.Equal(0, boundChannel.ErrorCount);
    }

    [Fact]
    public async Task ValidateData_RendersFittingDataAndReportsWhatDoesNotFit()
    {
        // Valid data is actually rendered, shown by more than 1000 bytes of output.
        var fits = await Tools.ValidateDataAsync(S(Template), S(Data));
        Assert.True(fits.IsValid);
        Assert.True(fits.BytesProduced > 1000);
        Assert.Empty(fits.BindingDiagnostics);

        // A missing value is a warning with its path; only binding errors make the data invalid.
        var lacking = await Tools.ValidateDataAsync(S(Template), S(Data.Replace("\"Items\"", "\"Rows\"")));
        // With Items renamed to Rows, only the ISDOC lines source is reported, not the table rows
        // bound to the same path, and it stays a warning.
        Assert.Equal("$.meta.document.isdoc.lines.source", Assert.Single(lacking.BindingDiagnostics).JsonPath);
        Assert.Equal(BindingDiagSeverity.Warning, lacking.BindingDiagnostics[0].Severity);

        // Unparseable data is neither rendered nor reported as binding diagnostics; the failure
        // arrives in Error, with BytesProduced null.
        var broken = await Tools.ValidateDataAsync(S(Template), S("{ not json"));
        Assert.False(broken.IsValid);
        Assert.Null(broken.BytesProduced);
        Assert.NotNull(broken.Error);
    }

    [Fact]
    public async Task GetDataContract_ListsTheFieldsWithTheirKinds()
    {
        var contract = await Tools.GetDataContractAsync(S(Template));

        // Array element fields appear under a [*] segment. Kinds are inferred from the template,
        // here a date for IssueDate and a decimal for the price.
        var kinds = contract.EnumerateFields().ToDictionary(f => f.Path, f => f.Kind);
        Assert.Equal(DataFieldKind.Date, kinds["$.IssueDate"]);
        Assert.Equal(DataFieldKind.String, kinds["$.Customer.Name"]);
        Assert.Equal(DataFieldKind.Array, kinds["$.Items"]);
        Assert.Equal(DataFieldKind.Decimal, kinds["$.Items[*].Price"]);
    }

    [Fact]
    public async Task GenerateSampleData_GivesDataThatValidates()
    {
        // A fixed ReferenceDate pins the date the sample generator works from. The round trip
        // shows that generated data satisfies every binding.
        var sample = await Tools.GenerateSampleDataAsync(S(Template), new SampleDataOptions { ReferenceDate = new DateOnly(2026, 12, 13) });
        Assert.True(sample.IsComplete);

        var validation = await Tools.ValidateDataAsync(S(Template), S(sample.JsonData));
        Assert.True(validation.IsValid);
        Assert.Empty(validation.BindingDiagnostics);
    }

    [Fact]
    public async Task ComposeIsdoc_GivesTheInvoiceOrTheDiagnosticsOfWhatIsMissing()
    {
        var isdoc = await Tools.ComposeIsdocAsync(S(Template), S(Data));
        Assert.True(isdoc.IsValid);
        // The file name is built from the bound invoice number plus ".isdoc".
        Assert.Equal("FV2026001.isdoc", isdoc.FileName);
        XNamespace ns = IsdocWriter.Namespace;
        var totals = XDocument.Load(new MemoryStream(isdoc.Content!)).Root!.Element(ns + "LegalMonetaryTotal")!;
        Assert.Equal("2450.00", totals.Element(ns + "TaxExclusiveAmount")!.Value);
        Assert.Equal("2924.00", totals.Element(ns + "PayableAmount")!.Value);

        // Under a dot-grouping culture a dot-decimal amount keeps its decimals.
        var german = await Tools.ComposeIsdocAsync(S(Template.Replace("cs-CZ", "de-DE")), S(Data.Replace("\"Price\": 450", "\"Price\": \"450.50\"")));
        // The second item's price becomes 450.50, so the net total is 2000 + 450.50 = 2450.50.
        // Read with a grouping dot it would have become 45050.
        Assert.Equal("2450.50", XDocument.Load(new MemoryStream(german.Content!)).Root!.Element(ns + "LegalMonetaryTotal")!.Element(ns + "TaxExclusiveAmount")!.Value);

        // Dropping the supplier name makes composition fail with no content and a single
        // diagnostic at the isdoc field that binds it.
        var lacking = await Tools.ComposeIsdocAsync(S(Template), S(Data.Replace("\"Name\": \"Dodavatel s.r.o.\", ", "")));
        Assert.False(lacking.IsValid);
        Assert.Null(lacking.Content);
        Assert.Equal("$.meta.document.isdoc.supplier.name", Assert.Single(lacking.BindingDiagnostics).JsonPath);

        // Renaming the isdoc key leaves meta.document without an isdoc section, which is reported
        // through Error rather than as diagnostics.
        var noIsdoc = await Tools.ComposeIsdocAsync(S(Template.Replace("\"isdoc\"", "\"title\": \"x\", \"ignored\"")), S(Data));
        Assert.False(noIsdoc.IsValid);
        Assert.Contains("meta.document.isdoc", noIsdoc.Error);
    }
}

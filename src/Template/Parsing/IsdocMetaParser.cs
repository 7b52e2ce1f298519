/*
 * Reads the ISDOC metadata object from a template's JSON into an IsdocMetaNode tree and reports
 * each problem as a warning instead of failing. Parse wraps the top-level object in a Reader, and
 * each nested section (supplier, customer, lines, vatRecap, payment) gets a child Reader whose
 * path extends its parent's. Every value or section a Reader reads records its key as known. Done
 * must therefore run last, because it flags any key not yet read as unknown. A required value that
 * is absent still produces a node, just with that field null.
 */
using System.Text.Json;
using NetReporter.Common;
using NetReporter.Template.Ast;

// Cteni ISDOC metadat z 'meta.document.isdoc'. Neznamy klic i chybny typ hlasi diagnostika.

namespace NetReporter.Template.Parsing;

internal static class IsdocMetaParser
{
    /// <summary>
    /// Root path for diagnostics. Display strips its leading "$." to get the readable key path used
    /// in messages.
    /// </summary>
    public const string Path = "$.meta.document.isdoc";

    public static IsdocMetaNode? Parse(JsonElement element, List<Diagnostic> diagnostics)
    {
        // An array, scalar or null here yields one warning and no node, and no key of the object
        // is inspected.
        if (element.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Warning("'meta.document.isdoc' musí být objekt; ISDOC se ignoruje.", Path));
            return null;
        }

        var reader = new Reader(element, Path, diagnostics);

        // The initializer runs top to bottom, so diagnostics follow this order. Each nested
        // section finishes, including its own Done, before the next key is read.
        var node = new IsdocMetaNode
        {
            DocumentType = reader.Text("documentType"),
            Number = reader.Required("number"),
            Uuid = reader.Text("uuid"),
            IssuingSystem = reader.Text("issuingSystem"),
            IssueDate = reader.Required("issueDate"),
            TaxPointDate = reader.Text("taxPointDate"),
            VatApplicable = reader.Text("vatApplicable"),
            ElectronicAgreementReference = reader.Text("electronicAgreementReference"),
            Note = reader.Text("note"),
            Currency = reader.Text("currency"),
            Supplier = ParseParty(reader, "supplier", required: true),
            Customer = ParseParty(reader, "customer", required: true),
            Lines = ParseLines(reader),
            VatRecap = ParseVatRecap(reader),
            PaidDeposits = reader.Text("paidDeposits"),
            RoundPayable = reader.Text("roundPayable"),
            Payment = ParsePayment(reader)
        };

        // Done has to follow every read above. Any key read after it would already have been
        // reported as unknown.
        reader.Done();
        return node;
    }

    /// <summary>
    /// Supplier and customer pass required: true, so an absent section is reported and the party
    /// becomes null.
    /// </summary>
    private static IsdocPartyNode? ParseParty(Reader parent, string name, bool required)
    {
        var reader = parent.Child(name, required);
        if (reader is null)
        {
            return null;
        }

        var node = new IsdocPartyNode
        {
            Name = reader.Required("name"),
            CompanyId = reader.Text("companyId"),
            VatId = reader.Text("vatId"),
            Street = reader.Text("street"),
            BuildingNumber = reader.Text("buildingNumber"),
            City = reader.Text("city"),
            PostalCode = reader.Text("postalCode"),
            CountryCode = reader.Text("countryCode"),
            CountryName = reader.Text("countryName"),
            ContactName = reader.Text("contactName"),
            Phone = reader.Text("phone"),
            Email = reader.Text("email")
        };

        reader.Done();
        return node;
    }

    private static IsdocLinesNode? ParseLines(Reader parent)
    {
        var reader = parent.Child("lines", required: true);
        if (reader is null)
        {
            return null;
        }

        var node = new IsdocLinesNode
        {
            Source = reader.Required("source"),
            As = reader.Text("as"),
            Description = reader.Required("description"),
            Quantity = reader.Text("quantity"),
            Unit = reader.Text("unit"),
            UnitPrice = reader.Required("unitPrice"),
            VatRate = reader.Required("vatRate"),
            BaseAmount = reader.Text("baseAmount"),
            VatAmount = reader.Text("vatAmount"),
            Note = reader.Text("note")
        };

        reader.Done();
        return node;
    }

    private static IsdocVatRecapNode? ParseVatRecap(Reader parent)
    {
        // An absent vatRecap is silent. When it is present, its source, rate, base and vat values
        // are still required.
        var reader = parent.Child("vatRecap", required: false);
        if (reader is null)
        {
            return null;
        }

        var node = new IsdocVatRecapNode
        {
            Source = reader.Required("source"),
            As = reader.Text("as"),
            Rate = reader.Required("rate"),
            Base = reader.Required("base"),
            Vat = reader.Required("vat")
        };

        reader.Done();
        return node;
    }

    private static IsdocPaymentNode? ParsePayment(Reader parent)
    {
        var reader = parent.Child("payment", required: false);
        if (reader is null)
        {
            return null;
        }

        var node = new IsdocPaymentNode
        {
            DueDate = reader.Required("dueDate"),
            Iban = reader.Required("iban"),
            Bic = reader.Text("bic"),
            AccountNumber = reader.Text("accountNumber"),
            BankCode = reader.Text("bankCode"),
            BankName = reader.Text("bankName"),
            VariableSymbol = reader.Text("variableSymbol"),
            ConstantSymbol = reader.Text("constantSymbol"),
            SpecificSymbol = reader.Text("specificSymbol"),
            MeansCode = reader.Text("meansCode")
        };

        reader.Done();
        return node;
    }

    /// <summary>
    /// Every diagnostic from this parser has Warning severity and code NRP024.
    /// </summary>
    private static Diagnostic Warning(string message, string path) => new(DiagnosticSeverity.Warning, message, path, null, "NRP024");

    /// <summary>Cte hodnoty jedne urovne a hlasi neznamy klic pri <see cref="Done"/>.</summary>
    private sealed class Reader
    {
        private readonly JsonElement _element;
        private readonly string _base;
        private readonly List<Diagnostic> _diagnostics;
        /// <summary>
        /// Matching is ordinal and case-sensitive, so "Number" is reported as unknown even after
        /// "number" has been read.
        /// </summary>
        private readonly HashSet<string> _known = new(StringComparer.Ordinal);

        public Reader(JsonElement element, string path, List<Diagnostic> diagnostics)
        {
            _element = element;
            _base = path;
            _diagnostics = diagnostics;
        }

        /// <summary>Textova hodnota klice — text, cislo i logicka hodnota se ctou jako text. Objekt a pole hlasi.</summary>
        public string? Text(string name)
        {
            _known.Add(name);
            // An explicit JSON null is treated the same as an absent key and produces no warning
            // here.
            if (!_element.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            switch (property.ValueKind)
            {
                case JsonValueKind.String:
                    // A blank or whitespace-only string becomes null, so Required reports it as
                    // missing.
                    return string.IsNullOrWhiteSpace(property.GetString()) ? null : property.GetString();
                case JsonValueKind.Number:
                    // Numbers keep their JSON spelling. For example, 21.0 stays "21.0" and 1e3
                    // stays "1e3", with no reformatting.
                    return property.GetRawText();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    // An object or array is rejected here. When the call came from Required, a
                    // second "missing" warning follows for the same key.
                    _diagnostics.Add(Warning($"'{Display(name)}' musí být text, číslo nebo logická hodnota; hodnota se ignoruje.", $"{_base}.{name}"));
                    return null;
            }
        }

        /// <summary>Povinna textova hodnota klice.</summary>
        public string? Required(string name)
        {
            var value = Text(name);
            if (value is null)
            {
                _diagnostics.Add(Warning($"Chybí povinná hodnota '{Display(name)}'; ISDOC se do PDF nevloží.", $"{_base}.{name}"));
            }

            return value;
        }

        /// <summary>Vnorena cast klice (objekt); null, kdyz chybi nebo neni objekt.</summary>
        public Reader? Child(string name, bool required)
        {
            // The name is recorded even if the section is absent or has the wrong type, so Done
            // never also reports it as unknown.
            _known.Add(name);
            if (!_element.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                if (required)
                {
                    _diagnostics.Add(Warning($"Chybí povinná část '{Display(name)}'; ISDOC se do PDF nevloží.", $"{_base}.{name}"));
                }

                return null;
            }

            // A section of the wrong type is reported whether or not it is required, and only this
            // warning is added, not the "missing" one.
            if (property.ValueKind != JsonValueKind.Object)
            {
                _diagnostics.Add(Warning($"'{Display(name)}' musí být objekt; hodnota se ignoruje.", $"{_base}.{name}"));
                return null;
            }

            // The child shares the same diagnostics list. Its path grows, for example to
            // "$.meta.document.isdoc.supplier".
            return new Reader(property, _base + "." + name, _diagnostics);
        }

        public void Done()
        {
            // Only this level's keys are checked. Nested objects are checked by their own Reader's
            // Done.
            foreach (var property in _element.EnumerateObject())
            {
                if (!_known.Contains(property.Name))
                {
                    _diagnostics.Add(Warning($"Neznámá vlastnost '{Display(property.Name)}' v ISDOC; ignoruje se.", $"{_base}.{property.Name}"));
                }
            }
        }

        /// <summary>
        /// Builds the key path for messages. For example, base "$.meta.document.isdoc.supplier" and
        /// name "city" give "meta.document.isdoc.supplier.city".
        /// </summary>
        private string Display(string name) => $"{_base["$.".Length..]}.{name}";
    }
}

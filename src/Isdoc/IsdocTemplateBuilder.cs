/*
 * Turns a template's ISDOC block into an IsdocInvoice and then into a PDF attachment, reporting
 * each problem as an NRP042 warning instead of throwing. CreateAttachment calls Build, and Build
 * hands the node to a new Composer. The Composer evaluates every field's template through the
 * binding runtime, against the root context or against a per-item context for lines and VAT recap.
 * It parses the results as numbers, dates, booleans or GUIDs with the static helpers. Any missing
 * required value or unparsable value sets the Composer's blocked flag, so the invoice is withheld,
 * but the remaining fields are still evaluated and reported.
 */
using System.Globalization;
using System.Text.Json;
using NetReporter.Bindings;
using NetReporter.Bindings.Functions;
using NetReporter.Template.Ast;

namespace NetReporter.Isdoc;

/// <summary>
/// Sestaví <see cref="IsdocInvoice"/> ze strukturovaného bloku šablony (viz <see cref="IsdocMetaNode"/>).
/// Texty, částky a data se vyhodnocují vazebním jádrem šablony; částky a data se čtou podle kultury dat,
/// případně invariantně.
/// </summary>
internal static class IsdocTemplateBuilder
{
    /// <summary>Pevná cesta, pod kterou se hlásí diagnostika ISDOC bloku.</summary>
    public const string Path = "$.meta.document.isdoc";

    /// <summary>Alias proměnné řádku/rekapitulace, pokud zdroj dat neurčí jiný.</summary>
    public const string DefaultAlias = "item";

    /// <summary>
    /// Vyhodnotí blok a převede jej na PDF přílohu s ISDOC snímkem. Při nejistotě blok mlčky vynechá (bez přílohy) a důvod zaznamená.
    /// </summary>
    public static PdfAttachment? CreateAttachment(IsdocMetaNode node, BindingRuntime bindings, DataContext root, List<BindingDiagnostic> diagnostics)
    {
        var invoice = Build(node, bindings, root, diagnostics);
        if (invoice is null)
        {
            return null;
        }

        // The writer can still reject an invoice that composed without errors. Only its
        // ArgumentException is caught; the message becomes a warning at the block's fixed path
        // with the same NRP042 code that Block uses. Any other exception propagates to the caller.
        try
        {
            return IsdocWriter.CreateAttachment(invoice, null);
        }
        catch (ArgumentException ex)
        {
            diagnostics.Add(BindingDiagnostic.Warning(
                "ISDOC se nevloží: " + ex.Message, Path, "NRP042"));
            return null;
        }
    }

    /// <summary>Vyhodnotí blok a vrátí doklad, nebo <c>null</c> (s diagnostikou), pokud kterýkoli údaj chybí nebo je neplatný.</summary>
    public static IsdocInvoice? Build(IsdocMetaNode node, BindingRuntime bindings, DataContext root, List<BindingDiagnostic> diagnostics)
    {
        // Null arguments throw ArgumentNullException; only problems in the template or the data
        // become diagnostics.
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(diagnostics);

        // A new Composer per call means the blocked flag starts false for every document and never
        // carries over from an earlier one.
        return new Composer(bindings, root, diagnostics).Compose(node);
    }

    /// <summary>Číslo v textu → decimal: nejdřív podle kultury dat, potom invariantně.</summary>
    internal static bool TryParseDecimal(string text, CultureInfo culture, out decimal value)
    {
        // Ordinary spaces, no-break spaces (U+00A0) and narrow no-break spaces (U+202F) are
        // removed first, so space-grouped digits such as "1 234,50" reach the parser as "1234,50".
        var normalized = text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace("\u202F", string.Empty);
        var cultureStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
                   | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
        // Both conditions must hold, because decimal.TryParse with AllowThousands also accepts
        // group separators in places where the culture would not put them.
        if (NumberText.GroupsMatchCulture(normalized, culture.NumberFormat) && decimal.TryParse(normalized, cultureStyles, culture, out value))
        {
            return true;
        }

        // The invariant fallback only runs when the culture parse fails or the culture's group
        // separators are not followed by a group of the culture's size, e.g. "12.50" under a
        // comma-decimal culture gives 12.50. It has no group separators or trailing sign, so a
        // string that is ambiguous there stays unparsed.
        return decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Datum/čas v textu → datum (u data se čas zahodí, tak jako se na dokladu používá pouze datum).</summary>
    internal static bool TryParseDate(string text, CultureInfo culture, out DateOnly value)
    {
        // DateOnly parsing runs first, in the data culture and then invariantly. The DateTime
        // attempts below run only when both fail; they accept texts that also carry a time of day,
        // which DateOnly.TryParse rejects.
        if (DateOnly.TryParse(text, culture, DateTimeStyles.None, out value)
            || DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
        {
            return true;
        }

        if (DateTime.TryParse(text, culture, DateTimeStyles.None, out var dateTime) || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
        {
            value = DateOnly.FromDateTime(dateTime);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Poskládá doklad z uzlu šablony; neplatný údaj shromáždí a doklad nevrátí.</summary>
    private sealed class Composer(BindingRuntime bindings, DataContext root, List<BindingDiagnostic> diagnostics)
    {
        /// <summary>
        /// Set by Block and never cleared. Once it is true, Compose and Lines return null, while
        /// later fields are still evaluated so that each problem gets its own diagnostic.
        /// </summary>
        private bool _blocked;

        public IsdocInvoice? Compose(IsdocMetaNode node)
        {
            // Every field is evaluated before the null check below, so one run reports all
            // problems rather than stopping at the first one.
            var documentType = DocumentType(node);
            var number = RequiredText(node.Number, root, Path + ".number", "číslo dokladu");
            var issueDate = Date(node.IssueDate, root, Path + ".issueDate", "datum vystavení", required: true);
            var supplier = Party(node.Supplier, "supplier", "dodavatel");
            var customer = Party(node.Customer, "customer", "odběratel");
            var lines = Lines(node.Lines);
            var uuid = Uuid(node.Uuid, Path + ".uuid");
            var taxPointDate = Date(node.TaxPointDate, root, Path + ".taxPointDate", "datum zdanitelného plnění", required: false);
            var vatApplicable = Bool(node.VatApplicable, root, Path + ".vatApplicable", "plátce DPH");
            var roundPayable = Bool(node.RoundPayable, root, Path + ".roundPayable", "zaokrouhlení částky k úhradě");
            var paidDeposits = Decimal(node.PaidDeposits, root, Path + ".paidDeposits", "zaplacené zálohy", required: false);
            var vatRecap = VatRecap(node.VatRecap);
            var payment = Payment(node.Payment);

            // _blocked also catches optional values that were given but are invalid, such as a
            // non-numeric paidDeposits. A null in any required part has already called Block, so
            // these null checks only narrow the values to non-null for the initializer.
            if (_blocked || number is null || issueDate is null || supplier is null || customer is null || lines is null)
            {
                return null;
            }

            // The Text calls inside this initializer run only after the block check passes, so
            // their binding diagnostics appear only for an otherwise valid invoice. The defaults
            // are: Invoice type, "NetReporter" as the issuing system, VAT payer true, "CZK", zero
            // deposits and no rounding.
            return new IsdocInvoice
            {
                DocumentType = documentType ?? IsdocDocumentType.Invoice,
                Number = number,
                Uuid = uuid,
                IssuingSystem = Text(node.IssuingSystem, root, Path + ".issuingSystem") ?? "NetReporter",
                IssueDate = issueDate.Value,
                TaxPointDate = taxPointDate,
                VatApplicable = vatApplicable ?? true,
                ElectronicAgreementReference = Text(node.ElectronicAgreementReference, root, Path + ".electronicAgreementReference"),
                Note = Text(node.Note, root, Path + ".note"),
                CurrencyCode = Text(node.Currency, root, Path + ".currency") ?? "CZK",
                Supplier = supplier,
                Customer = customer,
                Lines = lines,
                VatRecap = vatRecap,
                PaidDeposits = paidDeposits ?? 0m,
                RoundPayable = roundPayable ?? false,
                Payment = payment,
            };
        }

        /// <summary>Druh dokladu jménem nebo číslem; neznámý druh zablokuje doklad místo výchozí faktury.</summary>
        private IsdocDocumentType? DocumentType(IsdocMetaNode node)
        {
            var value = Text(node.DocumentType, root, Path + ".documentType");
            if (value is null)
            {
                return null;
            }

            // Enum.TryParse also accepts any integer text, such as "99". Enum.IsDefined rejects
            // values that match no member of the enum, so they block the invoice instead of
            // passing through.
            if (Enum.TryParse<IsdocDocumentType>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
            {
                return parsed;
            }

            Block(Path + ".documentType", "Druh dokladu '" + value + "' není v ISDOC (Invoice, CreditNote, DebitNote, ProformaInvoice, AdvanceInvoice, AdvanceCreditNote, SimplifiedInvoice, nebo číslo 1 až 7).");
            return null;
        }

        private IsdocParty? Party(IsdocPartyNode? node, string name, string what)
        {
            if (node is null)
            {
                Block(Path + "." + name, "Chybí " + what + " (" + name + ").");
                return null;
            }

            // If the name is missing, the method returns before the optional fields are evaluated,
            // so their binding diagnostics are not collected for that party. CountryCode defaults
            // to "CZ".
            var path = Path + "." + name;
            var partyName = RequiredText(node.Name, root, path + ".name", "název strany (" + what + ")");
            if (partyName is null)
            {
                return null;
            }

            return new IsdocParty
            {
                Name = partyName,
                CompanyId = Text(node.CompanyId, root, path + ".companyId"),
                VatId = Text(node.VatId, root, path + ".vatId"),
                Street = Text(node.Street, root, path + ".street"),
                BuildingNumber = Text(node.BuildingNumber, root, path + ".buildingNumber"),
                City = Text(node.City, root, path + ".city"),
                PostalCode = Text(node.PostalCode, root, path + ".postalCode"),
                CountryCode = Text(node.CountryCode, root, path + ".countryCode") ?? "CZ",
                CountryName = Text(node.CountryName, root, path + ".countryName"),
                ContactName = Text(node.ContactName, root, path + ".contactName"),
                Phone = Text(node.Phone, root, path + ".phone"),
                Email = Text(node.Email, root, path + ".email"),
            };
        }

        private IReadOnlyList<IsdocInvoiceLine>? Lines(IsdocLinesNode? node)
        {
            const string path = Path + ".lines";
            if (node is null)
            {
                Block(path, "Chybí řádky dokladu (lines).");
                return null;
            }

            // Items blocks on a missing, non-path or non-array source. The empty-array check below
            // blocks as well, because an invoice needs at least one line.
            var items = Items(node.Source, path + ".source", "řádky dokladu");
            if (items is null)
            {
                return null;
            }

            if (items.Count == 0)
            {
                Block(path + ".source", "Zdroj řádků dokladu je prázdné pole; doklad musí mít alespoň jeden řádek.");
                return null;
            }

            // A blank alias falls back to "item"; otherwise it is trimmed, so " row " binds the
            // item as "row".
            var alias = string.IsNullOrWhiteSpace(node.As) ? DefaultAlias : node.As.Trim();
            var lines = new List<IsdocInvoiceLine>(items.Count);
            for (var index = 0; index < items.Count; index++)
            {
                // Each item gets a context derived from root with the alias bound to that element,
                // and all of the line's templates are evaluated in that context.
                var context = root.WithLocal(alias, items[index]);
                // The diagnostic paths are the same for every line; only the message carries the
                // 1-based line number, e.g. "popis řádku 3" for the third item.
                var description = RequiredText(node.Description, context, path + ".description", "popis řádku " + (index + 1));
                var quantity = Decimal(node.Quantity, context, path + ".quantity", "množství řádku " + (index + 1), required: false);
                var unitPrice = Decimal(node.UnitPrice, context, path + ".unitPrice", "jednotková cena řádku " + (index + 1), required: true);
                var vatRate = Decimal(node.VatRate, context, path + ".vatRate", "sazba DPH řádku " + (index + 1), required: true);
                var baseAmount = Decimal(node.BaseAmount, context, path + ".baseAmount", "základ řádku " + (index + 1), required: false);
                var vatAmount = Decimal(node.VatAmount, context, path + ".vatAmount", "DPH řádku " + (index + 1), required: false);
                // A skipped line has already set _blocked through its failing field, so the return
                // below gives null instead of a shortened list.
                if (description is null || unitPrice is null || vatRate is null)
                {
                    continue;
                }

                lines.Add(new IsdocInvoiceLine
                {
                    Description = description,
                    Quantity = quantity ?? 1m,
                    UnitCode = Text(node.Unit, context, path + ".unit") ?? "C62",
                    UnitPrice = unitPrice.Value,
                    VatRate = vatRate.Value,
                    BaseAmount = baseAmount,
                    VatAmount = vatAmount,
                    Note = Text(node.Note, context, path + ".note"),
                });
            }

            return _blocked ? null : lines;
        }

        /// <summary>
        /// The recap is optional: a missing node and an empty source array both give null without
        /// blocking. A blank, non-path or non-array source still blocks through Items.
        /// </summary>
        private IReadOnlyList<IsdocVatSummary>? VatRecap(IsdocVatRecapNode? node)
        {
            if (node is null)
            {
                return null;
            }

            const string path = Path + ".vatRecap";
            var items = Items(node.Source, path + ".source", "rekapitulace DPH");
            if (items is null || items.Count == 0)
            {
                return null;
            }

            var alias = string.IsNullOrWhiteSpace(node.As) ? DefaultAlias : node.As.Trim();
            var recaps = new List<IsdocVatSummary>(items.Count);
            for (var index = 0; index < items.Count; index++)
            {
                var context = root.WithLocal(alias, items[index]);
                var rate = Decimal(node.Rate, context, path + ".rate", "sazba rekapitulace " + (index + 1), required: true);
                var baseAmount = Decimal(node.Base, context, path + ".base", "základ rekapitulace " + (index + 1), required: true);
                var vatAmount = Decimal(node.Vat, context, path + ".vat", "daň rekapitulace " + (index + 1), required: true);
                if (rate is null || baseAmount is null || vatAmount is null)
                {
                    continue;
                }

                recaps.Add(new IsdocVatSummary(rate.Value, baseAmount.Value, vatAmount.Value));
            }

            // This list is returned even when a recap row failed; Compose then discards everything
            // because _blocked is set.
            return recaps;
        }

        private IsdocPayment? Payment(IsdocPaymentNode? node)
        {
            if (node is null)
            {
                return null;
            }

            const string path = Path + ".payment";
            var dueDate = Date(node.DueDate, root, path + ".dueDate", "datum splatnosti", required: true);
            var iban = RequiredText(node.Iban, root, path + ".iban", "IBAN příjemce");
            var meansText = Text(node.MeansCode, root, path + ".meansCode");
            // A missing means code defaults to 42. NumberStyles.None rejects signs and spaces, so
            // "+42" or " 42" blocks. This parse only checks for digits; IsdocValidation checks the
            // allowed codes.
            var meansCode = 42;
            if (meansText is not null && !int.TryParse(meansText, NumberStyles.None, CultureInfo.InvariantCulture, out meansCode))
            {
                Block(path + ".meansCode", "Způsob platby '" + meansText + "' není číslo (10, 20, 31, 42, 48, 49, 50 nebo 97).");
            }

            // The means code is checked before this return, so a bad code is still reported when
            // the due date or IBAN is also missing.
            if (dueDate is null || iban is null)
            {
                return null;
            }

            return new IsdocPayment
            {
                DueDate = dueDate.Value,
                Iban = iban,
                Bic = Text(node.Bic, root, path + ".bic"),
                AccountNumber = Text(node.AccountNumber, root, path + ".accountNumber"),
                BankCode = Text(node.BankCode, root, path + ".bankCode"),
                BankName = Text(node.BankName, root, path + ".bankName"),
                VariableSymbol = Text(node.VariableSymbol, root, path + ".variableSymbol"),
                ConstantSymbol = Text(node.ConstantSymbol, root, path + ".constantSymbol"),
                SpecificSymbol = Text(node.SpecificSymbol, root, path + ".specificSymbol"),
                MeansCode = meansCode,
            };
        }

        /// <summary>Najde v datech pole položek podle cesty a rozbalí je na elementy; jinak doklad zablokuje.</summary>
        private IReadOnlyList<JsonElement>? Items(string? source, string path, string what)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                Block(path, "Chybí zdroj dat (" + what + "): cesta k poli v datech.");
                return null;
            }

            // Parser diagnostics go into this local list and are not copied into diagnostics, so a
            // bad source is reported only through the Block messages below.
            var collect = new List<BindingDiagnostic>();
            var parsed = BindingExpressionParser.Parse(source, collect, path);
            // Only a plain path expression is accepted; any other parse result blocks the invoice.
            if (parsed is not PathExpr expr)
            {
                Block(path, "Zdroj dat (" + what + ") '" + source + "' musí být cesta k poli, například $.Invoice.Items.");
                return null;
            }

            if (!BindingEvaluator.TryResolveJson(expr, root, out var value)
                || value.ValueKind != JsonValueKind.Array)
            {
                Block(path, "Zdroj dat (" + what + ") '" + source + "' v datech není pole.");
                return null;
            }

            // The array elements are copied into a list so callers can count and index them.
            var items = new List<JsonElement>();
            foreach (var element in value.EnumerateArray())
            {
                items.Add(element);
            }

            return items.AsReadOnly();
        }

        /// <summary>
        /// A blank template returns null without being evaluated. The result is trimmed, so a
        /// binding that yields only whitespace also counts as missing.
        /// </summary>
        private string? Text(string? template, DataContext context, string path)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return null;
            }

            var text = bindings.EvalString(template, context, diagnostics, path).Trim();
            return text.Length == 0 ? null : text;
        }

        private string? RequiredText(string? template, DataContext context, string path, string what)
        {
            var text = Text(template, context, path);
            if (text is null)
            {
                Block(path, "Chybí " + what + " (hodnota se vyhodnotila na prázdný text).");
            }

            return text;
        }

        private decimal? Decimal(string? template, DataContext context, string path, string what, bool required)
        {
            var text = Text(template, context, path);
            if (text is null)
            {
                if (required)
                {
                    Block(path, "Chybí " + what + " (hodnota se vyhodnotila na prázdný text).");
                }

                return null;
            }

            // The culture comes from the context passed in, so line and recap amounts are parsed
            // with the item context's culture.
            if (TryParseDecimal(text, context.Culture, out var value))
            {
                return value;
            }

            Block(path, Capitalize(what) + ": '" + text + "' není číslo.");
            return null;
        }

        private DateOnly? Date(string? template, DataContext context, string path, string what, bool required)
        {
            var text = Text(template, context, path);
            if (text is null)
            {
                if (required)
                {
                    Block(path, "Chybí " + what + " (hodnota se vyhodnotila na prázdný text).");
                }

                return null;
            }

            if (TryParseDate(text, context.Culture, out var value))
            {
                return value;
            }

            Block(path, Capitalize(what) + ": '" + text + "' není datum.");
            return null;
        }

        private bool? Bool(string? template, DataContext context, string path, string what)
        {
            var text = Text(template, context, path);
            if (text is null)
            {
                return null;
            }

            // The comparison uses the invariant lowercase form, so "ANO" and "True" are accepted;
            // anything outside the eight listed words blocks the invoice.
            switch (text.ToLowerInvariant())
            {
                case "true" or "ano" or "yes" or "1":
                    return true;
                case "false" or "ne" or "no" or "0":
                    return false;
                default:
                    Block(path, Capitalize(what) + ": '" + text + "' není logická hodnota (true/false, ano/ne, 1/0).");
                    return null;
            }
        }

        private Guid? Uuid(string? template, string path)
        {
            // The UUID is always evaluated against root. Guid.TryParse accepts the usual GUID
            // formats, with or without hyphens and braces.
            var text = Text(template, root, path);
            if (text is null)
            {
                return null;
            }

            if (Guid.TryParse(text, out var value))
            {
                return value;
            }

            Block(path, "UUID '" + text + "' není platný GUID.");
            return null;
        }

        private void Block(string path, string message)
        {
            _blocked = true;
            // Every blocking problem is a warning with code NRP042 and the message prefix "ISDOC
            // se nevloží: ", the same as the writer-failure path in CreateAttachment.
            diagnostics.Add(BindingDiagnostic.Warning("ISDOC se nevloží: " + message, path, "NRP042"));
        }

        /// <summary>
        /// Only the first character is upper-cased, e.g. "sazba DPH řádku 2" becomes "Sazba DPH
        /// řádku 2".
        /// </summary>
        private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }
}

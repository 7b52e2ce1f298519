/*
 * Checks the literal fields of a payment QR node in JSON without building a payload, and adds each
 * problem as an Error diagnostic with code NRP033 at path + "." + property. A string "standard"
 * equal to "Epc" (case-insensitive, trimmed) selects EPC, and anything else selects SPAYD; this
 * choice decides which checks and length limits apply. Fields that are missing, not strings, blank
 * or contain "{{" are skipped. The remaining values go through the same PaymentQrChecks routines
 * the builder uses, and their parsed outputs are discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using NetReporter.Common;

namespace NetReporter.Payments;

internal static class PaymentQrStaticValidator
{
    /// <summary>
    /// A due date is reported only when it fails under every culture listed here.
    /// </summary>
    static readonly CultureInfo[] DateCultures = { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("cs-CZ") };

    public static void Validate(JsonElement node, string path, string nodeId, List<Diagnostic> diags)
    {
        // A missing property, a non-string value or any other text such as "Spayd" all fall back
        // to SPAYD.
        PaymentQrStandard standard = node.TryGetProperty("standard", out var standardProp)
            && standardProp.ValueKind == JsonValueKind.String
            && string.Equals(standardProp.GetString()?.Trim(), "Epc", StringComparison.OrdinalIgnoreCase)
            ? PaymentQrStandard.Epc
            : PaymentQrStandard.Spayd;

        // Returns null for blank or "{{" values, so every check below runs only on plain literal
        // text.
        string? Get(string propertyName)
        {
            if (node.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
            {
                var s = prop.GetString();
                // Výrazy s vazbou dat "{{...}}" se ověřují až za běhu.
                if (s != null && !string.IsNullOrWhiteSpace(s) && !s.Contains("{{"))
                    return s;
            }
            return null;
        }

        // A problem's blocking flag is ignored here, so even non-blocking problems become errors.
        // With path "qr" and property "iban", the location is "qr.iban".
        void Problem(PaymentQrProblem? problem)
        {
            if (problem != null)
                diags.Add(new Diagnostic(DiagnosticSeverity.Error, problem.Message, path + "." + problem.Property, nodeId, "NRP033"));
        }

        var iban = Get("iban");
        if (iban != null) Problem(PaymentQrChecks.CheckIban(iban, out _));

        var amountText = Get("amount");
        // The amount is always parsed with the invariant culture.
        if (amountText != null) Problem(PaymentQrChecks.CheckAmount(amountText, CultureInfo.InvariantCulture, standard, out _));

        var currency = Get("currency");
        if (currency != null) Problem(PaymentQrChecks.CheckCurrency(currency, standard, out _));

        var bic = Get("bic");
        if (bic != null) Problem(PaymentQrChecks.CheckBic(bic, out _));

        var vs = Get("vs");
        if (vs != null) Problem(PaymentQrChecks.CheckSymbol("vs", vs, out _));

        var ss = Get("ss");
        if (ss != null) Problem(PaymentQrChecks.CheckSymbol("ss", ss, out _));

        var ks = Get("ks");
        if (ks != null) Problem(PaymentQrChecks.CheckSymbol("ks", ks, out _));

        var reference = Get("reference");
        if (reference != null)
            Problem(standard == PaymentQrStandard.Epc
                ? PaymentQrChecks.CheckEpcReference(reference, out _)
                : PaymentQrChecks.CheckSpaydReference(reference, out _));

        if (standard == PaymentQrStandard.Spayd)
        {
            // Each problem from the alternative accounts check is reported separately.
            var altAccounts = Get("altAccounts");
            if (altAccounts != null)
                foreach (var problem in PaymentQrChecks.CheckAltAccounts(altAccounts, out _))
                    Problem(problem);

            // Vlastní výrazové řetězce pro notifikaci se ověří až za běhu, staticky se přeskakují.
            var notificationType = node.TryGetProperty("notificationType", out JsonElement typeProp) && typeProp.ValueKind == JsonValueKind.String
                ? typeProp.GetString()
                : null;
            var notificationAddress = node.TryGetProperty("notificationAddress", out JsonElement addrProp) && addrProp.ValueKind == JsonValueKind.String
                ? addrProp.GetString()
                : null;
            // Both notification values are read raw, not through Get. If the address is templated,
            // only a blank channel is reported. If the channel is templated, nothing is checked.
            // Otherwise the pair is checked together.
            if (notificationAddress?.Contains("{{", StringComparison.Ordinal) == true)
            {
                if (string.IsNullOrWhiteSpace(notificationType))
                    Problem(new PaymentQrProblem("notificationType", "Adresa notifikace (notificationAddress) vyžaduje kanál notificationType (Phone nebo Email).", true));
            }
            else if (notificationType?.Contains("{{", StringComparison.Ordinal) != true)
            {
                Problem(PaymentQrChecks.CheckNotification(notificationType, notificationAddress, out _, out _));
            }

            var retryDays = Get("retryDays");
            if (retryDays != null) Problem(PaymentQrChecks.CheckRetryDays(retryDays, out _));
        }
        else
        {
            var purpose = Get("purpose");
            if (purpose != null) Problem(PaymentQrChecks.CheckPurpose(purpose, out _));
        }

        string? dueDate = Get("dueDate");
        // The check passes if the date is accepted under either culture. Any error message comes
        // from the invariant-culture attempt.
        bool DateFailsUnder(CultureInfo culture) => PaymentQrChecks.CheckDate(dueDate, culture, out _) != null;
        if (dueDate != null && Array.TrueForAll(DateCultures, DateFailsUnder))
            Problem(PaymentQrChecks.CheckDate(dueDate, CultureInfo.InvariantCulture, out _));

        // The limits are taken from PaymentQrChecks for the chosen standard, so the static check
        // matches the builder.
        int messageLimit = standard == PaymentQrStandard.Spayd ? PaymentQrChecks.SpaydMessageMaxLength : PaymentQrChecks.EpcMessageMaxLength;
        int nameLimit = standard == PaymentQrStandard.Spayd ? PaymentQrChecks.SpaydNameMaxLength : PaymentQrChecks.EpcNameMaxLength;

        var message = Get("message");
        // Length is measured as TextLength computes it, which for SPAYD means after ASCII
        // conversion.
        if (message != null && TextLength(message, standard) > messageLimit)
            Problem(new PaymentQrProblem("message", $"Zpráva je delší než {messageLimit} znaků (limit {StandardName(standard)}).", true));

        var recipientName = Get("recipientName");
        if (recipientName != null && TextLength(recipientName, standard) > nameLimit)
            Problem(new PaymentQrProblem("recipientName", $"Jméno příjemce je delší než {nameLimit} znaků (limit {StandardName(standard)}).", true));

        if (standard == PaymentQrStandard.Epc)
        {
            // The name is read raw here because Get hides templated values. A "{{...}}" name
            // therefore counts as present, while a missing or blank name is an error.
            if (string.IsNullOrWhiteSpace(node.TryGetProperty("recipientName", out var nameProp) && nameProp.ValueKind == JsonValueKind.String ? nameProp.GetString() : null))
                Problem(new PaymentQrProblem("recipientName", "EPC QR kód vyžaduje jméno příjemce (recipientName).", true));
            // Only literal values count, so a templated reference or message does not cause this
            // error.
            if (Get("reference") != null && Get("message") != null)
                Problem(new PaymentQrProblem("message", "EPC QR kód může mít buď referenci věřitele (reference), nebo zprávu (message), ne obojí.", true));
        }
    }

    /// <summary>Délka textu po očištění (pro SPAYD po převodu do ASCII, jako v builderu).</summary>
    static int TextLength(string text, PaymentQrStandard standard)
        => standard == PaymentQrStandard.Epc
            ? PaymentQrChecks.CleanText(text).Length
            : PaymentQrChecks.CleanText(PaymentQrChecks.ToAscii(PaymentQrChecks.CleanText(text))).Length;

    /// <summary>
    /// Supplies the standard's name for the limit messages above.
    /// </summary>
    static string StandardName(PaymentQrStandard standard) => standard == PaymentQrStandard.Epc ? "EPC" : "SPAYD";
}

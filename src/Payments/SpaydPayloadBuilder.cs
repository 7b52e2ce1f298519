/*
 * Builds a SPAYD payload string from payment input and returns it together with all problems
 * found. Every field is checked first, and no check stops the others, so the caller gets the full
 * list. If any blocking problem occurs, the payload is null. Otherwise the key:value entries are
 * sorted ordinally, joined with "*" after "SPD*1.0*", and a CRC32 is added if requested. The
 * message and recipient name go through Fit, which can shorten them but only adds non-blocking
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NetReporter.Payments;

/// <summary>Sestaví obsah SPAYD payloadu pro QR platbu.</summary>
internal static class SpaydPayloadBuilder
{
    public static PaymentQrResult Build(PaymentQrInput input, CultureInfo culture)
    {
        var problems = new List<PaymentQrProblem>();
        bool blocked = false;

        // Records the problem and sets the blocked flag when the problem is blocking.
        void Take(PaymentQrProblem? problem)
        {
            if (problem == null) return;
            problems.Add(problem);
            if (problem.Blocking) blocked = true;
        }

        Take(PaymentQrChecks.CheckIban(input.Iban, out var iban));
        Take(PaymentQrChecks.CheckBic(input.Bic, out var bic));
        Take(PaymentQrChecks.CheckAmount(input.Amount, culture, PaymentQrStandard.Spayd, out var amount));
        var currencyProblem = PaymentQrChecks.CheckCurrency(input.Currency, PaymentQrStandard.Spayd, out var currency);
        Take(currencyProblem);
        // This currency warning bypasses Take and is non-blocking, so it never prevents a payload.
        if (currencyProblem == null && currency != "CZK")
            problems.Add(new PaymentQrProblem("currency", "SPAYD je určen pro platby v CZK, měna '" + currency + "' nemusí banka přijmout.", false));
        Take(PaymentQrChecks.CheckDate(input.DueDate, culture, out var dueDate));
        Take(PaymentQrChecks.CheckSymbol("vs", input.Vs, out var vs));
        Take(PaymentQrChecks.CheckSymbol("ss", input.Ss, out var ss));
        Take(PaymentQrChecks.CheckSymbol("ks", input.Ks, out var ks));
        Take(PaymentQrChecks.CheckSpaydReference(input.Reference, out var reference));

        var altAccountProblems = PaymentQrChecks.CheckAltAccounts(input.AltAccounts, out var altAccounts);
        foreach (var p in altAccountProblems) Take(p);
        Take(PaymentQrChecks.CheckNotification(input.NotificationType, input.NotificationAddress, out var notificationType, out var notificationAddress));
        Take(PaymentQrChecks.CheckRetryDays(input.RetryDays, out var retryDays));

        // Fit writes its own problems, and none of them are blocking.
        string? message = Fit("message", input.Message, PaymentQrChecks.SpaydMessageMaxLength, problems);
        string? recipient = Fit("recipientName", input.RecipientName, PaymentQrChecks.SpaydNameMaxLength, problems);

        if (blocked)
            return new PaymentQrResult(null, problems);

        // Měnu (CC) uvádíme vždy.
        var entries = new List<(string key, string value)> { ("ACC", bic == null ? iban! : iban + "+" + bic) };
        // AM is included only when an amount was parsed.
        if (amount is decimal amountValue)
            entries.Add(("AM", PaymentQrChecks.FormatAmount(amountValue)));
        entries.Add(("CC", currency!));
        AddIfPresent(entries, "ALT-ACC", altAccounts);
        AddIfPresent(entries, "DT", dueDate);
        AddIfPresent(entries, "MSG", message);
        AddIfPresent(entries, "NT", notificationType);
        AddIfPresent(entries, "NTA", notificationAddress);
        AddIfPresent(entries, "RF", reference);
        AddIfPresent(entries, "RN", recipient);
        AddIfPresent(entries, "X-KS", ks);
        if (retryDays is { } days)
            entries.Add(("X-PER", days.ToString(CultureInfo.InvariantCulture)));
        AddIfPresent(entries, "X-SS", ss);
        AddIfPresent(entries, "X-VS", vs);

        // Stejný obsah dává vždy stejný payload — řazení podle klíče (ne podle kultury).
        entries.Sort((a, b) =>
        {
            int byKey = string.CompareOrdinal(a.key, b.key);
            return byKey != 0 ? byKey : string.CompareOrdinal(a.value, b.value);
        });

        // For example, entries ACC:X and CC:CZK produce "SPD*1.0*ACC:X*CC:CZK".
        string payload = "SPD*1.0*" + string.Join('*', entries.Select(static e => e.key + ":" + e.value));

        // The CRC covers everything before it, so it has to be appended after the join.
        if (input.Crc32)
            payload += "*CRC32:" + Crc32Checksum.ComputeHex(payload);

        return new PaymentQrResult(payload, problems);
    }

    /// <summary>
    /// Null or empty values are left out, so no key is written with an empty value.
    /// </summary>
    static void AddIfPresent(List<(string key, string value)> entries, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
            entries.Add((key, value));
    }

    /// <summary>
    /// Očistí text od neplatných znaků, převede diakritiku na ASCII, zkrátí na limit a přepíše "*" na "%2A".
    /// Vrací null, je-li po úpravě prázdný.
    /// </summary>
    static string? Fit(string property, string? raw, int max, List<PaymentQrProblem> problems)
    {
        // The text is cleaned both before and after ASCII conversion.
        string text = PaymentQrChecks.CleanText(PaymentQrChecks.ToAscii(PaymentQrChecks.CleanText(raw)));
        if (text.Length == 0)
        {
            return null;
        }

        // "*" se zapisuje jako "%2A" a do limitu se počítají všechny tři znaky.
        var result = new StringBuilder();
        int length = 0;
        bool truncated = false;
        foreach (char c in text)
        {
            string escaped = c == '*' ? "%2A" : c.ToString();
            // Stops at the first character that would go past the limit, so an "%2A" is never
            // split. Example with max 5 and "ab*cd": "ab" gives 2, "%2A" gives 5, and "c" would
            // make 6, so the result is "ab%2A".
            if (length + escaped.Length > max)
            {
                truncated = true;
                break;
            }
            result.Append(escaped);
            length += escaped.Length;
        }

        if (truncated)
        {
            problems.Add(new PaymentQrProblem(property, $"Text byl zkrácen na {max} znaků (limit SPAYD).", Blocking: false));
        }

        // Trims any trailing space left by the cut. Returns null if nothing fit, for example when
        // max is below 3 and the text starts with "*".
        string value = result.ToString().TrimEnd();
        return value.Length == 0 ? null : value;
    }
}

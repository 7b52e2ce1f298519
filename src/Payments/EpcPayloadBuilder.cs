/*
 * Turns payment input into the newline-separated text of an EPC QR code, collecting problems
 * instead of throwing. Each field goes through a PaymentQrChecks helper that returns a normalised
 * value through out and returns a problem or null. A blocking problem suppresses the payload.
 * Truncating the name or the message only adds a non-blocking warning. Every return carries the
 * full problem list, with the payload or with null.
 */
using System.Globalization;
using System.Text;

namespace NetReporter.Payments;

/// <summary>
/// Builds the text content of an EPC (SEPA credit transfer) QR code.
/// </summary>
internal static class EpcPayloadBuilder
{
    private const int MaxPayloadBytes = 331;

    public static PaymentQrResult Build(PaymentQrInput input, CultureInfo culture)
    {
        List<PaymentQrProblem> problems = new();
        bool blocked = false;

        // Records a problem and latches blocked once any blocking problem is seen; null means the
        // check passed.
        void Report(PaymentQrProblem? problem)
        {
            if (problem is null)
            {
                return;
            }

            problems.Add(problem);
            blocked |= problem.Blocking;
        }

        Report(PaymentQrChecks.CheckIban(input.Iban, out string iban));
        Report(PaymentQrChecks.CheckBic(input.Bic, out string? bic));
        Report(PaymentQrChecks.CheckAmount(input.Amount, culture, PaymentQrStandard.Epc, out decimal? amount));
        Report(PaymentQrChecks.CheckCurrency(input.Currency, PaymentQrStandard.Epc, out _));
        Report(PaymentQrChecks.CheckEpcReference(input.Reference, out string? reference));
        Report(PaymentQrChecks.CheckPurpose(input.Purpose, out string? purpose));

        string recipientName = PaymentQrChecks.CleanText(input.RecipientName);
        if (recipientName.Length == 0)
        {
            Report(new PaymentQrProblem("recipientName", "EPC QR kód vyžaduje jméno příjemce.", true));
        }
        else if (recipientName.Length > PaymentQrChecks.EpcNameMaxLength)
        {
            recipientName = PaymentQrChecks.Truncate(recipientName, PaymentQrChecks.EpcNameMaxLength);
            problems.Add(new PaymentQrProblem("recipientName", $"Jméno příjemce bylo zkráceno na {PaymentQrChecks.EpcNameMaxLength} znaků (limit EPC).", false));
        }

        string message = PaymentQrChecks.CleanText(input.Message);
        if (message.Length > PaymentQrChecks.EpcMessageMaxLength)
        {
            message = PaymentQrChecks.Truncate(message, PaymentQrChecks.EpcMessageMaxLength);
            problems.Add(new PaymentQrProblem("message", $"Zpráva byla zkrácena na {PaymentQrChecks.EpcMessageMaxLength} znaků (limit EPC).", false));
        }

        // Runs after cleaning and truncation, so the message conflicts with a reference only if it
        // is non-empty once cleaned.
        if (reference is not null && message.Length > 0)
        {
            Report(new PaymentQrProblem("message", "EPC QR kód může mít buď referenci věřitele (reference), nebo zprávu (message), ne obojí.", true));
        }

        // Every check runs before this point, so the caller gets all problems at once rather than
        // only the first.
        if (blocked)
        {
            return new PaymentQrResult(null, problems);
        }

        // The fields are positional. An empty string keeps a missing field's slot so that later
        // fields stay on their own line. The amount line is "EUR" followed by the formatted
        // amount, or empty when there is no amount.
        List<string> lines = new()
        {
            "BCD",
            "002",
            "1",
            "SCT",
            bic ?? string.Empty,
            recipientName,
            iban,
            amount is decimal value ? "EUR" + PaymentQrChecks.FormatAmount(value) : string.Empty,
            purpose ?? string.Empty,
            reference ?? string.Empty,
            message,
        };

        // Trailing empty fields are omitted.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            // For example, with no amount, purpose, reference or message, the payload ends at the
            // IBAN line.
            lines.RemoveAt(lines.Count - 1);
        }

        string payload = string.Join('\n', lines);
        // The limit is counted in UTF-8 bytes, not characters, so non-ASCII letters in the name or
        // message take two or more bytes each.
        int byteCount = Encoding.UTF8.GetByteCount(payload);
        if (byteCount > MaxPayloadBytes)
        {
            problems.Add(new PaymentQrProblem("message", $"Obsah EPC QR kódu má {byteCount} bajtů, nejvýše smí mít {MaxPayloadBytes}; zkraťte zprávu nebo jméno příjemce.", true));
            return new PaymentQrResult(null, problems);
        }

        return new PaymentQrResult(payload, problems);
    }
}

using System.Globalization;

namespace NetReporter.Payments;

/// <summary>Výsledek tvorby: řetězec pro QR kód a výčet problémů.</summary>
internal sealed record PaymentQrResult(string? Payload, IReadOnlyList<PaymentQrProblem> Problems);

/// <summary>
/// Vytvoří řetězec platebního QR kódu podle zvoleného standardu: EPC QR kód, jinak SPAYD.
/// </summary>
internal static class PaymentQrPayloads
{
    /// <summary>
    /// Any standard other than Epc produces SPAYD. The culture is passed on for reading amounts and
    /// dates.
    /// </summary>
    public static PaymentQrResult Build(PaymentQrStandard standard, PaymentQrInput input, CultureInfo culture) =>
        standard != PaymentQrStandard.Epc ? SpaydPayloadBuilder.Build(input, culture) : EpcPayloadBuilder.Build(input, culture);
}

namespace NetReporter.Payments;

/// <summary>The two supported payment-QR string standards, identified by the <c>standard</c> argument of <c>paymentQr</c>.</summary>
internal enum PaymentQrStandard
{
    /// <summary>SPAYD (Short Payment Descriptor), the Czech local standard.</summary>
    Spayd,

    /// <summary>EPC069-12 single-transfer payload.</summary>
    Epc,
}

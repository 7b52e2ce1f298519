/*
 * Checks how payment QR payloads are built for the SPAYD and EPC standards, and how Czech account
 * numbers become IBANs. Each test passes a PaymentQrInput and a culture to the static builder. It
 * then compares the exact payload string and the problems reported; when a problem blocks, Payload
 * is null.
 */
using System.Globalization;
using NetReporter.Payments;
using Xunit;

namespace NetReporter.Tests;

public class PaymentTests
{
    /// <summary>
    /// The Czech culture is used to read amounts such as "1 234,50"; the expected payload shows the
    /// same amount written as 1234.50 with a dot.
    /// </summary>
    private static readonly CultureInfo Cs = CultureInfo.GetCultureInfo("cs-CZ");

    [Fact]
    public void Spayd_and_epc_payloads_are_built_and_an_invalid_iban_blocks()
    {
        var spayd = PaymentQrPayloads.Build(PaymentQrStandard.Spayd, new PaymentQrInput
        {
            Iban = "CZ65 0800 0000 1920 0014 5399", Amount = "1 234,50", Vs = "2026001", Ks = "0308", Message = "Faktura 2026001",
        }, Cs);
        // The expected string shows the IBAN with its spaces removed and the keys after CC in
        // alphabetical order (MSG, X-KS, X-VS), not in the order the properties are set.
        Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:1234.50*CC:CZK*MSG:Faktura 2026001*X-KS:0308*X-VS:2026001", spayd.Payload);
        Assert.Empty(spayd.Problems);

        var epc = PaymentQrPayloads.Build(PaymentQrStandard.Epc, new PaymentQrInput
        {
            Iban = "DE89370400440532013000", Bic = "COBADEFFXXX", Amount = "12.5", RecipientName = "Firma GmbH", Reference = "RF18539007547034",
        }, CultureInfo.InvariantCulture);
        // EPC lines are joined by \n, "12.5" is written as EUR12.50, and the empty line before the
        // reference is the purpose field, left unset.
        Assert.Equal("BCD\n002\n1\nSCT\nCOBADEFFXXX\nFirma GmbH\nDE89370400440532013000\nEUR12.50\n\nRF18539007547034", epc.Payload);

        // This IBAN differs from the valid one only in its last digit, so the mod-97 check fails
        // and gives a single blocking problem on "iban".
        var invalid = PaymentQrPayloads.Build(PaymentQrStandard.Spayd, new PaymentQrInput { Iban = "CZ6508000000192000145398", Amount = "10" }, Cs);
        Assert.Null(invalid.Payload);
        var problem = Assert.Single(invalid.Problems);
        Assert.Equal("iban", problem.Property);
        Assert.True(problem.Blocking);
    }

    [Theory]
    [InlineData("19-2000145399/0800", true, "CZ6508000000192000145399")]
    [InlineData("2000145399/0800", true, "CZ7908000000002000145399")]
    [InlineData("19-2000145398/0800", false, "")]
    [InlineData("12-2000145399/0800", false, "")]
    [InlineData("CZ6508000000192000145399", true, "CZ6508000000192000145399")]
    [InlineData("DE89370400440532013001", false, "")]
    public void Iban_from_czech_account_checks_mod11_and_mod97(string input, bool ok, string expected)
    {
        // The input is either an IBAN or a "prefix-number/bank" account with an optional prefix.
        // The prefix is padded to six digits and the number to ten: "2000145399/0800" gives 0800
        // 000000 2000145399 after CZ79. The third row fails mod-11 on the number and the fourth
        // fails it on the prefix 12; on failure iban is empty and error is not.
        Assert.Equal(ok, IbanTools.TryToIban(input, out var iban, out var error));
        Assert.Equal(expected, iban);
        Assert.Equal(ok, error.Length == 0);
    }

    [Fact]
    public void Spayd_appends_crc32_last_and_epc_refuses_reference_with_message()
    {
        // With Crc32 set, CRC32 is the last key, computed over the whole body before it, starting
        // at "SPD*". The amount "100" is written as 100.00.
        var spayd = PaymentQrPayloads.Build(PaymentQrStandard.Spayd, new PaymentQrInput { Iban = "CZ6508000000192000145399", Amount = "100", Crc32 = true }, Cs);
        var body = "SPD*1.0*ACC:CZ6508000000192000145399*AM:100.00*CC:CZK";
        Assert.Equal(body + "*CRC32:" + Crc32Checksum.ComputeHex(body), spayd.Payload);

        // An EPC input with both a structured Reference and a free Message is refused, and the
        // problem is reported against "message".
        var epc = PaymentQrPayloads.Build(PaymentQrStandard.Epc, new PaymentQrInput
        {
            Iban = "DE89370400440532013000", RecipientName = "X", Reference = "RF18539007547034", Message = "m",
        }, CultureInfo.InvariantCulture);
        Assert.Null(epc.Payload);
        Assert.Equal("message", Assert.Single(epc.Problems).Property);
    }
}

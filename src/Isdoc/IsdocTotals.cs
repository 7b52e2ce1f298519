/*
 * Holds per-rate VAT summaries and invoice totals as immutable records whose derived totals are
 * recomputed on each read.
 */
namespace NetReporter.Isdoc;

public sealed record IsdocVatSummary(decimal Rate, decimal Base, decimal Vat)
{
    /// <summary>
    /// For example, Base 100 and Vat 21 give a Total of 121.
    /// </summary>
    public decimal Total => Base + Vat;
}

public sealed record IsdocTotals(
    IReadOnlyList<IsdocVatSummary> VatSummaries,
    decimal TaxExclusive,
    decimal TaxInclusive,
    decimal Rounding,
    decimal PaidDeposits,
    decimal Payable)
{
    /// <summary>
    /// An empty list of summaries gives zero.
    /// </summary>
    public decimal TaxAmount => VatSummaries.Sum(s => s.Vat);
}

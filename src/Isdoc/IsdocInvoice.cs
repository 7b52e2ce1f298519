using System.Runtime.CompilerServices;

namespace NetReporter.Isdoc;

/// <summary>
/// The monetary document, shared by invoices and credit notes. Where the two document kinds
/// differ (display labels, the header dates and the payment-means choice) lives on
/// <see cref="IsdocDocumentType"/>, handed to the serializer.
/// </summary>
public sealed record IsdocInvoice
{
    /// <summary>Whether this document bills or credits.</summary>
    public IsdocDocumentType DocumentType { get; init; } = IsdocDocumentType.Invoice;

    /// <summary>The document's own number. A credit note's <i>issued</i> number, distinct from the cancelled one.</summary>
    public required string Number { get; init; }

    /// <summary>
    /// The document's own identity, if one exists. A credit note that cancels an invoice can
    /// point at it, which lets the receiver match the two documents.
    /// </summary>
    public Guid? Uuid { get; init; }

    /// <summary>Who issued the document — free text the receiver sees as its provenance.</summary>
    public string IssuingSystem { get; init; } = "NetReporter";

    /// <summary>The date of issue.</summary>
    public required DateOnly IssueDate { get; init; }

    /// <summary>The date of the taxable supply, if it is stated separately from the issue date.</summary>
    public DateOnly? TaxPointDate { get; init; }

    /// <summary>Whether the supply is subject to VAT.</summary>
    public bool VatApplicable { get; init; } = true;

    /// <summary>Reference to an agreement between supplier and customer on electronic invoicing.</summary>
    public string? ElectronicAgreementReference { get; init; }

    /// <summary>
    /// Free-form note. On a credit note this is where the cancelled document is identified (its
    /// number and date).
    /// </summary>
    public string? Note { get; init; }

    public string CurrencyCode { get; init; } = "CZK";

    /// <summary>The party delivering the taxable supply — for a credit note, the one cancelling it.</summary>
    public required IsdocParty Supplier { get; init; }

    /// <summary>The party receiving the supply.</summary>
    public required IsdocParty Customer { get; init; }

    /// <summary>The rows of the document.</summary>
    public required IReadOnlyList<IsdocInvoiceLine> Lines { get; init; }

    /// <summary>
    /// Explicit recap. Where it holds a pair for a line rate, its base and VAT are taken as given
    /// instead of the ones computed from the lines.
    /// </summary>
    public IReadOnlyList<IsdocVatSummary>? VatRecap { get; init; }

    /// <summary>
    /// Amount already paid against earlier deposit invoices. Deducted from
    /// <see cref="IsdocTotals.AmountPayable"/>.
    /// </summary>
    public decimal PaidDeposits { get; init; }

    /// <summary>
    /// Rounds the payable amount to whole units of the currency. Off by default.
    /// </summary>
    public bool RoundPayable { get; init; }

    /// <summary>How the taxable supply was settled.</summary>
    public IsdocPayment? Payment { get; init; }

    /// <summary>
    /// Validates the document, then computes its recap and totals, rounding per the policy above.
    /// </summary>
    public IsdocTotals CalculateTotals()
    {
        IsdocValidation.Validate(this);
        List<IsdocVatSummary> summaries = new();

        // One recap pair per distinct line rate, in ascending rate order.
        foreach (IGrouping<decimal, IsdocInvoiceLine> group in Lines.GroupBy(l => l.VatRate).OrderBy(g => g.Key))
        {
            // This computed base is used only when no recap pair matches the group's rate.
            decimal baseAmount = group.Sum(IsdocAmounts.Base);

            // An explicit recap's VAT is taken as given. Otherwise the lines' own VAT is summed,
            // and only lines with no VAT of their own fall back to the rate.
            decimal vat = VatRecap?.FirstOrDefault(s => s.Rate == group.Key)?.Vat
                          ?? (group.Any(l => l.VatAmount is not null)
                              ? group.Sum(IsdocAmounts.Vat)
                              : IsdocAmounts.Round(baseAmount * group.Key / 100m));
            // Only rates that occur on the lines are visited, so a recap pair for a rate no line
            // carries is ignored. If several recap pairs share a rate, the first one wins.
            summaries.Add(new IsdocVatSummary(group.Key, VatRecap?.FirstOrDefault(s => s.Rate == group.Key)?.Base ?? baseAmount, vat));
        }

        // With no lines there are no recap pairs, so both sums are zero and the payable amount is
        // the deposits, negated.
        decimal subtotal = summaries.Sum(s => s.Base);
        decimal taxInclusive = summaries.Sum(s => s.Total);
        // Not clamped. Deposits larger than the total leave a negative payable amount.
        decimal payable = taxInclusive - PaidDeposits;

        decimal rounding = 0m;

        if (RoundPayable)
        {
            // Midpoints round away from zero: 1234.50 becomes 1235 (rounding 0.50) and -12.50
            // becomes -13 (rounding -0.50).
            decimal rounded = decimal.Round(payable, 0, MidpointRounding.AwayFromZero);
            // The adjustment is reported separately in the totals, and it stays zero when rounding
            // is off.
            rounding = rounded - payable;
            payable += rounding;
        }

        return new IsdocTotals(summaries, subtotal, taxInclusive, rounding, PaidDeposits, payable);
    }
}

/*
 * Holds one invoice line as an immutable record; description, unit price and VAT rate must be set
 * when it is created.
 */
namespace NetReporter.Isdoc;

public sealed record IsdocInvoiceLine
{
    public required string Description { get; init; }
    /// <summary>
    /// A line created without a quantity counts as one unit.
    /// </summary>
    public decimal Quantity { get; init; } = 1m;
    public string UnitCode { get; init; } = "C62";
    public required decimal UnitPrice { get; init; }
    public required decimal VatRate { get; init; }
    public decimal? BaseAmount { get; init; }
    public decimal? VatAmount { get; init; }
    public string? Note { get; init; }
}

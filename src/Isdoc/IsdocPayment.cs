/*
 * Holds an invoice's payment terms as an immutable record; the due date and IBAN must be set,
 * while the other bank details and payment symbols may stay null.
 */
namespace NetReporter.Isdoc;

public sealed record IsdocPayment
{
    public required DateOnly DueDate { get; init; }
    public required string Iban { get; init; }
    public string? Bic { get; init; }
    public string? AccountNumber { get; init; }
    public string? BankCode { get; init; }
    public string? BankName { get; init; }
    public string? VariableSymbol { get; init; }
    public string? ConstantSymbol { get; init; }
    public string? SpecificSymbol { get; init; }
    public int MeansCode { get; init; } = 42;
}

/*
 * Holds payment details as an immutable record of optional strings, set only at initialization, so
 * any value not supplied stays null.
 */
namespace NetReporter.Template.Ast;

/// <summary>
/// Element <c>//Invoice/PaymentMeans</c> — payment details panel.
/// </summary>
public sealed record IsdocPaymentNode
{
    /// <summary>
    /// The due date is kept as text; nothing here parses or validates it.
    /// </summary>
    public string? DueDate { get; init; }
    public string? Iban { get; init; }
    public string? Bic { get; init; }
    public string? AccountNumber { get; init; }
    public string? BankCode { get; init; }
    public string? BankName { get; init; }
    public string? VariableSymbol { get; init; }
    public string? ConstantSymbol { get; init; }
    public string? SpecificSymbol { get; init; }
    public string? MeansCode { get; init; }
}

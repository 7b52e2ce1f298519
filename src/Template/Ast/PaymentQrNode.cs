/*
 * Holds the settings of one payment QR element in a template as an immutable record deriving from
 * Node; only Standard is non-nullable, and most fields are kept as optional unparsed text.
 */
namespace NetReporter.Template.Ast;

public sealed record PaymentQrNode : Node
{
    public string Standard { get; init; }

    public string? Iban { get; init; }
    public string? Bic { get; init; }
    /// <summary>
    /// Stored as text, so the record itself does no numeric parsing or validation of the amount.
    /// </summary>
    public string? Amount { get; init; }
    public string? Currency { get; init; }
    public string? Vs { get; init; }
    public string? Ss { get; init; }
    public string? Ks { get; init; }
    public string? Message { get; init; }
    public string? RecipientName { get; init; }
    public string? DueDate { get; init; }
    public string? Reference { get; init; }
    public string? AltAccounts { get; init; }
    public string? NotificationType { get; init; }
    public string? NotificationAddress { get; init; }
    public string? RetryDays { get; init; }
    /// <summary>
    /// Nullable, so leaving the option unset (null) stays distinguishable from explicitly setting
    /// it to false.
    /// </summary>
    public bool? Crc32 { get; init; }
    public string? Purpose { get; init; }
    public string? Caption { get; init; }

    /// <summary>
    /// Side length of the QR square in mm.
    /// </summary>
    public decimal? SizeMm { get; init; }
}

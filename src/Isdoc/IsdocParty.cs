namespace NetReporter.Isdoc;

/// <summary>
/// A business party. Contact details face the receiver's human operator rather than the
/// integrating system, so they are optional.
/// </summary>
public sealed record IsdocParty
{
    /// <summary>
    /// Name is the only required detail. Every other field may be left null.
    /// </summary>
    public required string Name { get; init; }
    public string? CompanyId { get; init; }

    /// <summary>Full VAT number, country prefix included (for example <c>CZ12345678</c>).</summary>
    public string? VatId { get; init; }

    public string? Street { get; init; }
    public string? BuildingNumber { get; init; }
    public string? City { get; init; }
    public string? PostalCode { get; init; }
    /// <summary>
    /// Defaults to CZ, so a foreign party must set its country explicitly.
    /// </summary>
    public string CountryCode { get; init; } = "CZ";
    public string? CountryName { get; init; }
    public string? ContactName { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
}

/*
 * Records that hold an ISDOC invoice template's header values, two parties, a line-item field
 * mapping and nested VAT recap and payment nodes. IsdocMetaNode is the root and reaches the other
 * nodes through its properties. Every property is init-only and nullable, so a node is filled once
 * through an object initializer and unset fields stay null. As records, nodes with equal property
 * values compare equal.
 */
namespace NetReporter.Template.Ast;
using System.Linq;

/// <summary>Header metadata + parties from an ISDOC <c>Invoice</c> root.</summary>
public sealed record IsdocMetaNode
{
    public string? DocumentType { get; init; }
    public string? Number { get; init; }
    public string? Uuid { get; init; }
    public string? IssuingSystem { get; init; }
    public string? IssueDate { get; init; }
    public string? TaxPointDate { get; init; }
    public string? VatApplicable { get; init; }
    public string? ElectronicAgreementReference { get; init; }
    public string? Note { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// Supplier and Customer share one party type, and either may be null on its own.
    /// </summary>
    public IsdocPartyNode? Supplier { get; init; }
    public IsdocPartyNode? Customer { get; init; }
    public IsdocLinesNode? Lines { get; init; }
    public IsdocVatRecapNode? VatRecap { get; init; }
    /// <summary>
    /// These values are held as strings, so these records do no numeric parsing or validation.
    /// </summary>
    public string? PaidDeposits { get; init; }
    public string? RoundPayable { get; init; }
    public IsdocPaymentNode? Payment { get; init; }
}

/// <summary>One party (supplier or customer) from <c>AccountingSupplierParty</c>/<c>AccountingCustomerParty</c>.</summary>
public sealed record IsdocPartyNode
{
    public string? Name { get; init; }
    public string? CompanyId { get; init; }
    public string? VatId { get; init; }
    public string? Street { get; init; }
    public string? BuildingNumber { get; init; }
    public string? City { get; init; }
    public string? PostalCode { get; init; }
    public string? CountryCode { get; init; }
    public string? CountryName { get; init; }
    public string? ContactName { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
}

/// <summary>Field mapping for the document's line items.</summary>
public sealed record IsdocLinesNode
{
    /// <summary>
    /// Source and As are kept as plain strings beside the per-field mappings, and nothing here
    /// checks them.
    /// </summary>
    public string? Source { get; init; }
    public string? As { get; init; }
    public string? Description { get; init; }
    public string? Quantity { get; init; }
    public string? Unit { get; init; }
    public string? UnitPrice { get; init; }
    public string? VatRate { get; init; }
    public string? BaseAmount { get; init; }
    public string? VatAmount { get; init; }
    public string? Note { get; init; }
}

namespace NetReporter.Template.DataContract;

/// <summary>The leaf-name category a JSON Schema is inferred from when a <c>simple-data</c> signature has no declared type.</summary>
internal enum NameCategory
{
    /// <summary>
    /// Other is zero, so a default value means no inferred category; values follow declaration
    /// order.
    /// </summary>
    Other,
    Date,
    DateTime,
    Money,
    Quantity,
    Rate,
    Boolean,
    Email,
    Phone,
    CompanyId,
    VatId,
    Iban,
    Bic,
    Account,
    Symbol,
    Url,
    Street,
    City,
    Zip,
    Country,
    Currency,
    Unit,
    Name,
    Note,
    Code,
}

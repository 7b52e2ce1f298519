namespace NetReporter.Isdoc;

/// <summary>The ISDOC document types the converter supports.</summary>
public enum IsdocDocumentType
{
    /// <summary>A fiscal invoice.</summary>
    Invoice = 1,

    /// <summary>A credit note.</summary>
    CreditNote,

    /// <summary>A debit note.</summary>
    DebitNote,

    /// <summary>A proforma invoice.</summary>
    ProformaInvoice,

    /// <summary>An advance payment invoice.</summary>
    AdvanceInvoice,

    /// <summary>An advance-payment credit note.</summary>
    AdvanceCreditNote,

    /// <summary>A simplified invoice.</summary>
    SimplifiedInvoice,
}

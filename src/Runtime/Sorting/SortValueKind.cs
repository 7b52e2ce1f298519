namespace NetReporter.Runtime.Sorting;

/// <summary>The four sort-key value kinds, plus empty.</summary>
internal enum SortValueKind
{
    /// <summary>
    /// Members carry implicit values zero to four; Empty is the last.
    /// </summary>
    Number,
    Date,
    Text,
    Bool,
    Empty,
}

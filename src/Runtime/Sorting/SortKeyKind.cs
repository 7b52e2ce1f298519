namespace NetReporter.Runtime.Sorting;

/// <summary>How an <c>order</c> clause's key is derived: from an explicit path, a C# expression, or a <c>$var</c> /
/// <c>$system.*</c> slot.</summary>
internal enum SortKeyKind
{
    /// <summary>An explicit data path (<c>$data.…</c> or <c>$.…</c>).</summary>
    Path,

    /// <summary>A parenthesized C# expression.</summary>
    CSharp,

    /// <summary>A <c>$var</c> or <c>$system.*</c> slot.</summary>
    Text,
}

namespace NetReporter.Bindings;

/// <summary>The closed set of <c>$system.*</c> variables.</summary>
public enum SystemVariableKind
{
    /// <summary>
    /// Now is zero, so a default value of this type selects Now.
    /// </summary>
    Now,
    PageNumber,
    PageTotal,
}

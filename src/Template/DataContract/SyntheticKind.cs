namespace NetReporter.Template.DataContract;

/// <summary>The kind of generated sample value when a schema has no useful example.</summary>
internal enum SyntheticKind
{
    /// <summary>
    /// None is zero, so a default value means no synthetic sample.
    /// </summary>
    None,
    Scalar,
    Sums,
    Subtotal,
}

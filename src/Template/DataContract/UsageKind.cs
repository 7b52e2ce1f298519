namespace NetReporter.Template.DataContract;

/// <summary>The value type of a data path as used by the template.</summary>
internal enum UsageKind
{
    /// <summary>
    /// None is zero, so a default value records no usage type.
    /// </summary>
    None,
    String,
    Number,
    Boolean,
    Date,
}

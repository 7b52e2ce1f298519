namespace NetReporter.Template.Schema;

/// <summary>
/// A node type with its properties, as read from template-schema.json.
/// </summary>
public sealed record NodeSchema
{
    public required string Type { get; init; }
    public required string Category { get; init; }
    public string? Description { get; init; }
    public bool SupportsChildren { get; init; }
    /// <summary>The property that holds the children (items or child); null when there are none.</summary>
    public string? ChildrenProperty { get; init; }
    public required IReadOnlyList<PropertySchema> Properties { get; init; }
}

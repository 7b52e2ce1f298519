using System.Text.Json;

namespace NetReporter.Template.Schema;

/// <summary>
/// A property of a style object, as read from template-schema.json.
/// </summary>
public sealed record StylePropertySchema
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string>? Enum { get; init; }
    public IReadOnlyDictionary<string, string>? EnumAliases { get; init; }
    public JsonElement? Default { get; init; }
    public IReadOnlyList<PropertySchema>? Children { get; init; }
}

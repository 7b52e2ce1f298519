using System.Text.Json;

namespace NetReporter.Template.Schema;

/// <summary>
/// A property of a node, watermark, letterhead or section, as read from template-schema.json.
/// </summary>
public sealed record PropertySchema
{
    public required string Name { get; init; }
    /// <summary>string, number, bool, enum, color, object, node, array(node), array(object), array(string) or array(number).</summary>
    public required string Type { get; init; }
    public bool Required { get; init; }
    public string? Description { get; init; }
    /// <summary>Allowed values of an enum property; null when the property names no enum.</summary>
    public IReadOnlyList<string>? Enum { get; init; }
    /// <summary>Synonym → enum value, ignoring case.</summary>
    public IReadOnlyDictionary<string, string>? EnumAliases { get; init; }
    /// <summary>hex or unchecked, for color properties only.</summary>
    public string? ColorFormat { get; init; }
    public JsonElement? Default { get; init; }
    /// <summary>Properties of an object or array(object); null when none are declared.</summary>
    public IReadOnlyList<PropertySchema>? Children { get; init; }
}

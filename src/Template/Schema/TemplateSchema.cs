/*
 * Holds the validated, read-only template schema: supported versions, section names, node
 * definitions, style properties and the property lists for the watermark, the letterhead and
 * individual sections.
 */
namespace NetReporter.Template.Schema;

public sealed record TemplateSchema
{
    public required IReadOnlyList<string> Versions { get; init; }
    public required IReadOnlyList<string> Sections { get; init; }
    public required IReadOnlyList<NodeSchema> Nodes { get; init; }
    public required IReadOnlyList<StylePropertySchema> StyleProperties { get; init; }
    public IReadOnlyList<PropertySchema> WatermarkProperties { get; init; } = [];
    public IReadOnlyList<PropertySchema> LetterheadProperties { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<PropertySchema>> SectionProperties { get; init; } = 
        new Dictionary<string, IReadOnlyList<PropertySchema>>();

    /// <summary>
    /// A section with no entry, including an unknown name, gets an empty list instead of an
    /// exception.
    /// </summary>
    public IReadOnlyList<PropertySchema> GetSectionProperties(string section) =>
        SectionProperties.TryGetValue(section, out var props)
            ? props
            : [];
}

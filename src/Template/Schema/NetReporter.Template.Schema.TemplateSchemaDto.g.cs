using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NetReporter.Template.Schema;

#pragma warning disable

/// <summary>DTO record for top-level template schema.</summary>
internal sealed record TemplateSchemaDto(IReadOnlyList<string> Versions, IReadOnlyList<string> Sections, Dictionary<string, IReadOnlyList<string>> Enums, Dictionary<string, string> Descriptions, IReadOnlyList<StylePropertyDto> StyleProperties, IReadOnlyList<NodeDto> Nodes, Dictionary<string, Dictionary<string, string>>? EnumAliases = null, IReadOnlyList<PropertyDto>? WatermarkProperties = null, IReadOnlyList<PropertyDto>? LetterheadProperties = null, IReadOnlyList<PropertyDto>? SectionProperties = null);

/// <summary>DTO record for style property definition.</summary>
internal sealed record StylePropertyDto(string Name, string Type, string? EnumRef, string? Description, JsonElement? Default, IReadOnlyList<PropertyDto>? Children);

/// <summary>DTO record for node capability definition.</summary>
internal sealed record NodeDto(string Type, string Category, string? Description, bool SupportsChildren, string? ChildrenProperty, IReadOnlyList<PropertyDto> Properties);

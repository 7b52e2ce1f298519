using System.Collections.Generic;
using System.Text.Json;

namespace NetReporter.Template.Schema;

/// <summary>
/// <para>Property of the API template schema.</para>
/// </summary>
internal sealed record PropertyDto(
    string Name,
    string Type,
    bool Required,
    string? EnumRef,
    string? Description,
    JsonElement? Default,
    IReadOnlyList<PropertyDto> Children,
    string? ColorFormat = null,
    IReadOnlyList<string>? Sections = null);

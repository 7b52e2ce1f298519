/*
 * Loads the template schema from a JSON resource embedded in the assembly, validates it and turns
 * it into the read-only TemplateSchema model, caching the result for later calls. Create is the
 * entry point. On first use, LoadSchema deserializes the DTO. ValidateSchema then gathers every
 * problem into one list and throws a single exception naming them all. Only after that are enums,
 * enum aliases and shared descriptions resolved into each property by MapProperties. Validation
 * and mapping both recurse into property children, so nested properties get the same checks and
 * lookups as top-level ones.
 */
using System.Reflection;
using System.Text.Json;
using System.Collections.ObjectModel;

namespace NetReporter.Template.Schema;

public static class TemplateSchemaProvider
{
    /// <summary>
    /// Type names accepted for style and node properties, matched case-insensitively; the
    /// array(...) entries are literal strings, not a parsed syntax, so a new element type must be
    /// added here verbatim.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "string", "number", "bool", "enum", "color",
        "object", "node", "array(node)", "array(object)", "array(string)", "array(number)"
    };

    /// <summary>
    /// Color formats are matched case-sensitively, unlike type names, so "Hex" is rejected.
    /// </summary>
    private static readonly HashSet<string> KnownColorFormats = new(StringComparer.Ordinal)
    {
        "hex", "unchecked"
    };

    /// <summary>
    /// Set only after a successful load; if loading or validation throws, nothing is stored and the
    /// next Create call tries again.
    /// </summary>
    private static TemplateSchema? _cachedSchema;


    public static TemplateSchema Create()
    {
        // Later calls return the same instance, so all callers share one schema object.
        if (_cachedSchema is not null)
            return _cachedSchema;

        _cachedSchema = LoadSchema();
        return _cachedSchema;
    }

    // ------------------------------------------------------------------
    // Schéma → runtime typy
    // ------------------------------------------------------------------
    private static TemplateSchema LoadSchema()
    {
        // Validation runs on the raw DTO before any mapping; an invalid schema throws here and no
        // runtime model is built.
        var dto = LoadSchemaDto();
        ValidateSchema(dto);

        // Copies enums into a case-insensitive dictionary so an EnumRef "align" finds an enum
        // declared as "Align"; with no Enums block every EnumRef later resolves to null.
        var enums = dto.Enums is not null
            ? new Dictionary<string, IReadOnlyList<string>>(dto.Enums, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        var aliases = BuildEnumAliases(dto.EnumAliases);

        // Shared descriptions keyed by property name, used only when a property has no Description
        // of its own, e.g. a property "color" without text takes the entry "Color".
        var descriptions = dto.Descriptions is not null
            ? new Dictionary<string, string>(dto.Descriptions, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Style properties build StylePropertySchema inline, without Required or ColorFormat;
        // their children are ordinary properties mapped by MapProperties, and absent or empty
        // children become null rather than an empty list.
        var styles = dto.StyleProperties?.Select(sp => new StylePropertySchema
        {
            Name = sp.Name,
            Type = sp.Type,
            Description = sp.Description ?? GetDescription(descriptions, sp.Name),
            Enum = GetEnumValues(enums, sp.EnumRef),
            EnumAliases = GetEnumAliases(aliases, sp.EnumRef),
            Default = sp.Default,
            Children = sp.Children is { Count: > 0 }
                ? new ReadOnlyCollection<PropertySchema>(
                    MapProperties(sp.Children, descriptions, enums, aliases))
                : null
        }).ToList() ?? [];

        // A node's Properties is always a collection, empty when the DTO has none, whereas
        // Children elsewhere use null for none.
        var nodes = dto.Nodes?.Select(node => new NodeSchema
        {
            Type = node.Type,
            Category = node.Category,
            Description = node.Description,
            SupportsChildren = node.SupportsChildren,
            ChildrenProperty = node.ChildrenProperty,
            Properties = new ReadOnlyCollection<PropertySchema>(
                MapProperties(node.Properties ?? [], descriptions, enums, aliases))
        }).ToList() ?? [];

        // An absent and an empty list both become an empty list, so the schema never exposes null
        // here.
        var watermarkProps = dto.WatermarkProperties is { Count: > 0 }
            ? MapProperties(dto.WatermarkProperties, descriptions, enums, aliases)
            : new List<PropertySchema>();

        var letterheadProps = dto.LetterheadProperties is { Count: > 0 }
            ? MapProperties(dto.LetterheadProperties, descriptions, enums, aliases)
            : new List<PropertySchema>();

        // Section names are compared ordinally, matching the case-sensitive section check in
        // ValidateSchema.
        var sectionProperties = new Dictionary<string, IReadOnlyList<PropertySchema>>(StringComparer.Ordinal);
        
        // Each section property is declared once with a list of sections and the same mapped
        // object is added to every listed section; e.g. sections ["header", "footer"] puts it in
        // both lists, in declaration order.
        foreach (var propDto in dto.SectionProperties ?? [])
        {
            // Wraps the single DTO in a one-element list to reuse MapProperties and takes its only
            // result.
            var propSchema = MapProperties([propDto], descriptions, enums, aliases)[0];

            foreach (var sectionName in propDto.Sections ?? [])
            {
                // A section not seen yet starts from an empty list; the stored value is replaced
                // by a new list holding the old entries plus this property.
                var existing = sectionProperties.GetValueOrDefault(sectionName) ?? [];
                sectionProperties[sectionName] = [.. existing, propSchema];
            }
        }

        // Versions and Sections pass through unchanged; ValidateSchema has already ensured both
        // are non-empty.
        return new TemplateSchema
        {
            Versions = dto.Versions,
            Sections = dto.Sections,
            Nodes = nodes,
            StyleProperties = styles,
            WatermarkProperties = new ReadOnlyCollection<PropertySchema>(watermarkProps),
            LetterheadProperties = new ReadOnlyCollection<PropertySchema>(letterheadProps),
            SectionProperties = new ReadOnlyDictionary<string, IReadOnlyList<PropertySchema>>(sectionProperties),
        };
    }

    // ------------------------------------------------------------------
    // Validace
    // ------------------------------------------------------------------
    internal static void ValidateSchema(TemplateSchemaDto dto)
    {
        // Errors are collected rather than thrown one by one, so a broken schema reports every
        // problem in one message joined with "; ".
        var errors = new List<string>();

        if (dto.Versions is null || dto.Versions.Count == 0)
            errors.Add("Schéma musí obsahovat alespoň jednu verzi.");

        // The 'content' section is mandatory and matched case-insensitively, while section
        // references in sectionProperties below must match exactly.
        if (dto.Sections is null || dto.Sections.Count == 0)
            errors.Add("Schéma musí definovat sekce.");
        else if (!dto.Sections.Contains("content", StringComparer.OrdinalIgnoreCase))
            errors.Add("Schéma musí obsahovat sekci 'content'.");

        // With no Enums block, an empty dictionary is used, so every non-blank EnumRef is reported
        // as missing.
        var enums = dto.Enums ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        ValidateEnumAliases(dto.EnumAliases, enums, errors);
        ValidateStyleProps(dto.StyleProperties, enums, errors);
        ValidateNodes(dto.Nodes, enums, errors);

        if (dto.WatermarkProperties is not null)
            foreach (var prop in dto.WatermarkProperties)
                ValidateProperty(prop, enums, errors, $"watermarkProperties.{prop.Name}");

        if (dto.LetterheadProperties is not null)
            foreach (var prop in dto.LetterheadProperties)
                ValidateProperty(prop, enums, errors, $"letterheadProperties.{prop.Name}");

        if (dto.SectionProperties is not null)
        {
            foreach (var prop in dto.SectionProperties)
            {
                var path = $"sectionProperties.{prop.Name}";
                ValidateProperty(prop, enums, errors, path);

                // A section property listing no sections is reported and skips the lookup below,
                // since it would attach to nothing.
                if (prop.Sections is not { Count: > 0 })
                {
                    errors.Add($"{path}: Vlastnost sekce musí uvést své sekce (sections).");
                    continue;
                }

                // Finds the first listed section that is not an exact, case-sensitive entry of
                // dto.Sections; if dto.Sections is null every name counts as unknown. Only that
                // first unknown name is reported.
                var unknown = prop.Sections.FirstOrDefault(s => dto.Sections?.Contains(s, StringComparer.Ordinal) != true);

                if (unknown is not null)
                    errors.Add($"{path}: Sekce '{unknown}' neexistuje.");
            }
        }

        // Create stores nothing when this throws, so each later call re-reads and re-validates the
        // resource.
        if (errors.Count > 0)
            throw new InvalidOperationException(
                $"Neplatné schéma template-schema.json: {string.Join("; ", errors)}");
    }

    private static void ValidateEnumAliases(
        Dictionary<string, Dictionary<string, string>>? aliases,
        IDictionary<string, IReadOnlyList<string>> enums,
        List<string> errors)
    {
        // Having no aliases at all is valid.
        if (aliases is null)
            return;

        // Each alias maps a synonym to a real enum value; for values ["left", "right"], {"start":
        // "left"} passes, {"left": "right"} fails because the synonym is itself a value, and
        // {"start": "begin"} fails on the target.
        foreach (var (enumName, synonyms) in aliases)
        {
            if (!enums.TryGetValue(enumName, out var values))
            {
                errors.Add($"EnumAliases '{enumName}' odkazuje na neexistující enum.");
                continue;
            }

            // Duplicates are judged case-insensitively, so "Start" and "start" clash even when the
            // JSON holds them as distinct keys.
            var seenSynonyms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (synonym, target) in synonyms)
            {
                if (string.IsNullOrWhiteSpace(synonym))
                    errors.Add($"EnumAliases '{enumName}': synonymum musí mít neprázdný název.");
                else if (!seenSynonyms.Add(synonym))
                    errors.Add($"EnumAliases '{enumName}': duplicitní synonymum '{synonym}'.");
                else if (values.Contains(synonym, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"EnumAliases '{enumName}': synonymum '{synonym}' je zároveň hodnotou enumu.");

                // The target check runs regardless of the synonym checks above, so one entry can
                // produce two errors.
                if (!values.Contains(target, StringComparer.OrdinalIgnoreCase))
                    errors.Add($"EnumAliases '{enumName}': synonymum '{synonym}' vede na neexistující hodnotu '{target}'.");
            }
        }
    }

    private static void ValidateStyleProps(
        IReadOnlyList<StylePropertyDto>? styles,
        IDictionary<string, IReadOnlyList<string>> enums,
        List<string> errors)
    {
        if (styles is null)
            return;

        // Style names must be unique with exact case, so "Color" and "color" count as distinct.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var sp in styles)
        {
            // A nameless style property is reported once and its remaining checks are skipped,
            // since their messages need the name.
            if (string.IsNullOrWhiteSpace(sp.Name))
            {
                errors.Add("StyleProperty musí mít vyplněný 'name'.");
                continue;
            }

            if (!seenNames.Add(sp.Name))
                errors.Add($"Duplicitní definice stylové vlastnosti '{sp.Name}'.");

            // EnumRef is checked separately below and is not tied to the type "enum".
            if (!KnownTypes.Contains(sp.Type))
                errors.Add($"StyleProperty '{sp.Name}': Nepodporovaný typ '{sp.Type}'.");

            if (!string.IsNullOrWhiteSpace(sp.EnumRef) && !enums.ContainsKey(sp.EnumRef))
                errors.Add($"StyleProperty '{sp.Name}' odkazuje na neexistující enum '{sp.EnumRef}'.");

            // Style children are validated as ordinary properties with a path such as
            // styleProperties.border.width.
            if (sp.Children is { Count: > 0 })
                foreach (var child in sp.Children)
                    ValidateProperty(child, enums, errors, $"styleProperties.{sp.Name}.{child.Name}");
        }
    }

    private static void ValidateNodes(
        IReadOnlyList<NodeDto>? nodes,
        IDictionary<string, IReadOnlyList<string>> enums,
        List<string> errors)
    {
        // Unlike the other optional blocks, a missing nodes block is an error; an empty list still
        // passes.
        if (nodes is null)
        {
            errors.Add("Schéma musí obsahovat definice uzlů.");
            return;
        }

        // Node types must be unique ignoring case, so "Table" and "table" are duplicates.
        var nodeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Type))
            {
                errors.Add("Uzel musí mít vyplněný 'type'.");
                continue;
            }

            if (!nodeTypes.Add(node.Type))
                errors.Add($"Duplicitní definice uzlu typu '{node.Type}'.");

            // Property names are indexed case-insensitively so ChildrenProperty can be looked up
            // among them.
            var propertyNames = node.Properties?
                .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, PropertyDto>(StringComparer.OrdinalIgnoreCase);

            // A node with child support may leave ChildrenProperty blank; if it names one, that
            // name must be among its own properties.
            if (node.SupportsChildren && !string.IsNullOrWhiteSpace(node.ChildrenProperty) &&
                !propertyNames.ContainsKey(node.ChildrenProperty))
            {
                errors.Add(
                    $"Uzel '{node.Type}' deklaruje ChildrenProperty='{node.ChildrenProperty}', ale vlastnost není v seznamu properties.");
            }

            // A ChildrenProperty on a node without child support is contradictory and is reported.
            if (!node.SupportsChildren && !string.IsNullOrWhiteSpace(node.ChildrenProperty))
                errors.Add($"Uzel '{node.Type}' má ChildrenProperty, ale SupportsChildren=false.");

            if (node.Properties is not null)
                foreach (var prop in node.Properties)
                    ValidateProperty(prop, enums, errors, $"{node.Type}.{prop.Name}");
        }
    }

    private static void ValidateProperty(
        PropertyDto prop,
        IDictionary<string, IReadOnlyList<string>> enums,
        List<string> errors,
        string path)
    {
        // The path prefixes each message, e.g. "table.columns.width: ...", so nested errors can be
        // located.
        if (!KnownTypes.Contains(prop.Type))
            errors.Add($"{path}: Nepodporovaný typ '{prop.Type}'.");

        if (!string.IsNullOrWhiteSpace(prop.EnumRef) && !enums.ContainsKey(prop.EnumRef))
            errors.Add($"{path}: EnumRef '{prop.EnumRef}' neexistuje.");

        // ColorFormat is optional; when given it is allowed only on a color property and must be
        // one of KnownColorFormats.
        if (!string.IsNullOrWhiteSpace(prop.ColorFormat))
        {
            if (!string.Equals(prop.Type, "color", StringComparison.OrdinalIgnoreCase))
                errors.Add($"{path}: ColorFormat lze zadat jen u typu 'color'.");
            else if (!KnownColorFormats.Contains(prop.ColorFormat))
                errors.Add($"{path}: ColorFormat '{prop.ColorFormat}' není podporovaný (hex, unchecked).");
        }

        // Children are checked recursively with their name appended to the path, at any depth.
        if (prop.Children is { Count: > 0 })
            foreach (var child in prop.Children)
                ValidateProperty(child, enums, errors, $"{path}.{child.Name}");
    }

    


    // ------------------------------------------------------------------
    // Mapování DTO → runtime
    // ------------------------------------------------------------------
    private static List<PropertySchema> MapProperties(
        IReadOnlyList<PropertyDto> properties,
        IDictionary<string, string> descriptions,
        IDictionary<string, IReadOnlyList<string>> enums,
        IDictionary<string, IReadOnlyDictionary<string, string>> aliases)
    {
        // Output keeps input order; children are mapped first so each PropertySchema is built
        // complete.
        var result = new List<PropertySchema>(properties.Count);

        foreach (var prop in properties)
        {
            var children = prop.Children is { Count: > 0 }
                ? MapProperties(prop.Children, descriptions, enums, aliases)
                : null;

            result.Add(new PropertySchema
            {
                Name = prop.Name,
                Type = prop.Type,
                Required = prop.Required,
                Description = prop.Description ?? GetDescription(descriptions, prop.Name),
                Enum = GetEnumValues(enums, prop.EnumRef),
                EnumAliases = GetEnumAliases(aliases, prop.EnumRef),
                ColorFormat = prop.ColorFormat,
                Default = prop.Default,
                Children = children is null
                    ? null
                    : new ReadOnlyCollection<PropertySchema>(children)
            });
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Načítání JSON ze zdrojů
    // ------------------------------------------------------------------
    private static TemplateSchemaDto LoadSchemaDto()
    {
        // The schema is read as a manifest resource of the assembly containing this class; the
        // name must match the resource's logical name exactly.
        var assembly = Assembly.GetExecutingAssembly();
        
        using var stream = assembly.GetManifestResourceStream($"NetReporter.Template.Schema.template-schema.json")
            ?? throw new InvalidOperationException("Embedded resource NetReporter.Template.Schema.template-schema.json chybí.");

        // Case-insensitive matching lets camelCase JSON keys such as "watermarkProperties" bind to
        // PascalCase DTO members.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // A JSON literal null deserializes to null and is turned into an exception here; malformed
        // JSON already throws from the serializer.
        return JsonSerializer.Deserialize<TemplateSchemaDto>(stream, options)
            ?? throw new InvalidOperationException("Nepodařilo se rozparsovat JSON schéma.");
    }

    // ------------------------------------------------------------------
    // Pomocné
    // ------------------------------------------------------------------
    private static string? GetDescription(IDictionary<string, string> descriptions, string name) =>
        descriptions.TryGetValue(name, out var desc) ? desc : null;

    /// <summary>
    /// A null EnumRef and an unknown enum both give null, so properties without enums carry no
    /// value list.
    /// </summary>
    private static IReadOnlyList<string>? GetEnumValues(
        IDictionary<string, IReadOnlyList<string>> enums,
        string? enumRef) =>
        enumRef is not null && enums.TryGetValue(enumRef, out var values) ? values : null;

    private static IReadOnlyDictionary<string, string>? GetEnumAliases(
        IDictionary<string, IReadOnlyDictionary<string, string>> aliases,
        string? enumRef) =>
        enumRef is not null && aliases.TryGetValue(enumRef, out var synonyms) ? synonyms : null;

    /// <summary>
    /// Rebuilds each synonym map with a case-insensitive comparer so a lookup of "START" finds the
    /// synonym "start"; the outer map is keyed by enum name ignoring case, like the enums
    /// dictionary.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<string, string>> BuildEnumAliases(
        Dictionary<string, Dictionary<string, string>>? enumAliases)
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        if (enumAliases is null)
            return result;

        foreach (var (enumName, synonyms) in enumAliases)
            result[enumName] = new Dictionary<string, string>(synonyms, StringComparer.OrdinalIgnoreCase);

        return result;
    }
}

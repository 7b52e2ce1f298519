/*
 * Turns a JSON report template into a TemplateDocument and a list of diagnostics. Parse first
 * fills schema defaults into a mutable JsonNode copy of each section's node tree. It then
 * re-parses the result as a read-only JsonDocument, validates it against the node and property
 * schemas, and hands it to the document builder. The builder's diagnostics are appended after the
 * validation ones. The schema, the node-type lookup and the validation mode are fixed at
 * construction and shared by the default-filling and validation paths, and each Parse call keeps
 * its state in locals.
 */
using NetReporter.Common;
using NetReporter.Template.Schema;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NetReporter.Template.Parsing;

public sealed class TemplateSchemaParser
{
    /// <summary>
    /// Schema that drives both default filling and validation; it comes from
    /// TemplateSchemaProvider.Create when the caller passes none.
    /// </summary>
    private readonly TemplateSchema _schema;
    private readonly TemplateDocumentBuilder _documentBuilder;
    private readonly ILogger<TemplateSchemaParser> _logger;
    /// <summary>
    /// Node schemas keyed by their Type, ignoring case, so "Text" and "text" resolve to the same
    /// schema in both default filling and validation. ToDictionary throws at construction if two
    /// node schemas share a type name under that comparison.
    /// </summary>
    private readonly Dictionary<string, NodeSchema> _nodeSchemas;
    /// <summary>
    /// Only AddUnsupportedPropertyDiagnostic reads this; it decides whether unknown properties
    /// become errors or warnings.
    /// </summary>
    private readonly ParserValidationMode _validationMode;
    /// <summary>
    /// Receives the same validation mode as this parser and runs last in ValidateTemplate, after
    /// all structural checks.
    /// </summary>
    private readonly StyleContentChecker _styleContentChecker;

    /// <summary>
    /// Chains to the internal constructor with no builder, so a TemplateDocumentBuilder is created
    /// with the same validation mode.
    /// </summary>
    public TemplateSchemaParser(TemplateSchema? schema = null, ILogger<TemplateSchemaParser>? logger = null, ParserValidationMode validationMode = ParserValidationMode.Strict)
        : this(schema, logger, null, validationMode)
    {
    }

    /// <summary>
    /// Lets callers inject a document builder; every other null argument is replaced by its
    /// default.
    /// </summary>
    internal TemplateSchemaParser(
        TemplateSchema? schema,
        ILogger<TemplateSchemaParser>? logger,
        TemplateDocumentBuilder? documentBuilder,
        ParserValidationMode validationMode)
    {
        _schema = schema ?? TemplateSchemaProvider.Create();
        _documentBuilder = documentBuilder ?? new TemplateDocumentBuilder(validationMode);
        _logger = logger ?? NullLogger<TemplateSchemaParser>.Instance;
        _nodeSchemas = _schema.Nodes.ToDictionary(n => n.Type, StringComparer.OrdinalIgnoreCase);
        _validationMode = validationMode;
        _styleContentChecker = new StyleContentChecker(_schema.StyleProperties, validationMode, _schema.Nodes, _schema.WatermarkProperties);
    }

    /// <summary>Parsuje JSON šablonu do modelu <see cref="TemplateDocument"/>.</summary>
    /// <param name="json">Zdroj šablony.</param>
    /// <param name="cancellationToken">Možnost zrušit zpracování.</param>
    /// <returns>Výsledek se modelem šablony i diagnostikou.</returns>
    public ParseResult<TemplateDocument> Parse(string json, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var diags = new List<Diagnostic>();
        var content = json;

        try
        {
            // A root that is not an object, including the literal null, skips default filling, and
            // the original text is then validated as is.
            if (JsonNode.Parse(json) is JsonObject rootObj)
            {
                ApplyDefaults(rootObj, cancellationToken);
                // The filled tree is serialized again because validation and building both work on
                // a read-only JsonDocument.
                content = rootObj.ToJsonString();
            }
        }
        catch (JsonException ex)
        {
            // A parse failure here is only logged, because the second parse below reports the same
            // bad JSON as NRP001.
            _logger.LogDebug(ex, "Nepodařilo se aplikovat default hodnoty ze schématu, pokračuji s původním JSON.");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(content);
        }
        catch (JsonException ex)
        {
            // On unparsable JSON the result carries no document and holds only this single
            // diagnostic.
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Neplatný JSON: " + ex.Message, "$.", null, "NRP001"));
            return new ParseResult<TemplateDocument>(null, diags);
        }

        // The JsonDocument owns pooled memory, so it is disposed only after both validation and
        // building have read RootElement.
        using (doc)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidateTemplate(doc.RootElement, diags, cancellationToken);

            // The builder runs even when validation found errors, so callers must check the
            // diagnostics rather than just whether the value is non-null.
            var parsed = _documentBuilder.Build(doc.RootElement);
            diags.AddRange(parsed.Diagnostics);
            return new ParseResult<TemplateDocument>(parsed.Value, diags);
        }
    }

    /// <summary>
    /// Defaults are filled only under "&lt;section&gt;.root" for the sections the schema lists; a
    /// section that is missing or not an object, or that has no object "root", is left untouched.
    /// </summary>
    private void ApplyDefaults(JsonObject root, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var section in _schema.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!root.TryGetPropertyValue(section, out var sectionNode)) continue;
            if (sectionNode is not JsonObject sectionObj) continue;
            if (!sectionObj.TryGetPropertyValue("root", out var rootNode)) continue;
            if (rootNode is not JsonObject rootObj) continue;
            ApplyDefaultsToNode(rootObj, cancellationToken);
        }
    }

    private void ApplyDefaultsToNode(JsonObject nodeObj, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A node whose "type" is missing or not a string gets no defaults, and neither do its
        // children, because recursion only continues through a known node schema.
        if (!nodeObj.TryGetPropertyValue("type", out var typeNode)
            || typeNode is not JsonValue typeValue
            || !typeValue.TryGetValue<string>(out var type))
            return;

        if (!_nodeSchemas.TryGetValue(type, out var nodeSchema)) return;
        ApplyDefaultsToObject(nodeObj, nodeSchema.Properties, cancellationToken);
    }

    /// <summary>
    /// Walks the schema's property list rather than the JSON's own properties, so it can add
    /// missing properties and ignores unknown ones. After a default is applied, it still recurses
    /// into the value, so defaults nested inside a newly inserted default are filled too.
    /// </summary>
    private void ApplyDefaultsToObject(JsonObject obj, IReadOnlyList<PropertySchema> properties, CancellationToken cancellationToken)
    {
        foreach (var prop in properties)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The return value is ignored; current stays null both when the property is absent and
            // when it holds a JSON null.
            obj.TryGetPropertyValue(prop.Name, out var current);
            if (ShouldApplyDefault(current, prop.Default))
            {
                // Each insertion gets a freshly parsed node, because a JsonNode can belong to only
                // one parent. Reusing a single node for two properties would throw.
                var clone = CloneDefault(prop.Default);
                if (clone is not null)
                {
                    obj[prop.Name] = clone;
                    current = clone;
                }
            }

            // A null value with no usable default gives nothing to recurse into.
            if (current is null) continue;

            switch (prop.Type)
            {
                case "node":
                    if (current is JsonObject nodeObj)
                        ApplyDefaultsToNode(nodeObj, cancellationToken);
                    break;
                case "array(node)":
                    if (current is JsonArray arr)
                        foreach (var child in arr.OfType<JsonObject>()) { cancellationToken.ThrowIfCancellationRequested(); ApplyDefaultsToNode(child, cancellationToken); }
                    break;
                case "object":
                    // An "object" property without Children in the schema is treated as opaque,
                    // and its contents are never filled.
                    if (prop.Children is not null && current is JsonObject childObj)
                        ApplyDefaultsToObject(childObj, prop.Children, cancellationToken);
                    break;
                case "array(object)":
                    if (prop.Children is not null && current is JsonArray arrObj)
                        foreach (var child in arrObj.OfType<JsonObject>()) { cancellationToken.ThrowIfCancellationRequested(); ApplyDefaultsToObject(child, prop.Children, cancellationToken); }
                    break;
            }
        }
    }

    /// <summary>
    /// A default replaces a missing property, a JSON null and an empty string. For example, ""
    /// becomes the default, while "  ", 0 and false are kept because they count as given values.
    /// </summary>
    private static bool ShouldApplyDefault(JsonNode? currentValue, JsonElement? defaultElement)
    {
        if (defaultElement is null) return false;
        if (currentValue is null) return true;
        if (currentValue is JsonValue val)
        {
            if (val.TryGetValue<string>(out var str)) return string.IsNullOrEmpty(str);
            // Also treats a value backed by a JsonElement of kind Null as missing.
            if (val.TryGetValue<JsonElement>(out var el) && el.ValueKind == JsonValueKind.Null) return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the schema's JsonElement by reparsing its raw text. A default that fails to parse
    /// yields null, so the property is left as it was.
    /// </summary>
    private static JsonNode? CloneDefault(JsonElement? defaultElement)
    {
        if (defaultElement is null) return null;

        try
        {
            return JsonNode.Parse(defaultElement.Value.GetRawText());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Appends all template-level errors to diags rather than stopping at the first one. The
    /// exception is a non-object root, which makes every later check meaningless.
    /// </summary>
    private void ValidateTemplate(JsonElement root, List<Diagnostic> diags, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (root.ValueKind != JsonValueKind.Object)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Kořen šablony musí být JSON objekt.", "$.", null, "NRP002"));
            return;
        }

        if (!root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String)
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'version' (string).", "$.version", null, "NRP003"));

        if (!root.TryGetProperty("page", out var page) || page.ValueKind != JsonValueKind.Object)
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí 'page' (object).", "$.page", null, "NRP004"));

        // Of the schema sections, only "content" is mandatory; any other missing section is
        // skipped silently. A section that is present must be an object with an object "root",
        // which is then validated recursively as a node.
        foreach (var section in _schema.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sectionPath = $"$.{section}";
            if (!root.TryGetProperty(section, out var prop))
            {
                // The name check ignores case, so it matches however the schema spells "content".
                if (string.Equals(section, "content", StringComparison.OrdinalIgnoreCase))
                    diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí sekce 'content'.", sectionPath, null, "NRP005"));

                continue;
            }

            if (prop.ValueKind != JsonValueKind.Object)
            {
                diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Sekce '" + section + "' musí být objekt.", sectionPath, null, "NRP006"));
                continue;
            }

            if (!prop.TryGetProperty("root", out var rootNode) || rootNode.ValueKind != JsonValueKind.Object)
            {
                diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Sekce '" + section + "' musí obsahovat 'root' objekt.", $"{sectionPath}.root", null, "NRP007"));
                continue;
            }

            ValidateNode(rootNode, $"{sectionPath}.root", diags, cancellationToken);
        }

        ValidateWatermark(root, diags, cancellationToken);
        ValidateLetterhead(root, diags, cancellationToken);
        _styleContentChecker.Collect(root, diags, cancellationToken);
    }

    /// <summary>
    /// Watermark checks run only when the schema defines watermark properties. The value may be one
    /// object or an array of objects, and an explicit null counts as no watermark.
    /// </summary>
    private void ValidateWatermark(JsonElement root, List<Diagnostic> diags, CancellationToken cancellationToken)
    {
        if (_schema.WatermarkProperties.Count == 0
            || !root.TryGetProperty("watermark", out var watermarkElement))
            return;

        switch (watermarkElement.ValueKind)
        {
            case JsonValueKind.Object:
                ValidateObjectWithChildren(watermarkElement, _schema.WatermarkProperties, "$.watermark", diags, cancellationToken);
                break;
            case JsonValueKind.Array:
                {
                    // The index goes into the path, so the second bad item is reported at
                    // "$.watermark[1]".
                    var index = 0;
                    foreach (var item in watermarkElement.EnumerateArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (item.ValueKind == JsonValueKind.Object)
                            ValidateObjectWithChildren(item, _schema.WatermarkProperties, $"$.watermark[{index}]", diags, cancellationToken);
                        else
                            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka pole 'watermark' musí být objekt.", $"$.watermark[{index}]", null, "NRP014"));
                        index++;
                    }
                    break;
                }
            case JsonValueKind.Null:
                break;
            default:
                AddTypeError("object nebo array(object)", "$.watermark", diags);
                break;
        }
    }

    /// <summary>
    /// Letterhead lives under "page.letterhead". It is checked only when the schema defines
    /// letterhead properties and "page" is an object, because a missing or wrong "page" is already
    /// reported as NRP004.
    /// </summary>
    private void ValidateLetterhead(JsonElement root, List<Diagnostic> diags, CancellationToken cancellationToken)
    {
        if (_schema.LetterheadProperties.Count == 0
            || !root.TryGetProperty("page", out var page)
            || page.ValueKind != JsonValueKind.Object
            || !page.TryGetProperty("letterhead", out var letterhead))
            return;

        switch (letterhead.ValueKind)
        {
            case JsonValueKind.Object:
                ValidateObjectWithChildren(letterhead, _schema.LetterheadProperties, "$.page.letterhead", diags, cancellationToken);
                break;
            case JsonValueKind.Null:
                break;
            default:
                AddTypeError("object", "$.page.letterhead", diags);
                break;
        }
    }

    /// <summary>
    /// Checks one node: its type must name a known schema, its required properties must be present,
    /// and every other property must be known and of the right type. Nested nodes recurse back here
    /// through ValidateProperty.
    /// </summary>
    private void ValidateNode(
        JsonElement nodeEl,
        string path,
        List<Diagnostic> diags,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (nodeEl.ValueKind != JsonValueKind.Object)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Uzel musí být objekt.", path, null, "NRP008"));
            return;
        }

        // The id is attached to every diagnostic for this node so that errors can be traced to it.
        // A missing or non-string id leaves it null.
        var nodeId = nodeEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString()
            : null;

        if (!nodeEl.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Uzel musí obsahovat 'type'.", path + ".type", nodeId, "NRP009"));
            return;
        }

        var type = typeEl.GetString() ?? string.Empty;
        // An unknown type stops validation of this node and of everything beneath it, since there
        // is no schema to check properties against.
        if (!_nodeSchemas.TryGetValue(type, out var schema))
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Neznámý typ uzlu '" + type + "'.", path, nodeId, "NRP010"));
            return;
        }

        // This property lookup is rebuilt on every call and ignores case, matching how node types
        // are looked up.
        var props = schema.Properties.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var required in props.Values.Where(p => p.Required))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Presence is all that counts here, so a required property set to JSON null passes
            // this check and is judged by the type check below.
            if (!nodeEl.TryGetProperty(required.Name, out _))
                diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí povinná vlastnost '" + required.Name + "'.", path + "." + required.Name, nodeId, "NRP011"));
        }

        foreach (var prop in nodeEl.EnumerateObject())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // These names are accepted on every node without being declared in its schema.
            if (prop.NameEquals("id") || prop.NameEquals("metaId") || prop.NameEquals("type")) continue;
            if (!props.TryGetValue(prop.Name, out var propSchema))
            {
                AddUnsupportedPropertyDiagnostic(
                    diags,
                    $"Vlastnost '{prop.Name}' není v uzlu '{type}' podporovaná.{NameSuggester.Hint(prop.Name, props.Keys)}",
                    path + "." + prop.Name,
                    nodeId);
                continue;
            }

            ValidateProperty(prop.Value, propSchema, path + "." + prop.Name, diags, cancellationToken, nodeId);
        }
    }

    /// <summary>Validates a property value against the schema, recursing into node/object/array(node)/array(object) children.</summary>
    private void ValidateProperty(
        JsonElement value,
        PropertySchema schema,
        string path,
        List<Diagnostic> diags,
        CancellationToken cancellationToken,
        string? nodeId = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When the JSON kind does not match, the error is already recorded and nested contents are
        // not inspected. This avoids a cascade of follow-up errors under a wrong-typed value.
        if (!IsTypeCompatible(value, schema, path, diags, nodeId))
            return;

        switch (schema.Type)
        {
            case "node":
                // The child node's own id is used from here on, so errors inside it are attributed
                // to the child rather than to the parent node.
                ValidateNode(value, path, diags, cancellationToken);
                return;
            case "array(node)":
                foreach (var (child, idx) in value.EnumerateArray().Select((v, i) => (v, i)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (child.ValueKind != JsonValueKind.Object)
                    {
                        diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka pole musí být objekt uzlu.", $"{path}[{idx}]", nodeId, null));
                        // Diagnostic is a record, so the last entry is swapped for a copy carrying
                        // the code NRP014. This is the same code AddTypeError uses for a kind
                        // mismatch.
                        diags[^1] = diags[^1] with { Code = "NRP014" };
                        continue;
                    }
                    ValidateNode(child, $"{path}[{idx}]", diags, cancellationToken);
                }

                return;
            case "object":
                // Without Children in the schema, any object contents are accepted.
                if (schema.Children is not null)
                    ValidateObjectWithChildren(value, schema.Children, path, diags, cancellationToken, nodeId);
                return;
            case "array(object)":
                if (schema.Children is not null)
                    foreach (var (child, idx) in value.EnumerateArray().Select((v, i) => (v, i)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (child.ValueKind != JsonValueKind.Object)
                        {
                            diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položka pole musí být objekt.", $"{path}[{idx}]", nodeId, null));
                            diags[^1] = diags[^1] with { Code = "NRP014" };
                            continue;
                        }
                        ValidateObjectWithChildren(child, schema.Children, $"{path}[{idx}]", diags, cancellationToken, nodeId);
                    }

                return;
        }
    }

    /// <summary>
    /// Validates a plain object, such as a watermark, a letterhead or an "object" property, against
    /// a list of child schemas. Unlike ValidateNode, it reserves no property names, so "id" or
    /// "type" must be declared here to be accepted.
    /// </summary>
    private void ValidateObjectWithChildren(
        JsonElement obj,
        IReadOnlyList<PropertySchema> children,
        string path,
        List<Diagnostic> diags,
        CancellationToken cancellationToken,
        string? nodeId = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Throws if two children share a name under the case-insensitive comparison.
        var childMap = children.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var required in children.Where(p => p.Required))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!obj.TryGetProperty(required.Name, out _))
                diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Chybí povinná vlastnost '" + required.Name + "'.", path + "." + required.Name, nodeId, "NRP011"));
        }

        foreach (var prop in obj.EnumerateObject())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!childMap.TryGetValue(prop.Name, out var childSchema))
            {
                AddUnsupportedPropertyDiagnostic(
                    diags,
                    "Vlastnost '" + prop.Name + "' není v této části schématu podporovaná." + NameSuggester.Hint(prop.Name, childMap.Keys),
                    path + "." + prop.Name,
                    nodeId);
                continue;
            }

            ValidateProperty(prop.Value, childSchema, path + "." + prop.Name, diags, cancellationToken, nodeId);
        }
    }

    /// <summary>
    /// Returns false only when the JSON kind is wrong, which stops recursion. Content errors, such
    /// as a bad enum value or a wrong array item kind, are recorded but still return true. Schema
    /// types not listed here, and "color" beyond its string check, accept any value.
    /// </summary>
    private bool IsTypeCompatible(
        JsonElement value,
        PropertySchema schema,
        string path,
        List<Diagnostic> diags,
        string? nodeId = null)
    {
        switch (schema.Type)
        {
            case "string":
                if (value.ValueKind != JsonValueKind.String) return AddTypeError("string", path, diags, nodeId);
                break;
            case "color":
                if (value.ValueKind != JsonValueKind.String) return AddTypeError("color", path, diags, nodeId);
                break;
            case "number":
                if (value.ValueKind != JsonValueKind.Number) return AddTypeError("number", path, diags, nodeId);
                break;
            case "bool":
                if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return AddTypeError("bool", path, diags, nodeId);
                break;
            case "enum":
                if (value.ValueKind != JsonValueKind.String)
                    return AddTypeError("enum", path, diags, nodeId);
                // An enum without a value list accepts any string. Otherwise the value must match
                // a listed value, ignoring case, or be a key in EnumAliases as that dictionary
                // compares keys. For example, with values left/right and no aliases, "LEFT" passes
                // and "top" gives NRP015.
                if (schema.Enum is { Count: > 0 }
                    && !schema.Enum.Contains(value.GetString(), StringComparer.OrdinalIgnoreCase)
                    && schema.EnumAliases?.ContainsKey(value.GetString() ?? string.Empty) != true)
                    diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Hodnota '{value.GetString()}' není povolená pro enum {string.Join('/', schema.Enum)}.", path, nodeId, "NRP015"));
                break;
            case "object":
                if (value.ValueKind != JsonValueKind.Object) return AddTypeError("object", path, diags, nodeId);
                break;
            case "node":
                if (value.ValueKind != JsonValueKind.Object) return AddTypeError("node", path, diags, nodeId);
                break;
            case "array(node)":
                if (value.ValueKind != JsonValueKind.Array) return AddTypeError("array(node)", path, diags, nodeId);
                break;
            case "array(object)":
                if (value.ValueKind != JsonValueKind.Array) return AddTypeError("array(object)", path, diags, nodeId);
                break;
            case "array(string)":
                if (value.ValueKind != JsonValueKind.Array) return AddTypeError("array(string)", path, diags, nodeId);
                // One NRP016 is reported for the whole array rather than one per bad item, and the
                // path points at the array.
                if (value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String))
                    diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položky musí být string.", path, nodeId, "NRP016"));
                break;
            case "array(number)":
                if (value.ValueKind != JsonValueKind.Array) return AddTypeError("array(number)", path, diags, nodeId);
                if (value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number))
                    diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Položky musí být čísla.", path, nodeId, "NRP017"));
                break;
        }

        return true;
    }

    /// <summary>
    /// Returning false lets callers write "return AddTypeError(...)" in place of the result of
    /// IsTypeCompatible.
    /// </summary>
    private static bool AddTypeError(
        string expectedType,
        string path,
        List<Diagnostic> diags,
        string? nodeId = null)
    {
        diags.Add(new Diagnostic(DiagnosticSeverity.Error, "Očekáván typ '" + expectedType + "'.", path, nodeId, "NRP014"));
        return false;
    }

    private void AddUnsupportedPropertyDiagnostic(
        List<Diagnostic> diags,
        string message,
        string path,
        string? nodeId)
    {
        // Compat mode lowers unknown properties to warnings. Type, required and enum errors stay
        // errors in both modes.
        var severity = _validationMode == ParserValidationMode.Compat ? DiagnosticSeverity.Warning : DiagnosticSeverity.Error;
        // The code is derived from the message text: the wording built in
        // ValidateObjectWithChildren maps to NRP013, and the node wording from ValidateNode maps
        // to NRP012. If either message text changes, the codes can change with it.
        var code = message.Contains("v této části schématu", StringComparison.Ordinal)
            ? "NRP013"
            : "NRP012";
        diags.Add(new Diagnostic(severity, message, path, nodeId, code));
    }
}

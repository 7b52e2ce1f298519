using System.Text.Json;
using NetReporter.Common;
using NetReporter.Rendering.Charts;
using NetReporter.Template.Schema;

namespace NetReporter.Template.Parsing;

/// <summary>
/// Content checks of layout values that the structural checks cannot see (a
/// property value lies in JSON, not in the schema paths): <c>color</c> strings
/// and named styles. A color is valid when it is one of the four OxyPlot
/// hexadecimal formats (<c>#RGB</c>, <c>#ARGB</c>, <c>#RRGGBB</c>,
/// <c>#AARRGGBB</c> ; the leading <c>#</c> is optional) or the name of an entry
/// in <c>meta.palette</c> ("NRP029"). Everything else is reported with
/// the code of its family ("NRP011"-"NRP017") as warnings or errors per the mode. The
/// checks share one walk of the JSON tree, driven by the
/// <see cref="NodeSchema"/> set: properties of style, cell, span and sub-objects
/// are checked against their declared types.
/// </summary>
internal sealed class StyleContentChecker
{
    /// <summary>The layout properties of a span, ignored at render time
    /// (a span carries only text-relevant properties), in the order reported.</summary>
    private static readonly string[] SpanIgnoredLayoutProperties =
    [
        "marginMm", "marginTopMm", "marginRightMm", "marginBottomMm", "marginLeftMm",
        "paddingMm", "paddingTopMm", "paddingRightMm", "paddingBottomMm", "paddingLeftMm"
    ];

    private readonly Dictionary<string, StylePropertySchema> _properties;
    private readonly List<string> _propertyNames = [];
    private readonly Dictionary<string, NodeSchema> _nodes;
    private readonly IReadOnlyList<PropertySchema> _watermarkProperties;
    private readonly DiagnosticSeverity _severity;

    /// <summary>The accepted color formats (OxyPlot's HTML hexadecimal formats) that
    /// the validation reports when a value matches none of them.</summary>
    private const string HexColorFormats = "#RGB, #ARGB, #RRGGBB nebo #AARRGGBB (křížek je nepovinný)";

    /// <summary>
    /// The style-position property set, the layout node schemas and the strict
    /// mode. <paramref name="nodes"/> defaults to empty (style checks only):
    /// color checks of node properties need it to walk the tree.
    /// <paramref name="watermarkProperties"/> (default: none) drives the
    /// color-property walk of a top-level <c>"watermark"</c>.
    /// </summary>
    public StyleContentChecker(
        IReadOnlyList<StylePropertySchema> styleProperties,
        ParserValidationMode mode,
        IReadOnlyList<NodeSchema>? nodes = null,
        IReadOnlyList<PropertySchema>? watermarkProperties = null)
    {
        _watermarkProperties = watermarkProperties ?? [];

        // Style property names match case-sensitively, while node types in _nodes match ignoring
        // case.
        _properties = new Dictionary<string, StylePropertySchema>(StringComparer.Ordinal);

        foreach (var property in styleProperties)
        {
            // On a duplicate name the later schema replaces the earlier one, but the name keeps
            // its first position in _propertyNames. Suggestions therefore see each name once, in
            // first-declared order.
            if (_properties.TryAdd(property.Name, property))
            {
                _propertyNames.Add(property.Name);
            }
            else
            {
                _properties[property.Name] = property;
            }
        }

        // The node schemas drive the "color" checks: which node types carry
        // colors and in which properties, instead of walking a fixed set of paths.
        _nodes = new Dictionary<string, NodeSchema>(StringComparer.OrdinalIgnoreCase);

        if (nodes is not null)
        {
            foreach (var node in nodes)
            {
                _nodes[node.Type] = node;
            }
        }

        // Only diagnostics raised through Add follow the mode. NRP029 for chart colors and NRP030
        // for span layout are always warnings.
        _severity = mode == ParserValidationMode.Strict
            ? DiagnosticSeverity.Error
            : DiagnosticSeverity.Warning;
    }

    /// <summary>
    /// Appends to diags and never clears it. Diagnostics come in a fixed order: palette entries,
    /// named styles, then each section's node tree in SectionNames order, then watermarks.
    /// OperationCanceledException can be thrown between nodes, leaving the list partly filled.
    /// </summary>
    public void Collect(JsonElement root, List<Diagnostic> diags, CancellationToken cancellationToken = default)
    {
        // With no style property schema, nothing is checked at all. That includes node color
        // properties, chart colors and watermarks, not only styles.
        if (_properties.Count == 0 || root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The palette maps a name to a hexadecimal color; a style value may name a
        // palette entry instead of giving a hex value.
        var palette = ReadPalette(root, diags);
        // The palette has to be read first because every color check after it resolves names
        // against it.
        CheckNamedStyles(root, palette, diags);

        foreach (var section in TemplateDocumentBuilder.SectionNames)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A missing section, or one that is not an object, is skipped silently.
            if (!root.TryGetProperty(section, out var sectionEl) || sectionEl.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (sectionEl.TryGetProperty("root", out var rootEl) && rootEl.ValueKind == JsonValueKind.Object)
            {
                CheckNode(rootEl, $"$.{section}.root", palette, diags, cancellationToken);
            }
        }

        // A top-level watermark is checked via its schema properties, not via a
        // hand-listed value path.
        CheckWatermarks(root, palette, diags);
    }

    /// <summary>
    /// Checks the hexadecimal color values of the top-level "watermark" (object or
    /// array of objects) against the watermark property schema.
    /// </summary>
    private void CheckWatermarks(JsonElement root, IReadOnlyDictionary<string, string> palette, List<Diagnostic> diags)
    {
        // Without a watermark schema, a watermark present in the template is not checked.
        if (_watermarkProperties.Count == 0 ||
            !root.TryGetProperty("watermark", out var watermark))
        {
            return;
        }

        if (watermark.ValueKind == JsonValueKind.Object)
        {
            CheckColorProperties(watermark, _watermarkProperties, "$.watermark", nodeId: null, palette, diags);
        }
        else if (watermark.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            // Non-object elements are skipped, but the index counts them so paths match positions.
            foreach (var element in watermark.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    CheckColorProperties(
                        element,
                        _watermarkProperties,
                        $"$.watermark[{index}]",
                        nodeId: null,
                        palette,
                        diags);
                }

                index++;
            }
        }
    }

    /// <summary>
    /// Checks an optional root-level dictionary of named styles: every value must be
    /// an object whose properties are supported like those of an inline style.
    /// </summary>
    private void CheckNamedStyles(JsonElement root, IReadOnlyDictionary<string, string> palette, List<Diagnostic> diags)
    {
        // An absent or null "styles" is allowed.
        if (!root.TryGetProperty("styles", out var styles) || styles.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        if (styles.ValueKind != JsonValueKind.Object)
        {
            Add(diags, "NRP014", "Slovník 'styles' musí být objekt (očekáván typ 'object').", "$.styles", nodeId: null);
            return;
        }

        foreach (var style in styles.EnumerateObject())
        {
            var stylePath = $"$.styles.{style.Name}";

            // A null entry is allowed and produces no diagnostic.
            if (style.Value.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (style.Value.ValueKind != JsonValueKind.Object)
            {
                Add(diags, "NRP014", $"Styl '{style.Name}' musí být objekt (očekáván typ 'object').", stylePath, nodeId: null);
                continue;
            }

            CheckStyle(style.Value, stylePath, nodeId: null, palette, diags);
        }
    }

    /// <summary>
    /// Checks a layout node and its descendants ("items" and "child"): the inline
    /// style, the color properties declared by the node's schema and the
    /// type-specific values of paragraphs, tables and charts.
    /// </summary>
    private void CheckNode(
        JsonElement nodeEl,
        string path,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only a string "id" is carried into diagnostics. Any other id kind yields null.
        var nodeId = nodeEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString()
            : null;

        CheckInlineStyle(nodeEl, path, nodeId, palette, diags);

        var type = nodeEl.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
            ? typeEl.GetString()
            : null;

        // Schema color properties are checked on the node itself, separately from its inline
        // style.
        if (type is not null && _nodes.TryGetValue(type, out var schema))
        {
            CheckColorProperties(nodeEl, schema.Properties, path, nodeId, palette, diags);
        }

        // Type names are compared ignoring case, consistent with the _nodes lookup.
        if (string.Equals(type, "Paragraph", StringComparison.OrdinalIgnoreCase))
        {
            CheckSpans(nodeEl, path, nodeId, palette, diags);
        }
        else if (string.Equals(type, "Table", StringComparison.OrdinalIgnoreCase))
        {
            CheckTable(nodeEl, path, nodeId, palette, diags);
        }
        else if (string.Equals(type, "Chart", StringComparison.OrdinalIgnoreCase))
        {
            CheckChartColors(nodeEl, path, nodeId, palette, diags);
        }

        if (nodeEl.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            // Non-object items are skipped, but the index still advances so paths match array
            // positions.
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    CheckNode(item, $"{path}.items[{index}]", palette, diags, cancellationToken);
                }

                index++;
            }
        }

        if (nodeEl.TryGetProperty("child", out var child) && child.ValueKind == JsonValueKind.Object)
        {
            CheckNode(child, $"{path}.child", palette, diags, cancellationToken);
        }
    }

    /// <summary>
    /// Checks the "color" properties of an object by its schema, descending into
    /// sub-objects and arrays of objects. A color property whose format is
    /// "unchecked" is skipped.
    /// </summary>
    private void CheckColorProperties(
        JsonElement obj,
        IReadOnlyList<PropertySchema> properties,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        foreach (var property in properties)
        {
            if (!obj.TryGetProperty(property.Name, out var value))
            {
                continue;
            }

            var propertyPath = $"{path}.{property.Name}";

            // Property types are matched ignoring case, the same as in CheckValue.
            switch (property.Type.ToLowerInvariant())
            {
                case "color":
                    // "unchecked" is compared case-sensitively, while the property type is
                    // lower-cased above.
                    if (value.ValueKind == JsonValueKind.String &&
                        !string.Equals(property.ColorFormat, "unchecked", StringComparison.Ordinal))
                    {
                        CheckColor(value.GetString(), palette, propertyPath, nodeId, diags);
                    }

                    break;

                case "object":
                    if (property.Children is not null && value.ValueKind == JsonValueKind.Object)
                    {
                        CheckColorProperties(value, property.Children, propertyPath, nodeId, palette, diags);
                    }

                    break;

                case "array(object)":
                    if (property.Children is not null && value.ValueKind == JsonValueKind.Array)
                    {
                        var index = 0;
                        foreach (var element in value.EnumerateArray())
                        {
                            if (element.ValueKind == JsonValueKind.Object)
                            {
                                CheckColorProperties(element, property.Children, $"{propertyPath}[{index}]", nodeId, palette, diags);
                            }

                            index++;
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Reports "chart" series and palette colors that OxyPlot cannot parse ("NRP029").
    /// An unreadable value, given directly or resolved through meta.palette, would
    /// fall back to SteelBlue silently during rendering; the explicit diagnostic
    /// names the issue at its source.
    /// </summary>
    private static void CheckChartColors(
        JsonElement chartEl,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        if (chartEl.TryGetProperty("series", out var series) && series.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var seriesItem in series.EnumerateArray())
            {
                if (seriesItem.ValueKind == JsonValueKind.Object &&
                    seriesItem.TryGetProperty("color", out var color))
                {
                    CheckChartColor(color, $"{path}.series[{index}].color", nodeId, palette, diags);
                }

                index++;
            }
        }

        if (chartEl.TryGetProperty("palette", out var chartPalette) && chartPalette.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var element in chartPalette.EnumerateArray())
            {
                // Every palette element is passed on, and non-strings are filtered inside
                // CheckChartColor. The index counts all elements, so paths match array positions.
                CheckChartColor(element, $"{path}.palette[{index}]", nodeId, palette, diags);
                index++;
            }
        }
    }

    private static void CheckChartColor(
        JsonElement value,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        // Non-string and blank entries produce no diagnostic here.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            return;
        }

        var raw = value.GetString()!.Trim();
        // The name is trimmed before lookup, and a name with no palette entry is treated as a
        // literal color.
        var resolved = palette.TryGetValue(raw, out var paletteValue) ? paletteValue : raw;

        // Acceptance here is decided by ChartColors.TryParse, not IsHexColor. A value that passes
        // CheckColor elsewhere can still be reported for a chart.
        if (string.IsNullOrWhiteSpace(resolved) || ChartColors.TryParse(resolved, out _))
        {
            return;
        }

        // The palette route is shown only when lookup changed the string. For example, raw "brand"
        // mapped to "zz" gives "'brand' (v meta.palette 'zz')", while a name mapped to its own
        // spelling reads as a direct value.
        var via = string.Equals(resolved, raw, StringComparison.Ordinal)
            ? $"'{raw}'"
            : $"'{raw}' (v meta.palette '{resolved}')";

        diags.Add(new Diagnostic(
            DiagnosticSeverity.Warning,
            $"Barvu {via} OxyPlot nepřečte, graf použije barvu SteelBlue: zadejte hex s křížkem (#RGB, #RRGGBB nebo #AARRGGBB) nebo název z meta.palette s takovou hodnotou.",
            path,
            nodeId,
            "NRP029"));
    }

    /// <summary>
    /// Checks the layout values of a "Paragraph": the inline style of every span
    /// through the shared style walk, plus the layout properties a span ignores at
    /// render time (warning "NRP030" - a span carries only text-relevant properties).
    /// </summary>
    private void CheckSpans(
        JsonElement paragraphEl,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        if (!paragraphEl.TryGetProperty("spans", out var spans) || spans.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var index = 0;

        foreach (var span in spans.EnumerateArray())
        {
            if (span.ValueKind == JsonValueKind.Object)
            {
                var spanPath = $"{path}.spans[{index}]";
                // A span's style goes through the full style checks first. A margin or padding
                // there is type-checked and then also warned about as ignored.
                CheckInlineStyle(span, spanPath, nodeId, palette, diags);
                CheckSpanLayoutProperties(span, spanPath, nodeId, diags);
            }

            index++;
        }
    }

    /// <summary>
    /// A span's own "style" accepts the full style catalog, but only its text
    /// properties are used at render time. The margins and paddings a span style
    /// may carry are accepted but ignored; report them as warnings instead of
    /// failing.
    /// </summary>
    private static void CheckSpanLayoutProperties(
        JsonElement spanEl,
        string spanPath,
        string? nodeId,
        List<Diagnostic> diags)
    {
        if (!spanEl.TryGetProperty("style", out var styleEl) || styleEl.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var name in SpanIgnoredLayoutProperties)
        {
            // Explicit nulls are not reported. Warnings follow the order of
            // SpanIgnoredLayoutProperties, not the order in the JSON.
            if (styleEl.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                diags.Add(new Diagnostic(
                    DiagnosticSeverity.Warning,
                    $"Vlastnost '{name}' ve stylu spanu se nepoužije v PDF, SVG ani HTML (span nese jen textové vlastnosti).",
                    $"{spanPath}.style.{name}",
                    nodeId,
                    "NRP030"));
            }
        }
    }

    /// <summary>
    /// Checks the inline styles of a "Table": the cell styles of its rows, of the
    /// group summary and of the total summary.
    /// </summary>
    private void CheckTable(
        JsonElement tableEl,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        if (tableEl.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Object)
        {
            // Cells are looked up under "rows" itself. The path already ends in ".cells" because
            // CheckCells appends only the cell name.
            CheckCells(rows, $"{path}.rows.cells", nodeId, palette, diags);

            if (rows.TryGetProperty("group", out var group) &&
                group.ValueKind == JsonValueKind.Object &&
                group.TryGetProperty("summary", out var groupSummary) &&
                groupSummary.ValueKind == JsonValueKind.Object)
            {
                CheckCells(groupSummary, $"{path}.rows.group.summary.cells", nodeId, palette, diags);
            }
        }

        if (tableEl.TryGetProperty("totalSummary", out var totalSummary) &&
            totalSummary.ValueKind == JsonValueKind.Object)
        {
            CheckCells(totalSummary, $"{path}.totalSummary.cells", nodeId, palette, diags);
        }
    }

    /// <summary>
    /// Checks the inline style of every definition in a cell dictionary
    /// ("cells") of a Table.
    /// </summary>
    private void CheckCells(
        JsonElement ownerEl,
        string cellsPath,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        if (!ownerEl.TryGetProperty("cells", out var cells) || cells.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var cell in cells.EnumerateObject())
        {
            if (cell.Value.ValueKind == JsonValueKind.Object)
            {
                CheckInlineStyle(cell.Value, $"{cellsPath}.{cell.Name}", nodeId, palette, diags);
            }
        }
    }

    /// <summary>Checks an inline "style" object of a node, span or cell, if present.</summary>
    private void CheckInlineStyle(
        JsonElement ownerEl,
        string ownerPath,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        if (ownerEl.TryGetProperty("style", out var style) && style.ValueKind == JsonValueKind.Object)
        {
            CheckStyle(style, $"{ownerPath}.style", nodeId, palette, diags);
        }
    }

    private void CheckStyle(
        JsonElement style,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        foreach (var p in style.EnumerateObject())
        {
            var propPath = $"{path}.{p.Name}";

            if (!_properties.TryGetValue(p.Name, out var ps))
            {
                Add(diags, "NRP013", $"Vlastnost '{p.Name}' není ve stylu podporovaná.{NodeOwnerHint(p.Name)}{NameSuggester.Hint(p.Name, _propertyNames)}", propPath, nodeId);
                continue;
            }

            CheckValue(p.Value, ps.Type, ps.Enum, ps.EnumAliases, ps.Children, propPath, nodeId, palette, diags);
        }
    }

    /// <summary>
    /// Returns the hint text when the property name belongs to a node schema (it is
    /// a node property and was placed inside style) or an empty string otherwise.
    /// The node names come from the schemas, not from an assumed list.
    /// </summary>
    private string NodeOwnerHint(string name)
    {
        // Names match case-sensitively, and owner types are sorted ordinally so the hint is
        // stable. For example, owners Chart, Image, Table and Text are shown as "'Chart', 'Image',
        // 'Table', ...".
        var owners = _nodes.Values
            .Where(node => node.Properties.Any(property => string.Equals(property.Name, name, StringComparison.Ordinal)))
            .Select(node => node.Type)
            .Order(StringComparer.Ordinal)
            .ToList();

        if (owners.Count == 0)
        {
            return string.Empty;
        }

        var shown = string.Join(", ", owners.Take(3).Select(type => $"'{type}'"))
                    + (owners.Count > 3 ? ", ..." : string.Empty);

        // "uzlu" is used for one owner and "uzlů" for several.
        return $" Je vlastnost {(owners.Count == 1 ? "uzlu" : "uzlů")} {shown} a patří přímo na uzel, ne do stylu.";
    }

    private void CheckValue(
        JsonElement value,
        string type,
        IReadOnlyList<string>? enumValues,
        IReadOnlyDictionary<string, string>? enumAliases,
        IReadOnlyList<PropertySchema>? children,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        // A null value is accepted for every type and never reported.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return;
        }

        // A type string outside these cases is accepted without a report.
        switch (type.ToLowerInvariant())
        {
            case "string":
                if (value.ValueKind == JsonValueKind.String)
                {
                    return;
                }

                AddTypeMismatch(type, path, nodeId, diags);
                return;

            case "color":
                if (value.ValueKind != JsonValueKind.String)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                CheckColor(value.GetString(), palette, path, nodeId, diags);
                return;

            case "number":
                if (value.ValueKind != JsonValueKind.Number)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                // A JSON number can exceed decimal's range (about ±7.9e28), for example 1e30. It
                // is still a Number token, so it passes the kind check above and fails only here.
                if (!value.TryGetDecimal(out _))
                {
                    Add(diags, "NRP014", "Číslo je mimo rozsah typu decimal.", path, nodeId);
                }

                return;

            case "bool":
                if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                }

                return;

            case "enum":
                if (value.ValueKind != JsonValueKind.String)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                // GetString is non-null for a String token, so the fallback only satisfies
                // nullability.
                var enumValue = value.GetString() ?? string.Empty;

                // An empty or absent enum list accepts any string. Listed values match ignoring
                // case. Aliases match by the dictionary's own comparer.
                if (enumValues is { Count: > 0 } &&
                    !enumValues.Contains(enumValue, StringComparer.OrdinalIgnoreCase) &&
                    !(enumAliases?.ContainsKey(enumValue) ?? false))
                {
                    Add(diags, "NRP015", $"Hodnota '{enumValue}' není povolená pro enum {string.Join('/', enumValues)}.", path, nodeId);
                }

                return;

            case "array(string)":
                if (value.ValueKind != JsonValueKind.Array)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                // An empty array passes.
                if (value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String))
                {
                    Add(diags, "NRP016", "Položky musí být string.", path, nodeId);
                }

                return;

            case "array(number)":
                if (value.ValueKind != JsonValueKind.Array)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                if (value.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number))
                {
                    Add(diags, "NRP017", "Položky musí být čísla.", path, nodeId);
                }

                return;

            case "object":
                if (value.ValueKind != JsonValueKind.Object)
                {
                    AddTypeMismatch(type, path, nodeId, diags);
                    return;
                }

                if (children is not null)
                {
                    CheckChildren(value, children, path, nodeId, palette, diags);
                }

                return;
        }
    }

    /// <summary>
    /// Checks a sub-object against its child schema, using the "NRP011" and
    /// "NRP013" codes: a missing required sub-property and a sub-property the
    /// object does not support. Each nested property is then checked by its own type.
    /// </summary>
    private void CheckChildren(
        JsonElement obj,
        IReadOnlyList<PropertySchema> children,
        string path,
        string? nodeId,
        IReadOnlyDictionary<string, string> palette,
        List<Diagnostic> diags)
    {
        // If a child name appears twice, the later schema is the one used for values.
        var declared = new Dictionary<string, PropertySchema>(StringComparer.Ordinal);

        foreach (var child in children)
        {
            declared[child.Name] = child;
        }

        foreach (var child in children)
        {
            // A required child that declares a Default is not reported as missing.
            if (child.Required && child.Default is null && !obj.TryGetProperty(child.Name, out _))
            {
                Add(diags, "NRP011", $"Chybí povinná vlastnost '{child.Name}'.", $"{path}.{child.Name}", nodeId);
            }
        }

        // The last path segment names the object in the message. For example,
        // "$.body.root.style.border" gives "border".
        var propertyOwner = path[(path.LastIndexOf('.') + 1)..];

        foreach (var property in obj.EnumerateObject())
        {
            var propertyPath = $"{path}.{property.Name}";

            if (!declared.TryGetValue(property.Name, out var child))
            {
                Add(diags, "NRP013", $"Vlastnost '{property.Name}' není v objektu '{propertyOwner}' podporovaná.{NameSuggester.Hint(property.Name, children.Select(c => c.Name))}", propertyPath, nodeId);
                continue;
            }

            CheckValue(property.Value, child.Type, child.Enum, child.EnumAliases, child.Children, propertyPath, nodeId, palette, diags);
        }
    }

    /// <summary>
    /// Reads "meta.palette" into a name-to-hex-color map, warning on every entry
    /// whose value is not a color, so that the renderer later ignores it silently.
    /// </summary>
    private Dictionary<string, string> ReadPalette(JsonElement root, List<Diagnostic> diags)
    {
        // Palette names are looked up ignoring case, so "Brand" finds an entry declared as
        // "brand".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!root.TryGetProperty("meta", out var meta) || meta.ValueKind != JsonValueKind.Object ||
            !meta.TryGetProperty("palette", out var palette) || palette.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var entry in palette.EnumerateObject())
        {
            // A non-string or null entry is still stored, as an empty string. A style that names
            // it therefore passes CheckColor, because the entry itself is already reported or
            // null. A chart that names it resolves to empty and is skipped in CheckChartColor.
            result[entry.Name] = entry.Value.ValueKind == JsonValueKind.String ? entry.Value.GetString()! : string.Empty;

            var path = $"$.meta.palette.{entry.Name}";

            if (entry.Value.ValueKind is JsonValueKind.Null)
            {
                continue;
            }

            if (entry.Value.ValueKind != JsonValueKind.String)
            {
                AddTypeMismatch("color", path, nodeId: null, diags);
                continue;
            }

            // An empty entry is not reported here.
            if (!string.IsNullOrWhiteSpace(entry.Value.GetString()) && !IsHexColor(entry.Value.GetString()!))
            {
                Add(diags, "NRP029", $"Hodnota barvy '{entry.Value.GetString()}' v paletě není platná: použijte {HexColorFormats}.", path, nodeId: null);
            }
        }

        return result;
    }

    private void CheckColor(string? color, IReadOnlyDictionary<string, string> palette, string path, string? nodeId, List<Diagnostic> diags)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return;
        }

        var value = color.Trim();

        // A style value may name a palette entry instead of giving a hex value.
        if (palette.ContainsKey(value) || IsHexColor(value))
        {
            return;
        }

        // The message shows the value as written, before trimming.
        Add(diags, "NRP029", $"Barva '{color}' není platná: použijte {HexColorFormats} nebo název barvy z meta.palette.", path, nodeId);
    }

    /// <summary>
    /// True for the four OxyPlot hexadecimal color formats: "#RGB", "#ARGB",
    /// "#RRGGBB" and "#AARRGGBB" (the leading '#' is optional; hex digits only).
    /// </summary>
    internal static bool IsHexColor(string value)
    {
        // Trims on its own, since it is also reachable directly. Only one leading '#' is removed,
        // so "##abc" fails.
        var hex = value.Trim();

        if (hex.StartsWith('#'))
        {
            hex = hex[1..];
        }

        // For example, "#1a2B3c" (6 digits) and "abc" are true. "#12345" (5 digits) and "#12345g"
        // are false. Case does not matter.
        return hex.Length is 3 or 4 or 6 or 8 && hex.All(Uri.IsHexDigit);
    }

    private void AddTypeMismatch(string expectedType, string path, string? nodeId, List<Diagnostic> diags)
    {
        Add(diags, "NRP014", $"Očekáván typ '{expectedType}'.", path, nodeId);
    }

    private void Add(List<Diagnostic> diags, string code, string message, string path, string? nodeId)
    {
        diags.Add(new Diagnostic(_severity, message, path, nodeId, code));
    }
}

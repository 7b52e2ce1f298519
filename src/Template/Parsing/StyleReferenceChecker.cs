/*
 * Reports, as warnings, the style references in a template's JSON that name no entry in the
 * top-level "styles" object. Collect gathers the defined names case-insensitively and warns NRP027
 * when "base" is missing. It then walks each section's "root" node through CheckNode.
 * CheckParagraph, CheckTable and CheckCells find the reference properties for each node type, and
 * every string they find passes through CheckRef and CheckName, which add NRP026 with a path to
 * the value. Results are only appended to the caller's list, and values of the wrong JSON kind are
 * skipped without a diagnostic.
 */
using System.Text.Json;
using NetReporter.Common;

namespace NetReporter.Template.Parsing;

/// <summary>
/// Kontrola pojmenovaných odkazů na styly: každý <c>styleRef</c> v šabloně musí ukazovat na styl
/// definovaný ve slovníku <c>styles</c>. Odkaz na neexistující styl renderer tiše ignoruje, což je
/// zrádné – proto se hlásí jako varování (<c>NRP026</c>).
/// </summary>
internal static class StyleReferenceChecker
{
    /// <summary>
    /// Matched through the case-insensitive name set, so a style named "Base" also satisfies this
    /// check.
    /// </summary>
    private const string BaseStyleName = "base";

    public static void Collect(JsonElement root, List<Diagnostic> diags)
    {
        // Jména stylů definovaných ve slovníku `styles`.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When "styles" is missing or is not an object, the set stays empty, so NRP027 is reported
        // and every non-binding reference gets NRP026.
        if (root.TryGetProperty("styles", out var styles) && styles.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in styles.EnumerateObject())
            {
                // Keys that differ only in letter case collapse into one entry, because the set
                // ignores case.
                names.Add(p.Name);
            }
        }

        // Bez definovaného „base" se použijí výchozí hodnoty rendereru.
        if (!names.Contains(BaseStyleName))
        {
            diags.Add(new Diagnostic(
                DiagnosticSeverity.Warning,
                "Chybí 'styles.base' – základní styl (písmo, velikost, barva); bez něj se použijí výchozí hodnoty rendereru.",
                "$.styles.base", null, "NRP027"));
        }

        // A section is checked only when it is an object whose "root" is also an object; other
        // shapes are skipped without a diagnostic.
        foreach (var section in TemplateDocumentBuilder.SectionNames)
        {
            if (root.TryGetProperty(section, out var sectionEl)
                && sectionEl.ValueKind == JsonValueKind.Object
                && sectionEl.TryGetProperty("root", out var rootNode)
                && rootNode.ValueKind == JsonValueKind.Object)
            {
                CheckNode(rootNode, $"$.{section}.root", names, diags);
            }
        }
    }

    /// <summary>
    /// Recurses through "items" and "child", so the depth of the walk follows the nesting of the
    /// JSON.
    /// </summary>
    private static void CheckNode(JsonElement nodeEl, string path, HashSet<string> names, List<Diagnostic> diags)
    {
        CheckRef(nodeEl, "styleRef", path, names, diags);

        // Každý textový prvek pole `styles[]` je také odkaz na pojmenovaný styl.
        if (nodeEl.TryGetProperty("styles", out var layers) && layers.ValueKind == JsonValueKind.Array)
        {
            // The index counts every element, including ones that are not strings, so the reported
            // index matches the JSON position: in ["a", 5, "b"] an unknown "b" is reported at
            // styles[2].
            var i = 0;
            foreach (var item in layers.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    CheckName(item.GetString(), $"{path}.styles[{i}]", names, diags);
                }

                i++;
            }
        }

        // A missing or non-string "type" gives null, so neither type-specific check runs, but
        // "items" and "child" are still walked.
        var type = nodeEl.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        if (string.Equals(type, "Paragraph", StringComparison.OrdinalIgnoreCase))
        {
            CheckParagraph(nodeEl, path, names, diags);
        }
        else if (string.Equals(type, "Table", StringComparison.OrdinalIgnoreCase))
        {
            CheckTable(nodeEl, path, names, diags);
        }

        if (nodeEl.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            // As with styles[], skipped non-object items still advance the index, so paths stay
            // aligned with the array.
            var i = 0;
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    CheckNode(item, $"{path}.items[{i}]", names, diags);
                }

                i++;
            }
        }

        if (nodeEl.TryGetProperty("child", out var child) && child.ValueKind == JsonValueKind.Object)
        {
            CheckNode(child, path + ".child", names, diags);
        }
    }

    private static void CheckParagraph(JsonElement paragraphEl, string path, HashSet<string> names, List<Diagnostic> diags)
    {
        if (!paragraphEl.TryGetProperty("spans", out var spans) || spans.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var i = 0;
        foreach (var span in spans.EnumerateArray())
        {
            if (span.ValueKind == JsonValueKind.Object)
            {
                CheckRef(span, "styleRef", $"{path}.spans[{i}]", names, diags);
            }

            i++;
        }
    }

    private static void CheckTable(JsonElement tableEl, string path, HashSet<string> names, List<Diagnostic> diags)
    {
        // These are reported at the table's own path plus the property name, for example
        // "$.content.root.headerStyleRef".
        CheckRef(tableEl, "headerStyleRef", path, names, diags);
        CheckRef(tableEl, "cellStyleRef", path, names, diags);
        CheckRef(tableEl, "totalSummaryStyleRef", path, names, diags);

        if (tableEl.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Object)
        {
            // rows je objekt (viz TableNode) – styleRef a per-sloupcové `cells[col].styleRef`.
            CheckRef(rows, "styleRef", path + ".rows", names, diags);
            CheckCells(rows, path + ".rows.cells", names, diags);

            // Group references are looked for only inside an object-valued "rows"; a "group"
            // placed elsewhere is not checked.
            if (rows.TryGetProperty("group", out var group) && group.ValueKind == JsonValueKind.Object)
            {
                CheckRef(group, "headerStyleRef", path + ".rows.group", names, diags);
                CheckRef(group, "summaryStyleRef", path + ".rows.group", names, diags);
                if (group.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.Object)
                {
                    CheckCells(summary, path + ".rows.group.summary.cells", names, diags);
                }
            }
        }

        if (tableEl.TryGetProperty("totalSummary", out var total) && total.ValueKind == JsonValueKind.Object)
        {
            CheckCells(total, path + ".totalSummary.cells", names, diags);
        }
    }

    /// <summary>
    /// Each key of "cells" is a column name and becomes part of the path, for example
    /// "$.content.root.rows.cells.amount.styleRef"; cell entries that are not objects are ignored.
    /// </summary>
    private static void CheckCells(JsonElement ownerEl, string cellsPath, HashSet<string> names, List<Diagnostic> diags)
    {
        if (!ownerEl.TryGetProperty("cells", out var cells) || cells.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var prop in cells.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                CheckRef(prop.Value, "styleRef", cellsPath + "." + prop.Name, names, diags);
            }
        }
    }

    private static void CheckRef(JsonElement owner, string property, string ownerPath, HashSet<string> names, List<Diagnostic> diags)
    {
        if (owner.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String)
        {
            CheckName(value.GetString(), ownerPath + "." + property, names, diags);
        }
    }

    /// <summary>
    /// The lookup uses the trimmed name but the message quotes it untrimmed, so " base " matches
    /// "base", while an unknown " x " is reported as ' x '.
    /// </summary>
    private static void CheckName(string? name, string path, HashSet<string> names, List<Diagnostic> diags)
    {
        // Vazby ("{{...}}") a prázdné hodnoty přeskakuj (vazby se rozlišují až za runtime).
        if (string.IsNullOrWhiteSpace(name) || name.Contains("{{", StringComparison.Ordinal))
        {
            return;
        }

        if (!names.Contains(name.Trim()))
        {
            diags.Add(new Diagnostic(
                DiagnosticSeverity.Warning,
                $"Styl '{name}' není definovaný ve 'styles'; odkaz se ignoruje.",
                path, null, "NRP026"));
        }
    }
}

/*
 * Reads typed properties from a JSON object element, either quietly or while recording failures.
 * The optional getters return null when a property is absent or has the wrong JSON kind, and they
 * report nothing. The required getters and GetArray instead add an Error diagnostic, carrying the
 * caller's path and optional node id, to a shared list and return a placeholder. This lets one
 * pass collect every problem, and callers can tell success only by checking that list.
 */
using System.Text.Json;

namespace NetReporter.Common;

/// <summary>Read JSON values with a default when missing or wrong type.</summary>
internal static class JsonElementExt
{
    public static string? GetOptionalString(this JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.String) return null;
        return p.GetString();
    }

    public static bool? GetOptionalBool(this JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var p)) return null;
        // A string such as "true" counts as the wrong kind and gives null.
        return p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False ? p.GetBoolean() : null;
    }

    public static decimal? GetOptionalDecimal(this JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.Number) return null;
        // A number outside decimal range, such as 1e400, fails TryGetDecimal and yields null, the
        // same as a missing value.
        return p.TryGetDecimal(out var d) ? d : null;
    }

    public static string GetRequiredString(this JsonElement el, string prop, string path, List<Diagnostic> diags, string? nodeId = null)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.String)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí nebo není string: '{prop}'.", path, nodeId, "NRP014"));
            // The caller receives null despite the non-nullable return type whenever this
            // diagnostic is added.
            return null!;
        }
        return p.GetString()!;
    }

    public static decimal GetRequiredDecimal(this JsonElement el, string prop, string path, List<Diagnostic> diags, string? nodeId = null)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetDecimal(out var d))
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí nebo není číslo: '{prop}'.", path, nodeId, "NRP014"));
            // The 0m returned here can be told apart from a real zero only by the diagnostic just
            // added.
            return 0m;
        }
        return d;
    }

    public static JsonElement? GetRequiredObject(this JsonElement el, string prop, string path, List<Diagnostic> diags, string? nodeId = null)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.Object)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí nebo není objekt: '{prop}'.", path, nodeId, "NRP014"));
            return null;
        }
        return p;
    }

    public static JsonElement? GetRequiredArray(this JsonElement el, string prop, string path, List<Diagnostic> diags, string? nodeId = null)
    {
        if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.Array)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí nebo není pole: '{prop}'.", path, nodeId, "NRP014"));
            return null;
        }
        return p;
    }

    public static IEnumerable<JsonElement>? GetArray(this JsonElement el, string prop, string path, List<Diagnostic> diags, string? nodeId = null)
    {
        // Absence and wrong kind get separate codes: NRP011 for a missing property, NRP014 for a
        // non-array value.
        if (!el.TryGetProperty(prop, out var p))
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"Chybí pole: '{prop}'.", path, nodeId, "NRP011"));
            return null;
        }
        if (p.ValueKind != JsonValueKind.Array)
        {
            diags.Add(new Diagnostic(DiagnosticSeverity.Error, $"'{prop}' musí být pole.", path, nodeId, "NRP014"));
            return null;
        }
        // Returns a lazy enumerator over the array, so an empty array gives an empty sequence, not
        // null.
        return p.EnumerateArray();
    }
}

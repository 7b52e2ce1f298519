/*
 * Turns a parsed text template into its final string for one data context. Literal segments are
 * copied, and each binding is evaluated by its kind: through the shared C# expression evaluator,
 * from the context's clock and page values, by walking a path through the JSON data, or by taking
 * the first non-empty coalesce operand. Every result passes through the common formatting helpers,
 * which apply the segment's format with the context culture. Runtime problems from C# expressions
 * go into the caller's diagnostics list, de-duplicated by a set that lives as long as the
 * evaluator instance.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using NetReporter.Bindings.Functions;

namespace NetReporter.Bindings;

/// <summary>
/// Výchozí vyhodnocovač. Vyhodnotí cesty, system proměnné a C# výrazy
/// <see cref="CSharpExpr"/> až na formátovaný <see cref="string"/>.
/// </summary>
public sealed class BindingEvaluator : IBindingEvaluator
{
    /// <summary>Průchozí vyhodnocovač C# binding výrazů (BindingLanguageSpec §5).</summary>
    private readonly CSharpExpressionEvaluator _csharp;

    /// <summary>Strop počtu zaznamenaných diagnostik (ochrana proti DoS zneužití
    /// chyb v bindings — útočník–autor šablony).</summary>
    private const int MaxReportedProblems = 1000;

    /// <summary>
    /// Vytvoří výchozí vyhodnocovač s limity CSharpExpressionEvaluator.
    /// </summary>
    public BindingEvaluator() : this(maxCSharpExpressions: CSharpExpressionEvaluator.DefaultMaxCachedExpressions) { }

    /// <summary>Vytvoří vyhodnocovač s vlastními limity CSharpExpressionEvaluator.</summary>
    public BindingEvaluator(int maxCSharpExpressions) =>
        _csharp = new CSharpExpressionEvaluator(maxCSharpExpressions);

    /// <summary>
    /// Něco selhalo → prázdný řetězec + warning (kontrakt IBindingEvaluator).
    /// </summary>
    /// <param name="template">Parsovaná šablona textového boxu.</param>
    /// <param name="ctx">Datový kontext renderu.</param>
    /// <returns>Sestavený text.</returns>
    public string Render(TextTemplate template, DataContext ctx) =>
        Render(template, ctx, diagnostics: null, jsonPath: null);

    /// <summary>
    /// Vypíše diagnostiku jen jednou v rámci renderu (jednu instanci evaluátoru
    /// lze použít i z paralelních renderů: mezi renderu se nesmí mazat).
    /// </summary>
    private readonly HashSet<(string JsonPath, string Message)> _reportedProblems = new();

    /// <inheritdoc/>
    public string Render(TextTemplate template, DataContext ctx,
        List<BindingDiagnostic>? diagnostics, string? jsonPath)
    {
        // Optimalizace (NetReporter-specifické): statické texty i celé
        // literálové šablony se vrací beze změny bez vyhodnocování segmentů —
        // výstup je identický se segmentovou cestou, jen bez alokací navíc.
        if (template.Segments.Count == 1 && template.Segments[0] is TextLiteralSegment whole)
            return whole.Text;

        // A template with several segments, or with a single binding, is assembled here; segment
        // kinds other than literal text and binding add nothing to the output.
        var sb = new StringBuilder();
        foreach (var seg in template.Segments)
        {
            switch (seg)
            {
                case TextLiteralSegment t:
                    sb.Append(t.Text);
                    break;
                case BindingSegment b:
                    sb.Append(EvaluateToString(b.Expression, ctx, b.Format, diagnostics, jsonPath));
                    break;
            }
        }
        return sb.ToString();
    }

    /// <inheritdoc/>
    public string EvaluateToString(BindingExpression expr, DataContext ctx, string? format = null)
        => EvaluateToString(expr, ctx, format, diagnostics: null, jsonPath: null);

    /// <summary>
    /// Chooses the route by expression kind and always returns a string; an unresolved path or an
    /// expression kind not listed here yields an empty string rather than an exception.
    /// </summary>
    private string EvaluateToString(BindingExpression expr, DataContext ctx, string? format,
        List<BindingDiagnostic>? diagnostics, string? jsonPath)
    {
        switch (expr)
        {
            case CSharpExpr c:
                var value = _csharp.Evaluate(c.Code, ctx, out var problem);
                // A problem is recorded only when the caller supplied a list; otherwise it stays
                // silent, and the returned value is still formatted below.
                if (problem is { } reported && diagnostics is not null)
                    ReportProblem(diagnostics, reported, c.Code, jsonPath);
                return FormatValue(value, format, ctx.Culture);

            case SystemVariableExpr sv:
                // An unrecognised kind maps to null, which FormatValue turns into an empty string.
                object? sysVal = sv.Kind switch
                {
                    SystemVariableKind.Now => ctx.Now,
                    SystemVariableKind.PageNumber => ctx.Page.Number,
                    SystemVariableKind.PageTotal => ctx.Page.Total,
                    _ => null,
                };
                return FormatValue(sysVal, format, ctx.Culture);

            // The guard lets an unresolved path fall through to the empty-string return instead of
            // formatting a default JsonElement.
            case PathExpr p when TryResolveJson(p, ctx, out var el):
                return FormatJson(el, format, ctx.Culture);

            case CoalesceExpr co:
                return EvaluateCoalesce(co, ctx, format);
        }

        return "";
    }

    /// <summary>
    /// Returns the first usable operand, left to right: a number literal or a system variable
    /// always wins, a text literal wins unless blank, and a path wins only when it resolves and
    /// ValueEmptiness.IsEmpty reports false; other operand kinds are passed over. For example, in
    /// $.name ?? 'n/a' with no name property, the path fails and n/a is returned as is, without the
    /// format.
    /// </summary>
    private string EvaluateCoalesce(CoalesceExpr coalesce, DataContext ctx, string? format)
    {
        foreach (var operand in coalesce.Operands)
        {
            switch (operand)
            {
                case LiteralExpr lit when lit.IsNumber:
                    // Number literals are parsed with the invariant culture, so 1234.5 reads the
                    // same in any render culture; only the output follows the format and
                    // ctx.Culture.
                    return FormatValue(decimal.Parse(lit.Text, NumberStyles.Number,
                        CultureInfo.InvariantCulture), format, ctx.Culture);

                case LiteralExpr lit:
                    if (!string.IsNullOrWhiteSpace(lit.Text))
                        return lit.Text;
                    break;

                case PathExpr path:
                    if (TryResolveJson(path, ctx, out var el) && !ValueEmptiness.IsEmpty(el))
                        return FormatJson(el, format, ctx.Culture);
                    break;

                case SystemVariableExpr:
                    // Goes through the public overload, which passes no diagnostics list; the
                    // system-variable branch never reports problems.
                    return EvaluateToString(operand, ctx, format);
            }
        }

        return "";
    }

    /// <summary>Zaeviduje runtime problém — jen jednou pro danou cestu a zprávu,
    /// a to až do pevného stropu (ochrana proti růstu paměti).</summary>
    private void ReportProblem(List<BindingDiagnostic> diagnostics,
        EvaluationProblem problem, string code, string? jsonPath)
    {
        var path = jsonPath ?? string.Empty;
        var snippet = code.Trim();
        // Long code is shortened: a 150-character expression becomes its first 120 characters plus
        // an ellipsis. The snippet is part of the message, so two expressions sharing those 120
        // characters and the same problem text count as one entry.
        if (snippet.Length > 120)
            snippet = snippet.Substring(0, 120) + "…";

        var message = problem.IsCompilationError
            ? $"Neplatný C# výraz '{snippet}': {problem.Message}"
            : $"C# výraz '{snippet}' se nepodařilo vyhodnotit ({problem.Message}); použit prázdný text.";

        // The cap check and the insert happen under one lock; once a path and message pair is in
        // the set, this instance never reports it again, even in a later render.
        lock (_reportedProblems)
        {
            // At 1000 entries the method returns before adding, so the set stops growing and every
            // further new problem is dropped.
            if (_reportedProblems.Count >= MaxReportedProblems)
                return; // strop dosažen — nevypisovat ani nerostlo pole
            if (!_reportedProblems.Add((path, message)))
                return; // už vypsáno
        }
        if (problem.IsCompilationError)
            diagnostics.Add(BindingDiagnostic.Error(message, path));
        else if (problem.Code is { } warningCode)
            diagnostics.Add(BindingDiagnostic.Warning(message, path, warningCode));
        else
            diagnostics.Add(BindingDiagnostic.Warning(message, path));
    }

    // ── Rozlišení cest proti JsonElement ───────────────────────────────
    internal static bool TryResolveJson(PathExpr p, DataContext ctx, out JsonElement value)
    {
        // Starts either from the whole data root or from the local named by the path's root in
        // ctx.Locals; an unknown local name fails at once.
        JsonElement root;
        if (p.Root == PathRoot.Root)
            root = ctx.RootJson;
        else if (!ctx.Locals.TryGetValue(p.RootName, out root))
        {
            value = default;
            return false;
        }

        // Each step must match the current element's kind; any mismatch or missing member returns
        // false, so a partial match never yields a value.
        var el = root;
        foreach (var step in p.Steps)
        {
            switch (step)
            {
                case PropertyStep ps:
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        value = default;
                        return false;
                    }
                    if (!el.TryGetProperty(ps.Name, out var prop))
                    {
                        value = default;
                        return false;
                    }
                    el = prop;
                    break;

                case ArrayIndexStep ai:
                    if (el.ValueKind != JsonValueKind.Array)
                    {
                        value = default;
                        return false;
                    }
                    // The index is found by counting through the enumeration: [2] on a three-item
                    // array takes the third item, while a negative index or one at or beyond the
                    // length never matches.
                    var idx = 0;
                    var found = false;
                    JsonElement target = default;
                    foreach (var item in el.EnumerateArray())
                    {
                        if (idx == ai.Index)
                        {
                            target = item;
                            found = true;
                            break;
                        }
                        idx++;
                    }
                    if (!found)
                    {
                        value = default;
                        return false;
                    }
                    el = target;
                    break;
            }
        }

        value = el;
        return true;
    }

    // ── Formátování ─────────────────────────────────────────────────────
    internal static string FormatJson(JsonElement el, string? format, CultureInfo culture)
    {
        // Without a format, strings keep their exact content and numbers their JSON spelling.
        if (string.IsNullOrWhiteSpace(format))
            return JsonToString(el);

        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // Decimal is tried first to keep exact digits; double is the fallback, and a
                // number neither accepts ends at the raw-text return.
                if (el.TryGetDecimal(out var dec)) return FormatValue(dec, format, culture);
                if (el.TryGetDouble(out var dbl)) return FormatValue(dbl, format, culture);
                break;
            case JsonValueKind.String:
                var s = el.GetString() ?? string.Empty;
                // A string that parses as a date, first in the render culture and then in the
                // invariant one, is formatted as a DateTime, so date formats apply to dates stored
                // as text.
                if (DateTime.TryParse(s, culture, DateTimeStyles.None, out var dt)
                    || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return FormatValue(dt, format, culture);
                // The culture-specific parse is attempted only when NumberText.GroupsMatchCulture
                // accepts the text; otherwise only the invariant parse is tried.
                if ((NumberText.GroupsMatchCulture(s, culture.NumberFormat) && decimal.TryParse(s, NumberStyles.Any, culture, out var n))
                    || decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out n))
                    return FormatValue(n, format, culture);
                // Text that is neither a date nor a number is returned unchanged, ignoring the
                // format.
                return s;
            case JsonValueKind.True:
            case JsonValueKind.False:
                return FormatValue(el.GetBoolean(), format, culture);
        }

        return JsonToString(el);
    }

    /// <summary>
    /// Null and undefined become empty, booleans lowercase, and numbers, objects and arrays their
    /// raw JSON text.
    /// </summary>
    internal static string JsonToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "",
        JsonValueKind.Undefined => "",
        _ => el.GetRawText() // object / array: kompaktní JSON
    };

    /// <summary>
    /// Null gives an empty string, JSON values are routed to FormatJson, and other values use
    /// IFormattable with the format and culture when they implement it, else plain ToString. With
    /// the invariant culture, the decimal 1234.5 and format N2 give 1,234.50.
    /// </summary>
    internal static string FormatValue(object? value, string? format, CultureInfo culture)
    {
        switch (value)
        {
            case null:
                return string.Empty;
            case JsonElement je:
                return FormatJson(je, format, culture);
            case JsonDynamicValue jd:
                return FormatJson(jd.Element, format, culture);
        }

        try
        {
            // IFormattable zahrnuje čísla, bool (označení true/false spec §7),
            // datum (IFormattable je i DateTime/DateTimeOffset s .NET formáty).
            if (value is IFormattable f)
                return f.ToString(format, culture);
            return value.ToString() ?? string.Empty;
        }
        catch (FormatException)
        {
            // A format the value's type rejects does not fail the render; the value is written
            // unformatted instead.
            return value.ToString() ?? string.Empty;
        }
    }
}

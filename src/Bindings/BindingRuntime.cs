using System.Text.Json;

namespace NetReporter.Bindings;

/// <summary>
/// Orchestrates text binding evaluation: caches parsed templates and delegates rendering to the evaluator.
/// </summary>
public sealed class BindingRuntime
{
    /// <summary>Creates the runtime for a specific binding-expression evaluator (DI-replaceable).</summary>
    public BindingRuntime(IBindingEvaluator evaluator)
    {
        Evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        Cache = new TextTemplateCache();
    }

    /// <summary>
    /// Creates the runtime with the echo evaluator when bindings are rendered as their expressions,
    /// else with <see cref="BindingEvaluator"/> capped at <paramref name="maxCSharpExpressions"/>.
    /// </summary>
    public BindingRuntime(bool renderBindingsAsExpressions, int maxCSharpExpressions)
        : this(renderBindingsAsExpressions ? new BindingExpressionEchoEvaluator() : new BindingEvaluator(maxCSharpExpressions))
    {
    }

    /// <summary>Cache of parsed text bindings.</summary>
    public TextTemplateCache Cache { get; }

    /// <summary>Binding-expression evaluator (shared with element conditions).</summary>
    public IBindingEvaluator Evaluator { get; }

    /// <summary>
    /// Evaluates a text value: if it is a binding or mixed text, returns a resolved string.
    /// </summary>
    public string EvalString(string input, DataContext ctx, List<BindingDiagnostic>? diags = null, string? jsonPath = null)
    {
        // Null or empty input returns before the cache, so it is never parsed or cached.
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var template = Cache.GetOrParse(input, diags, jsonPath);
        // A null from the evaluator is not passed on: a warning is added and empty text is
        // returned, so callers never see null.
        return Evaluator.Render(template, ctx, diags, jsonPath) ?? ReportNullResult(diags, jsonPath);
    }

    /// <summary>
    /// Equivalent of <see cref="EvalString(string, DataContext, List{BindingDiagnostic}, string?)"/> that substitutes the
    /// field element's effective display format for bindings without an explicit :format suffix.
    /// </summary>
    public string EvalStringWithFormat(string input, string? defaultFormat, DataContext ctx, List<BindingDiagnostic>? diags = null, string? jsonPath = null)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var template = Cache.GetOrParseWithFormat(input, defaultFormat, diags, jsonPath);
        return Evaluator.Render(template, ctx, diags, jsonPath) ?? ReportNullResult(diags, jsonPath);
    }

    private static string ReportNullResult(List<BindingDiagnostic>? diags, string? jsonPath)
    {
        diags?.Add(BindingDiagnostic.Warning("Vyhodnocovač bindingů vrátil null (porušení kontraktu IBindingEvaluator); použit prázdný text.", jsonPath ?? string.Empty));
        return string.Empty;
    }
}

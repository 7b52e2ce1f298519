using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace NetReporter.Bindings;

/// <summary>
/// Compiles and evaluates binding expressions written after a '#' prefix as a C# script (Roslyn scripting).
/// The expression is evaluated against <see cref="DataContext.RootJson"/> (as <c>root</c>), the page, the report moment
/// and the valid local variables; global members expose only the curated <see cref="CSharpBindingGlobals"/> API.
/// The compiled script delegate is cached per text (text + local variable names), so compilation runs once per distinct expression
/// and every row is evaluated with its own globals.
/// Compile errors and runtime exceptions are reported as an <see cref="EvaluationProblem"/>; the number of distinct compiled texts
/// per process is capped (NRP043 past it).
/// Security note: C# script code is trusted author input (like a report template).
/// A scripting server must not give untrusted users the right to save it.
/// </summary>
internal sealed class CSharpExpressionEvaluator
{
    /// <summary>Default process-wide cap on distinct C# expression texts compiled per process (NRP043 past it).</summary>
    internal const int DefaultMaxCachedExpressions = 2000;

    /// <summary>
    /// Static and never pruned: it is shared by every evaluator instance in the process, and only
    /// the cap check below bounds its growth.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ScriptRunner<object?>>> Cache = new(StringComparer.Ordinal);

    /// <summary>Binding compilations share referenced metadata across the bounded script-runner cache.</summary>
    internal static readonly CachingMetadataReferenceResolver SharedResolver = new(ScriptOptions.Default.MetadataResolver);

    private static readonly ScriptOptions Options = ScriptOptions.Default
        .WithImports("System", "System.Linq", "System.Collections.Generic", "System.Text.Json")
        .WithReferences(
            typeof(object).Assembly,
            typeof(System.Linq.Enumerable).Assembly,
            typeof(JsonElement).Assembly,
            typeof(DataContext).Assembly,
            typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
        .WithMetadataResolver(SharedResolver);

    private readonly int _maxCachedExpressions;

    /// <summary>Creates an evaluator; <paramref name="maxCachedExpressions"/> 0 disables the cap.</summary>
    public CSharpExpressionEvaluator(int maxCachedExpressions = DefaultMaxCachedExpressions)
    {
        _maxCachedExpressions = maxCachedExpressions;
    }

    /// <summary>Number of compiled expression texts currently cached process-wide (tests).</summary>
    internal static int CachedExpressionCount => Cache.Count;

    public object? Evaluate(string expression, DataContext ctx)
    {
        return Evaluate(expression, ctx, out _);
    }

    public object? Evaluate(string expression, DataContext ctx, out EvaluationProblem? problem)
    {
        problem = null;
        var key = BuildCacheKey(expression, ctx);
        // Texts already cached are always served at the cap; only a new key is refused. A cap of 0
        // or less disables the check.
        if (_maxCachedExpressions > 0 && Cache.Count >= _maxCachedExpressions && !Cache.ContainsKey(key))
        {
            problem = new EvaluationProblem(false, $"dosažen limit {_maxCachedExpressions} různých zkompilovaných C# výrazů v procesu", "NRP043");
            return null;
        }

        try
        {
            // Lazy compiles each key once under concurrent first use. A compile error stays cached
            // in the Lazy, so later calls with the same text rethrow it without recompiling, and
            // the key still counts toward the cap.
            var runner = Cache.GetOrAdd(key, _ => new Lazy<ScriptRunner<object?>>(
                () => Compile(expression, ctx),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
            // Each call gets fresh globals for its own row. The task is waited on synchronously,
            // with no cancellation.
            return runner(new CSharpBindingGlobals(ctx), CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (CompilationErrorException ex)
        {
            problem = new EvaluationProblem(true, DescribeCompilationErrors(ex));
            return null;
        }
        catch (Exception ex)
        {
            problem = new EvaluationProblem(false, ex.GetType().Name + ": " + Shorten(ex.Message));
            return null;
        }
    }

    /// <summary>Human-readable message from the compilation diagnostics (at most three distinct errors; warnings are skipped).</summary>
    private static string DescribeCompilationErrors(CompilationErrorException ex)
    {
        // Warnings are dropped and duplicates merged. If no errors remain, the exception message
        // is used instead.
        var errors = ex.Diagnostics
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .Select(d => d.Id + ": " + d.GetMessage(System.Globalization.CultureInfo.InvariantCulture))
            .Distinct()
            .Take(3);
        var joined = string.Join("; ", errors);
        return Shorten(joined.Length == 0 ? ex.Message : joined);
    }

    private static string Shorten(string text)
    {
        var single = text.ReplaceLineEndings(" ").Trim();
        // A 250-character message becomes its first 200 characters plus "…".
        return single.Length <= 200 ? single : single[..200] + "…";
    }

    private static ScriptRunner<object?> Compile(string expression, DataContext ctx)
    {
        var script = CSharpScript.Create<object>(BuildScript(expression, ctx), Options, typeof(CSharpBindingGlobals));
        return script.CreateDelegate();
    }

    private static string BuildCacheKey(string expression, DataContext ctx)
    {
        // Local names are part of the key because the script declares a variable for each one; the
        // same text with different locals compiles separately. Ordinal sorting makes the order of
        // Locals irrelevant, and the filter matches BuildScript so the key and the script agree.
        var locals = string.Join("|", ctx.Locals.Keys.Where(IsValidIdentifier).OrderBy(x => x, StringComparer.Ordinal));
        return expression + "||" + locals;
    }

    private static string BuildScript(string expression, DataContext ctx)
    {
        var sb = new System.Text.StringBuilder();
        // `root` is dynamic so member access on JSON binds at run time, which is why the
        // Microsoft.CSharp assembly is referenced above.
        sb.AppendLine("dynamic root = Root;");
        sb.AppendLine("var page = Page;");
        sb.AppendLine("var now = Now;");
        // A local named root, page or now, or named like a C# keyword, passes the filter. It then
        // makes the script fail to compile.
        foreach (var key in ctx.Locals.Keys.Where(IsValidIdentifier).OrderBy(x => x, StringComparer.Ordinal))
        {
            sb.Append("dynamic ").Append(key).Append(" = GetLocal(\"").Append(key).AppendLine("\");");
        }

        sb.Append("return ");
        // The text is inserted verbatim as the return value, so it must be a single C# expression.
        sb.Append(expression);
        sb.Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// A first letter or underscore, then letters, digits or underscores; the '@' verbatim prefix
    /// is not accepted.
    /// </summary>
    private static bool IsValidIdentifier(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (!char.IsLetter(text[0]) && text[0] != '_')
        {
            return false;
        }

        for (var i = 1; i < text.Length; i++)
        {
            if (!char.IsLetterOrDigit(text[i]) && text[i] != '_')
            {
                return false;
            }
        }

        return true;
    }
}

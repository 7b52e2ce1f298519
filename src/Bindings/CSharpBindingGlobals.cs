using System.Text.Json;
using NetReporter.Bindings.Functions;
using NetReporter.Payments;

namespace NetReporter.Bindings;

/// <summary>
/// An explicitly curated set of members available to the Roslyn C# script engine: the core API's functions
/// (aggregations, amount in words, plurals, payments).
/// Do not expose <see cref="DataContext"/> or the whole runtime API as wildcard globals.
/// </summary>
public sealed class CSharpBindingGlobals
{
    private readonly DataContext _ctx;

    /// <summary>Creates the globals for the row being evaluated.</summary>
    public CSharpBindingGlobals(DataContext ctx)
    {
        _ctx = ctx;
    }

    // ------------------------------------------------------------------ curated context members (read-only)

    /// <summary>Root record of the current branch as a dynamic JSON value (never null: empty string for a null record).</summary>
    public object Root => JsonDynamicValue.Wrap(_ctx.RootJson) ?? string.Empty;

    /// <summary>Report moment (system context, injected by the host for deterministic tests).</summary>
    public DateTimeOffset Now => _ctx.Now;

    /// <summary>Page context of the surface being rendered (documented pagination assumption).</summary>
    public PageContext Page => _ctx.Page;

    /// <summary>Lexical local variable of the enclosing context (forEach item / aggregate field) as a dynamic value.</summary>
    public object? GetLocal(string name) => _ctx.Locals.TryGetValue(name, out var value) ? JsonDynamicValue.Wrap(value) : null;

    /// <summary>Value at a relative path inside the current <see cref="Root"/> (same path rules as in JSON bindings); null if the text is not a path.</summary>
    public object? J(string path) =>
        BindingExpressionParser.Parse(path) is PathExpr expr && BindingEvaluator.TryResolveJson(expr, _ctx, out var value)
            ? JsonDynamicValue.Wrap(value)
            : null;

    // ------------------------------------------------------------------ embedded core API

    /// <summary>Amount in words (Czech by default); throws if the value is not a number.</summary>
    public string Slovy(object amount, string currency = "CZK", string language = "cs")
    {
        // An empty value returns empty text before conversion, so null never throws here.
        if (ValueEmptiness.IsEmpty(amount))
        {
            return string.Empty;
        }

        // Text values are converted with the report culture.
        if (!NumberText.TryConvert(amount, _ctx.Culture, out var value))
        {
            throw new ArgumentException($"Hodnotu '{amount}' nelze převést na částku.");
        }

        return AmountWords.Format(value, currency, language);
    }

    /// <summary>Czech plural by count (an empty value counts as 0); throws if the value is not a number.</summary>
    public string Plural(object n, string one, string few, string many, string? fraction = null)
    {
        var count = 0m;
        // An empty value keeps count at 0; only a non-empty value that cannot be converted throws.
        if (!ValueEmptiness.IsEmpty(n) && !NumberText.TryConvert(n, _ctx.Culture, out count))
        {
            throw new ArgumentException($"Hodnotu '{n}' nelze převést na počet.");
        }

        return PluralForms.Select(count, one, few, many, fraction);
    }

    /// <summary>Sum of the numeric values in a collection (empty collection gives 0).</summary>
    public decimal Sum(object items, string? field = null) => Aggregates.Numbers(items, field, _ctx.Culture).Sum();

    /// <summary>Arithmetic mean of the numeric values in a collection (null when empty).</summary>
    public decimal? Avg(object items, string? field = null)
    {
        var numbers = Aggregates.Numbers(items, field, _ctx.Culture);
        // Decimal arithmetic: values 1 and 2 give 1.5. A sum beyond the decimal range throws
        // OverflowException, as Sum does.
        return numbers.Count == 0 ? null : numbers.Sum() / numbers.Count;
    }

    /// <summary>Minimum of the numeric values in a collection (null when empty).</summary>
    public decimal? Min(object items, string? field = null)
    {
        var numbers = Aggregates.Numbers(items, field, _ctx.Culture);
        return numbers.Count == 0 ? null : numbers.Min();
    }

    /// <summary>Maximum of the numeric values in a collection (null when empty).</summary>
    public decimal? Max(object items, string? field = null)
    {
        var numbers = Aggregates.Numbers(items, field, _ctx.Culture);
        return numbers.Count == 0 ? null : numbers.Max();
    }

    /// <summary>Implicit null/empty fallback - the <c>??</c> alternative inside C# expressions.</summary>
    public object? IfEmpty(object value, object fallback) => ValueEmptiness.IsEmpty(value) ? fallback : value;

    /// <summary>Converts a Czech domestic account number to a valid IBAN (read-only resolution for a printed payment instruction).</summary>
    public string Iban(object account, bool grouped = false)
    {
        if (ValueEmptiness.IsEmpty(account))
        {
            return string.Empty;
        }

        // Non-string values are converted with the invariant culture, so the number 123 becomes
        // "123" whatever the report culture.
        var text = account switch
        {
            string s => s,
            JsonDynamicValue dyn => BindingEvaluator.JsonToString(dyn.Element),
            _ => Convert.ToString(account, System.Globalization.CultureInfo.InvariantCulture),
        };
        if (!IbanTools.TryToIban(text, out var iban, out var error))
        {
            // The converter's message is thrown; the script evaluator reports it as a runtime
            // problem, not a compile error.
            throw new ArgumentException(error!);
        }

        return grouped ? IbanTools.Group(iban!) : iban!;
    }
}

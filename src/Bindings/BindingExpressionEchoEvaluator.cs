/*
 * Produces text that shows bindings instead of their values. Templates are rebuilt from their
 * literal text and each binding segment's Raw text, while single expressions are printed back as
 * {{...}} syntax from their parsed parts. The context is never read, so the output is the same for
 * every DataContext.
 */
using System.Text;

namespace NetReporter.Bindings;

/// <summary>
/// Výchozí „ne-vyhodnocovací" evaluátor v3 pro scaffolding.
/// Zapíše syntaxi bindingu zpátky do textového boxu beze změny. Reálné
/// vyhodnocení dělá <see cref="BindingEvaluator"/>.
/// </summary>
public sealed class BindingExpressionEchoEvaluator : IBindingEvaluator
{
    /// <summary>Vrátí zpět syntaxi bindingu; formát se přidá za dvojtečkou.</summary>
    public string EvaluateToString(BindingExpression expr, DataContext ctx, string? format = null)
        => BuildRawExpression(expr, format);

    /// <summary>Složí šablonu ze segmentů a vrátí syntaxi bindingů zpátky.</summary>
    public string Render(TextTemplate template, DataContext ctx)
    {
        if (template.Segments.Count == 1 && template.Segments[0] is TextLiteralSegment whole)
            return whole.Text;

        var sb = new StringBuilder();
        foreach (var seg in template.Segments)
        {
            switch (seg)
            {
                case TextLiteralSegment t:
                    sb.Append(t.Text);
                    break;
                case BindingSegment b:
                    // Binding segments contribute their stored Raw text, so this path does not use
                    // BuildRawExpression.
                    sb.Append(b.Raw);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds {{body}} with :format appended when a format is given, and prefixes C# code with '#'.
    /// For example, the path $.items[0].price with format N2 becomes {{$.items[0].price:N2}}.
    /// </summary>
    private static string BuildRawExpression(BindingExpression expr, string? format)
    {
        var body = expr switch
        {
            CSharpExpr c => "#" + c.Code,
            SystemVariableExpr sv => FormatSystemVariable(sv.Kind),
            PathExpr p => FormatPath(p),
            CoalesceExpr co => string.Join(" ?? ", co.Operands.Select(FormatOperand)),
            _ => expr.ToString() ?? string.Empty,
        };

        var inner = body;
        if (!string.IsNullOrWhiteSpace(format))
            inner += ":" + format;
        return "{{" + inner + "}}";
    }

    private static string FormatOperand(BindingExpression operand) => operand switch
    {
        LiteralExpr l when l.IsNumber => l.Text,
        LiteralExpr l => "'" + l.Text.Replace("\\", "\\\\").Replace("'", "\\'") + "'",
        SystemVariableExpr sv => FormatSystemVariable(sv.Kind),
        PathExpr p => FormatPath(p),
        _ => operand.ToString() ?? string.Empty,
    };

    private static string FormatSystemVariable(SystemVariableKind kind) => kind switch
    {
        SystemVariableKind.Now => "now",
        SystemVariableKind.PageNumber => "page.number",
        SystemVariableKind.PageTotal => "page.total",
        _ => string.Empty,
    };

    private static string FormatPath(PathExpr path)
    {
        var sb = new StringBuilder();
        // A rooted path starts with $, a local one with its root name; properties follow a dot and
        // indices go in brackets.
        sb.Append(path.Root == PathRoot.Root ? "$" : path.RootName);
        foreach (var step in path.Steps)
        {
            switch (step)
            {
                case PropertyStep ps:
                    sb.Append('.').Append(ps.Name);
                    break;
                case ArrayIndexStep ai:
                    sb.Append('[').Append(ai.Index).Append(']');
                    break;
            }
        }
        return sb.ToString();
    }
}

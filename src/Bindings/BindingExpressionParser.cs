/*
 * Turns the text of one binding, without braces, into a BindingExpression tree. Parse tries the
 * forms in a fixed order: a '#' prefix gives a CSharpExpr, a top-level "??" gives a CoalesceExpr,
 * the three built-in names give a SystemVariableExpr, and any other text is read as a path. A path
 * starts at "$" or at a local identifier and continues with property steps and numeric [n] index
 * steps. Coalesce operands are parsed again through Parse. Errors go to the optional diagnostics
 * list instead of being thrown, so callers still get an expression, sometimes an empty one.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NetReporter.Bindings;

/// <summary>
/// Parses binding cells according to the "JSON-first" convention (see data_binding.md): the first element
/// inside a cell: "$",
/// followed by a dotted property path and optionally [index]/["name"]/['name'] accessors.
/// </summary>
public static class BindingExpressionParser
{
    /// <summary>
    /// Character used inside single-quoted segment/argument literals. Code-point literals keep the editor
    /// highlighting the apostrophe as the default string colour instead of the (red-looking) char-literal scope.
    /// </summary>
    private const char Apostrophe = '\'';

    /// <summary>Escape character inside quoted segment/argument literals.</summary>
    private const char Backslash = '\\';

    /// <summary>Invariant regex matching a standalone number literal (operands of "??" such as 0, 42, -0.5).</summary>
    private static readonly Regex NumberLiteral = new(@"^[+-]?\d+(\.\d+)?$", RegexOptions.Compiled);

    /// <summary>
    /// Parses an already-unescaped expression text (without "{{ }}").
    /// "now", "page.number" and "page.total" are accepted as built-in variables; any other identifier
    /// starts a path over a local variable.
    /// "#" prefix means a C# expression.
    /// </summary>
    public static BindingExpression Parse(string expr, List<BindingDiagnostic>? diags = null, string? jsonPath = null)
    {
        expr = expr.Trim();
        if (expr.StartsWith('#'))
        {
            // Only the text after '#' is trimmed, so "#   root.A" becomes "root.A".
            var csharp = expr[1..].TrimStart();
            if (csharp.Length == 0)
            {
                diags?.Add(BindingDiagnostic.Error("Prázdný C# výraz není povolen.", jsonPath ?? ""));
                return new CSharpExpr(string.Empty);
            }

            return new CSharpExpr(csharp);
        }

        // This check runs after the '#' check, so a "??" inside C# stays part of the C# text. It
        // runs before the names and paths, so "now ?? 0" becomes a coalesce with now as its first
        // operand.
        if (TryParseCoalesce(expr, diags, jsonPath, out var coalesce))
        {
            return coalesce!;
        }

        // The comparison ignores case, so "NOW" and "Page.Total" also match. "page.number.x" does
        // not match and is parsed as a local path rooted at "page".
        if (expr.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            return new SystemVariableExpr(SystemVariableKind.Now);
        }

        if (expr.Equals("page.number", StringComparison.OrdinalIgnoreCase))
        {
            return new SystemVariableExpr(SystemVariableKind.PageNumber);
        }

        if (expr.Equals("page.total", StringComparison.OrdinalIgnoreCase))
        {
            return new SystemVariableExpr(SystemVariableKind.PageTotal);
        }

        var i = 0;
        PathRoot root;
        string rootName;

        // The dot after "$" is optional, so "$.a" and "$a" both give the single step "a", and "$"
        // alone gives no steps.
        if (expr.StartsWith("$", StringComparison.Ordinal))
        {
            root = PathRoot.Root;
            rootName = "$";
            i = 1;
            if (i < expr.Length && expr[i] == '.')
            {
                i++;
            }
        }
        else
        {
            root = PathRoot.Local;
            rootName = ReadIdentifier(expr, ref i);
            if (rootName.Length == 0)
            {
                // This covers a start that is not a letter or '_', such as "1abc".
                diags?.Add(BindingDiagnostic.Error($"Neplatný výraz '{expr}'. Očekáván '$' nebo lokální proměnná.", jsonPath ?? ""));
                return new PathExpr(PathRoot.Local, "", Array.Empty<PathStep>());
            }

            if (i < expr.Length && expr[i] == '.')
            {
                i++;
            }
        }

        var steps = new List<PathStep>();
        while (i < expr.Length)
        {
            // An index can only follow a property name read here. In "$[0]" or "items[0]", the '['
            // is reached where an identifier is expected, so it is reported at this point.
            var id = ReadIdentifier(expr, ref i);
            if (id.Length == 0)
            {
                diags?.Add(BindingDiagnostic.Error($"Neplatný výraz '{expr}' v pozici {i}.", jsonPath ?? ""));
                break;
            }

            steps.Add(new PropertyStep(id));

            // Several indexes can follow in a row: "$.items[0][2].name" gives items, [0], [2],
            // name.
            while (i < expr.Length && expr[i] == '[')
            {
                i++;
                SkipWs(expr, ref i);

                // Numeric index
                var start = i;
                // Only decimal digits are accepted, so "[-1]" or "[\"x\"]" raise the missing-index
                // error.
                while (i < expr.Length && char.IsDigit(expr[i]))
                {
                    i++;
                }

                if (start == i)
                {
                    diags?.Add(BindingDiagnostic.Error($"Chybí index uvnitř '[ ]' ve výrazu '{expr}'.", jsonPath ?? ""));
                    break;
                }

                var numStr = expr[start..i];
                // This fails on a digit run beyond int range, such as "99999999999".
                if (!int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
                {
                    diags?.Add(BindingDiagnostic.Error($"Neplatný index '{numStr}' ve výrazu '{expr}'.", jsonPath ?? ""));
                    break;
                }

                SkipWs(expr, ref i);
                if (i >= expr.Length || expr[i] != ']')
                {
                    diags?.Add(BindingDiagnostic.Error($"Chybí ']' ve výrazu '{expr}'.", jsonPath ?? ""));
                    break;
                }

                i++;
                steps.Add(new ArrayIndexStep(idx));
            }

            if (i < expr.Length)
            {
                if (expr[i] == '.')
                {
                    i++;
                    continue;
                }

                diags?.Add(BindingDiagnostic.Error($"Nečekaný znak '{expr[i]}' ve výrazu '{expr}'.", jsonPath ?? ""));
                break;
            }
        }

        // The path keeps the steps that were collected before any error that stopped the loop.
        return new PathExpr(root, rootName, steps);
    }

    /// <summary>
    /// Detects the null-coalescing operator "??" at the <b>top level</b> of the expression (outside string
    /// literals, outside C# bodies - those return before this is called) and splits the text into operands
    /// as canonical shorthand for <see cref="CoalesceExpr"/>: {{ customer.email ?? customer.phone ?? "–" }}.
    /// Returns false if the text contains no top-level "??" (normal parsing of the original text continues).
    /// </summary>
    private static bool TryParseCoalesce(string expr, List<BindingDiagnostic>? diags, string? jsonPath, out BindingExpression? result)
    {
        // quote holds the open quote character, or '\0' when the scan is outside a string.
        result = null;
        var parts = new List<string>();
        var start = 0;
        var quote = '\0';
        for (var i = 0; i < expr.Length; i++)
        {
            var c = expr[i];
            if (quote != '\0')
            {
                // A backslash skips the next character, so \" does not close the string.
                if (c == Backslash)
                {
                    i++;
                }
                else if (c == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            if (c == '"' || c == Apostrophe)
            {
                quote = c;
                continue;
            }

            // Each "??" outside quotes ends an operand. a ?? "x??y" ?? 0 splits into a, "x??y" and
            // 0.
            if (c == '?' && i + 1 < expr.Length && expr[i + 1] == '?')
            {
                parts.Add(expr[start..i]);
                i++;
                start = i + 1;
            }
        }

        if (parts.Count == 0)
        {
            // Returning false lets Parse read the original text as a normal expression.
            return false;
        }

        parts.Add(expr[start..]);
        var path = jsonPath ?? "";
        if (quote != '\0')
        {
            // With an unclosed quote, no operand is parsed and an empty coalesce is returned.
            diags?.Add(BindingDiagnostic.Error($"Neukončený řetězec ve výrazu '{expr}'.", path));
            result = new CoalesceExpr(Array.Empty<BindingExpression>());
            return true;
        }

        var operands = new List<BindingExpression>();
        var failed = false;
        foreach (var part in parts)
        {
            var operand = ParseCoalesceOperand(part.Trim(), expr, diags, path, ref failed);
            if (operand != null)
            {
                operands.Add(operand);
            }
        }

        // One bad operand discards all the operands, but every operand's diagnostics stay
        // recorded.
        result = failed ? new CoalesceExpr(Array.Empty<BindingExpression>()) : new CoalesceExpr(operands);
        return true;
    }

    private static BindingExpression? ParseCoalesceOperand(string text, string fullExpr, List<BindingDiagnostic>? diags, string jsonPath, ref bool failed)
    {
        // This catches a trailing "a ??" or a doubled "a ?? ?? b".
        if (text.Length == 0)
        {
            diags?.Add(BindingDiagnostic.Error($"Prázdný operand operátoru '??' ve výrazu '{fullExpr}'.", jsonPath));
            failed = true;
            return null;
        }

        if (text.StartsWith('#'))
        {
            diags?.Add(BindingDiagnostic.Error($"Operand operátoru '??' nesmí být C# výraz ('{text}'); v C# použijte operátor ?? uvnitř jednoho výrazu s '#', např. {{{{# root.A ?? root.B }}}}.", jsonPath));
            failed = true;
            return null;
        }

        // The quoted literal must take up the whole operand. The text is kept as a string, not a
        // number.
        if (text[0] == '"' || text[0] == Apostrophe)
        {
            if (!TryParseStringLiteral(text, out var value))
            {
                diags?.Add(BindingDiagnostic.Error($"Neplatný řetězcový literál {text} ve výrazu '{fullExpr}'.", jsonPath));
                failed = true;
                return null;
            }

            return new LiteralExpr(value, IsNumber: false);
        }

        if (NumberLiteral.IsMatch(text))
        {
            // "+5" is stored as "5" and "-0.5" is kept as it is. "1." and ".5" do not match and
            // fall through to Parse as paths.
            return new LiteralExpr(text.TrimStart('+'), IsNumber: true);
        }

        // Parse has no success flag, so failure is found by the growth of the list. With diags
        // null the count stays 0 and path errors never set failed.
        var before = diags?.Count ?? 0;
        var parsed = Parse(text, diags, jsonPath);
        if ((diags?.Count ?? 0) > before)
        {
            failed = true;
        }

        return parsed;
    }

    private static bool TryParseStringLiteral(string text, out string value)
    {
        value = string.Empty;
        // Callers pass text whose first character is the quote. An escape appends the next
        // character literally, so \n gives "n".
        var quote = text[0];
        var sb = new StringBuilder();
        for (var i = 1; i < text.Length; i++)
        {
            var c = text[i];
            if (c == Backslash && i + 1 < text.Length)
            {
                sb.Append(text[++i]);
            }
            else if (c == quote)
            {
                // A closing quote before the end, as in "a" b, makes the literal invalid.
                if (i != text.Length - 1)
                {
                    return false;
                }

                value = sb.ToString();
                return true;
            }
            else
            {
                sb.Append(c);
            }
        }

        // This is reached when no unescaped closing quote is found.
        return false;
    }

    private static void SkipWs(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i]))
        {
            i++;
        }
    }

    private static string ReadIdentifier(string s, ref int i)
    {
        // Leading whitespace is always skipped, so i can move even when the method returns empty.
        SkipWs(s, ref i);
        var start = i;
        if (i >= s.Length)
        {
            return string.Empty;
        }

        var ch = s[i];
        // char.IsLetter accepts non-ASCII letters, so "čas" is a valid identifier.
        if (!char.IsLetter(ch) && ch != '_')
        {
            return string.Empty;
        }

        i++;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
        {
            i++;
        }

        return s[start..i];
    }
}

using System.Text;

namespace NetReporter.Bindings;

/// <summary>
/// Splits text into <see cref="TextLiteralSegment"/> and <see cref="BindingSegment"/> parts:
/// <c>"Total: {{$.total:N2}} Kč"</c>. A binding may end with <c>:format</c>; a C# body
/// <c>{{# … }}</c> is taken whole, so a ternary's <c>:</c> or a <c>}</c> inside its code does not
/// split it.
/// </summary>
public static class TextTemplateParser
{
    /// <summary>Parses <paramref name="text"/>; never returns null. Problems go to <see cref="TextTemplate.ParseDiagnostics"/> with an empty JsonPath.</summary>
    public static TextTemplate Parse(string text)
    {
        var segments = new List<TextTemplateSegment>();
        var diags = new List<BindingDiagnostic>();
        var literal = new StringBuilder();
        var i = 0;
        while (i < text.Length)
        {
            var open = text.IndexOf("{{", i, StringComparison.Ordinal);
            if (open < 0)
            {
                literal.Append(text, i, text.Length - i);
                break;
            }

            literal.Append(text, i, open - i);
            var csharp = text.AsSpan(open + 2).TrimStart().StartsWith("#");
            var close = FindEnd(text, open + 2, csharp);
            if (close < 0)
            {
                // An unclosed binding stays visible as text.
                diags.Add(BindingDiagnostic.Error($"Neukončený binding '{text[open..]}' (chybí '}}}}').", ""));
                literal.Append(text, open, text.Length - open);
                break;
            }

            if (literal.Length > 0)
            {
                segments.Add(new TextLiteralSegment(literal.ToString()));
                literal.Clear();
            }

            var body = text[(open + 2)..close];
            string? format = null;
            if (!csharp)
            {
                // The format follows the first colon outside quotes: {{now:HH:mm}} keeps "HH:mm".
                var colon = IndexOutsideQuotes(body, ':');
                if (colon >= 0)
                {
                    format = body[(colon + 1)..].Trim();
                    body = body[..colon];
                    if (format.Length == 0) format = null;
                }
            }

            segments.Add(new BindingSegment(BindingExpressionParser.Parse(body, diags, ""), text[open..(close + 2)], format));
            i = close + 2;
        }

        if (literal.Length > 0)
            segments.Add(new TextLiteralSegment(literal.ToString()));

        return new TextTemplate(segments) { ParseDiagnostics = diags };
    }

    /// <summary>
    /// Index of the closing "}}" outside string/char literals, or -1; in a C# body (<paramref name="csharp"/>)
    /// also outside unmatched braces.
    /// </summary>
    private static int FindEnd(string text, int start, bool csharp)
    {
        var depth = 0;
        var quote = '\0';
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'') quote = c;
            else if (csharp && c == '{') depth++;
            else if (c == '}' && depth > 0) depth--;
            else if (c == '}' && i + 1 < text.Length && text[i + 1] == '}') return i;
        }

        return -1;
    }

    private static int IndexOutsideQuotes(string body, char target)
    {
        var quote = '\0';
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (quote != '\0')
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'') quote = c;
            else if (c == target) return i;
        }

        return -1;
    }
}

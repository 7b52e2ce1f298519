namespace NetReporter.Bindings;

using System.Text;

/// <summary>Binding trace severity (mirrors log levels: Error > Warning > Debug).</summary>
public enum BindingDiagSeverity
{
    /// <summary>Chit — korektní, ale neplatný vstup (např. zapomenutý <c>$</c> v interpolaci).</summary>
    Debug,
    /// <summary>Varování — podezřelé, ale řešitelné (chybějící složka, klouzající alias, nezaručené pořadí).</summary>
    Warning,
    /// <summary>Chyba — nemusí to stačit k zastavení stránky, </summary>
    Error,
}

/// <summary>
/// Záznam o nejednoznačnosti, chybě nebo varování při <i>vázání</i> stránky na data —
/// závaznost, interpolacích, cyklických závislostech atp. Chyby samotných <i>datových zdrojů</i> jdou vždy jen výjimkou.
/// </summary>
public sealed partial record BindingDiagnostic;

internal static class BindingDiagnosticsFormat
{
    /// <summary>Readable multi-line dump, section prefix (e.g. "preprocess" / "out") sanitized for neovim/quickfix like SqlLogger query sections.</summary>
    public static string ToReadableLog(IReadOnlyList<BindingDiagnostic> diagnostics, string? prefix)
    {
        var sb = new StringBuilder();
        foreach (var d in diagnostics)
        {
            // A null or empty prefix leaves just the severity in the brackets.
            var head = string.IsNullOrEmpty(prefix)
                ? $"[{d.Severity}]" : $"[{prefix} {d.Severity}]";
            _ = sb.Append(head).Append(' ');
            if (d.Code is not null)
            {
                _ = sb.Append(d.Code).Append(' ');
            }
            _ = sb.Append(d.JsonPath)
                  .Append(": ").AppendLine(Sanitize(d.Message));
        }
        // AppendLine leaves a trailing line break after the last entry, which is trimmed here. An
        // empty list yields "".
        return sb.ToString().AsSpan().TrimEnd(['\r', '\n']).ToString();
    }

    public static string? NewEntries(IReadOnlyList<BindingDiagnostic>? diagnostics, int startIndex, string? prefix)
    {
        // Returns null when nothing lies past startIndex. A negative startIndex skips nothing, so
        // the whole list is dumped.
        if (diagnostics is null || startIndex >= diagnostics.Count)
        {
            return null;
        }
        return ToReadableLog(diagnostics.Skip(startIndex).ToArray(), prefix);
    }

    /// <summary>
    /// Only the message is flattened, so each diagnostic stays on one line. The prefix, code and
    /// JsonPath are written as given.
    /// </summary>
    private static string Sanitize(string value)
        => value.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
}

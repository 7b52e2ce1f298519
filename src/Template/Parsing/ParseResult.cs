using NetReporter.Common;

namespace NetReporter.Template.Parsing;

/// <summary>
/// <para>Výsledek parseru: AST (null, pokud nelze postavit nic ani částečně) plus diagnostika.</para>
/// </summary>
public sealed record ParseResult<T>(T? Value, IReadOnlyList<Diagnostic> Diagnostics)
{
    /// <summary>Úspěch, pokud existuje AST a žádná diagnostika nemá závažnost <see cref="DiagnosticSeverity.Error"/>.</summary>
    public bool Success => Value is not null && Diagnostics.All(d => d.Severity != DiagnosticSeverity.Error);
}

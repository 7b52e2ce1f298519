namespace NetReporter.Bindings;

/// <summary>
/// Zástupce pro operátor coalesce <c>??</c>
/// (BindingLanguageSpec §5.2, §7). První neprázdný operand (po resoluci systémových
/// proměnných — ty jsou vždy neprázdné), nebo prázdný řetězec, pokud všechny
/// operandy jsou prázdné.
/// </summary>
/// <param name="Operands">Operandy v pořadí.</param>
public sealed record CoalesceExpr(IReadOnlyList<BindingExpression> Operands) : BindingExpression;

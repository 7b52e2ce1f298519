namespace NetReporter.Bindings;

/// <summary>
/// Zástupce pro literál jako operand coalesce
/// (BindingLanguageSpec §5.2).
/// <see cref="IsNumber"/> odliší číselný literál od textového.
/// </summary>
/// <param name="Text">Text literálu bez apostrofů.</param>
/// <param name="IsNumber">true pro číselné literály, false pro textové.</param>
public sealed record LiteralExpr(string Text, bool IsNumber) : BindingExpression;

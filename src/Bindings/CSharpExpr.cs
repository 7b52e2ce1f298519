namespace NetReporter.Bindings;

/// <summary>
/// Zástupce pro C# binding výrazy v textových boxech (BindingLanguageSpec §5).
/// <see cref="Code"/> je C# výraz uvnitř <c>{{# … }}</c>
/// v textu boxu. Formát je uložen u <see cref="BindingSegment"/>.
/// Vyhodnocení provádí <see cref="BindingEvaluator"/>.
/// </summary>
public sealed record CSharpExpr(string Code) : BindingExpression;

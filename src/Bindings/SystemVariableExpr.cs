namespace NetReporter.Bindings
{
	/// <summary>
	/// A system-variable expression: <c>${Page.Number}</c> or <c>${Page.Total}</c>.
	/// </summary>
	/// <param name="Kind">Which system variable to reference.</param>
	public sealed record SystemVariableExpr(SystemVariableKind Kind) : BindingExpression;
}

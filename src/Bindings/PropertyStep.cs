namespace NetReporter.Bindings
{
	/// <summary>
	/// A named object property: <c>Invoice</c> in <c>Current.Invoice</c>.
	/// </summary>
	public sealed record PropertyStep(string Name) : PathStep;
}

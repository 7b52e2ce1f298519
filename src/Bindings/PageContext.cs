namespace NetReporter.Bindings
{
	/// <summary>
	/// Page number information emitted at render time.
	/// </summary>
	public sealed record PageContext(int Number, int Total)
	{
	}
}

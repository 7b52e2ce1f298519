namespace NetReporter.Bindings
{
	/// <summary>
	/// A plain-text literal segment between two binding expressions.
	/// </summary>
	/// <param name="Text">The literal characters with escape sequences already resolved.</param>
	public sealed record TextLiteralSegment(string Text) : TextTemplateSegment;
}

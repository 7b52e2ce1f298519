using System.Collections.Generic;

namespace NetReporter.Bindings
{
	/// <summary>
	/// Root-level path expression: <c>Root.Step1.Step2[0].Step3</c>.
	/// </summary>
	/// <param name="Root">Scope anchor.</param>
	/// <param name="RootName">The identifier name when <paramref name="Root"/> is <see cref="PathRoot.Named"/>; otherwise <c>null</c>.</param>
	/// <param name="Steps">Property/index accessors applied after the root.</param>
	public sealed record PathExpr(
		PathRoot Root,
		string? RootName,
		IReadOnlyList<PathStep> Steps) : BindingExpression;
}

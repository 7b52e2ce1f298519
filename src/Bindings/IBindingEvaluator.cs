using System.Collections.Generic;

namespace NetReporter.Bindings
{
	/// <summary>
	/// Contract for rendering parsed bindings and templates against a DataContext. The default
	/// diagnostics-aware Render ignores diagnostics and jsonPath and calls the plain overload, so
	/// an implementation must override it to report anything.
	/// </summary>
	public interface IBindingEvaluator
	{
		/// <summary>
		/// Evaluates a binding expression to its textual representation.
		/// </summary>
		/// <param name="expr">The parsed expression AST.</param>
		/// <param name="ctx">Runtime data context.</param>
		/// <param name="format">
		/// Optional .NET format string (e.g. "yyyy-MM-dd", "F2", "C"). Pass <c>null</c> to use
		/// the culture-invariant default formatting.
		/// </param>
		/// <returns>
		/// The rendered string value, or <c>null</c> when the referenced path does not exist.
		/// </returns>
		string? EvaluateToString(BindingExpression expr, DataContext ctx, string? format = null);

		/// <summary>
		/// Renders a parsed text template to a string, resolving all bindings against <paramref name="ctx"/>.
		/// </summary>
		/// <param name="template">The pre-parsed template produced by the template parser.</param>
		/// <param name="ctx">Runtime data context.</param>
		string Render(TextTemplate template, DataContext ctx);

		/// <summary>
		/// Renders a parsed text template, populating <paramref name="diagnostics"/> with any
		/// errors encountered during evaluation.
		/// </summary>
		/// <param name="diagnostics">
		/// When non-null, each evaluation error is appended here with <paramref name="jsonPath"/> set.
		/// </param>
		/// <param name="jsonPath">
		/// Human-readable location in the source (e.g. "Rows[0].Content[1]") used as
		/// <see cref="BindingDiagnostic.JsonPath"/> on the produced diagnostics.
		/// </param>
		string Render(TextTemplate template, DataContext ctx,
			List<BindingDiagnostic>? diagnostics, string? jsonPath)
			=> Render(template, ctx);
	}
}

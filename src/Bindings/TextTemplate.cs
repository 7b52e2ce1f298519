using System.Collections.Generic;
using System.Linq;

namespace NetReporter.Bindings
{
	/// <summary>
	/// A fully-parsed text template: an ordered sequence of
	/// <see cref="TextLiteralSegment"/> and <see cref="BindingSegment"/> parts.
	/// </summary>
	/// <param name="Segments">Ordered segments; the concatenation of all evaluated segment
	/// values (in order) produces the final string.</param>
	/// <remarks>
	/// A template is immutable and cheap to keep alive forever in a
	/// <see cref="TextTemplateCache"/>. It carries no reference to the data context or to the
	/// evaluator — evaluation is the evaluator's concern.
	/// </remarks>
	public sealed record TextTemplate(IReadOnlyList<TextTemplateSegment> Segments)
	{
		/// <summary>
		/// <c>true</c> when the template contains no <see cref="BindingSegment"/> parts —
		/// rendering is a pure string concatenation and there is nothing to evaluate.
		/// Consumers can skip evaluation entirely in this case.
		/// </summary>
		public bool IsPureLiteral => Segments.All(s => s is TextLiteralSegment);

		/// <summary>
		/// Non-fatal parse issues observed while compiling this template, such as
		/// <c>{name with space}</c> recovered as <c>{name}</c>. Empty for well-formed input.
		/// </summary>
		public IReadOnlyList<BindingDiagnostic> ParseDiagnostics { get; init; } = System.Array.Empty<BindingDiagnostic>();

		/// <summary>
		/// <para>Returns the template with <paramref name="format"/> applied to every
		/// <see cref="BindingSegment"/> whose own <see cref="BindingSegment.Format"/> is
		/// <see langword="null"/> — an existing per‑binding format always wins.</para>
		/// <para>Used to bake a field's default format into the
		/// parse so the per‑call format argument can stay <see langword="null"/> on the hot path.</para>
		/// <para>Returns <c>this</c> unchanged for blank <paramref name="format"/> or when no
		/// segment needs overriding.</para>
		/// </summary>
		public TextTemplate WithDefaultFormat(string? format)
		{
			// A blank format means no default, and the same instance is returned so callers keep
			// sharing the cached template.
			if (string.IsNullOrWhiteSpace(format)) return this;
			// Checking first avoids allocating a copy when every binding already carries its own
			// format.
			if (!Segments.Any(static s => s is BindingSegment { Format: null })) return this;
			// Trimmed so that " F2 " and "F2" bake the same format.
			var trimmed = format!.Trim();
			// Literal segments and bindings with their own format are reused as they are. Only
			// null-format bindings get the default.
			return new TextTemplate(Segments.Select(s =>
				s is BindingSegment { Format: null } b ? b with { Format = trimmed } : s).ToList());
		}
	}
}

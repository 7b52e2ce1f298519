using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NetReporter.Bindings
{
	/// <summary>
	/// Process-wide cache of <see cref="TextTemplate"/> ASTs keyed by their original source
	/// string. Parsing is done at most once per unique template; every subsequent render
	/// reuses the same immutable AST.
	/// </summary>
	/// <remarks>
	/// <para>Duplicate templates are deliberately shared across the report — the same
	/// <c>"Invoice #{Current.Number}"</c> used 500 times resolves to one parse.</para>
	/// <para>Thread-safe via <see cref="ConcurrentDictionary{TKey,TValue}"/>. Entries are never
	/// evicted; the set of unique expressions in a template is bounded by the template source
	/// itself, so memory is proportional to the number of unique binding expressions in use.</para>
	/// </remarks>
	public sealed class TextTemplateCache
	{
		/// <summary>
		/// Ordinal keys: sources differing only in case are parsed and cached separately.
		/// </summary>
		private readonly ConcurrentDictionary<string, TextTemplate> _cache =
			new(System.StringComparer.Ordinal);

		/// <summary>
		/// Tracks which diagnostic batches from cached templates have already been delivered,
		/// keyed by (source, jsonPath) so each unique occurrence is reported exactly once across
		/// multiple layouts calling the same pipeline.
		/// </summary>
		private readonly ConcurrentDictionary<(string Source, string JsonPath), byte> _reported = new();

		/// <summary>
		/// Stores rebuilt templates that have a user‑specified default format baked into every
		/// binding that needed one, keyed by <c>(source, format)</c>. The source template itself
		/// stays untouched on the main <see cref="_cache"/>.
		/// </summary>
		private readonly ConcurrentDictionary<(string Source, string Format), TextTemplate> _withFormat = new();

		public TextTemplate GetOrParse(string input, List<BindingDiagnostic>? diags = null, string? jsonPath = null)
		{
			var source = input ?? "";
			// Under concurrent first use the parser may run more than once for one source; a
			// single result is kept.
			var t = _cache.GetOrAdd(source, static s => TextTemplateParser.Parse(s));
			// Parse diagnostics live on the shared template, so without _reported every reuse
			// would append them again. Calls without a list do not use up the one report.
			if (diags is not null && t.ParseDiagnostics.Count > 0)
			{
				// A null jsonPath is tracked as "", so all path-less callers share one report per
				// source.
				var path = jsonPath ?? "";
				if (_reported.TryAdd((source, path), 0))
				{
					foreach (var d in t.ParseDiagnostics)
						diags.Add(d with { JsonPath = path });
				}
			}
			return t;
		}

		/// <summary>
		/// <para>Parses (or retrieves) the template for <paramref name="input"/> and bakes in
		/// <paramref name="defaultFormat"/> ‑‑ unless the template is pure literal (no bindings
		/// to format), in which case the cached literal is returned unchanged without growing
		/// <see cref="_withFormat"/>.</para>
		/// <para>Memoises the format‑baked template per (<paramref name="input"/>, format) so
		/// repeated calls with the same pair return the same <see cref="TextTemplate"/> instance.</para>
		/// </summary>
		public TextTemplate GetOrParseWithFormat(string input, string? defaultFormat, List<BindingDiagnostic>? diags = null, string? jsonPath = null)
		{
			var source = input ?? "";
			var t = GetOrParse(input, diags, jsonPath);
			// The format is trimmed before keying, so " F2" and "F2" share one entry and one
			// instance.
			if (string.IsNullOrWhiteSpace(defaultFormat) || t.IsPureLiteral) return t;
			var normalised = defaultFormat!.Trim();
			// Passing t as state keeps the factory static, with no closure allocated per call.
			return _withFormat.GetOrAdd((source, normalised), static (k, src) => src.WithDefaultFormat(k.Format), t);
		}
	}
}

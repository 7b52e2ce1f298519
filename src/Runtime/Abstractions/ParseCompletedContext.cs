using System;
using System.Collections.Generic;

namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// Context passed when template parsing and semantic binding completes.
/// </summary>
public sealed record ParseCompletedContext( TimeSpan Duration, int DiagnosticCount )
{
	/// <summary>
	/// Diagnostics produced by parse and semantic binding, when the implementation makes it available.
	/// </summary>
	public IReadOnlyList<NetReporter.Common.Diagnostic> Diagnostics { get; init; } = Array.Empty<NetReporter.Common.Diagnostic>();
}

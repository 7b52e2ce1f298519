using System;
using System.Collections.Generic;
using NetReporter.Bindings;

namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// Error passed to pipeline-end notifications.
/// </summary>
public sealed record PipelineError( string Stage, Exception Exception, TimeSpan? Duration = null, PipelineErrorCategory Category = PipelineErrorCategory.Unknown, string Code = "NRP-PIPE-UNKNOWN" )
{
    /// <summary>
    /// Diagnostics returned by the rendering operation, when the renderer provides it.
    /// </summary>
    public IReadOnlyList<BindingDiagnostic> BindingDiagnostics { get; init; } = Array.Empty<BindingDiagnostic>();

    /// <summary>
    /// Gets the number of diagnostics that were omitted from the BindingDiagnostics collection, if any.
    /// </summary>
    public int OmittedBindingDiagnostics { get; init; }
}

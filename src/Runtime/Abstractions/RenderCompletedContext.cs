using System;
using System.Collections.Generic;
using NetReporter.Bindings;

namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// Context passed when document rendering completes.
/// </summary>
public sealed record RenderCompletedContext( TimeSpan Duration, long OutputLength )
{
    /// <summary>
    /// Gets diagnostics returned by the rendering operation, when the renderer provides it.
    /// </summary>
    public IReadOnlyList<BindingDiagnostic> BindingDiagnostics { get; init; } = Array.Empty<BindingDiagnostic>();
    /// <summary>
    /// Gets the number of diagnostics that were omitted from the BindingDiagnostics collection, if any.
    /// </summary>
    public int OmittedBindingDiagnostics { get; init; }
    /// <summary>
    /// Number of C# template expressions compiled in the process after this render.
    /// </summary>
    public int CompiledCSharpExpressions { get; init; }
    /// <summary>
    /// Number of C# template expressions this render compiled anew.
    /// </summary>
    public int NewCSharpExpressions { get; init; }
}

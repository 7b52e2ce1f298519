namespace NetReporter.Bindings;

/// <summary>
/// Describes why a binding expression could not be evaluated.
/// </summary>
internal readonly record struct EvaluationProblem(bool IsCompilationError, string Message, string? Code = null);

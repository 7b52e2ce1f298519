using System;

namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// Identifies the job and template being used for the report generation.
/// </summary>
public sealed record ReportPipelineContext(
    string JobId,
    string? TemplateName,
    string? TemplateVersion,
    string? TemplateCulture,
    DateTimeOffset TimestampUtc)
{
}

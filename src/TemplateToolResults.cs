using NetReporter.Bindings;
using NetReporter.Common;

namespace NetReporter;

/// <summary>Result of <see cref="ITemplateTools.ValidateTemplateAsync"/>.</summary>
/// <param name="IsValid">True when the template parsed.</param>
/// <param name="ErrorCount">Number of error diagnostics.</param>
/// <param name="WarningCount">Number of warning diagnostics.</param>
/// <param name="Diagnostics">Parser diagnostics, then the C# expressions note if any.</param>
public sealed record TemplateValidationResult(
    bool IsValid,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<Diagnostic> Diagnostics);

/// <summary>Result of <see cref="ITemplateTools.ValidateDataAsync"/>.</summary>
/// <param name="IsValid">True when the test render finished without binding errors.</param>
/// <param name="BytesProduced">Size of the test PDF; null when the render failed.</param>
/// <param name="Error">Why the data is not valid; null when it is.</param>
/// <param name="BindingDiagnostics">Binding diagnostics of the render, with the JSON paths of the values.</param>
public sealed record TemplateDataValidationResult(
    bool IsValid,
    long? BytesProduced,
    string? Error,
    IReadOnlyList<BindingDiagnostic> BindingDiagnostics)
{
    /// <summary>Number of binding diagnostics left out of <see cref="BindingDiagnostics"/>.</summary>
    public int OmittedBindingDiagnostics { get; init; }
}

/// <summary>Result of <see cref="ITemplateTools.GenerateSampleDataAsync"/>.</summary>
/// <param name="IsComplete">True when the template produced no error diagnostics.</param>
/// <param name="JsonData">The generated sample data as JSON.</param>
/// <param name="Issues">Issues found while reading the template's data usage.</param>
/// <param name="TemplateDiagnostics">Diagnostics of the template parse.</param>
public sealed record TemplateSampleDataResult(
    bool IsComplete,
    string JsonData,
    IReadOnlyList<Diagnostic> Issues,
    IReadOnlyList<Diagnostic> TemplateDiagnostics);

/// <summary>Result of <see cref="ITemplateTools.ComposeIsdocAsync"/>.</summary>
/// <param name="IsValid">True when the ISDOC was composed.</param>
/// <param name="FileName">File name of the ISDOC attachment; null on failure.</param>
/// <param name="Content">The ISDOC XML bytes; null on failure.</param>
/// <param name="Error">Why composition failed; null on success.</param>
/// <param name="TemplateDiagnostics">Diagnostics of the template parse.</param>
/// <param name="BindingDiagnostics">Binding diagnostics of the invoice values, with their JSON paths.</param>
public sealed record TemplateIsdocResult(
    bool IsValid,
    string? FileName,
    byte[]? Content,
    string? Error,
    IReadOnlyList<Diagnostic> TemplateDiagnostics,
    IReadOnlyList<BindingDiagnostic> BindingDiagnostics)
{
    /// <summary>Number of binding diagnostics left out of <see cref="BindingDiagnostics"/>.</summary>
    public int OmittedBindingDiagnostics { get; init; }
}

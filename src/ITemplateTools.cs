using NetReporter.Template.DataContract;
using NetReporter.Template.Parsing;

namespace NetReporter;

/// <summary>
/// Tools for template authors: template and data validation, the data contract, sample data and
/// the ISDOC invoice composed from a template.
/// </summary>
public interface ITemplateTools
{
    /// <summary>Parses the template and reports its diagnostics, with a note when it holds C# expressions.</summary>
    Task<TemplateValidationResult> ValidateTemplateAsync(Stream templateStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default);

    /// <summary>Renders the template with the data as a test PDF and reports the binding diagnostics.</summary>
    Task<TemplateDataValidationResult> ValidateDataAsync(Stream templateStream, Stream dataStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the tree of data fields the template reads.</summary>
    Task<TemplateDataContract> GetDataContractAsync(Stream templateStream,
        CancellationToken cancellationToken = default);

    /// <summary>Generates sample JSON data that fills the template's data contract.</summary>
    Task<TemplateSampleDataResult> GenerateSampleDataAsync(Stream templateStream,
        SampleDataOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Composes the ISDOC invoice described by the template's <c>meta.document.isdoc</c> from the data.</summary>
    Task<TemplateIsdocResult> ComposeIsdocAsync(Stream templateStream, Stream dataStream,
        ParserValidationMode validationMode = ParserValidationMode.Auto,
        CancellationToken cancellationToken = default);
}

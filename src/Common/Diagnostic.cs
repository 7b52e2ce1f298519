/*
 * Defines the general diagnostic record, its three severity levels and the catalogue of string
 * codes a diagnostic can carry in Code. NodeId and Code default to null, so a diagnostic can be
 * built from severity, message and JSON path alone.
 */
namespace NetReporter.Common;

public sealed record Diagnostic(
    DiagnosticSeverity Severity,
    string Message,
    string JsonPath,
    string? NodeId = null,
    string? Code = null);

/// <summary>
/// Levels are declared in ascending order, so their underlying values are Info 0, Warning 1 and
/// Error 2. A check such as severity &gt;= Warning therefore holds for both warnings and errors.
/// </summary>
public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Each code is the NRP prefix followed by a zero-padded three-digit number, running from 001 to
/// 038 without gaps. Diagnostic.Code stores the string value, not the constant name.
/// </summary>
public static class DiagnosticCodes
{
    public const string InvalidJson = "NRP001";
    public const string RootMustBeObject = "NRP002";
    public const string MissingVersion = "NRP003";
    public const string MissingPage = "NRP004";
    public const string MissingContentSection = "NRP005";
    public const string SectionMustBeObject = "NRP006";
    public const string SectionMissingRoot = "NRP007";
    public const string NodeMustBeObject = "NRP008";
    public const string NodeMissingType = "NRP009";
    public const string UnknownNodeType = "NRP010";
    public const string MissingRequiredProperty = "NRP011";
    public const string UnsupportedNodeProperty = "NRP012";
    public const string UnsupportedObjectProperty = "NRP013";
    public const string TypeMismatch = "NRP014";
    public const string InvalidEnumValue = "NRP015";
    public const string InvalidStringArrayItems = "NRP016";
    public const string InvalidNumberArrayItems = "NRP017";
    public const string ParagraphMissingSpans = "NRP018";
    public const string ParagraphEmptySpans = "NRP019";
    public const string MarginStyleConflict = "NRP020";
    public const string PaddingStyleConflict = "NRP021";
    public const string MissingTableCellForColumn = "NRP022";
    public const string InvalidPageDimensions = "NRP023";
    public const string InvalidDocumentMeta = "NRP024";
    public const string ChartSeriesOptionIgnored = "NRP025";
    public const string UnknownStyleRef = "NRP026";
    public const string MissingBaseStyle = "NRP027";
    public const string DuplicateTableColumnKey = "NRP028";
    public const string InvalidColor = "NRP029";
    public const string SpanLayoutStyleIgnored = "NRP030";
    public const string ConditionWithoutBinding = "NRP031";
    public const string InvalidSortBy = "NRP032";
    public const string InvalidPaymentData = "NRP033";
    public const string InvalidWatermark = "NRP034";
    public const string PdfOnlyFeatureIgnored = "NRP035";
    public const string PdfResourceUnavailable = "NRP036";
    public const string PdfAttachmentNotAllowed = "NRP037";
    public const string PdfAConformanceAtRisk = "NRP038";
}

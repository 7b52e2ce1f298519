namespace NetReporter.Template.Parsing;

/// <summary>
/// Strict is the default value of this enum, so an uninitialized mode validates strictly.
/// </summary>
public enum ParserValidationMode
{
    Strict,
    Compat,
}

namespace NetReporter.Template.Parsing;

/// <summary>
/// Strict is the default value of this enum, so an uninitialized mode validates strictly.
/// </summary>
public enum ParserValidationMode
{
    /// <summary>Unknown properties (of nodes, sub-objects, styles and table cells) and bad style or color values are errors.</summary>
    Strict,
    /// <summary>
    /// Those diagnostics become warnings and the template still parses. Type, required and enum errors of node
    /// properties and structural errors stay errors.
    /// </summary>
    Compat,
    /// <summary>
    /// The template tools' default. A strict parse that fails only on what Compat lowers would succeed in
    /// Compat with the same diagnostics as warnings, so Auto is Compat.
    /// </summary>
    Auto = Compat,
}

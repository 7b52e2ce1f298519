/*
 * Factory helpers that build binding diagnostics with a fixed severity, so callers pass only the
 * message and JSON path.
 */
namespace NetReporter.Bindings;

/// <summary>
/// バインディング処理中に発行する診断（Binding パイプライン内部型）。
/// </summary>
/// <param name="Severity">診断の重大度。</param>
/// <param name="Message">診断メッセージ。</param>
/// <param name="JsonPath">診断対象の JSON パス。</param>
public sealed partial record BindingDiagnostic(BindingDiagSeverity Severity, string Message, string JsonPath)
{
    /// <summary>
    /// Optional diagnostic code; only the three-argument Warning factory sets it, and the other
    /// factories leave it null.
    /// </summary>
    public string? Code { get; init; }

    public static BindingDiagnostic Error(string message, string jsonPath)
        => new(BindingDiagSeverity.Error, message, jsonPath);

    public static BindingDiagnostic Warning(string message, string jsonPath)
        => new(BindingDiagSeverity.Warning, message, jsonPath);

    public static BindingDiagnostic Warning(string message, string jsonPath, string code)
        => new(BindingDiagSeverity.Warning, message, jsonPath) { Code = code };
}

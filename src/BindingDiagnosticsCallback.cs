using NetReporter.Bindings;

namespace NetReporter;

/// <summary>
/// バインディング診断の受信コールバック。
/// <paramref name="diagnostics"/> は最大 100 件で切り捨てられる可能性がある。
/// <paramref name="omittedCount"/> は切り捨てられた件数（0 の場合は全件を含む）。
/// </summary>
public delegate void BindingDiagnosticsCallback(
    IReadOnlyList<BindingDiagnostic> diagnostics,
    int omittedCount);

/*
 * Pairs a diagnostic with descriptive metadata and a repair delegate that edits a mutable JSON
 * root in place. Apply rejects a null root and then runs the delegate, returning its result.
 * QuickFixReport gathers the fixes that were applied and the diagnostics skipped, each with its
 * reason.
 */
using System.Text.Json.Nodes;
using NetReporter.Common;

namespace NetReporter.Template.Fixes;

/// <summary>An exact, explainable repair for a diagnostic.</summary>
public sealed class QuickFix
{
    /// <summary>
    /// Receives the document root; Apply passes its bool result back unchanged.
    /// </summary>
    private readonly Func<JsonNode, bool> _apply;

    internal QuickFix(Diagnostic diagnostic, string kind, string title, string description,
                      bool isSafe, Func<JsonNode, bool> apply)
    {
        Diagnostic = diagnostic;
        Kind = kind;
        Title = title;
        Description = description;
        IsSafe = isSafe;
        _apply = apply;
    }

    public Diagnostic Diagnostic { get; }
    /// <summary>
    /// Falls back to an empty string, so Code is non-null even when the diagnostic carries no code.
    /// </summary>
    public string Code => Diagnostic.Code ?? string.Empty;
    public string JsonPath => Diagnostic.JsonPath;
    public string Kind { get; }
    public string Title { get; }
    public string Description { get; }
    public bool IsSafe { get; }

    /// <summary>Applies the repair to the supplied mutable root node.</summary>
    public bool Apply(JsonNode root)
    {
        ArgumentNullException.ThrowIfNull(root);
        return _apply(root);
    }

    public override string ToString() => $"{Code} {JsonPath}: {Title}";
}

public sealed record SkippedDiagnostic(Diagnostic Diagnostic, QuickFixSkipReason Reason);

public sealed record QuickFixReport(IReadOnlyList<QuickFix> Applied, IReadOnlyList<SkippedDiagnostic> Skipped)
{
    /// <summary>
    /// Only applied fixes count; a report holding nothing but skipped diagnostics is unchanged.
    /// </summary>
    public bool Changed => Applied.Count > 0;
}

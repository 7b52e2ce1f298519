using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Diagnostic carrier for a malformed region of the template.
/// </summary>
public sealed record ErrorNode : Node
{
    /// <summary>Human-readable message.</summary>
    public string Message { get; init; }

    /// <summary>Optional source location hint.</summary>
    public string? JsonPath { get; init; }
}

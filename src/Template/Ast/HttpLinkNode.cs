using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Hyperlinked text run.
/// </summary>
public sealed record HttpLinkNode : Node
{
    /// <summary>Visible text of the link.</summary>
    public string Text { get; init; }

    /// <summary>Click-through URL.</summary>
    public string Url { get; init; }

    /// <summary>Style names applied to the link; null when none.</summary>
    public IReadOnlyList<string>? Styles { get; init; }
}

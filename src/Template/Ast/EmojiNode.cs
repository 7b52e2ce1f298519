using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Inline run carrier for an emoji.
/// </summary>
public sealed record EmojiNode : Node
{
    /// <summary>Unicode emoji codepoint(s).</summary>
    public string Emoji { get; init; }

    /// <summary>Glyph size in mm; null when not set.</summary>
    public decimal? SizeMm { get; init; }
}

/*
 * Holds optional document-level metadata for a template as an immutable record with init-only,
 * nullable properties; IsEmpty reports whether none of them was set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Template.Ast;

/// <summary>
/// Document-level metadata. All fields are nullable.
/// </summary>
public sealed record DocumentMetaNode
{
    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Subject { get; init; }
    /// <summary>
    /// An empty list is not null, so assigning an empty Keywords or Append list makes IsEmpty
    /// false.
    /// </summary>
    public IReadOnlyList<string>? Keywords { get; init; }
    public string? Creator { get; init; }
    public string? Producer { get; init; }
    public string? Language { get; init; }
    public IReadOnlyList<string>? Append { get; init; }
    /// <summary>
    /// An explicit false still counts as set, so IsEmpty is then false.
    /// </summary>
    public bool? EmbedData { get; init; }
    public IsdocMetaNode? Isdoc { get; init; }

    /// <summary>
    /// True when every field is null.
    /// </summary>
    public bool IsEmpty =>
        Title is null &&
        Author is null &&
        Subject is null &&
        Keywords is null &&
        Creator is null &&
        Producer is null &&
        Language is null &&
        Append is null &&
        EmbedData is null &&
        Isdoc is null;
}

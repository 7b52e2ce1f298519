using System.Collections.Generic;

namespace NetReporter.Template.Ast;

/// <summary>
/// Page margins in millimetres.
/// </summary>
public sealed record MarginsMmNode
{
    /// <summary>
    /// A side that is not set defaults to 0 mm.
    /// </summary>
    public decimal Top { get; init; }
    public decimal Right { get; init; }
    public decimal Bottom { get; init; }
    public decimal Left { get; init; }
}
/// <summary>
/// Carries the top-level <c>&lt;Meta&gt;</c> element.
/// Contains palette colours, asset mappings, fonts, and
/// document metadata.
/// </summary>
public sealed record MetaNode
{
    public string? Name { get; init; }
    public string? Culture { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Record equality compares these dictionaries by reference, so two metas with equal contents
    /// in separate dictionaries are unequal.
    /// </summary>
    public IReadOnlyDictionary<string, string> Palette { get; init; }
    public IReadOnlyDictionary<string, string> Assets { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Fonts { get; init; }
    public DocumentMetaNode? Document { get; init; }
}

using NetReporter.Bindings;

namespace NetReporter.Template.DataContract;

/// <summary>
/// One lexical local visible at a given point in the template tree. Names compare
/// case-insensitively for lookup; the original exact spelling is retained here so a reference
/// that differs only by case is distinguishable from a valid one.
/// </summary>
internal sealed record LocalEntry(string Name, ShapeNode Node);

/// <summary>
/// Lexical scope for nested iteration contexts. Scopes are immutable snapshots: each
/// <see cref="With"/> call returns a new scope layered over the parent rather than mutating it.
/// If the same name is introduced again deeper in the tree, the innermost declaration wins.
/// </summary>
internal sealed class Scope
{
    /// <summary>
    /// Keys compare ignoring case; the exact spelling lives in each LocalEntry for TryGetExact.
    /// </summary>
    private readonly Dictionary<string, LocalEntry> _locals;

    /// <summary>A fresh document-level scope: no locals, bare member names relative to the root.</summary>
    public Scope(ShapeNode root)
    {
        Root = root;
        _locals = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the dictionary as is; With always passes a fresh copy, so no two scopes share one.
    /// </summary>
    private Scope(ShapeNode root, Dictionary<string, LocalEntry> locals)
    {
        Root = root;
        _locals = locals;
    }

    public ShapeNode Root { get; }

    /// <summary>A new scope with <paramref name="node"/> introduced under <paramref name="name"/>;
    /// the receiver is unchanged.</summary>
    public Scope With(string name, ShapeNode node)
    {
        // The copy keeps the case-insensitive comparer, and the indexer overwrites any entry
        // differing only by case, so the inner declaration and its spelling win while the parent
        // stays unchanged.
        var copy = new Dictionary<string, LocalEntry>(_locals, StringComparer.OrdinalIgnoreCase)
        {
            [name] = new LocalEntry(name, node),
        };
        // The root shape is shared by every nested scope.
        return new Scope(Root, copy);
    }

    /// <summary>Case-insensitive lookup.</summary>
    public bool TryGetIgnoreCase(string name, out LocalEntry entry) => _locals.TryGetValue(name, out entry!);

    /// <summary>
    /// Whether <paramref name="name"/> is already visible <em>and</em> spelled identically.
    /// </summary>
    public bool TryGetExact(string name, out LocalEntry entry) =>
        _locals.TryGetValue(name, out entry!) && string.Equals(entry!.Name, name, StringComparison.Ordinal);
}

/// <summary>
/// A single expression-valued attribute in the template tree: where the diagnostic anchors,
/// the parsed expression, the shape the expression is evaluated against, and an optional
/// alias shape.
/// </summary>
internal sealed record BindingSite(
    string JsonPath,
    PathExpr Expression,
    ShapeNode Node,
    ShapeNode? Alias);

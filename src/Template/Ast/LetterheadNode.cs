namespace NetReporter.Template.Ast;

/// <summary>
/// Element <c>&lt;Letterhead src="..."&gt;</c> with child <c>&lt;Pages&gt;</c>.
/// </summary>
public sealed record LetterheadNode
{
    /// <summary>
    /// Equality between two letterheads depends on how LetterheadPages compares.
    /// </summary>
    public string Src { get; init; }
    public LetterheadPages Pages { get; init; }
}

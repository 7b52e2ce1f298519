namespace NetReporter.Template.Ast;

/// <summary>The closed value set for <c>page.letterhead.pages</c>: which page frames carry the page-scope letterhead.</summary>
public enum LetterheadPages
{
    /// <summary>
    /// All is zero, so an unset value means every page frame.
    /// </summary>
    All,
    First,
    FirstAndRest,
}

namespace NetReporter.Template.Ast;

public sealed record ParagraphSpanNode
{
    /// <summary>
    /// Has no default, so a span created without setting it holds null despite its type.
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// Name of a [Style] node in the current scope.
    /// </summary>
    public string? StyleRef { get; init; }

    public StyleNode? Style { get; init; }

    /// <summary>
    /// Optional format suffix, e.g. "d.M.yyyy" for DateTime, "0.00" for numbers.
    /// </summary>
    public string? Format { get; init; }
}

namespace NetReporter.Bindings;

/// <summary>
/// Binding fragment inside text in the mustache style "Text {{expression}} text". String/binding primitive only
/// (Iron Rule 4 - no new element).
/// </summary>
public sealed record BindingSegment(BindingExpression Expression, string Raw, string? Format = null) : TextTemplateSegment;

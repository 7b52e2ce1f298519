namespace NetReporter.Bindings;

/// <summary>
/// Binding fragment inside text in the mustache style "Text {{expression}} text".
/// </summary>
public sealed record BindingSegment(BindingExpression Expression, string Raw, string? Format = null) : TextTemplateSegment;

namespace NetReporter.Bindings;

/// <summary>One part of a parsed <see cref="TextTemplate"/>: a <see cref="TextLiteralSegment"/> or a <see cref="BindingSegment"/>.</summary>
public abstract record TextTemplateSegment;

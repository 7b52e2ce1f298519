/*
 * Empty abstract record that path step types can derive from.
 */
namespace NetReporter.Bindings;

public abstract record PathStep;

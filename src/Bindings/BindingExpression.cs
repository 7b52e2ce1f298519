/*
 * Defines an empty abstract record base; only derived records can be instantiated.
 */
namespace NetReporter.Bindings;

/// <summary>
/// Record equality also compares runtime type, so instances of different derived records never
/// compare equal.
/// </summary>
public abstract record BindingExpression;

/*
 * Immutable record holding Source, As, Rate, Base and Vat, all as strings.
 */
namespace NetReporter.Template.Ast;

public sealed record IsdocVatRecapNode
{
    public string Source { get; init; }
    public string As { get; init; }
    public string Rate { get; init; }
    public string Base { get; init; }
    public string Vat { get; init; }
}

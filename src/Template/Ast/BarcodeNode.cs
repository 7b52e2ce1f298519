namespace NetReporter.Template.Ast;

public sealed record BarcodeNode : Node {
    // preserve null if no Value property defined
    public string? Value { get; init; }
    public string? Format { get; init; }
    /// <summary>
    /// A nullable bool keeps unset distinct from an explicit false.
    /// </summary>
    public bool? ShowValue { get; init; }
    public decimal? WidthMm { get; init; }
    public decimal? HeightMm { get; init; }
}

namespace NetReporter.Template.Ast;

/// <summary>Node xếp chồng các node con, có khoảng cách giữa các con.</summary>
public sealed record StackNode : Node
{
  /// <summary>Khoảng cách giữa các node con (mm).</summary>
  public decimal? GapMm { get; init; }

  /// <summary>Các node con.</summary>
  public IReadOnlyList<Node> Items { get; init; } = [];
}

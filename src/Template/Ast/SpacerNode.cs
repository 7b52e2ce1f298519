namespace NetReporter.Template.Ast;

/// <summary>Node khoảng đệm (spacing) — khoảng cách giữa các node.</summary>
public sealed record SpacerNode : Node
{
  /// <summary>Chiều cao cố định (mm) của khoảng đệm.</summary>
  public decimal? HeightMm { get; init; }

  /// <summary>Chiều rộng cố định (mm) của khoảng đệm.</summary>
  public decimal? WidthMm { get; init; }
}

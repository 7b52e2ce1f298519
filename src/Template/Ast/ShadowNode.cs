namespace NetReporter.Template.Ast;

/// <summary>Node đổ bóng (box-shadow) cho node con.</summary>
public sealed record ShadowNode
{
  /// <summary>Màu bóng.</summary>
  public string Color { get; init; } = null!;

  /// <summary>Độ mờ.</summary>
  public decimal? Blur { get; init; }

  /// <summary>Độ lan.</summary>
  public decimal? Spread { get; init; }

  /// <summary>Lệch ngang.</summary>
  public decimal? OffsetX { get; init; }

  /// <summary>Lệch dọc.</summary>
  public decimal? OffsetY { get; init; }
}

namespace NetReporter.Template.Ast;

/// <summary>Section là một subtree Node gắn vào tên — root, per-page (background/header/footer/overlay), partials.</summary>
public sealed record SectionNode
{
  /// <summary>Tên section per-page được phép khi khai <c>per-page</c>.</summary>
  public static readonly IReadOnlyList<string> PerPageSectionNames = ["pageBackground", "pageHeader", "pageFooter", "pageOverlay"];

  /// <summary>Node gốc của section.</summary>
  public Node Root { get; init; } = null!;

  /// <summary>Cấu hình per-page (chỉ có ý nghĩa với section per-page).</summary>
  public RepeatNode? PerPage { get; init; }

  /// <summary>Ghim vào đáy trang.</summary>
  public bool PinToBottom { get; init; }
}

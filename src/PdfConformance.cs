using NetReporter.Common;

namespace NetReporter;

/// <summary>
/// PDF 準拠モード。<see cref="RenderOptions.PdfConformance"/> で指定する。
/// </summary>
public enum PdfConformance
{
    /// <summary>準拠なし（既定）。QuestPDF の既存動作を変更しない。</summary>
    None,

    /// <summary>
    /// PDF/A-2b。
    /// </summary>
    PdfA2B,

    /// <summary>
    /// PDF/A-3b。<see cref="PdfA2B"/> と同じ処理に加え、PDF 添付ファイルを扱う。
    /// </summary>
    PdfA3B
}

namespace NetReporter;

/// <summary>
/// レンダリング出力フォーマット。<see cref="RenderOptions.Format"/> で指定し、
/// <see cref="IReportRenderer.RenderAsync(Stream, Stream, RenderOptions, CancellationToken)"/> の返却形式を決定する。既定は <see cref="Pdf"/>。
/// </summary>
public enum RenderFormat
{
    /// <summary>PDF（既定）。QuestPDF で生成したバイナリ。</summary>
    Pdf,

    /// <summary>HTML5。CSS インライン化済みの自己完結型ドキュメント。PDF 後処理（透かし等）は適用されない。</summary>
    Html,

    /// <summary>サニタイズ済み PageSpec の JSON 表現（UTF-8）。バインディング/検証結果の確認用。</summary>
    Json,

    /// <summary>SVG（QR/Barcode 等の静的図形向け）。</summary>
    Svg,

    /// <summary>PNG, první stránka.</summary>
    Png,

    /// <summary>JPEG, první stránka.</summary>
    Jpeg,

    /// <summary>WebP。ページごとに個別の画像ファイルとして返却される。ページ数 > 1 のとき ZIP にパッケージングされる（ファイル名は 1-始まり）。</summary>
    Webp
}

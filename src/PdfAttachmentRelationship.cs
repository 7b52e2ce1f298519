namespace NetReporter;

/// <summary>
/// PDF 添付資料と文書の関係（ISO 32000-1 §14.13.5.4 / PDF-A arlington associated-files.json）。
/// </summary>
public enum PdfAttachmentRelationship
{
    /// <summary>未指定。raw 走査モードでのデフォルト。</summary>
    Unspecified,

    /// <summary>本文に対応する構造化データ（CII / Factur-X プロファイル）。</summary>
    Data,

    /// <summary>本文の元になったデータ。</summary>
    Source,

    /// <summary>本文の代替表現。</summary>
    Alternative,

    /// <summary>本文を補足する付帯資料。</summary>
    Supplement
}

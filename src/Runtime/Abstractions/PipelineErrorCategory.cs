namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// パイプラインエラーのカテゴリ分類。エンジン側がマッピングする
/// (例: NetReporter の ErrorCategory.Timeout は View 層で Runtime / MostLikelyCause の
/// "Runtime" に集約される)。
/// </summary>
public enum PipelineErrorCategory
{
    /// <summary>
    /// Unknown is the default value, so an unmapped or unset error falls into Unknown rather than a
    /// specific category.
    /// </summary>
    Unknown,
    Canceled,
    Template,
    Render,
    Infrastructure,
}

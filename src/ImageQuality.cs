namespace NetReporter;

/// <summary>
/// 画像の JPEG 再圧縮品質プリセット。
/// </summary>
public enum ImageQuality
{
    /// <summary>
    /// Presets run from highest to lowest quality in declaration order.
    /// </summary>
    Best,
    VeryHigh,
    High,
    Medium,
    Low,
    VeryLow
}

namespace NetReporter.Styles;

public sealed partial class StyleResolver
{
    /// <summary>
    /// A style with a border but no padding on any side gets <see cref="DefaultBorderPaddingMm"/>,
    /// so content does not touch its border. Declared padding, even 0, is kept.
    /// </summary>
    private static ResolvedStyle EnsureBorderPadding(ResolvedStyle style)
    {
        bool hasBorder = style.Border is not null || style.BorderTop is not null || style.BorderRight is not null
            || style.BorderBottom is not null || style.BorderLeft is not null;
        bool hasPadding = style.PaddingMm is not null || style.PaddingTopMm is not null || style.PaddingRightMm is not null
            || style.PaddingBottomMm is not null || style.PaddingLeftMm is not null;
        return hasBorder && !hasPadding ? style with { PaddingMm = DefaultBorderPaddingMm } : style;
    }
}

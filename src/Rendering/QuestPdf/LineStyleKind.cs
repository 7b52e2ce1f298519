namespace NetReporter.Rendering.QuestPdf;

/// <summary>The uniform line style vocabulary shared by borders and dividers; maps to QuestPDF <c>LineStyle</c>.</summary>
internal enum LineStyleKind
{
    /// <summary>
    /// Solid is zero, so a default LineStyleKind value means a solid line.
    /// </summary>
    Solid,
    Dashed,
    Dotted,
    Double,
    /// <summary>No line is drawn.</summary>
    None,
}

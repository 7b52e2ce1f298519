using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Vyrovnávka před zápatím: změří výšku zápatí na dostupné šířce a vyplní zbytek strany mezerou
/// „zbývající výška − výška zápatí − tolerance“. Je-li mezera nulová nebo záporná, nic nevykreslí.
/// </summary>
internal sealed class ReportFooterSpacerComponent : IDynamicComponent
{
    private readonly Action<IContainer> _footer;
    private const float Tolerance = 0.5f;

    public ReportFooterSpacerComponent(Action<IContainer> footer)
    {
        _footer = footer;
    }

    public DynamicComponentComposeResult Compose(DynamicContext context)
    {
        var available = context.AvailableSize;
        // The footer is measured at the width it will actually occupy, so its measured height
        // matches the height it renders at.
        var measurement = context.CreateElement(c => c.Width(available.Width, Unit.Point).Element(_footer, "footer"));
        var measuredHeight = measurement.Size.Height;

        // Zbytek strany je známý až při kompozici, proto se mezera počítá tady.
        var gap = available.Height - measuredHeight - Tolerance;
        return new DynamicComponentComposeResult
        {
            Content = context.CreateElement(c =>
            {
                // A zero or negative gap yields an empty element that takes no height. For
                // example, available 300 and footer 40 give a 259.5 point spacer.
                if (gap > 0)
                {
                    c.Height(gap, Unit.Point);
                }
            }),
            HasMoreContent = false
        };
    }
}

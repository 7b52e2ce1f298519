using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Vykreslí obsah jen na první straně; na pokračujících stránkách nezabere žádný prostor.
/// </summary>
internal sealed class FirstPageOnlyComponent(Action<IContainer> content) : IDynamicComponent
{
    public DynamicComponentComposeResult Compose(DynamicContext context)
    {
        // PageNumber is 1-based. On later pages an empty element is created, so the content takes
        // no space.
        var firstPage = context.PageNumber == 1;

        // The component never spans pages, so it reports no remaining content.
        return new DynamicComponentComposeResult
        {
            Content = context.CreateElement(container =>
            {
                if (firstPage)
                {
                    content(container);
                }
            }),
            HasMoreContent = false,
        };
    }
}

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Dynamický komponent, který na každé stránce vykreslí obsah sekce podle skutečného
/// čísla stránky a celkového počtu stránek — záhlaví i zápatí musí vědět,
/// která stránka právě vzniká.
/// </summary>
internal sealed class PerPageSectionComponent(Func<int, int, Action<IContainer>?> build) : IDynamicComponent
{
    public DynamicComponentComposeResult Compose(DynamicContext context)
    {
        // Called on every page with the 1-based page number and the total. A null result means no
        // content for that page.
        var content = build(context.PageNumber, context.TotalPages);

        return new DynamicComponentComposeResult
        {
            Content = context.CreateElement(content ?? (_ => { })),
            HasMoreContent = false,
        };
    }
}

/*
 * Tests for a table tag by checking that Find returns a record.
 */
namespace NetReporter.Rendering.Fonts;

internal sealed partial class SfntFont
{
    private static bool Has(TableRecord[] tables, uint tag) => Find(tables, tag) != null;
}

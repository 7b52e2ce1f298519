using QuestPDF.Drawing;

namespace NetReporter.Rendering.Fonts;

/// <summary>
/// Které rodiny písem jsou pro PDF k dispozici: registrované rodiny v procesu plus systémové
/// rodiny z FontManager. Systémové rodiny se načítají jednou.
/// </summary>
internal static class PdfFontFamilies
{
    public const string Default = "Lato";

    // Systémové rodiny spočtené jednou — seznam stačí načíst jako snapshot.
    private static readonly Lazy<HashSet<string>?> SystemFamilies = new(() => TryLoad(FontManager.GetSystemFonts));

    /// <summary>Snapshot seznamu rodin: registrované se načítají při každém volání, systémové
    /// jednou.</summary>
    public static Func<string, bool> Snapshot()
    {
        // Registered families are read on every call because registrations keep being added while
        // the process runs.
        var registered = TryLoad(FontManager.GetRegisteredFonts);
        var system = SystemFamilies.Value;
        // Either list being null means its read threw.
        if (registered == null || system == null)
            // Čtení z FontManager selhalo — žádná rodina se neodmítá.
            return _ => true;
        return family => registered.Contains(family) || system.Contains(family);
    }

    private static HashSet<string>? TryLoad(Func<IReadOnlyCollection<QuestPDF.Infrastructure.FontInfo>> fonts)
    {
        try
        {
            // Blank family names are dropped, and lookups ignore case.
            return fonts().Select(f => f.FamilyName).Where(f => !string.IsNullOrWhiteSpace(f))
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception) { return null; }
    }
}

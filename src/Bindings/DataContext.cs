/*
 * Holds what a binding is evaluated against: root JSON, named locals, page numbers, a clock and a
 * culture. WithLocal and WithPage build new contexts, leaving the original unchanged.
 */
using System.Globalization;
using System.Text.Json;

namespace NetReporter.Bindings;

public sealed class DataContext
{
    public JsonElement RootJson { get; }
    public IReadOnlyDictionary<string, JsonElement> Locals { get; }
    public PageContext Page { get; }
    public DateTimeOffset Now { get; }
    public CultureInfo Culture { get; }

    public DataContext(JsonElement rootJson, IReadOnlyDictionary<string, JsonElement>? locals = null, PageContext? page = null, DateTimeOffset? now = null, CultureInfo? culture = null)
    {
        RootJson = rootJson;
        // Only this default ignores case; a passed-in dictionary keeps its own comparer.
        Locals = locals ?? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        Page = page ?? new PageContext(1, 1);
        // Defaults are fixed at construction, so derived contexts share this Now.
        Now = now ?? DateTimeOffset.Now;
        Culture = culture ?? CultureInfo.CurrentCulture;
    }

    public DataContext WithLocal(string name, JsonElement value)
    {
        // The copy ignores case, so a name differing only in case replaces the existing entry.
        var locals = new Dictionary<string, JsonElement>(Locals, StringComparer.OrdinalIgnoreCase)
        {
            [name] = value
        };
        return new DataContext(RootJson, locals, Page, Now, Culture);
    }

    public DataContext WithPage(int number, int total) =>
        new(RootJson, Locals, new PageContext(number, total), Now, Culture);
}

/*
 * Decides whether a value counts as empty: null, undefined, whitespace-only text, or an array,
 * object or other collection with no items. The object overload unwraps JSON wrappers and hands
 * them to the element overload.
 */
using System.Text.Json;

namespace NetReporter.Bindings.Functions;

/// <summary>The data's emptiness notion; used by the <c>default</c> fallback.</summary>
internal static class ValueEmptiness
{
    /// <summary>
    /// Numbers and booleans fall to false, so 0 and false still count as present.
    /// </summary>
    public static bool IsEmpty(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => true,
        JsonValueKind.String => string.IsNullOrWhiteSpace(element.GetString()),
        JsonValueKind.Array => element.GetArrayLength() == 0,
        JsonValueKind.Object => !element.EnumerateObject().Any(),
        _ => false,
    };

    /// <summary>
    /// Text is matched before IEnumerable because a string is itself enumerable; otherwise "  "
    /// would count as non-empty.
    /// </summary>
    public static bool IsEmpty(object? value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        JsonElement element => IsEmpty(element),
        JsonDynamicValue dynamic => IsEmpty(dynamic.Element),
        System.Collections.IEnumerable enumerable => !enumerable.Cast<object>().Any(),
        _ => false,
    };
}

/*
 * Builds the JSON object for each loop iteration, holding its one-based and zero-based positions,
 * first/last/odd/even flags and the count; IsAvailable rejects aliases equal to that reserved
 * name.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NetReporter.Runtime;

internal static class LoopVariable
{
    public const string Name = "loop";

    public static JsonElement Create(int index0, int count)
    {
        // Odd and even use the one-based index, so for index0 2 and count 3, index is 3, making
        // odd and last true.
        var index = index0 + 1;
        var json = string.Create(
            CultureInfo.InvariantCulture,
            $"{{\"index\":{index},\"index0\":{index0},\"first\":{Bool(index0 == 0)},\"last\":{Bool(index == count)},\"odd\":{Bool(index % 2 == 1)},\"even\":{Bool(index % 2 == 0)},\"count\":{count}}}");

        return JsonDocument.Parse(json).RootElement;
    }

    public static bool IsAvailable(string alias)
    {
        // The comparison ignores case, so "Loop" is also unavailable.
        return !string.Equals(alias, Name, StringComparison.OrdinalIgnoreCase);
    }

    private static string Bool(bool value)
    {
        return value ? "true" : "false";
    }
}

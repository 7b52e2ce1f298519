using System.Globalization;
using System.Text.Json.Nodes;

namespace NetReporter.Template.Fixes;

/// <summary>
/// Rooted access over the mutable JSON nodes of a template definition. Paths use the
/// property and zero-based-index notation <c>$.name[0].child</c>.
/// </summary>
internal static class JsonPathAccess
{
    /// <summary>Parses a rooted property/index path, returning <c>false</c> for an unsupported path.</summary>
    public static bool TryParse(string path, out PathSegment[] segments)
    {
        segments = [];
        // Only rooted paths are accepted; a bare "$" parses to zero segments and succeeds.
        if (string.IsNullOrEmpty(path) || path[0] != '$') return false;

        var parsed = new List<PathSegment>();
        var pos = 1;
        while (pos < path.Length)
        {
            if (path[pos] == '.')
            {
                // Skip the dot; the name runs to the next '.' or '[', so "$..a" or "$.[0]" gives
                // an empty name and fails.
                var start = pos += 1;
                while (pos < path.Length && path[pos] is not '.' and not '[') pos++;
                if (pos == start) return false;
                parsed.Add(new PathSegment(path[start..pos], -1));
                continue;
            }
            if (path[pos] == '[')
            {
                var close = path.IndexOf(']', pos);
                // NumberStyles.None rejects signs and whitespace, so "[-1]", "[ 1]", "[]" and
                // values past int.MaxValue all fail.
                if (close < 0
                    || !int.TryParse(path.AsSpan(pos + 1, close - pos - 1), NumberStyles.None,
                                     CultureInfo.InvariantCulture, out var index))
                    return false;
                parsed.Add(new PathSegment(null, index));
                pos = close + 1;
                continue;
            }
            return false;
        }
        segments = [.. parsed];
        return true;
    }

    /// <summary>Resolves a prefix of the supplied path, returning <c>null</c> when it is not fully present.</summary>
    public static JsonNode? Resolve(JsonNode root, IReadOnlyList<PathSegment> segments, int count)
    {
        JsonNode? node = root;
        // A JSON null value along the way resolves the same as a missing one, as does a property
        // segment on an array or an index on an object.
        for (var i = 0; i < count && node is not null; i++)
        {
            var segment = segments[i];
            node = segment.IsProperty
                ? node is JsonObject obj && obj.TryGetPropertyValue(segment.Name!, out var child) ? child : null
                : node is JsonArray arr && segment.Index >= 0 && segment.Index < arr.Count ? arr[segment.Index] : null;
        }
        return node;
    }

    public static JsonNode? Resolve(JsonNode root, IReadOnlyList<PathSegment> segments) =>
        Resolve(root, segments, segments.Count);

    /// <summary>Replaces the existing node identified by the path. Missing paths remain no-ops.</summary>
    public static bool TryReplace(JsonNode root, IReadOnlyList<PathSegment> segments, JsonNode? replacement)
    {
        // An empty path names the root, which has no parent slot to replace.
        if (segments.Count == 0) return false;
        var parent = Resolve(root, segments, segments.Count - 1);
        var segment = segments[^1];
        switch (parent)
        {
            // Only existing members are overwritten; a missing property is never added, though one
            // holding JSON null can be replaced.
            case JsonObject obj when segment.IsProperty && obj.ContainsKey(segment.Name!):
                obj[segment.Name!] = replacement;
                return true;

            case JsonArray arr when !segment.IsProperty && segment.Index >= 0 && segment.Index < arr.Count:
                arr[segment.Index] = replacement;
                return true;

            default:
                return false;
        }
    }

    /// <summary>For a non-empty path, resolves its parent and returns the object parent when present.</summary>
    public static JsonObject? ParentObject(JsonNode root, IReadOnlyList<PathSegment> segments) =>
        segments.Count == 0 ? null : Resolve(root, segments, segments.Count - 1) as JsonObject;
}

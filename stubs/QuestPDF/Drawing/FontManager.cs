// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Fonts go through SkiaSharp: registered font bytes, and the system families of fontconfig.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>Registers fonts for text and lists the registered and system font families.</summary>
public static class FontManager
{
    private const string FallbackFamily = "Lato";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<HashSet<string>> SystemFamilies =
        new(() => SKFontManager.Default.GetFontFamilies().ToHashSet(StringComparer.OrdinalIgnoreCase));
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, int, bool), SKTypeface?> SystemFaces = new();

    /// <summary>Registers a face under the family name read from the font; a family may get several faces.</summary>
    public static void RegisterFontFromBinaryData(byte[] data)
    {
        var typeface = SKTypeface.FromData(SKData.CreateCopy(data))
            ?? throw new ArgumentException("The data is not a font that can be loaded.", nameof(data));
        lock (Gate)
        {
            if (!Registered.TryGetValue(typeface.FamilyName, out var faces)) Registered[typeface.FamilyName] = faces = [];
            faces.Add(typeface);
        }
    }

    public static IReadOnlyCollection<FontInfo> GetRegisteredFonts()
    {
        lock (Gate) return Registered.Keys.Select(family => new FontInfo { FamilyName = family }).ToList();
    }

    public static IReadOnlyCollection<FontInfo> GetSystemFonts() =>
        SystemFamilies.Value.Select(family => new FontInfo { FamilyName = family }).ToList();

    /// <summary>
    /// The face for text: the first of <paramref name="families"/> that is registered or installed,
    /// else "Lato", else the default typeface; within a family the face nearest in weight and slant.
    /// </summary>
    internal static SKTypeface Resolve(IReadOnlyList<string> families, int weight, bool italic)
    {
        foreach (var family in families.Append(FallbackFamily))
        {
            lock (Gate)
            {
                if (Registered.TryGetValue(family, out var faces))
                    return faces.MinBy(face => Math.Abs(face.FontWeight - weight) + (face.IsItalic == italic ? 0 : 1000))!;
            }
            if (SystemFamilies.Value.Contains(family)
                && SystemFaces.GetOrAdd((family.ToLowerInvariant(), weight, italic), key => SKFontManager.Default.MatchFamily(family,
                    new SKFontStyle((SKFontStyleWeight)weight, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright))) is { } system)
                return system;
        }
        return SKTypeface.Default;
    }
}

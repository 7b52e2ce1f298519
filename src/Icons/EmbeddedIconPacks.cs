/*
 * Loads packs embedded in this assembly: each loader opens the first manifest resource whose name
 * starts with a fixed prefix and passes the stream to the pack's Load, which consumes it before
 * disposal. A missing or unopenable resource throws InvalidOperationException.
 */
using System.Reflection;

namespace NetReporter.Icons;

internal static class EmbeddedIconPacks
{
    private static readonly Assembly Assembly = typeof(EmbeddedIconPacks).Assembly;

    public static IconPack LoadFreePack()
    {
        using var stream = Open("fa-free-");
        return IconPack.Load(stream);
    }

    public static EmojiPack LoadEmojiPack()
    {
        using var stream = Open("twemoji");
        return EmojiPack.Load(stream);
    }

    private static Stream Open(string namePrefix)
    {
        var fullPrefix = "NetReporter.icons." + namePrefix;
        // Matching is case-insensitive and takes the first hit, so manifest order decides between
        // resources sharing a prefix.
        var resourceName =
            Assembly.GetManifestResourceNames().FirstOrDefault(n =>
                n.StartsWith(fullPrefix, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Embedded resource '{fullPrefix}*' nebyl nalezen (chyba sestavení knihovny).");

        return Assembly.GetManifestResourceStream(resourceName)
               ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' nelze otevřít.");
    }
}

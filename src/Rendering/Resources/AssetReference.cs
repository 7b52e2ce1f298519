/*
 * Recognizes an asset: reference in a source string, case-insensitively and ignoring surrounding
 * whitespace, and yields the trimmed name after the prefix.
 */
namespace NetReporter.Rendering.Resources;

/// <summary>Odkaz <c>asset:&lt;jméno&gt;</c> na zdroj, který dodá registrovaný resolver.</summary>
internal readonly record struct AssetReference(string Name)
{
    private const string Prefix = "asset:";

    public static bool TryParse(string? source, out AssetReference reference)
    {
        reference = default;
        var text = source?.Trim();
        if (text is null || !text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var name = text[Prefix.Length..].Trim();
        // A bare prefix such as "asset:  " leaves an empty name and is rejected.
        if (name.Length == 0)
        {
            return false;
        }

        reference = new AssetReference(name);
        return true;
    }
}

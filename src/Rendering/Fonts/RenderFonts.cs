using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NetReporter.Bindings;
using NetReporter.Rendering.Resources;
using NetReporter.Resources;
using NetReporter.Template.Ast;

namespace NetReporter.Rendering.Fonts;

internal sealed record HtmlFontFace(string Family, int Weight, bool Italic, bool IsOpenTypeCff, byte[] Data);

internal sealed partial class RenderFonts
{
    // Největší řez písma, který se vloží do HTML.
    internal const int MaxHtmlFontBytes = 2 * 1024 * 1024;

    /// <summary>Binding výraz aliasu assets: <c>{{ $.Assets.&lt;name&gt; }}</c>.</summary>
    [GeneratedRegex(@"^\{\{\s*\$\.Assets\.(?<name>[^\s\}]+)\s*\}\}$", RegexOptions.CultureInvariant)]
    private static partial Regex AssetBinding();

    private RenderFonts(IReadOnlyDictionary<string, string> families, IReadOnlyList<HtmlFontFace> htmlFaces)
    {
        Families = families;
        HtmlFaces = htmlFaces;
    }

    /// <summary>Loaded fonts of the custom-font aliases: <c>aliasName -&gt; QuestPDF family name</c> (the
    /// <c>nrf-&lt;hash&gt;</c> name of the registered faces). Aliases without usable faces are not filled.</summary>
    public IReadOnlyDictionary<string, string> Families { get; }

    /// <summary>Faces, které se do HTML vloží: tytéž řezy a tytéž bajty, ze kterých se
    /// registrovalo písmo pro PDF. Plní se jen pro HTML.</summary>
    public IReadOnlyList<HtmlFontFace> HtmlFaces { get; }

    /// <returns>Loaded faces of the aliases; the warning of a single unusable face or face group
    /// becomes a <see cref="BindingDiagnostic"/> and rendering continues with the text fallback.</returns>
    public static RenderFonts Load(MetaNode? meta, RenderResourceContext resources,
        ICollection<BindingDiagnostic> diagnostics, bool forHtml, FontRegistry registry,
        ILogger? logger, CancellationToken cancellationToken)
    {
        // Every font warning uses the code NRP045.
        void Warn(string message, string at) =>
            diagnostics.Add(BindingDiagnostic.Warning(message, at, "NRP045"));

        // No fonts declared returns the shared empty instance.
        if (meta?.Fonts is not { Count: > 0 } fonts) return None;
        // Keys ignore case, so aliases that differ only in case share one entry and the later one
        // wins.
        var families = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var htmlFaces = new List<HtmlFontFace>();
        // A limit of zero blocks all custom fonts. Each alias gets a warning and the result is
        // None.
        var fontsBlocked = resources.Policy.Limits.MaxFontBytes == 0;
        foreach (var (name, sources) in fonts)
        {
            var at = "$.meta.fonts." + name;
            if (fontsBlocked)
            {
                Warn($"Vlastní písma jsou zakázána politikou zdrojů; písmo '{name}' se nepoužije a text se " +
                     "vykreslí náhradním písmem.", at);
                continue;
            }
            var collected = new List<SfntFont>();
            for (var i = 0; i < sources.Count; i++)
            {
                // The index is added to the diagnostic path only when there is more than one
                // source.
                var itemAt = sources.Count == 1 ? at : $"{at}[{i}]";
                byte[]? data;
                string? error;
                if (!ResourceSourceLoader.TryLoad(ResolveAssetAlias(sources[i], meta.Assets),
                        ResourceKind.Font, resources, cancellationToken, out data, out error))
                {
                    Warn($"Písmo '{name}' nejde načíst ({error}); text se vykreslí náhradním písmem.", itemAt);
                    continue;
                }
                if (!SfntFont.TryParse(data, out var font, out error))
                {
                    Warn($"Písmo '{name}' nejde použít ({error}); text se vykreslí náhradním písmem.", itemAt);
                    continue;
                }
                // The first face with a given weight and slant wins, in source order.
                if (collected.Any(f => f.Weight == font.Weight && f.Italic == font.Italic))
                {
                    Warn($"Písmo '{name}' má dva řezy se stejnou tloušťkou ({font.Weight}) a sklonem; " +
                         "druhý se ignoruje.", itemAt);
                    continue;
                }
                collected.Add(font);
            }
            // Nothing usable means no registration and no entry. The per-source warnings are
            // already recorded.
            if (collected.Count == 0) continue;
            string family;
            string? registryError;
            // Aliases with identical bytes hash to the same family and share one registration.
            if (!registry.TryRegister(collected, out family, out registryError, logger))
            {
                Warn($"Písmo '{name}' nejde použít ({registryError}); text se vykreslí náhradním písmem.", at);
                continue;
            }
            // The alias is mapped before the HTML size check, so PDF output still uses faces that
            // are left out of HTML.
            families[name] = family;
            if (!forHtml) continue;
            foreach (var face in collected)
            {
                // The limit is 2,097,152 bytes. The integer division in the message prints it as 2
                // MB.
                if (face.Length > MaxHtmlFontBytes)
                {
                    Warn($"Řez písma '{name}' je větší než {MaxHtmlFontBytes / (1024 * 1024)} MB, do HTML se nevloží; " +
                         "prohlížeč použije náhradní písmo.", at);
                    continue;
                }
                htmlFaces.Add(new HtmlFontFace(family, face.Weight, face.Italic, face.IsOpenTypeCff, face.Data.ToArray()));
            }
        }
        // Returns None when no alias loaded, even if warnings were added.
        return families.Count > 0 ? new RenderFonts(families, htmlFaces) : None;
    }

    /// <summary>Alias z meta.assets: binding <c>{{ $.Assets.name }}</c> se nahradí
    /// obsahem aliasu, jinak se zdroj použije tak, jak je.</summary>
    private static string ResolveAssetAlias(string source, IReadOnlyDictionary<string, string>? assets)
    {
        // The source is trimmed only for matching. An unknown alias or missing assets returns the
        // source untrimmed.
        var match = AssetBinding().Match(source.Trim());
        return match.Success && assets != null && assets.TryGetValue(match.Groups["name"].Value, out var alias)
            ? alias
            : source;
    }

    public static RenderFonts None { get; } =
        new(new Dictionary<string, string>(), Array.Empty<HtmlFontFace>());
}

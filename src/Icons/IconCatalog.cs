namespace NetReporter.Icons;

/// <summary>
/// Katalog FontAwesome ikon ze vložených balíčků <c>fa-free-*.pack.gz</c>. Optional
/// komerční balíčky <c>fa-*.pack.gz</c> (FontAwesome Pro) se do <see cref="Create"/> přidávají
/// z uživatelského cache adresáře; statický <see cref="Default"/> katalog obsahuje jen vložené balíčky.
/// </summary>
public sealed class IconCatalog : IIconCatalog
{
    public const string CachePattern = "fa-*.pack.gz";

    /// <summary>
    /// This order decides the default variant and ends every substitute list.
    /// </summary>
    private static readonly string[] BaseVariants = ["solid", "regular", "brands"];

    /// <summary>
    /// Lazy loads the embedded packs once, on the first use of Default.
    /// </summary>
    private static readonly Lazy<IconCatalog> DefaultCatalog = new(
        () => new IconCatalog(
            [EmbeddedIconPacks.LoadFreePack()],
            EmbeddedIconPacks.LoadEmojiPack()));

    private readonly IReadOnlyList<IconPack> _embeddedPacks;

    private readonly string? _cacheDirectory;

    /// <summary>
    /// Reload swaps in a whole new list and never edits one in place, so Packs can read this field
    /// without the lock and still get a complete snapshot.
    /// </summary>
    private volatile IReadOnlyList<IconPack> _packs;

    // Reload mutuje _loadedFiles a _packs; Packs čte _packs bez zámku.
    private readonly object _reloadLock = new();

    // Snapshot načtených komerčních balíčků: cesta -> (časové razítko, balíček).
    private readonly Dictionary<string, (DateTime Modified, IconPack Pack)> _loadedFiles = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Testům a příležitostným dev katalogům bez komerčního rozšíření.</summary>
    public IconCatalog(IEnumerable<IconPack> packs, EmojiPack? emoji = null)
        : this(packs, emoji, cacheDirectory: null)
    {
    }

    private IconCatalog(
        IEnumerable<IconPack> packs,
        EmojiPack? emoji,
        string? cacheDirectory)
    {
        ArgumentNullException.ThrowIfNull(packs);

        // Copied once, so the embedded set no longer depends on the caller's collection and is
        // enumerated only once.
        _embeddedPacks = [.. packs];
        _cacheDirectory = cacheDirectory;
        Emoji = emoji;
        // Sorted here as well, so Packs keeps its documented order even when Reload never runs.
        _packs = Order(_embeddedPacks);
    }

    public static IconCatalog Default => DefaultCatalog.Value;

    /// <summary>
    /// Katalog s vloženými balíčky a optional komerčními balíčky skenovanými z uživatelského
    /// cache adresáře.
    /// </summary>
    public static IconCatalog Create(string cacheDirectory)
    {
        var catalog = new IconCatalog(
            [EmbeddedIconPacks.LoadFreePack()],
            EmbeddedIconPacks.LoadEmojiPack(),
            cacheDirectory);
        // Reload before returning, so cached Pro packs are already in Packs on the first lookup.
        catalog.Reload();
        return catalog;
    }

    /// <summary>Twemoji pack připojený ke katalogu.</summary>
    public EmojiPack? Emoji { get; }

    /// <summary>Balíčky seřazené od nejnovější verze FontAwesome; při stejné verzi je Pro první.</summary>
    public IReadOnlyList<IconPack> Packs => _packs;

    /// <summary>Pouze vestavěné balíčky (bez optional komerčního rozšíření).</summary>
    public IReadOnlyList<IconPack> BuiltInPacks => _embeddedPacks;

    /// <summary>
    /// Znovu načte komerční balíčky z cache adresáře. Nezměněné soubory se znovu nenačítají;
    /// nečitelné a odstraněné soubory se z katalogu vyřadí. Čtenáři <c>_packs</c> vždy uvidí
    /// buď předchozí, nebo kompletně nový snapshot.
    /// </summary>
    public void Reload()
    {
        // Catalogs made without a cache directory (Default and the public constructor) keep only
        // the embedded packs.
        if (_cacheDirectory == null)
        {
            return;
        }

        lock (_reloadLock)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (Directory.Exists(_cacheDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(_cacheDirectory, CachePattern))
                {
                    // Recorded before loading, so the cleanup below never treats this path as
                    // deleted.
                    present.Add(path);
                    try
                    {
                        var modified = File.GetLastWriteTimeUtc(path);
                        // Any change in the UTC write time, even to an earlier time, reloads the
                        // file. An unchanged file reuses the pack already parsed.
                        if (_loadedFiles.TryGetValue(path, out var cached) && cached.Modified == modified)
                        {
                            continue;
                        }

                        using var stream = File.OpenRead(path);
                        // The entry is replaced only after Load succeeds. If Load throws, the
                        // catch removes the old entry, so a broken file leaves no stale pack
                        // behind.
                        _loadedFiles[path] = (modified, IconPack.Load(stream));
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        // Soubor uprostřed zápisu cache apod.: při dalším Reload znovu.
                        _loadedFiles.Remove(path);
                    }
                }
            }

            // Odstraněné soubory vyřadit.
            foreach (var path in _loadedFiles.Keys.Where(key => !present.Contains(key)).ToList())
            {
                _loadedFiles.Remove(path);
            }
            // The new list is built only after every add and remove, then published in a single
            // assignment.
            _packs = Order(_embeddedPacks.Concat(_loadedFiles.Values.Select(v => v.Pack)));
        }
    }

    /// <summary>Vykreslí emoji z připojeného Twemoji packu.</summary>
    public bool TryGetEmojiSvg(string emoji, out string svg)
    {
        if (Emoji != null)
        {
            return Emoji.TryGetEmojiSvg(emoji, out svg);
        }

        // Without an emoji pack the output is an empty string, not null.
        svg = string.Empty;
        return false;
    }

    public IconLookup FindIcon(string name, string? variant = null, string? version = null)
    {
        var (key, forcedVariant) = ParseName(name, variant);
        if (key.Length == 0)
        {
            // This also covers a name that is only a prefix, such as "fa-".
            return new IconLookup(IconLookupStatus.Missing, null, "Název ikony je prázdný.");
        }

        // Read the snapshot once so that a concurrent Reload cannot change the list between
        // filtering, matching and the pack list written into messages.
        var all = _packs;
        var candidates = FilterByVersion(all, version);
        string? note = null;

        // With no matching version, search every pack but mark the result Approximated. A blank
        // version already returns all packs, so it never gets this note.
        if (candidates.Count == 0 && !string.IsNullOrWhiteSpace(version))
        {
            candidates = all;
            note = $"Verze FontAwesome '{version.Trim()}' není k dispozici, použita nejnovější dostupná.";
        }

        // 1) Shoda názvu a požadované (nebo výchozí) varianty.
        foreach (var pack in candidates)
        {
            if (!pack.TryGetIcon(key, out var icon))
            {
                continue;
            }

            // No forced variant means the default pick. A forced variant missing from this icon
            // gives null and falls through to the substitute pass.
            var matchedVariant = forcedVariant == null ? PickDefaultVariant(icon) : icon.Variants.ContainsKey(forcedVariant) ? forcedVariant : null;
            if (matchedVariant != null)
            {
                return new IconLookup(
                    note == null ? IconLookupStatus.Exact : IconLookupStatus.Approximated,
                    new IconGlyph(icon.Name, matchedVariant, pack.Edition, pack.Version, icon.Variants[matchedVariant]),
                    note);
            }
        }

        // 2) Náhradní varianta. Without a forced variant pass 1 already tried every variant an icon
        // has, so there is nothing to substitute.
        foreach (var pack in candidates)
        {
            if (forcedVariant == null || !pack.TryGetIcon(key, out var icon))
            {
                continue;
            }

            // Pack order is the outer loop, so the newest pack that has any substitute wins, even
            // over a better-ranked substitute in an older pack.
            foreach (var requested in SubstituteVariants(forcedVariant))
            {
                if (icon.Variants.ContainsKey(requested))
                {
                    return new IconLookup(
                        IconLookupStatus.Approximated,
                        new IconGlyph(icon.Name, requested, pack.Edition, pack.Version, icon.Variants[requested]),
                        $"Varianta '{forcedVariant}' ikony '{icon.Name}' není v dostupných balíčcích FontAwesome ({Describe(all)}); použita varianta '{requested}'." + (note == null ? string.Empty : " " + note));
                }
            }
        }

        return new IconLookup(
            IconLookupStatus.Missing,
            null,
            $"Ikona '{key}' není v dostupných balíčcích FontAwesome ({Describe(all)}). Ikony Pro vyžadují nainstalovaný balíček Pro.");
    }

    // Nejnovější verze FontAwesome jsou na začátku
    private static IReadOnlyList<IconPack> Order(IEnumerable<IconPack> packs) =>
    [
        .. packs
            .OrderByDescending(p => IconPackBuilder.ParseVersion(p.Version))
            .ThenByDescending(p => p.IsPro)
            .ThenBy(p => p.Version, StringComparer.Ordinal),
    ];

    /// <summary>
    /// Balíčky s přesně zadanou verzí nebo verzí začínající zadaným prefixem; bez verze všechny.
    /// </summary>
    private static IReadOnlyList<IconPack> FilterByVersion(IReadOnlyList<IconPack> packs, string? version)
    {
        var wanted = version?.Trim();
        if (string.IsNullOrEmpty(wanted))
        {
            return packs;
        }

        return
        [
            .. packs.Where(p =>
                string.Equals(p.Version, wanted, StringComparison.OrdinalIgnoreCase)
                || p.Version.StartsWith(wanted + ".", StringComparison.OrdinalIgnoreCase)),
        ];
    }

    private static string Describe(IReadOnlyList<IconPack> packs) =>
        string.Join(", ", packs.Select(p => (p.IsPro ? "Pro" : "Free") + " " + p.Version));

    private static string? PickDefaultVariant(IconDefinition icon)
    {
        foreach (var variant in BaseVariants)
        {
            if (icon.Variants.ContainsKey(variant))
            {
                return variant;
            }
        }

        // Used when no base variant exists. The ordinal first key wins, so {"thin","light"} gives
        // "light". An icon with no variants gives null.
        return icon.Variants.Keys.OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
    }

    private static IEnumerable<string> SubstituteVariants(string requested)
    {
        var variants = new List<string>();

        // Styl z názvu varianty, např. "sharp-solid" -> "solid".
        var dash = requested.LastIndexOf('-');
        // A leading dash, as in "-x", yields no style part.
        if (dash > 0)
        {
            variants.Add(requested[(dash + 1)..]);
        }

        if (requested is "light" or "thin" || requested.EndsWith("-light", StringComparison.Ordinal) || requested.EndsWith("-thin", StringComparison.Ordinal))
        {
            variants.Add("regular");
        }

        variants.AddRange(BaseVariants);
        // The requested variant is dropped because pass 1 already tried it. "sharp-light" yields
        // light, regular, solid, brands.
        return variants.Where(c => c != requested).Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Rozpozná název ikony s volitelnými prefixy stylů před názvem (např. "fas fa-house",
    /// "sharp solid fa-house"). Explicitně zadaná varianta má přednost před stylem z názvu.
    /// </summary>
    internal static (string Key, string? Variant) ParseName(string? name, string? variant)
    {
        var forced = NormalizeVariant(variant);
        var tokens = (name ?? string.Empty).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return (string.Empty, forced);
        }

        // A single token is only a name. Style words count only before the last token.
        if (tokens.Length == 1)
        {
            return (StripPrefix(tokens[0]), forced);
        }

        // Platí první zadaná rodina a první zadaný styl.
        string? familyFromNote = null;
        string? style = null;
        foreach (var token in tokens[..^1])
        {
            var normalized = NormalizeVariant(StripPrefix(token));
            // "fad" normalizes to "duotone", which counts as a family, so "fad fa-x" becomes
            // duotone with the default style "solid".
            var isFamily = normalized is "classic" or "sharp" or "duotone" or "sharp-duotone";
            var isStyle = normalized is "solid" or "regular" or "light" or "thin" or "brands";
            if (isFamily)
            {
                familyFromNote ??= normalized;
            }
            else if (isStyle)
            {
                style ??= normalized;
            }
        }

        var noteVariant = familyFromNote == null && style == null
            ? null
            : IconPackBuilder.VariantName(familyFromNote ?? "classic", style ?? "solid");
        return (StripPrefix(tokens[^1]), forced ?? noteVariant);
    }

    private static string StripPrefix(string token)
    {
        var normalized = token.Trim().ToLowerInvariant();
        // Only one leading "fa-" is removed.
        return normalized.StartsWith("fa-", StringComparison.Ordinal) ? normalized[3..] : normalized;
    }

    internal static string? NormalizeVariant(string? variant)
    {
        var normalized = variant?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        if (normalized.StartsWith("fa-", StringComparison.Ordinal))
        {
            normalized = normalized[3..];
        }

        // Values not listed pass through lowercased, such as "sharp-solid".
        return normalized switch
        {
            "fas" => "solid",
            "far" => "regular",
            "fal" => "light",
            "fat" => "thin",
            "fad" => "duotone",
            "fab" => "brands",
            "brand" => "brands",
            _ => normalized,
        };
    }
}

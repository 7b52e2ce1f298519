using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetReporter.Icons;

/// <summary>
/// A compact catalogue of icons for one FontAwesome edition. Icons are stored as pre-parsed path data and
/// serialized as UTF-8 JSON compressed with gzip, so a bundled catalogue stays small.
/// </summary>
public sealed class IconPack
{
    /// <summary>FontAwesome Free edition identifier.</summary>
    public const string FreeEdition = "free";

    /// <summary>FontAwesome Pro edition identifier.</summary>
    public const string ProEdition = "pro";

    /// <summary>Serialized pack format version.</summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// Keys are icon names, compared ignoring case, so "Fa-Solid-House" and "fa-solid-house" are
    /// the same icon.
    /// </summary>
    private readonly Dictionary<string, IconDefinition> _icons;
    /// <summary>
    /// Alias index, kept apart from names so that a full name always wins over an alias in
    /// TryGetIcon.
    /// </summary>
    private readonly Dictionary<string, IconDefinition> _byAlias;

    public IconPack(string edition, string version, IEnumerable<IconDefinition> icons)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(edition);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentNullException.ThrowIfNull(icons);

        // Edition is lower-cased so that IsPro can compare ordinally against ProEdition.
        Edition = edition.Trim().ToLowerInvariant();
        Version = version.Trim();
        _icons = new Dictionary<string, IconDefinition>(StringComparer.OrdinalIgnoreCase);
        _byAlias = new Dictionary<string, IconDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (IconDefinition icon in icons)
        {
            // A later icon with the same name (ignoring case) replaces the earlier one, so
            // duplicates in the input never throw.
            _icons[icon.Name] = icon;
        }
        // Aliases are taken only from the icons that survived the name de-duplication, so a
        // replaced icon leaves no aliases behind.
        foreach (IconDefinition icon in _icons.Values)
        {
            foreach (string alias in icon.Aliases)
            {
                // TryAdd keeps whichever icon claimed an alias first; a duplicate alias is ignored
                // rather than throwing.
                _byAlias.TryAdd(alias, icon);
            }
        }

        // Major part of the version ("6.7.2" -> 6); 0 when the version is not recognized.
        Major = int.TryParse(Version.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major) ? major : 0;
    }

    /// <summary>Edition identifier, <see cref="FreeEdition"/> or <see cref="ProEdition"/>.</summary>
    public string Edition { get; }

    /// <summary>FontAwesome version the pack was built from, for example 6.7.2.</summary>
    public string Version { get; }

    /// <summary>Major version number of the pack, 0 when the version is not recognized.</summary>
    public int Major { get; }

    /// <summary>True when this is the licensed Pro pack.</summary>
    public bool IsPro => Edition == ProEdition;

    /// <summary>Number of icon definitions.</summary>
    public int Count => _icons.Count;

    /// <summary>All icon definitions in the pack.</summary>
    public IEnumerable<IconDefinition> Icons => _icons.Values;

    /// <summary>Looks up an icon by its full name, for example fa-solid-house, or by an alias, for example house.</summary>
    public bool TryGetIcon(string name, out IconDefinition icon)
    {
        // A full name is tried first, so an alias that equals another icon's name never reaches
        // the aliased icon.
        if (_icons.TryGetValue(name, out icon!))
        {
            return true;
        }

        return _byAlias.TryGetValue(name, out icon!);
    }

    /// <summary>Writes the pack as compact UTF-8 JSON compressed with gzip, sorted by icon name.</summary>
    public void Save(Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // leaveOpen keeps the caller's stream usable. The gzip trailer is written only when this
        // stream is disposed after the writer, so the output is complete only once Save returns.
        using var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true);
        using var writer = new Utf8JsonWriter(gzip);
        writer.WriteStartObject();
        writer.WriteNumber("format", FormatVersion);
        writer.WriteString("edition", Edition);
        writer.WriteString("version", Version);
        writer.WriteStartObject("icons");
        // Ordinal sorting makes the bytes of two saves of the same pack identical.
        foreach (IconDefinition icon in _icons.Values.OrderBy(static i => i.Name, StringComparer.Ordinal))
        {
            writer.WritePropertyName(icon.Name);
            // JsonOptions drops null members, so empty terms, empty aliases and empty secondary
            // lists take no space.
            JsonSerializer.Serialize(writer, ToDto(icon), JsonOptions);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
        // Pushes the buffered JSON into the gzip stream before both are disposed.
        writer.Flush();
    }

    /// <summary>Reads a pack written by <see cref="Save"/>.</summary>
    /// <exception cref="InvalidDataException">Thrown when the stream is not a valid pack.</exception>
    public static IconPack Load(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);

        PackDto? dto;
        try
        {
            // leaveOpen leaves the input stream to its owner.
            using var gzip = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true);
            dto = JsonSerializer.Deserialize<PackDto>(gzip, JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // Only JSON and gzip format errors are wrapped. I/O and other exceptions reach the
            // caller unchanged.
            throw new InvalidDataException("Soubor není platný balíček ikon.", ex);
        }

        // A missing "format" member reads as 0 and is rejected, as is any format other than
        // FormatVersion.
        if (dto == null || dto.Format != FormatVersion || string.IsNullOrWhiteSpace(dto.Edition)
            || string.IsNullOrWhiteSpace(dto.Version) || dto.Icons == null)
        {
            throw new InvalidDataException("Soubor není balíček ikon nebo má nepodporovaný formát.");
        }

        // This runs lazily inside the constructor. The dictionary key becomes the icon name.
        var icons = dto.Icons.Select(kv => FromDto(kv.Key, kv.Value));
        return new IconPack(dto.Edition, dto.Version, icons);
    }

    /// <summary>
    /// Shared options; WhenWritingNull is what lets ToDto use null for "nothing to store".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private sealed class PackDto
    {
        [JsonPropertyName("format")]
        public int Format { get; set; }

        [JsonPropertyName("edition")]
        public string? Edition { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("icons")]
        public Dictionary<string, IconDto>? Icons { get; set; }
    }

    private sealed class IconDto
    {
        /// <summary>
        /// The one-letter property names keep the catalogue small. Renaming them makes saved
        /// catalogues unreadable unless FormatVersion changes.
        /// </summary>
        [JsonPropertyName("u")]
        public string? Unicode { get; set; }

        [JsonPropertyName("l")]
        public string? Label { get; set; }

        [JsonPropertyName("t")]
        public List<string>? Terms { get; set; }

        [JsonPropertyName("a")]
        public List<string>? Aliases { get; set; }

        [JsonPropertyName("s")]
        public Dictionary<string, ShapeDto>? Shapes { get; set; }
    }

    private sealed class ShapeDto
    {
        [JsonPropertyName("w")]
        public double Width { get; set; }

        [JsonPropertyName("h")]
        public double Height { get; set; }

        [JsonPropertyName("p")]
        public List<string>? Paths { get; set; }

        /// <summary>Zero-based indexes of paths that carry the secondary opacity of duotone icons.</summary>
        [JsonPropertyName("x")]
        public int[]? Secondary { get; set; }
    }

    /// <summary>
    /// Empty term and alias lists become null so that they are omitted from the JSON. FromDto turns
    /// them back into empty lists.
    /// </summary>
    private static IconDto ToDto(IconDefinition icon) => new()
    {
        Unicode = icon.Unicode,
        Label = icon.Label,
        Terms = icon.SearchTerms.Count == 0 ? null : icon.SearchTerms.ToList(),
        Aliases = icon.Aliases.Count == 0 ? null : icon.Aliases.ToList(),
        Shapes = icon.Variants.ToDictionary(static v => v.Key, v =>
        {
            var dto = new ShapeDto
            {
                Width = v.Value.Width,
                Height = v.Value.Height,
                Paths = v.Value.Paths.Select(static p => p.D).ToList()
            };
            // The indexes refer to positions in Paths. For example, paths [secondary, primary]
            // give [0].
            int[]? secondary = v.Value.Paths.Select(static (p, i) => (p, i)).Where(static x => x.p.Secondary).Select(static x => x.i).ToArray();
            dto.Secondary = secondary is { Length: > 0 } ? secondary : null;
            return dto;
        }, StringComparer.Ordinal)
    };

    private static IconDefinition FromDto(string name, IconDto dto)
    {
        var shapes = new PackedShapeMap();
        // A missing "s" member yields an icon with no variants.
        foreach ((string variant, ShapeDto shape) in dto.Shapes ?? [])
        {
            shapes.Add(variant, shape.Width, shape.Height, shape.Paths ?? [], shape.Secondary);
        }
        return new IconDefinition(name, dto.Label, dto.Unicode, dto.Aliases ?? [], dto.Terms ?? [], shapes);
    }
}

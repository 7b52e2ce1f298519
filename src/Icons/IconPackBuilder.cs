using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NetReporter.Icons;

/// <summary>
/// Builds an <see cref="IconPack"/> from the npm package of FontAwesome (Free or Pro). The package contains
/// a <c>metadata/icon-families.json</c> file with every glyph as vector path data; a shape carries either the
/// <c>&lt;path&gt;</c> elements in a <c>raw</c> property or the path data in a <c>path</c> property (both are
/// read by <see cref="TryReadShape"/>).
/// </summary>
public static partial class IconPackBuilder
{
    /// <summary>Upper bound for the metadata file, so a wrongly supplied archive cannot exhaust memory.</summary>
    private const long MaxMetadataBytes = 512L * 1024 * 1024;

    /// <summary>
    /// npm tarballs place every file under a "package/" prefix, so this exact ordinal name is
    /// expected.
    /// </summary>
    private const string MetadataEntry = "package/metadata/icon-families.json";

    /// <summary>Entry holding the package name and version; the name tells the Pro edition from the free one.</summary>
    private const string PackageEntry = "package/package.json";

    /// <summary>Upper bound for the JSON file, so a wrongly supplied archive cannot exhaust memory.</summary>
    private const long MaxPackageJsonBytes = 1L * 1024 * 1024;

    /// <summary>Size of the buffer read from the JSON file; the file itself is never loaded into memory as a whole.</summary>
    private const int ReadBufferBytes = 1 << 20;

    /// <summary>Reads the npm package of FontAwesome (Free or Pro) in tar.gz form.</summary>
    public static IconPack FromFontAwesomePackage(Stream tarball)
    {
        ArgumentNullException.ThrowIfNull(tarball);

        List<IconDefinition>? icons = null;
        byte[]? packageJson = null;
        using (var gzip = new GZipStream(tarball, CompressionMode.Decompress, leaveOpen: true))
        using (var tarReader = new TarReader(gzip, leaveOpen: true))
        {
            TarEntry? entry;
            while ((entry = tarReader.GetNextEntry()) != null)
            {
                // Directory and other non-file entries have no data stream.
                if (entry.DataStream == null)
                {
                    continue;
                }
                if (string.Equals(entry.Name, MetadataEntry, StringComparison.Ordinal))
                {
                    // The size comes from the tar header and is checked before any data is read.
                    if (entry.Length > MaxMetadataBytes)
                    {
                        throw new InvalidDataException($"Soubor {entry.Name} v balíčku je příliš velký.");
                    }
                    // The metadata is parsed straight from the tar entry and never copied whole
                    // into memory.
                    icons = ReadIcons(entry.DataStream);
                }
                else if (string.Equals(entry.Name, PackageEntry, StringComparison.Ordinal))
                {
                    if (entry.Length > MaxPackageJsonBytes)
                    {
                        throw new InvalidDataException($"Soubor {entry.Name} v balíčku je příliš velký.");
                    }
                    using var json = new MemoryStream();
                    entry.DataStream.CopyTo(json);
                    packageJson = json.ToArray();
                }
                // Reading stops once both entries are found, whatever their order in the archive.
                if (icons != null && packageJson != null)
                {
                    break;
                }
            }
        }

        if (icons == null)
        {
            throw new InvalidDataException("Balíček neobsahuje metadata/icon-families.json (podporovaný je FontAwesome 6 a 7).");
        }
        if (packageJson == null)
        {
            throw new InvalidDataException("Balíček neobsahuje package.json.");
        }

        string name;
        string version;
        try
        {
            using JsonDocument document = JsonDocument.Parse(packageJson);
            // GetProperty throws KeyNotFoundException when the member is missing, and GetString
            // throws InvalidOperationException when it is not a string. Both are caught below.
            name = document.RootElement.GetProperty("name").GetString() ?? string.Empty;
            version = document.RootElement.GetProperty("version").GetString() ?? string.Empty;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("package.json balíčku nemá jméno a verzi.", ex);
        }
        // Any package name without "fontawesome-pro" counts as the free edition.
        string edition = name.Contains("fontawesome-pro", StringComparison.OrdinalIgnoreCase) ? IconPack.ProEdition : IconPack.FreeEdition;

        return CreatePack(icons, edition, version);
    }

    /// <summary>Reads just the metadata stream, with the edition and version given by the caller.</summary>
    public static IconPack FromFontAwesomeMetadata(Stream iconFamiliesJson, string edition, string version)
    {
        ArgumentNullException.ThrowIfNull(iconFamiliesJson);
        // The edition and version are checked for blank values by the IconPack constructor.
        return CreatePack(ReadIcons(iconFamiliesJson), edition, version);
    }

    private static IconPack CreatePack(List<IconDefinition> icons, string edition, string version)
    {
        // An empty result most likely means a file of a different shape, so it is rejected rather
        // than saved as an empty pack.
        if (icons.Count == 0)
        {
            throw new InvalidDataException("Metadata FontAwesome neobsahují žádnou ikonu s vlastností svgs (nečekaný tvar souboru icon-families.json).");
        }

        return new IconPack(edition, version, icons);
    }

    /// <summary>
    /// Reads the metadata as a stream of icons. The file is tens of megabytes of JSON, and the DOM of
    /// <see cref="JsonDocument"/> would need several times that in memory, which is unnecessary when each
    /// icon can be consumed as soon as its subtree has been read.
    /// </summary>
    private static List<IconDefinition> ReadIcons(Stream stream)
    {
        var icons = new List<IconDefinition>();

        // The unconsumed tail of a block is moved to the front of the buffer and completed by the next read;
        // the buffer grows when a single icon does not fit into it.
        byte[] buffer = new byte[ReadBufferBytes];
        // Number of valid bytes at the start of the buffer.
        int filled = 0;
        bool finalBlock = false;
        var state = new JsonReaderState();
        try
        {
            while (true)
            {
                if (!finalBlock)
                {
                    // A full buffer here means that nothing was consumed last time, because one
                    // icon is larger than the buffer. Doubling it (1 MiB to 2 MiB, and so on) lets
                    // the icon fit eventually.
                    if (filled == buffer.Length)
                    {
                        Array.Resize(ref buffer, buffer.Length * 2);
                    }
                    int read = stream.Read(buffer, filled, buffer.Length - filled);
                    if (read == 0)
                    {
                        // One last pass with isFinalBlock true makes the reader report truncated
                        // JSON instead of waiting for more data.
                        finalBlock = true;
                    }
                    else
                    {
                        filled += read;
                    }
                }

                int consumed = ReadIconsFromBlock(new ReadOnlySpan<byte>(buffer, 0, filled), finalBlock, ref state, icons);
                if (finalBlock)
                {
                    break;
                }
                // Moves the unconsumed tail to the front. Its bytes are read again together with
                // the next read's data.
                Buffer.BlockCopy(buffer, consumed, buffer, 0, filled - consumed);
                filled -= consumed;
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Metadata FontAwesome nejsou platný JSON.", ex);
        }
        return icons;
    }

    /// <summary>
    /// Walks the top level object, parses every icon and returns how many bytes of the block were consumed.
    /// An unfinished value at the end of a non final block is pushed back together with the reader state, so
    /// the data repeated when reading the next block and the state are consistent.
    /// </summary>
    private static int ReadIconsFromBlock(ReadOnlySpan<byte> block, bool isFinal, ref JsonReaderState state, List<IconDefinition> icons)
    {
        // The state carries the depth and position across blocks, so a block may start in the
        // middle of the root object.
        var reader = new Utf8JsonReader(block, isFinal, state);
        while (true)
        {
            // Position and state before the token are kept so the reader can rewind to just before
            // a property name.
            long readerStart = reader.BytesConsumed;
            JsonReaderState stateBeforeToken = reader.CurrentState;

            if (!reader.Read())
            {
                // No complete token left in this block.
                break;
            }
            // The root must be an object. This throws InvalidDataException directly, which passes
            // through the JsonException handler in ReadIcons.
            if (reader.CurrentDepth == 0 && reader.TokenType is not (JsonTokenType.StartObject or JsonTokenType.EndObject))
            {
                throw new InvalidDataException("Metadata FontAwesome nemají očekávaný tvar (kořen musí být objekt ikon).");
            }

            // Only properties directly under the root are icons; deeper property names belong to
            // an icon's value.
            if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1)
            {
                string name = reader.GetString()!;
                // The icon is parsed only when its whole value is in the block; otherwise the property name is
                // left for the next block together with the reader state before it.
                Utf8JsonReader lookahead = reader;
                // Utf8JsonReader is a struct, so the copy advances without moving the real reader.
                // TrySkip returns false when the value is not complete in a non-final block.
                if (!lookahead.Read() || !lookahead.TrySkip())
                {
                    state = stateBeforeToken;
                    // The block is at most an int in length, so the cast cannot overflow.
                    return checked((int)readerStart);
                }
                // Steps onto the value; ParseValue then consumes the whole icon subtree.
                reader.Read();
                using JsonDocument document = JsonDocument.ParseValue(ref reader);
                // Entries without usable "svgs" are skipped silently.
                if (TryReadIcon(name, document.RootElement, out IconDefinition icon))
                {
                    icons.Add(icon);
                }
            }
        }
        state = reader.CurrentState;
        return checked((int)reader.BytesConsumed);
    }

    /// <summary>
    /// Name of a variant: the style alone for the classic family, "duotone" for the solid duotone style,
    /// otherwise the family and the style joined by a hyphen, all in lower case.
    /// </summary>
    internal static string VariantName(string family, string style)
    {
        // Examples: ("classic", "Solid") gives "solid", ("duotone", "solid") gives "duotone", and
        // ("sharp", "Regular") gives "sharp-regular".
        if (string.Equals(family, "classic", StringComparison.OrdinalIgnoreCase))
        {
            return style.ToLowerInvariant();
        }
        if (string.Equals(family, "duotone", StringComparison.OrdinalIgnoreCase) && string.Equals(style, "solid", StringComparison.OrdinalIgnoreCase))
        {
            return "duotone";
        }
        return (family + "-" + style).ToLowerInvariant();
    }

    private static bool TryReadIcon(string name, JsonElement element, out IconDefinition icon)
    {
        icon = null!;
        // Only an object with an object-valued "svgs" member is an icon. Anything else is skipped,
        // not reported.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("svgs", out JsonElement svgs) || svgs.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var shapes = new PackedShapeMap();
        foreach (JsonProperty family in svgs.EnumerateObject())
        {
            if (family.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            foreach (JsonProperty style in family.Value.EnumerateObject())
            {
                if (TryReadShape(style.Value, out IconShape shape))
                {
                    shapes.Add(VariantName(family.Name, style.Name), shape);
                }
            }
        }
        // An icon is kept only if at least one style produced a usable shape.
        if (shapes.Count == 0)
        {
            return false;
        }

        // Aliases come from "aliases.names" and search terms from "search.terms". A missing or
        // mistyped member gives an empty list.
        List<string> aliases = element.TryGetProperty("aliases", out JsonElement aliasesEl) && aliasesEl.ValueKind == JsonValueKind.Object
            ? ReadStrings(aliasesEl, "names")
            : new List<string>();
        List<string> terms = element.TryGetProperty("search", out JsonElement searchEl) && searchEl.ValueKind == JsonValueKind.Object
            ? ReadStrings(searchEl, "terms")
            : new List<string>();
        icon = new IconDefinition(
            name,
            ReadString(element, "label"),
            ReadString(element, "unicode"),
            aliases,
            terms,
            shapes);
        return true;
    }

    private static bool TryReadShape(JsonElement element, out IconShape shape)
    {
        shape = null!;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        double width = 0, height = 0;
        // A viewBox is [minX, minY, width, height]; for example, [0, 0, 640, 512] gives 640 × 512.
        // Non-numeric items count as 0, which sends the code to the fallbacks below.
        if (element.TryGetProperty("viewBox", out JsonElement viewBox) && viewBox.ValueKind == JsonValueKind.Array && viewBox.GetArrayLength() == 4)
        {
            double[] parts = viewBox.EnumerateArray().Select(static v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0).ToArray();
            width = parts[2];
            height = parts[3];
        }
        // The width and height members are used only when the viewBox gave no positive value.
        if (width <= 0 && element.TryGetProperty("width", out JsonElement widthEl) && widthEl.ValueKind == JsonValueKind.Number)
        {
            width = widthEl.GetDouble();
        }
        if (height <= 0 && element.TryGetProperty("height", out JsonElement heightEl) && heightEl.ValueKind == JsonValueKind.Number)
        {
            height = heightEl.GetDouble();
        }
        // A shape without a positive size cannot be scaled, so the style is dropped.
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // The path data comes either as <path> elements in "raw" or in "path": one string, or an array whose
        // first item is the secondary path when there are several.
        var paths = ReadPathsFromRaw(ReadString(element, "raw"));
        // "raw" takes precedence; "path" is read only when "raw" yielded no path.
        if (paths.Count == 0 && element.TryGetProperty("path", out JsonElement pathEl))
        {
            if (pathEl.ValueKind == JsonValueKind.String && pathEl.GetString() is { Length: > 0 } single)
            {
                paths.Add(new IconPath(single, false));
            }
            else if (pathEl.ValueKind == JsonValueKind.Array)
            {
                // For ["a", "b"], "a" is secondary and "b" is primary. A one-item array has no
                // secondary path.
                paths.AddRange(pathEl.EnumerateArray()
                    .Where(static p => p.ValueKind == JsonValueKind.String)
                    .Select((p, i) => new IconPath(p.GetString()!, i == 0 && pathEl.GetArrayLength() > 1)));
            }
        }
        if (paths.Count == 0)
        {
            return false;
        }

        shape = new IconShape(width, height, paths);
        return true;
    }

    /// <summary>
    /// Reads the <c>d</c> attributes of the <c>&lt;path&gt;</c> elements in raw SVG markup; a path with a
    /// secondary class or an opacity below 1 is marked as secondary.
    /// </summary>
    private static List<IconPath> ReadPathsFromRaw(string? raw)
    {
        var paths = new List<IconPath>();
        if (string.IsNullOrEmpty(raw))
        {
            return paths;
        }
        foreach (Match element in PathElementRegex().Matches(raw))
        {
            string attributes = element.Groups[1].Value;
            Match d = DAttributeRegex().Match(attributes);
            if (!d.Success)
            {
                continue;
            }
            Match cls = ClassAttributeRegex().Match(attributes);
            Match opacity = OpacityAttributeRegex().Match(attributes);
            // For example, class="fa-secondary" or opacity="0.4" marks the path as secondary,
            // while opacity="1" does not.
            bool secondary = (cls.Success && cls.Groups[1].Value.Contains("secondary", StringComparison.OrdinalIgnoreCase))
                || (opacity.Success && double.TryParse(opacity.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double alpha) && alpha < 1);
            paths.Add(new IconPath(d.Groups[1].Value, secondary));
        }
        return paths;
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static List<string> ReadStrings(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return value.EnumerateArray()
            .Select(static v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null)
            .Where(static v => !string.IsNullOrWhiteSpace(v))
            .Select(static v => v!)
            .ToList();
    }

    [GeneratedRegex("<path\\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PathElementRegex();

    /// <summary>
    /// The leading start-or-whitespace anchor keeps "id=" and similar attributes from matching as
    /// "d=".
    /// </summary>
    [GeneratedRegex("(?:^|\\s)d=\"([^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex DAttributeRegex();

    [GeneratedRegex("(?:^|\\s)class=\"([^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex ClassAttributeRegex();

    /// <summary>
    /// Only plain digits and dots are matched, so a value such as "4e-1" is never read as an
    /// opacity.
    /// </summary>
    [GeneratedRegex("(?:^|\\s)opacity=\"([0-9.]+)\"", RegexOptions.CultureInvariant)]
    private static partial Regex OpacityAttributeRegex();

    /// <summary>Parses a version such as <c>6.7.2-3</c> or <c>18.0.4.1</c> into a comparable <see cref="Version"/>.</summary>
    internal static Version ParseVersion(string version)
    {
        string[] parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int Part(int index) => index < parts.Length && int.TryParse(new string(parts[index].TakeWhile(char.IsDigit).ToArray()), NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : 0;
        return new Version(Part(0), Part(1), Part(2));
    }
}

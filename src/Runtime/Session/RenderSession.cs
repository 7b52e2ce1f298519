/*
 * Holds the parsed JSON data for one render and the root DataContext built on it. Both
 * constructors parse the data once; the asset constructor first copies each asset into the JSON
 * under an "Assets" object, so templates reach assets through the same data lookups as ordinary
 * values. RootContext reads from DataDocument.RootElement, so it and any value taken from it are
 * usable only until Dispose releases the document.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetReporter.Bindings;
using NetReporter.Icons;

namespace NetReporter.Runtime.Session;

public sealed class RenderSession : IDisposable
{
    private readonly ILogger<RenderSession> _logger;

    public RenderSession(string dataJson, CultureInfo? culture = null, ILogger<RenderSession>? logger = null)
    {
        _logger = logger ?? NullLogger<RenderSession>.Instance;
        DataDocument = JsonDocument.Parse(dataJson);
        RootContext = new DataContext(DataDocument.RootElement, culture: culture);
        _logger.LogDebug("RenderSession: data načtena, rootKind={Kind}", DataDocument.RootElement.ValueKind);
    }

    /// <summary>
    /// Vytvoří session s daty a assety ({{Assets.codeList}} i {{Assets 'codeList'}}).
    /// Assety jsou dodány jako IReadOnlyDictionary a merge do JSON probíhá během konstrukce.
    /// </summary>
    public RenderSession(string dataJson, IReadOnlyDictionary<string, string> assets, CultureInfo? culture = null, ILogger<RenderSession>? logger = null)
    {
        _logger = logger ?? NullLogger<RenderSession>.Instance;
        // Merging happens on the raw text before parsing, so the assets end up in the single
        // document the session owns.
        var merged = MergeAssetsIntoData(dataJson, assets);
        DataDocument = JsonDocument.Parse(merged);
        RootContext = new DataContext(DataDocument.RootElement, culture: culture);
        _logger.LogDebug("RenderSession: data načtena s assety, rootKind={Kind}", DataDocument.RootElement.ValueKind);
    }

    /// <summary>
    /// Sestaví nový JSON s klíčem "Assets" obsahujícím assets jako ploché string hodnoty.
    /// Pokud klíč "Assets" existuje v datech, je nahrazen; jinak je přidán.
    /// </summary>
    private static string MergeAssetsIntoData(string dataJson, IReadOnlyDictionary<string, string> assets)
    {
        // With no assets the original text is returned unchanged and no "Assets" key is added.
        if (assets is null || assets.Count == 0)
        {
            return dataJson;
        }

        using var doc = JsonDocument.Parse(dataJson);
        var root = doc.RootElement;

        // A root that is not an object, such as an array, cannot take a new property, so the
        // assets are left out and the data is kept as given.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return dataJson;
        }

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            // Each existing property is copied as raw JSON in its original order before the
            // "Assets" object is written.
            foreach (var prop in root.EnumerateObject())
            {
                writer.WritePropertyName(prop.Name);
                prop.Value.WriteTo(writer);
            }

            writer.WritePropertyName("Assets");
            writer.WriteStartObject();
            // Every asset value is written as a JSON string, so an asset holding JSON text stays a
            // single string, not a nested object.
            foreach (var (key, value) in assets)
            {
                writer.WritePropertyName(key);
                writer.WriteStringValue(value);
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        // The stream is read only after the writer's using block has ended, which flushes the
        // writer; reading earlier could miss buffered bytes.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public JsonDocument DataDocument { get; }

    public DataContext RootContext { get; }

    /// <summary>
    /// Optional; stays null unless set at construction.
    /// </summary>
    public IIconCatalog? Icons { get; init; }

    public void Dispose()
    {
        _logger.LogTrace("RenderSession: uvolnění JsonDocument");
        DataDocument.Dispose();
    }
}

using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using NetReporter.Resources;
using QuestPDF.Drawing;

namespace NetReporter.Rendering.Fonts;

internal sealed class FontRegistry
{
    public const int DefaultMaxFaces = 256;
    public const long DefaultMaxBytes = 256L * 1024 * 1024;

    public const string FamilyPrefix = "nrf-";

    /// <summary>Jediný registr v procesu — má ho používat každý render. Mějte na paměti, že
    /// QuestPDF drží v procesu jednu globální fontovou sadu.</summary>
    public static FontRegistry Shared { get; } = new(DefaultMaxFaces, DefaultMaxBytes);

    /// <summary>Sandbox, ve kterém se písmo před registrací zkušebně načte; bez něj se písmo
    /// registruje přímo.</summary>
    public FontSandbox? Sandbox { get; set; }

    private readonly object _gate = new();
    // Registrace do QuestPDF jdou po jednom a mimo zámek registru.
    private readonly object _registerGate = new();
    private readonly int _maxFaces;
    private readonly long _maxBytes;
    private readonly Dictionary<string, Lazy<Registration>> _families =
        new(StringComparer.Ordinal);
    private int _faces;
    private long _bytes;

    public FontRegistry(int maxFaces = DefaultMaxFaces, long maxBytes = DefaultMaxBytes)
    {
        _maxFaces = maxFaces;
        _maxBytes = maxBytes;
    }

    public int FaceCount { get { lock (_gate) return _faces; } }

    /// <summary>Jméno QuestPDF rodiny pro sadu řezů: "nrf-" + prvních 16 znaků hex SHA-256 ze
    /// seřazených SHA-256 řezů. Stejné bajty dají stejné jméno.</summary>
    public static string FamilyNameFor(IEnumerable<SfntFont> faces)
    {
        // Each face's SHA-256 is sorted before hashing, so the same faces in any order give the
        // same family name. A face listed twice still counts twice.
        var sortedHashes = string.Join('\n', faces.Select(f => f.Sha256).Order(StringComparer.Ordinal));
        var hash = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(sortedHashes));
        // Keeps the first 16 hex characters, which is 64 bits of the digest.
        return FamilyPrefix + Convert.ToHexStringLower(hash)[..16];
    }

    /// <summary>Zaregistruje sadu řezů pod jménem z <see cref="FamilyNameFor"/>; stejná sada se
    /// registruje jen jednou. Při odmítnutí vrátí důvod v <paramref name="error"/>.</summary>
    public bool TryRegister(IReadOnlyList<SfntFont> faces, out string family, out string? error,
        ILogger? logger = null)
    {
        var name = FamilyNameFor(faces);
        family = name;
        error = null;
        Lazy<Registration> slot;
        // The sum is a long, so many large faces cannot overflow it.
        var bytes = faces.Sum(f => (long)f.Length);
        lock (_gate)
        {
            // A name that is already present reuses its slot and is not counted against the limits
            // again.
            if (!_families.TryGetValue(name, out slot!))
            {
                // The check and the reservation below share one lock, so two callers cannot both
                // fit into the last free room. With 250 of 256 faces used, a set of 7 faces is
                // refused.
                if (_faces + faces.Count > _maxFaces || _bytes + bytes > _maxBytes)
                {
                    logger?.LogWarning(
                        "Registr písem je plný ({Faces} řezů, {Bytes} B); písmo {Family} se neregistruje.",
                        _faces, _bytes, name);
                    error = "dosažen limit písem registrovaných v procesu";
                    return false;
                }
                // ExecutionAndPublication makes concurrent callers of one name wait for a single
                // RegisterCore run. That run happens outside _gate.
                slot = new Lazy<Registration>(() => RegisterCore(name, faces, logger),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                _families[name] = slot;
                // Counts are reserved before registration runs. A non-transient failure keeps its
                // slot and counts, so the same set gets the same error again without a retry.
                _faces += faces.Count;
                _bytes += bytes;
            }
        }
        // Přechodné selhání slot z registru odebere, aby další sestava zkusila registraci znovu.
        var r = slot.Value;
        // ReferenceEquals stops a caller from removing a newer slot that another caller inserted
        // after this slot was removed. This way the counts are subtracted only once.
        if (r.Transient)
            lock (_gate)
                if (_families.TryGetValue(name, out var current) && ReferenceEquals(current, slot))
                {
                    _families.Remove(name);
                    _faces -= faces.Count;
                    _bytes -= bytes;
                }
        error = r.Error;
        return r.Error == null;
    }

    // Výsledek registrace; Transient označuje selhání, které se má příště zkusit znovu.
    private sealed record Registration(string? Error, bool Transient = false);

    private Registration RegisterCore(string name, IReadOnlyList<SfntFont> faces, ILogger? logger)
    {
        // Read once, so changing Sandbox at the same time cannot split the null check from the
        // use.
        var sandbox = Sandbox;
        if (sandbox != null)
        {
            FontProbeResult probe;
            try
            {
                probe = sandbox.Probe(faces.Select(f => f.Data.ToArray()).ToList());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogWarning(ex, "Zkušební načtení písma {Family} v odděleném procesu selhalo.", name);
                // A probe that throws is transient, so the next report retries it. Cancellation is
                // not caught and propagates.
                return new Registration("ověření písma v odděleném procesu nejde provést", true);
            }
            if (!probe.IsUsable)
            {
                logger?.LogWarning("Písmo {Family} neprošlo zkušebním načtením v odděleném procesu ({Status}).",
                    name, probe.Status);
                return new Registration(probe.Reason ?? "písmo nejde načíst v odděleném procesu", probe.IsTransient);
            }
        }
        lock (_registerGate)
        {
            try
            {
                foreach (var face in faces) FontManager.RegisterFontFromBinaryData(face.WithFamily(name));
                // The family lookup ignores case. A missing family is a permanent failure, like a
                // load error.
                if (!FontManager.GetRegisteredFonts().Any(f =>
                        string.Equals(f.FamilyName, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("QuestPDF písmo nezaregistroval.");
                return new Registration(null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogWarning(ex, "Písmo {Family} se nepodařilo zaregistrovat.", name);
                return new Registration("písmo se nepodařilo načíst (poškozený soubor?)");
            }
        }
    }
}

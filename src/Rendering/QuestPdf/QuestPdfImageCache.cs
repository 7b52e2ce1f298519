using System.Security.Cryptography;
using QuestPDF.Infrastructure;

namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Cache obrázků QuestPDF vytvořených z bajtů. Stejné pole se najde podle reference,
/// jinak se obsah porovná podle SHA-256 hashe, takže stejný payload sdílí jeden obrázek.
/// </summary>
internal sealed class QuestPdfImageCache : IDisposable
{
    /// <summary>
    /// Both dictionaries and _disposed are read and written only under this lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// A hit by reference returns the stored image without rehashing, so an array's contents must
    /// not change after first use.
    /// </summary>
    private readonly Dictionary<byte[], Image> _byInstance = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, Image> _byContent = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>
    /// Vrátí obrázek pro daná data; při prvním výskytu obsahu ho vytvoří.
    /// </summary>
    public Image Get(byte[] data)
    {
        using var scope = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_byInstance.TryGetValue(data, out var image))
        {
            return image;
        }

        // Equal bytes in different arrays give the same 64-character key and share one Image.
        var key = Convert.ToHexString(SHA256.HashData(data));

        if (!_byContent.TryGetValue(key, out image))
        {
            // If decoding throws, nothing is stored and the same data is retried on the next call.
            image = Image.FromBinaryData(data);
            _byContent[key] = image;
        }

        _byInstance[data] = image;
        return image;
    }

    /// <summary>
    /// Každý distinktní obrázek zruší právě jednou. Druhé volání nic nedělá.
    /// </summary>
    public void Dispose()
    {
        using var scope = _lock.EnterScope();

        if (!_disposed)
        {
            _disposed = true;
            // Only _byContent is walked because _byInstance holds the same objects, so no image is
            // disposed twice.
            foreach (var image in _byContent.Values)
            {
                image.Dispose();
            }

            _byContent.Clear();
            _byInstance.Clear();
        }
    }
}

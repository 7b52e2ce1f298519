/*
 * Validates image source strings, pulls inline SVG out of data URIs, and decodes base64 images or
 * stores downloaded bytes in two process-wide bounded caches. Base64 results are keyed by the
 * exact source string, downloads by a case-insensitive caller key. Interlocked counters record
 * hits and misses, GetCacheSnapshot reports them, and ResetCaches zeroes them.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace NetReporter.Rendering;

internal static class RenderImageSourceHelper
{
    /// <summary>Thread-safe, FIFO-bounded cache for decoded base64 images (256 entries, 64 MB total).</summary>
    private static readonly BoundedByteCache DecodedBase64Cache = new(StringComparer.Ordinal, MaxImageCacheEntries, MaxCacheTotalBytes);
    /// <summary>Thread-safe, FIFO-bounded cache for downloaded URL images (256 entries, 64 MB total).</summary>
    private static readonly BoundedByteCache DownloadedImageCache = new(StringComparer.OrdinalIgnoreCase, MaxImageCacheEntries, MaxCacheTotalBytes);
    /// <summary>
    /// Entry ceiling shared by both caches; a cache holding 256 entries evicts its oldest entry
    /// when a 257th is added.
    /// </summary>
    private const int MaxImageCacheEntries = 256;
    /// <summary>Decoded base64 images larger than this (1 MB) are not cached.</summary>
    internal const int MaxCachedBase64Bytes = 1024 * 1024;
    /// <summary>Downloads larger than this (8 MB) are not cached.</summary>
    internal const int MaxCachedDownloadBytes = 8 * 1024 * 1024;
    /// <summary>Total byte ceiling per cache instance before FIFO eviction kicks in.</summary>
    internal const long MaxCacheTotalBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Lookup counters, changed only through Interlocked so concurrent renders can update them
    /// without the caches' locks.
    /// </summary>
    private static long _base64CacheHits;
    private static long _base64CacheMisses;
    private static long _downloadCacheHits;
    private static long _downloadCacheMisses;

    /// <summary>
    /// Accepts any data URI without inspecting it and rejects blank input and absolute URIs whose
    /// scheme is not http or https; anything else, such as a non-URI string, passes.
    /// </summary>
    public static bool ValidateImageSource(string src)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return false;
        }
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (Uri.TryCreate(src, UriKind.Absolute, out Uri? uri))
        {
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
        return true;
    }

    /// <summary>
    /// Returns false for anything not starting with data:image/svg, for a missing comma, and for
    /// undecodable payloads; svgContent is then empty.
    /// </summary>
    public static bool IsSvgSource(string src, out string svgContent)
    {
        svgContent = string.Empty;
        if (!src.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        int commaIndex = src.IndexOf(',');
        if (commaIndex < 0)
        {
            return false;
        }
        string header = src.Substring(0, commaIndex);
        string data = src.Substring(commaIndex + 1);
        // Only the part before the first comma is checked for the base64 marker; without it the
        // payload is treated as percent-encoded text and unescaped.
        if (header.Contains("base64", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(data);
                svgContent = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }

        try
        {
            svgContent = Uri.UnescapeDataString(data);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On a miss data is an empty array, never null; each call counts exactly one hit or one miss.
    /// </summary>
    internal static bool TryGetDownloaded(string cacheKey, out byte[] data)
    {
        if (DownloadedImageCache.TryGetValue(cacheKey, out data!))
        {
            Interlocked.Increment(ref _downloadCacheHits);
            return true;
        }

        Interlocked.Increment(ref _downloadCacheMisses);
        return false;
    }

    /// <summary>
    /// Returns the array to use from now on: a download over 8 MB comes back uncached, otherwise
    /// AddOrGet may return an array already stored under a key equal ignoring case.
    /// </summary>
    internal static byte[] CacheDownloaded(string cacheKey, byte[] data)
    {
        if (data.Length > MaxCachedDownloadBytes)
        {
            return data;
        }
        return DownloadedImageCache.AddOrGet(cacheKey, data);
    }

    public static bool TryDecodeBase64(string src, out byte[] data)
    {
        data = Array.Empty<byte>();

        // The cache keys the whole src string, so only short sources are looked up (the common
        // case for embedded logos/icons); long ones fall through to a direct decode.
        bool cacheable = src.Length <= 1_398_356; // Base64 length of a 1 MB decoded image, plus room for a data-URI header.
        if (cacheable && DecodedBase64Cache.TryGetValue(src, out data!))
        {
            Interlocked.Increment(ref _base64CacheHits);
            return data.Length > 0;
        }
        // Every non-hit, including uncacheable long sources, counts as a miss before any decoding.
        Interlocked.Increment(ref _base64CacheMisses);

        string base64 = src;
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything up to the first comma is treated as the data-URI header and dropped; a
            // data: string with no comma fails.
            int commaIndex = src.IndexOf(',');
            if (commaIndex < 0)
            {
                return false;
            }
            base64 = src.Substring(commaIndex + 1);
        }

        // FromBase64String tolerates whitespace, so a trimmed view is enough — no regex or copies.
        base64 = base64.Trim();
        if (string.IsNullOrWhiteSpace(base64))
        {
            return false;
        }

        try
        {
            // Invalid base64 throws and is reported as false through the catch below.
            byte[] decoded = Convert.FromBase64String(base64);
            if (decoded.Length == 0)
            {
                return false;
            }
            // The key is the whole src, header included, so one payload under two headers makes
            // two entries; AddOrGet may return an array stored first by another thread.
            data = cacheable && decoded.Length <= MaxCachedBase64Bytes
                ? DecodedBase64Cache.AddOrGet(src, decoded)
                : decoded;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tiny thread-safe FIFO cache: when either the entry or the byte budget is exceeded, the oldest
    /// entries are evicted. A single value larger than the byte budget is returned uncached.
    /// </summary>
    private sealed class BoundedByteCache
    {
        private readonly StringComparer _comparer;
        private readonly int _maxEntries;
        private readonly long _maxTotalBytes;
        /// <summary>
        /// _items and _order always hold the same keys: a key is enqueued only when first added and
        /// leaves the queue only when evicted or cleared.
        /// </summary>
        private readonly Dictionary<string, byte[]> _items;
        private readonly Queue<string> _order;
        private readonly object _lock = new();
        private long _totalBytes;

        public BoundedByteCache(StringComparer comparer, int maxEntries, long maxTotalBytes)
        {
            _comparer = comparer;
            _maxEntries = maxEntries;
            _maxTotalBytes = maxTotalBytes;
            _items = new Dictionary<string, byte[]>(comparer);
            _order = new Queue<string>();
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _items.Count;
                }
            }
        }

        public long TotalBytes
        {
            get
            {
                lock (_lock)
                {
                    return _totalBytes;
                }
            }
        }

        public bool TryGetValue(string key, out byte[] value)
        {
            lock (_lock)
            {
                if (_items.TryGetValue(key, out byte[]? cached))
                {
                    value = cached;
                    return true;
                }
            }
            value = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// The budget check runs before the lock, so an oversized value never displaces entries. An
        /// existing key returns its stored array without moving it, so eviction is
        /// first-in-first-out.
        /// </summary>
        public byte[] AddOrGet(string key, byte[] value)
        {
            long size = EntrySize(key, value);
            if (size > _maxTotalBytes)
            {
                return value;
            }

            lock (_lock)
            {
                if (_items.TryGetValue(key, out byte[]? existing))
                {
                    return existing;
                }
                _items[key] = value;
                _order.Enqueue(key);
                _totalBytes += size;
                // Example: with the 64 MB budget full and a 2 MB entry added, the oldest entries
                // are dequeued and removed until the total is 64 MB or less again.
                while ((_items.Count > _maxEntries || _totalBytes > _maxTotalBytes) &&
                       _order.TryDequeue(out string? oldest))
                {
                    // The entry just added is put back at the tail instead of being evicted; since
                    // its own size fits the budget, removing the others always ends the loop.
                    if (_comparer.Equals(oldest, key))
                    {
                        _order.Enqueue(oldest);
                        continue;
                    }
                    if (_items.Remove(oldest, out byte[]? removed))
                    {
                        _totalBytes -= EntrySize(oldest, removed);
                    }
                }
                return value;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
                _order.Clear();
                _totalBytes = 0;
            }
        }

        /// <summary>
        /// Counts two bytes per key character plus the payload, e.g. a 10,000-byte image under a
        /// 500-character key costs 11,000.
        /// </summary>
        private static long EntrySize(string key, byte[] value)
        {
            return value.Length + (key.Length * 2L);
        }
    }

    /// <summary>
    /// Point-in-time view of both caches; a hit rate is 0 when no lookups have been counted, and 3
    /// hits with 1 miss give 0.75.
    /// </summary>
    public sealed record ImageCacheSnapshot(
        int Base64Entries,
        int DownloadEntries,
        long Base64Hits,
        long Base64Misses,
        long DownloadHits,
        long DownloadMisses,
        long Base64Bytes = 0,
        long DownloadBytes = 0)
    {
        public double Base64HitRate => Base64Hits + Base64Misses == 0
            ? 0d
            : (double)Base64Hits / (Base64Hits + Base64Misses);

        public double DownloadHitRate => DownloadHits + DownloadMisses == 0
            ? 0d
            : (double)DownloadHits / (DownloadHits + DownloadMisses);
    }

    /// <summary>
    /// Each counter and cache size is read separately, so under concurrent use the values need not
    /// describe a single instant.
    /// </summary>
    public static ImageCacheSnapshot GetCacheSnapshot()
    {
        long base64Hits = Interlocked.Read(ref _base64CacheHits);
        long base64Misses = Interlocked.Read(ref _base64CacheMisses);
        long downloadHits = Interlocked.Read(ref _downloadCacheHits);
        long downloadMisses = Interlocked.Read(ref _downloadCacheMisses);

        return new ImageCacheSnapshot(
            DecodedBase64Cache.Count,
            DownloadedImageCache.Count,
            base64Hits,
            base64Misses,
            downloadHits,
            downloadMisses,
            DecodedBase64Cache.TotalBytes,
            DownloadedImageCache.TotalBytes);
    }

    public static void ResetCaches()
    {
        DecodedBase64Cache.Clear();
        DownloadedImageCache.Clear();
        Interlocked.Exchange(ref _base64CacheHits, 0);
        Interlocked.Exchange(ref _base64CacheMisses, 0);
        Interlocked.Exchange(ref _downloadCacheHits, 0);
        Interlocked.Exchange(ref _downloadCacheMisses, 0);
    }
}

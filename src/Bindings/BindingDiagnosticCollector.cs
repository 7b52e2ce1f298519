namespace NetReporter.Bindings;

using Microsoft.Extensions.Logging;

/// <summary>
/// Thread-safe, capacity-bounded aggregate of binding diagnostics (shared across reports).
/// Distinct entries only (de-duplicated by value equality), capped at a fixed capacity —
/// on overflow a less severe entry is evicted in favour of a more severe one and counted as
/// omitted. Each posted entry is logged immediately through the supplied logger; the first
/// capacity overflow emits one warning.
/// </summary>
internal sealed class BindingDiagnosticCollector
{
    private readonly object _sync = new();
    private readonly List<BindingDiagnostic> _items = [];
    private readonly HashSet<BindingDiagnostic> _seen = [];
    /// <summary>
    /// Indexed by the severity enum value, so this assumes exactly three severities starting at 0.
    /// </summary>
    private readonly int[] _countBySeverity = new int[3];
    private readonly int _capacity;
    private int _omitted;
    private bool _limitLogged;

    public BindingDiagnosticCollector(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(capacity, 0);
        _capacity = capacity;
    }

    /// <summary>Entries skipped or evicted because the capacity was reached.</summary>
    public int OmittedCount { get { lock (_sync) { return _omitted; } } }

    /// <summary>
    /// Posts all entries of <paramref name="source"/> from <paramref name="startIndex"/> on,
    /// distinct only, up to the capacity, and logs each newly accepted entry through <paramref name="logger"/>.
    /// </summary>
    public void Collect(IReadOnlyList<BindingDiagnostic> source, int startIndex, ILogger logger)
    {
        if (startIndex >= source.Count)
        {
            return;
        }
        List<BindingDiagnostic>? accepted = null;
        bool overflow = false;
        lock (_sync)
        {
            // A negative startIndex is clamped to 0 rather than failing.
            for (int i = Math.Max(0, startIndex); i < source.Count; i++)
            {
                var d = source[i];
                // Repeats are dropped silently, even at capacity, and are not counted as omitted.
                if (_seen.Contains(d))
                {
                    continue;
                }
                if (_items.Count >= _capacity)
                {
                    // Every distinct entry arriving at capacity is counted, including one that
                    // then gets in by evicting a lower-severity entry.
                    _omitted++;
                    if (!_limitLogged)
                    {
                        _limitLogged = true;
                        // The limit warning fires only once per collector. It is emitted after the
                        // lock is released.
                        overflow = true;
                    }
                    // Eviction also removes the entry from _seen, so the same diagnostic can be
                    // accepted again if it is posted later.
                    if (!TryEvictLessSevere(d.Severity))
                    {
                        continue;
                    }
                }
                _ = _seen.Add(d);
                _items.Add(d);
                _countBySeverity[(int)d.Severity]++;
                (accepted ??= []).Add(d);
            }
        }
        // Logging happens outside the lock, so logger calls never run while _sync is held.
        if (accepted is not null)
        {
            logger.LogBindingDiagnostics(accepted);
        }
        if (overflow)
        {
            logger.LogWarning("Binding diagnostics limit {Limit} reached; further distinct diagnostics are counted but not logged", _capacity);
        }
    }
    private bool TryEvictLessSevere(BindingDiagSeverity incoming)
    {
        // Lock held. Evict the newest entry of the lowest severity strictly below
        // the incoming one; if none, the incoming entry is omitted (counted).
        for (int s = 0; s < (int)incoming; s++)
        {
            if (_countBySeverity[s] == 0)
            {
                continue;
            }
            // Scanning from the end evicts the newest entry of that severity. The count check
            // above avoids a full scan when none exist.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if ((int)_items[i].Severity == s)
                {
                    _ = _seen.Remove(_items[i]);
                    _items.RemoveAt(i);
                    _countBySeverity[s]--;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Thread-safe copy of the aggregated diagnostics (empty list constant instead of allocation).</summary>
    public IReadOnlyList<BindingDiagnostic> Snapshot()
    {
        lock (_sync)
        {
            // The caller gets a copy; later posts do not change a snapshot already taken.
            return _items.Count == 0 ? [] : _items.ToArray();
        }
    }

    /// <summary>
    /// When an aggregating collector is present (shared report), posts the entries from
    /// <paramref name="startIndex"/> on; otherwise (standalone report, no shared collector)
    /// logs them directly through <paramref name="logger"/>.
    /// </summary>
    public static void Report(BindingDiagnosticCollector? collector, IReadOnlyList<BindingDiagnostic> diagnostics, int startIndex, ILogger logger)
    {
        if (collector is null)
        {
            // Without a collector there is no de-duplication and no cap; every entry from
            // startIndex on is logged.
            logger.LogBindingDiagnostics(diagnostics, startIndex);
        }
        else
        {
            collector.Collect(diagnostics, startIndex, logger);
        }
    }
}

/// <summary>
/// ILogger mapping of <see cref="BindingDiagnostic"/>: Error → Error, Warning → Warning,
/// Debug → Debug.
/// </summary>
internal static class BindingDiagnosticsLogging
{
    /// <summary>Logs the diagnostics from <paramref name="startIndex"/> on (the whole list by default).</summary>
    public static void LogBindingDiagnostics(this ILogger logger, IReadOnlyList<BindingDiagnostic> diagnostics, int startIndex = 0)
    {
        for (int i = Math.Max(0, startIndex); i < diagnostics.Count; i++)
        {
            var d = diagnostics[i];
            var level = d.Severity switch
            {
                BindingDiagSeverity.Error => LogLevel.Error,
                BindingDiagSeverity.Warning => LogLevel.Warning,
                _ => LogLevel.Debug,
            };
            if (d.Code is null)
            {
                logger.Log(level, "Binding {Severity} @ {JsonPath}: {Message}", d.Severity, d.JsonPath, d.Message);
            }
            else
            {
                logger.Log(level, "Binding {Severity} {Code} @ {JsonPath}: {Message}", d.Severity, d.Code, d.JsonPath, d.Message);
            }
        }
    }
}

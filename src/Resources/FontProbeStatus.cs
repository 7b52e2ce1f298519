namespace NetReporter.Resources;

/// <summary>The isolated font-probe result.</summary>
public enum FontProbeStatus
{
    /// <summary>
    /// Usable is zero, so a default-initialised status reads as usable.
    /// </summary>
    Usable,
    Rejected,
    Failed,
    TimedOut,
    Unavailable,
}

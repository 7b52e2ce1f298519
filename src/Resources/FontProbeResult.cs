namespace NetReporter.Resources;

/// <summary>The result of a font's test load in a separate process.</summary>
/// <param name="Reason">Why the font is not usable, shown to the template author.</param>
public sealed record FontProbeResult(FontProbeStatus Status, string? Reason = null)
{
    public bool IsUsable => Status == FontProbeStatus.Usable;

    /// <summary>The probe itself failed to run (timeout, no probe program), so a later attempt may
    /// succeed.</summary>
    public bool IsTransient => Status is FontProbeStatus.TimedOut or FontProbeStatus.Unavailable;
}

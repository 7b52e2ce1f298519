namespace NetReporter;

/// <summary>
/// Report přerostl strop <see cref="RenderOptions.MaxPages"/>; render se přeruší.
/// </summary>
public sealed class RenderPageLimitExceededException : Exception
{
    public RenderPageLimitExceededException(int maxPages)
        : base($"Report přesáhl povolený počet stránek ({maxPages}).")
    {
        MaxPages = maxPages;
    }

    /// <summary>Strop stránek, který render přesáhl.</summary>
    public int MaxPages { get; }
}

namespace NetReporter.Template.Fixes;

/// <summary>Why a <c>--fix</c> edit was skipped rather than applied: it had no concrete fix, it was not safe, or it no longer
/// applied to the source.</summary>
public enum QuickFixSkipReason
{
    /// <summary>
    /// NoFixAvailable is zero, so an unset reason reads as no fix available.
    /// </summary>
    NoFixAvailable,
    NotSafe,
    NoLongerApplicable,
}

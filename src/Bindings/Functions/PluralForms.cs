namespace NetReporter.Bindings.Functions;

/// <summary>The string choice <c>plural</c> makes for a count: <c>one</c> for exactly one, <c>few</c> for two to four,
/// <c>many</c> otherwise, and <c>fraction</c> (or <c>few</c>) for a non-integer count.</summary>
internal static class PluralForms
{
    public static string? Select(decimal count, string? one, string? few, string? many, string? fraction)
    {
        var absolute = Math.Abs(count);
        // Sign is ignored, so -1 selects one and -3 few; 2.5 selects fraction, or few when
        // fraction is null.
        if (absolute != decimal.Truncate(absolute))
        {
            return fraction ?? few;
        }

        if (absolute == decimal.One)
        {
            return one;
        }

        return absolute >= 2 && absolute <= 4 ? few : many;
    }
}

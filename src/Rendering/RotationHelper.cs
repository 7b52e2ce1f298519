/*
 * Classifies decimal rotation angles by exact quarter turns, normalising negatives and multiples
 * of 360 first.
 */
namespace NetReporter.Rendering;

internal static class RotationHelper
{
    /// <summary>Returns 1/2/3 when <paramref name="deg"/> is exactly a quarter/half/three-quarter turn.</summary>
    public static int? QuarterTurns(decimal deg)
    {
        // The decimal remainder keeps the sign, e.g. -90 stays -90, becomes 270, and gives 3.
        decimal d = deg % 360m;
        if (d < 0)
        {
            d += 360m;
        }

        return d switch
        {
            90m => 1,
            180m => 2,
            270m => 3,
            _ => null,
        };
    }

    public static bool IsVertical(decimal? deg)
        => deg is { } d && QuarterTurns(d) is 1 or 3;
}

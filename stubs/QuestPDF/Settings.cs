// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// The settings are accepted and kept; the plain layout always uses system fonts and never throws
// on missing font families or glyphs.
namespace QuestPDF
{
    /// <summary>Process-wide settings.</summary>
    public static class Settings
    {
        public static Infrastructure.LicenseType License { get; set; }
        public static bool UseSystemFonts { get; set; } = true;
        public static bool ThrowOnMissingFontFamilies { get; set; }
        public static bool ThrowOnMissingTextGlyphs { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Professional,
    }
}

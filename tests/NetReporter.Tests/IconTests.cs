using NetReporter.Icons;
using Xunit;

namespace NetReporter.Tests;

public class IconTests
{
    private static IconPack Pack(string version, params IconDefinition[] icons) => new("pro", version, icons);

    private static IconDefinition Icon(string name, params string[] variants) =>
        new(name, name, null, [], [], variants.ToDictionary(v => v, _ => new IconShape(640, 512, [new IconPath("M0 0h640v512z", false)])));

    [Fact]
    public void DefaultFindsIconsByNameAndVariant()
    {
        var plain = IconCatalog.Default.FindIcon("house");
        var regular = IconCatalog.Default.FindIcon("fa-star", "regular");
        var unknown = IconCatalog.Default.FindIcon("no-such-icon");

        Assert.Equal((IconLookupStatus.Exact, "solid", "free"), (plain.Status, plain.Glyph!.Variant, plain.Glyph.Edition));
        Assert.Equal((IconLookupStatus.Exact, "star", "regular"), (regular.Status, regular.Glyph!.Name, regular.Glyph.Variant));
        Assert.Equal(IconLookupStatus.Missing, unknown.Status);
        Assert.Null(unknown.Glyph);
    }

    [Fact]
    public void DefaultGivesEmojiSvg()
    {
        Assert.True(IconCatalog.Default.TryGetEmojiSvg("❤️", out var svg));
        Assert.StartsWith("<svg", svg);
        Assert.False(IconCatalog.Default.TryGetEmojiSvg("x", out _));
    }

    [Fact]
    public void CreateReadsPacksSavedInTheFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using (var file = File.Create(Path.Combine(folder, "fa-pro-99.0.0.pack.gz")))
            {
                Pack("99.0.0", Icon("only-in-folder", "thin")).Save(file);
            }

            var found = IconCatalog.Create(folder).FindIcon("only-in-folder");

            Assert.Equal((IconLookupStatus.Exact, "thin", "pro", "99.0.0"), (found.Status, found.Glyph!.Variant, found.Glyph.Edition, found.Glyph.Version));
            Assert.Equal(IconLookupStatus.Missing, IconCatalog.Default.FindIcon("only-in-folder").Status);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SubstitutesAreApproximatedAndIconsWithoutVariantsAreMissing()
    {
        var catalog = new IconCatalog([Pack("1.0.0", Icon("bell", "regular"), Icon("empty"))]);

        var light = catalog.FindIcon("bell", "light");
        var otherVersion = catalog.FindIcon("bell", null, "2");

        Assert.Equal((IconLookupStatus.Approximated, "regular"), (light.Status, light.Glyph!.Variant));
        Assert.Equal((IconLookupStatus.Approximated, "1.0.0"), (otherVersion.Status, otherVersion.Glyph!.Version));
        Assert.NotNull(otherVersion.Message);
        Assert.Equal(IconLookupStatus.Missing, catalog.FindIcon("empty").Status);
    }
}

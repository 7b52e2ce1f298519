/*
 * Builds two compressed packs in the given output folder from two gzipped package tarballs. The
 * icon tarball goes whole to the builder, and the resulting pack is saved under a name made from
 * its edition and version. The emoji tarball is read entry by entry: each SVG is kept by its file
 * name, and the package manifest supplies the version used in the output name.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using NetReporter.Icons;

// Makes the packs src/icons/ embeds from the tarballs `npm pack` gives (make.sh runs it):
//   IconPacks <fontawesome-free.tgz> <twemoji-svg.tgz> <output folder>
// The FontAwesome pack goes to fa-free-<version>.pack.gz (IconPack.Save), the emoji to
// twemoji-<version>.nrep.gz (EmojiPack.Write, keyed by the SVG file name).
if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: IconPacks <fontawesome-free.tgz> <twemoji-svg.tgz> <output folder>");
    // Exit code 2 marks wrong usage, and 0 marks success.
    return 2;
}

IconPack icons;
using (var tarball = File.OpenRead(args[0]))
{
    icons = IconPackBuilder.FromFontAwesomePackage(tarball);
}
var iconFile = Path.Combine(args[2], $"fa-{icons.Edition}-{icons.Version}.pack.gz");
using (var output = File.Create(iconFile))
{
    icons.Save(output);
}
Console.WriteLine($"{iconFile}: {icons.Count} icons, {new FileInfo(iconFile).Length} bytes");

var emoji = new Dictionary<string, string>(StringComparer.Ordinal);
// This version is used in the file name when the tarball has no package/package.json.
var emojiVersion = "0";
using (var tarball = File.OpenRead(args[1]))
using (var gzip = new GZipStream(tarball, CompressionMode.Decompress))
using (var tar = new TarReader(gzip))
{
    while (tar.GetNextEntry() is { } entry)
    {
        // Entries without content, such as directories, are skipped.
        if (entry.DataStream == null)
        {
            continue;
        }
        using var reader = new StreamReader(entry.DataStream, Encoding.UTF8);
        if (entry.Name.EndsWith(".svg", StringComparison.Ordinal))
        {
            // Keys are file names without extension, compared ordinally; a later entry with the
            // same name overwrites an earlier one.
            emoji[Path.GetFileNameWithoutExtension(entry.Name)] = reader.ReadToEnd();
        }
        else if (entry.Name == "package/package.json")
        {
            emojiVersion = System.Text.Json.JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("version").GetString()!;
        }
    }
}
var emojiFile = Path.Combine(args[2], $"twemoji-{emojiVersion}.nrep.gz");
using (var output = File.Create(emojiFile))
{
    EmojiPack.Write(output, emoji);
}
Console.WriteLine($"{emojiFile}: {emoji.Count} emoji, {new FileInfo(emojiFile).Length} bytes");
return 0;

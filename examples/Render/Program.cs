// Renders a template and a data file to an output file; the format follows the output's extension.
// Usage: Render <template.json> <data.json> <output.pdf|html|json|svg|png|jpg|webp>
//        [--watermark TEXT] [--debug] [--no-local-files] [--allow-private-network]
// Relative image and PDF sources in the template are read beside the template.
using NetReporter;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: Render <template.json> <data.json> <output.pdf|html|json|svg|png|jpg|webp> " +
                            "[--watermark TEXT] [--debug] [--no-local-files] [--allow-private-network]");
    return 2;
}

// Arguments are made absolute before the current directory changes below, so relative paths
// resolve from the directory the tool was started in.
var templatePath = Path.GetFullPath(args[0]);
var dataPath = Path.GetFullPath(args[1]);
var outputPath = Path.GetFullPath(args[2]);
var flags = args.Skip(3).ToList();
// The watermark text is the argument after --watermark; if the flag is the last argument,
// Watermark stays null.
var watermarkAt = flags.IndexOf("--watermark");

// The extension is lowercased first, so "OUT.PDF" selects PDF; an unknown extension throws before
// any file is opened.
var format = Path.GetExtension(outputPath).ToLowerInvariant() switch
{
    ".pdf" => RenderFormat.Pdf,
    ".html" or ".htm" => RenderFormat.Html,
    ".json" => RenderFormat.Json,
    ".svg" => RenderFormat.Svg,
    ".png" => RenderFormat.Png,
    ".jpg" or ".jpeg" => RenderFormat.Jpeg,
    ".webp" => RenderFormat.Webp,
    var other => throw new ArgumentException($"Unknown output extension '{other}'."),
};

// --no-local-files turns off both local image and local PDF sources, while private-network sources
// stay off unless their flag is given.
var options = new RenderOptions
{
    Format = format,
    Watermark = watermarkAt >= 0 && watermarkAt + 1 < flags.Count ? flags[watermarkAt + 1] : null,
    DebugMode = flags.Contains("--debug"),
    AllowLocalImageSources = !flags.Contains("--no-local-files"),
    AllowLocalPdfSources = !flags.Contains("--no-local-files"),
    AllowPrivateNetworkSources = flags.Contains("--allow-private-network"),
    OnBindingDiagnostics = (diagnostics, omitted) =>
    {
        foreach (var d in diagnostics)
        {
            // The code is printed only when present, followed by the JSON path and the message,
            // all on stderr.
            Console.Error.WriteLine($"{d.Severity}{(d.Code is null ? "" : " " + d.Code)} {d.JsonPath}: {d.Message}");
        }

        if (omitted > 0)
        {
            Console.Error.WriteLine($"... and {omitted} more diagnostics");
        }
    },
};

await using var template = File.OpenRead(templatePath);
await using var data = File.OpenRead(dataPath);
// The current directory is set before rendering because the template's relative sources are
// resolved from its folder; outputPath is already absolute, so this change does not affect it.
Directory.SetCurrentDirectory(Path.GetDirectoryName(templatePath)!);

// RenderAsync completes before File.Create runs, so a render that throws leaves no new output
// file.
await using var output = await new ReportRenderer().RenderAsync(template, data, options);
await using (var file = File.Create(outputPath))
{
    await output.CopyToAsync(file);
}

Console.WriteLine($"{format}: {outputPath} ({new FileInfo(outputPath).Length} B)");
return 0;

// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Document operations run Debian's qpdf program at Save. Accepted and ignored: the attachment's
// Relationship (qpdf's command line cannot set it).
using System.Diagnostics;

namespace QuestPDF.Fluent;

/// <summary>Operations on an existing PDF file, performed together by <see cref="Save"/>.</summary>
public sealed class DocumentOperation
{
    private readonly string _input;
    private readonly List<string> _merged = [];
    private readonly List<string> _options = [];

    private DocumentOperation(string filePath) => _input = filePath;

    public static DocumentOperation LoadFile(string filePath) => new(filePath);

    /// <summary>Appends all pages of another PDF.</summary>
    public DocumentOperation MergeFile(string filePath)
    {
        _merged.Add(filePath);
        return this;
    }

    /// <summary>Draws pages of another PDF under the pages of the (merged) document.</summary>
    public DocumentOperation UnderlayFile(LayerConfiguration configuration)
    {
        _options.AddRange(["--underlay", configuration.FilePath]);
        if (configuration.TargetPages != null) _options.Add("--to=" + configuration.TargetPages);
        if (configuration.SourcePages != null) _options.Add("--from=" + configuration.SourcePages);
        if (configuration.RepeatSourcePages != null) _options.Add("--repeat=" + configuration.RepeatSourcePages);
        _options.Add("--");
        return this;
    }

    public DocumentOperation AddAttachment(DocumentAttachment attachment)
    {
        _options.AddRange(["--add-attachment", attachment.FilePath]);
        if (attachment.Key != null) _options.Add("--key=" + attachment.Key);
        if (attachment.AttachmentName != null) _options.Add("--filename=" + attachment.AttachmentName);
        if (attachment.MimeType != null) _options.Add("--mimetype=" + attachment.MimeType);
        if (attachment.Description != null) _options.Add("--description=" + attachment.Description);
        if (attachment.CreationDate is { } created) _options.Add("--creationdate=" + PdfDate(created));
        if (attachment.ModificationDate is { } modified) _options.Add("--moddate=" + PdfDate(modified));
        _options.Add("--");
        return this;
    }

    public DocumentOperation Encrypt(Encryption256Bit encryption)
    {
        _options.AddRange([
            "--encrypt", encryption.UserPassword, encryption.OwnerPassword, "256",
            "--print=" + (encryption.AllowPrinting ? "full" : "none"),
            "--extract=" + YesNo(encryption.AllowContentExtraction),
            "--form=" + YesNo(encryption.AllowFillingForms),
            "--modify-other=" + YesNo(encryption.AllowModification),
            "--annotate=" + YesNo(encryption.AllowAnnotation),
            "--assemble=" + YesNo(encryption.AllowAssembly),
        ]);
        if (!encryption.EncryptMetadata) _options.Add("--cleartext-metadata");
        _options.Add("--");
        return this;
    }

    /// <summary>Runs one qpdf process; exit code 3 means warnings only.</summary>
    public void Save(string filePath)
    {
        // This stub starts a qpdf program found on the PATH, whereas QuestPDF performs these
        // operations through its bundled native library.
        var start = new ProcessStartInfo("qpdf") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(_input);
        if (_merged.Count > 0)
        {
            start.ArgumentList.Add("--pages");
            foreach (var file in _merged.Prepend(".")) { start.ArgumentList.Add(file); start.ArgumentList.Add("1-z"); }
            start.ArgumentList.Add("--");
        }
        foreach (var option in _options) start.ArgumentList.Add(option);
        start.ArgumentList.Add(filePath);

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode is 0 or 3) return;
        // qpdf names the failing file in its lines; its own "qpdf: " prefix is dropped.
        var lines = (error + "\n" + output.Result).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.StartsWith("qpdf: ", StringComparison.Ordinal) ? line[6..] : line);
        throw new Exception("QuestPDF could not perform document operation: " + string.Join("\n", lines));
    }

    private static string YesNo(bool value) => value ? "y" : "n";

    private static string PdfDate(DateTime date) => "D:" + date.ToUniversalTime().ToString("yyyyMMddHHmmss") + "Z";

    /// <summary>A PDF laid under pages; page ranges use qpdf's syntax ("1", "1-3", "z").</summary>
    public sealed class LayerConfiguration
    {
        public string FilePath { get; init; } = string.Empty;
        public string? TargetPages { get; init; }
        public string? SourcePages { get; init; }
        public string? RepeatSourcePages { get; init; }
    }

    public sealed class DocumentAttachment
    {
        public string? Key { get; init; }
        public string? AttachmentName { get; init; }
        public string FilePath { get; init; } = string.Empty;
        public string? MimeType { get; init; }
        public string? Description { get; init; }
        public DateTime? CreationDate { get; init; }
        public DateTime? ModificationDate { get; init; }
        public DocumentAttachmentRelationship Relationship { get; init; }
    }

    public enum DocumentAttachmentRelationship
    {
        Data,
        Source,
        Alternative,
        Supplement,
        Unspecified,
    }

    public sealed class Encryption256Bit
    {
        public string UserPassword { get; init; } = string.Empty;
        public string OwnerPassword { get; init; } = string.Empty;
        public bool AllowPrinting { get; init; }
        public bool AllowContentExtraction { get; init; }
        public bool AllowFillingForms { get; init; }
        public bool AllowModification { get; init; }
        public bool AllowAnnotation { get; init; }
        public bool AllowAssembly { get; init; }
        public bool EncryptMetadata { get; init; }
    }
}

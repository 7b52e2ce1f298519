/*
 * Applies optional post-processing to an already generated PDF. The base, letterhead, appended
 * PDFs and attachment bytes are written as files into a fresh work directory for each call. A
 * QuestPDF DocumentOperation is built over those paths, saved to output.pdf and read back into a
 * new stream. Process prepares the files, and RunJob keeps calling ExecuteJob. When a plain
 * Exception names the letterhead or an appended file, TryDropFailingSource changes the shared Job
 * and the operation is retried. Error text has work-directory paths and source prefixes removed
 * and is shortened before it reaches warnings or the final exception.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using NetReporter.Bindings;
using NetReporter.Template.Ast;
using QuestPDF.Fluent;
using Microsoft.Extensions.Logging;

namespace NetReporter.Rendering.Pdf;

/// <summary>
/// Volitelný postprocess báze PDF knihovnou QuestPDF: podklad (letterhead), připojená PDF,
/// přílohy a šifrování. Soubory se knihovně předají jako <b>cesty</b> (ne streamy).
/// 
/// Pracovní soubory leží ve vlastním podadresáři dočasného adresáře; celý adresář se po dokončení
/// odstraní, i při selhání.
/// 
/// Když vadný podklad nebo připojené PDF shodí operaci, zdroj se vypustí a operace se zopakuje;
/// dokument se vykreslí aspoň bez přidání a varování označí konkrétní zdroj a důvod z chybového
/// hlášení QuestPDF.
/// </summary>
internal sealed partial class PdfPostProcessor
{
    /// <summary>
    /// The names are fixed because each call gets its own directory, so calls do not collide on the
    /// same file names.
    /// </summary>
    private const string WorkDirectoryPrefix = "netreporter-pdf-";
    private const string InputFile = "input.pdf";
    private const string OutputFile = "output.pdf";
    private const string LetterheadFile = "letterhead.pdf";
    /// <summary>
    /// Truncate keeps 299 characters and adds an ellipsis, so a shortened reason is exactly this
    /// length.
    /// </summary>
    private const int MaxReasonLength = 300;

    private readonly ILogger _logger;
    /// <summary>
    /// When this is null, CreateWorkDirectory uses Directory.CreateTempSubdirectory instead of
    /// building a path under this root.
    /// </summary>
    private readonly string? _tempRoot;

    /// <param name="tempRoot">
    /// Kořen pracovních adresářů. <c>null</c> = systémový dočasný adresář.
    /// </param>
    public PdfPostProcessor(ILogger logger, string? tempRoot = null)
    {
        _logger = logger;
        _tempRoot = tempRoot;
    }

    /// <summary>
    /// U prázdného plánu vrací předaný stream beze změny, jinak stream s výsledkem postprocessu.
    /// </summary>
    public MemoryStream Process(
        MemoryStream generated,
        PdfPostProcessingPlan plan,
        List<BindingDiagnostic> warnings,
        CancellationToken cancellationToken)
    {
        // The same instance comes back and its Position is left as it was, unlike the empty-job
        // path in RunJob, which rewinds it.
        if (plan.IsEmpty) return generated;
        cancellationToken.ThrowIfCancellationRequested();
        var stopwatch = Stopwatch.StartNew();
        // The directory is created outside the try, so if creation throws there is nothing for the
        // finally block to delete.
        var directory = CreateWorkDirectory();
        try
        {
            // File names are numbered from one with two digits: the first append is append-01.pdf
            // and the tenth is append-10.pdf. Attachments get .bin names, so Mentions and
            // SourcePrefix, which look for .pdf names, never match them.
            var job = new Job(
                plan.Letterhead,
                plan.Appends.Select((source, index) => new AppendFile(source, $"append-{index + 1:D2}.pdf")).ToList(),
                plan.Attachments.Select((attachment, index) => new AttachmentFile(attachment, $"attachment-{index + 1:D2}.bin")).ToList(),
                plan.Encryption,
                plan.TimestampUtc);

            // WriteFile uses FileMode.CreateNew, which works here only because the directory is
            // new and each name is written once.
            WriteFile(Path.Combine(directory, InputFile), generated);
            if (job.Letterhead is not null) WriteFile(Path.Combine(directory, LetterheadFile), job.Letterhead.Content);
            foreach (var append in job.Appends) WriteFile(Path.Combine(directory, append.FileName), append.Source.Content);
            foreach (var attachment in job.Attachments) WriteFile(Path.Combine(directory, attachment.FileName), attachment.Attachment.Content.Span);
            var prepared = RunJob(directory, job, plan.GeneratedPageCount, generated, warnings, cancellationToken);
            // The counts and letterhead mode come from the job after RunJob has changed it, so
            // dropped sources are not counted.
            _logger.LogInformation("PDF post-processing: letterhead={Letterhead}, append={AppendCount}, attachments={AttachmentCount}, encrypted={Encrypted}, {DurationMs} ms", job.Letterhead?.Pages.ToString() ?? "none", job.Appends.Count, job.Attachments.Count, job.Encryption is not null, stopwatch.ElapsedMilliseconds);
            return prepared;
        }
        finally
        {
            DeleteDirectory(directory);
        }
    }

    /// <summary>
    /// Spustí operaci; při selhání zkusí vadný zdroj vypustit a operaci opakovat. Když job zůstane
    /// prázdný, vrátí se báze beze změny; bez identifikovatelného zdroje selhání operace propadne.
    /// </summary>
    private MemoryStream RunJob(
        string directory,
        Job job,
        int pageCount,
        MemoryStream generated,
        List<BindingDiagnostic> warnings,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (job.IsEmpty)
            {
                // This is reached when every source has been dropped, for example a plan with one
                // unreadable append and nothing else. The caller's own stream is rewound and
                // returned, not a copy.
                generated.Position = 0;
                return generated;
            }
            try
            {
                return ExecuteJob(directory, job, pageCount, cancellationToken);
            }
            catch (Exception exception) when (exception.GetType() == typeof(Exception))
            {
                // The filter catches only exceptions whose runtime type is exactly Exception, so
                // OperationCanceledException, IO errors and other derived types propagate
                // untouched. Each retry either removes a source or switches FirstAndRest to All,
                // which can happen only once. The loop therefore ends with a result, an empty job
                // or this throw.
                if (!TryDropFailingSource(exception.Message, directory, job, warnings))
                    throw new InvalidOperationException("Post-processing PDF selhal: " + DescribeFailure(exception.Message, directory), exception);
            }
        }
    }

    private static MemoryStream ExecuteJob(string directory, Job job, int pageCount, CancellationToken cancellationToken)
    {
        // Appends are merged before the underlay is applied. CreateLayer targets pages 1 to
        // pageCount, the generated page count, so the letterhead covers only the base pages.
        // Encryption is applied last.
        var document = DocumentOperation.LoadFile(Path.Combine(directory, InputFile));
        foreach (var append in job.Appends) document = document.MergeFile(Path.Combine(directory, append.FileName));
        if (job.Letterhead is { } letterhead) document = document.UnderlayFile(CreateLayer(Path.Combine(directory, LetterheadFile), letterhead.Pages, pageCount));
        foreach (var attachment in job.Attachments) document = document.AddAttachment(CreateAttachment(Path.Combine(directory, attachment.FileName), attachment.Attachment, job.TimestampUtc));
        if (job.Encryption is { } encryption) document = document.Encrypt(CreateEncryption(encryption));

        var outputPath = Path.Combine(directory, OutputFile);
        // Cancellation is checked before and after Save, but the save itself is not interrupted.
        cancellationToken.ThrowIfCancellationRequested();
        document.Save(outputPath);
        cancellationToken.ThrowIfCancellationRequested();

        var bytes = File.ReadAllBytes(outputPath);
        // The stream is publicly visible, so a later TryGetBuffer on the result can reach its
        // array without copying.
        return new MemoryStream(bytes, 0, bytes.Length, writable: true, publiclyVisible: true);
    }

    internal static DocumentOperation.LayerConfiguration CreateLayer(string path, LetterheadPages pages, int pageCount)
    {
        // A page count of zero or less is treated as one. With pageCount 5, everyPage is "1-5";
        // with pageCount 1 it is "1".
        var total = Math.Max(1, pageCount);
        var everyPage = total == 1 ? "1" : $"1-{total}";
        // First puts letterhead page 1 on target page 1 only. FirstAndRest also sets
        // RepeatSourcePages "2" for longer documents, and a one-page document falls back to page 1
        // alone, so a one-page letterhead does not go out of range there. All other values repeat
        // source page 1 across every page.
        return pages switch
        {
            LetterheadPages.First => new() { FilePath = path, TargetPages = "1", SourcePages = "1" },
            LetterheadPages.FirstAndRest => total == 1
                ? new() { FilePath = path, TargetPages = "1", SourcePages = "1" }
                : new() { FilePath = path, TargetPages = everyPage, SourcePages = "1", RepeatSourcePages = "2" },
            _ => new() { FilePath = path, TargetPages = everyPage, SourcePages = "1", RepeatSourcePages = "1" },
        };
    }

    /// <summary>
    /// The creation and modification dates come from the plan's timestamp rather than the clock.
    /// Any relationship value not listed maps to Unspecified.
    /// </summary>
    internal static DocumentOperation.DocumentAttachment CreateAttachment(string path, PdfAttachmentFile attachment, DateTime timestampUtc) => new()
    {
        Key = attachment.FileName,
        AttachmentName = attachment.FileName,
        FilePath = path,
        MimeType = attachment.MimeType,
        Description = attachment.Description,
        CreationDate = timestampUtc,
        ModificationDate = timestampUtc,
        Relationship = attachment.Relationship switch
        {
            PdfAttachmentRelationship.Data => DocumentOperation.DocumentAttachmentRelationship.Data,
            PdfAttachmentRelationship.Source => DocumentOperation.DocumentAttachmentRelationship.Source,
            PdfAttachmentRelationship.Alternative => DocumentOperation.DocumentAttachmentRelationship.Alternative,
            PdfAttachmentRelationship.Supplement => DocumentOperation.DocumentAttachmentRelationship.Supplement,
            _ => DocumentOperation.DocumentAttachmentRelationship.Unspecified,
        },
    };

    /// <summary>
    /// A null user password becomes an empty string.
    /// </summary>
    internal static DocumentOperation.Encryption256Bit CreateEncryption(PdfEncryption encryption) => new()
    {
        UserPassword = encryption.UserPassword ?? string.Empty,
        OwnerPassword = encryption.OwnerPassword,
        AllowPrinting = encryption.AllowPrinting,
        AllowContentExtraction = encryption.AllowContentExtraction,
        AllowFillingForms = encryption.AllowFillingForms,
        AllowModification = encryption.AllowModification,
        AllowAnnotation = encryption.AllowAnnotation,
        AllowAssembly = encryption.AllowAssembly,
        EncryptMetadata = encryption.EncryptMetadata,
    };

    /// <summary>
    /// Najde ve hlášení zdroj, který operaci shodil — letterhead nebo některý append — a vypustí
    /// ho z jobu s varováním (u letterheadu s <c>FirstAndRest</c> mimo rozsah stránek se jen přepne
    /// na <c>All</c>). Vrátí true, pokud se zdroj našel.
    /// </summary>
    private static bool TryDropFailingSource(string message, string directory, Job job, List<BindingDiagnostic> warnings)
    {
        // The letterhead is checked before appends, so a message that names both drops or switches
        // the letterhead first.
        if (job.Letterhead is { } letterhead && Mentions(message, LetterheadFile))
        {
            // An out-of-range failure with FirstAndRest switches the mode to All instead of
            // dropping the letterhead. A failure on the next try then drops it through the branch
            // below.
            if (letterhead.Pages == LetterheadPages.FirstAndRest && message.Contains("out of range", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(BindingDiagnostic.Warning("Podklad má jen jednu stránku, ale pages = FirstAndRest vyžaduje dvě (první a pokračovací): použije se první stránka podkladu pro všechny stránky.", letterhead.JsonPath, "NRP036"));
                job.Letterhead = letterhead with { Pages = LetterheadPages.All };
                return true;
            }
            warnings.Add(BindingDiagnostic.Warning("PDF podkladu nejde zpracovat (" + DescribeSourceFailure(message, directory) + "); dokument se vykreslí bez podkladu.", letterhead.JsonPath, "NRP036"));
            job.Letterhead = null;
            return true;
        }
        // The first append whose file name appears in the message is removed from the list. Its
        // file stays in the directory but is no longer merged.
        if (job.Appends.FirstOrDefault(append => Mentions(message, append.FileName)) is { } source)
        {
            warnings.Add(BindingDiagnostic.Warning("Připojené PDF nejde zpracovat (" + DescribeSourceFailure(message, directory) + "); dokument se vykreslí bez něj.", source.Source.JsonPath, "NRP036"));
            job.Appends.Remove(source);
            return true;
        }
        return false;
    }

    private static bool Mentions(string message, string fileName) => message.Contains(fileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Chybové řádky hlášení očištěné od cest a prefixů zdroje, spojené středníkem.</summary>
    private static string DescribeFailure(string message, string directory)
    {
        // Joins every relevant line for the exception thrown when no source can be dropped. An
        // empty result falls back to the fixed text.
        var lines = RelevantLines(message, directory).Select(line => SourcePrefix().Replace(line, string.Empty).Trim()).Where(line => line.Length > 0);
        var joined = string.Join("; ", lines);
        return Truncate(joined.Length > 0 ? joined : "neznámá chyba qpdf");
    }

    /// <summary>
    /// Poslední chybový řádek hlášení očištěný od cest a prefixu zdroje.
    /// </summary>
    private static string DescribeSourceFailure(string message, string directory)
    {
        var lines = RelevantLines(message, directory);
        // Only the last relevant line is kept for a warning about one source.
        var line = lines.Count > 0 ? lines[^1] : "neznámá chyba qpdf";
        line = SourcePrefix().Replace(line, string.Empty).Trim();
        return Truncate(line.Length > 0 ? line : "neznámá chyba qpdf");
    }

    private static List<string> RelevantLines(string message, string directory)
    {
        // The directory is removed in three forms: with the native separator, with forward
        // slashes, then bare. The longer forms go first so no separator is left behind. For
        // example, "/tmp/netreporter-pdf-x/append-01.pdf: damaged" becomes "append-01.pdf:
        // damaged". The QuestPDF preamble is then removed and the text is split into trimmed,
        // non-empty lines.
        var lines = message.Replace(directory + Path.DirectorySeparatorChar, string.Empty, StringComparison.OrdinalIgnoreCase).Replace(directory.Replace('\\', '/') + "/", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(directory, string.Empty, StringComparison.OrdinalIgnoreCase).Replace("QuestPDF could not perform document operation:", string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Lines starting with WARNING: are dropped, unless every line is a warning, in which case
        // all lines are kept.
        var fatal = lines.Where(l => !l.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase)).ToList();
        return fatal.Count > 0 ? fatal : lines;
    }

    /// <summary>
    /// For example, a 400-character reason becomes its first 299 characters followed by "…".
    /// </summary>
    private static string Truncate(string text) => text.Length > MaxReasonLength ? text[..(MaxReasonLength - 1)] + "…" : text;

    /// <summary>
    /// Anchored at the start, this removes an optional qpdfjob prefix up to its colon, then an
    /// optional "input.pdf:", "output.pdf:", "letterhead.pdf:" or "append-N.pdf:" with its trailing
    /// spaces.
    /// </summary>
    [GeneratedRegex(@"^(qpdfjob[^:]*:\s*)?((input|output|letterhead|append-\d+)\.pdf:\s*)?", RegexOptions.IgnoreCase)]
    private static partial Regex SourcePrefix();

    private string CreateWorkDirectory()
    {
        // Under an explicit root, the root is created if missing and a subdirectory named with the
        // prefix and a 32-digit hex GUID is added.
        if (_tempRoot is null) return Directory.CreateTempSubdirectory(WorkDirectoryPrefix).FullName;
        Directory.CreateDirectory(_tempRoot);
        var path = Path.Combine(_tempRoot, WorkDirectoryPrefix + Guid.NewGuid().ToString("N"));
        // On non-Windows systems the directory gets owner-only read, write and execute
        // permissions.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static void WriteFile(string path, MemoryStream content)
    {
        // The exposed buffer segment is written without copying; otherwise ToArray copies the
        // contents. Either way the whole content is written, whatever the stream's Position is.
        if (content.TryGetBuffer(out var buffer)) WriteFile(path, buffer);
        else WriteFile(path, content.ToArray());
    }

    private static void WriteFile(string path, ReadOnlySpan<byte> content)
    {
        // CreateNew throws if the file already exists, and FileShare.None keeps others from
        // opening it while it is written.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(content);
    }

    private void DeleteDirectory(string directory)
    {
        // Deletion failures are logged, not thrown, so they cannot replace the returned result or
        // an exception already propagating from Process.
        try { Directory.Delete(directory, recursive: true); }
        catch (Exception exception) { _logger.LogWarning(exception, "PDF post-processing: temporary directory {Directory} could not be deleted", directory); }
    }

    /// <summary>
    /// Pairs a PDF source with the name of its file in the work directory.
    /// </summary>
    private sealed record AppendFile(PdfSource Source, string FileName);

    private sealed record AttachmentFile(PdfAttachmentFile Attachment, string FileName);

    /// <summary>
    /// Only Letterhead and the Appends list change during retries. Attachments and Encryption stay
    /// fixed, so a job that has either one never becomes empty.
    /// </summary>
    private sealed class Job(PdfLayer? letterhead, List<AppendFile> appends, List<AttachmentFile> attachments, PdfEncryption? encryption, DateTime timestampUtc)
    {
        public PdfLayer? Letterhead { get; set; } = letterhead;

        public List<AppendFile> Appends { get; } = appends;

        public List<AttachmentFile> Attachments { get; } = attachments;

        public PdfEncryption? Encryption { get; } = encryption;

        public DateTime TimestampUtc { get; } = timestampUtc;

        public bool IsEmpty => Letterhead is null && Appends.Count == 0 && Attachments.Count == 0 && Encryption is null;
    }
}

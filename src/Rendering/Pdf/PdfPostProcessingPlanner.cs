/*
 * Plans what happens to a generated PDF after rendering. It evaluates the letterhead and
 * appended-PDF sources from the template against the session's root context and loads them, then
 * collects attachments from the render options, the input data JSON and an ISDOC document built
 * from the template. Plan creates one BindingRuntime, which is shared by source resolution and the
 * ISDOC step, and it reports unusable sources as warnings in the caller's list instead of failing.
 * Attachments are added in a fixed order (option attachments, then data.json, then ISDOC), so each
 * later duplicate check sees the earlier entries. Encryption and the timestamp pass into the plan
 * unchanged.
 */
using NetReporter.Bindings;
using NetReporter.Isdoc;
using NetReporter.Rendering.Resources;
using NetReporter.Runtime.Session;
using NetReporter.Template.Ast;
using NetReporter.Template.Parsing;

namespace NetReporter.Rendering.Pdf;

/// <summary>Připojené PDF načtené ze šablony spolu s JSON cestou, ke které se vztahují diagnostiky.</summary>
internal sealed record PdfSource(string JsonPath, byte[] Content);

/// <summary>PDF použité jako hlavičkový papír (`page.letterhead`) se stránkovým výběrem.</summary>
internal sealed record PdfLayer(string JsonPath, byte[] Content, LetterheadPages Pages);

/// <summary>Příloha plánu s dořešeným MIME typem.</summary>
internal sealed record PdfAttachmentFile(
    string FileName,
    ReadOnlyMemory<byte> Content,
    string MimeType,
    string Description,
    PdfAttachmentRelationship Relationship);

/// <summary>
/// Plán dodatečného zpracování PDF vykresleného QuestPDF: podklad, připojená PDF, přílohy, šifrování a časové razítko.
/// </summary>
internal sealed record PdfPostProcessingPlan(
    int GeneratedPageCount,
    PdfLayer? Letterhead,
    IReadOnlyList<PdfSource> Appends,
    IReadOnlyList<PdfAttachmentFile> Attachments,
    PdfEncryption? Encryption,
    DateTime TimestampUtc)
{
    /// <summary>Není co dodatečně zpracovat: bez podkladu, připojených PDF, příloh i šifrování.</summary>
    public bool IsEmpty => Letterhead is null && Appends.Count == 0 && Attachments.Count == 0 && Encryption is null;
}

/// <summary>
/// Sestavuje <see cref="PdfPostProcessingPlan"/> ze šablony, vstupních dat a voleb renderu.
/// </summary>
internal static class PdfPostProcessingPlanner
{
    /// <summary>JSON cesta zdroje hlavičkového papíru.</summary>
    public const string LetterheadPath = "$.page.letterhead.src";

    /// <summary>
    /// Vyhodnotí a načte podklad a připojená PDF, sestaví přílohy (z voleb renderu, vstupní data, ISDOC) a vrátí plán.
    /// Zdroje, které nejde načíst, se vynechají a ohlásí jako varování v <paramref name="diagnostics"/>.
    /// </summary>
    public static PdfPostProcessingPlan Plan(
        TemplateDocument template,
        RenderSession session,
        RenderOptions options,
        RenderResourceContext resources,
        string dataJson,
        DateTime timestampUtc,
        int generatedPageCount,
        List<BindingDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        // One runtime, limited by the caller's expression count, serves every source evaluation
        // and the ISDOC builder within this plan.
        var runtime = new BindingRuntime(new BindingEvaluator(options.MaxCSharpExpressions));

        PdfLayer? letterhead = null;
        if (template.Page.Letterhead is { } paper)
        {
            // If the source evaluates to empty text or fails to load, letterhead stays null and a
            // warning is the only trace of it.
            var content = ResolveSource(
                paper.Src,
                LetterheadPath,
                "Podklad",
                "PDF se vykreslí bez podkladu",
                resources,
                runtime,
                session,
                diagnostics,
                cancellationToken);
            if (content != null)
            {
                letterhead = new PdfLayer(LetterheadPath, content, paper.Pages);
            }
        }

        var appends = new List<PdfSource>();
        // A missing meta or document section yields null, which skips the whole append step.
        var appendList = template.Meta?.Document?.Append;
        if (appendList is { Count: > 0 })
        {
            for (var i = 0; i < appendList.Count; i++)
            {
                // The path uses the template list's count and index, not the number loaded, so
                // diagnostics point at template positions; e.g. with three entries the second is
                // "$.meta.document.append[1]".
                var jsonPath = AppendPath(appendList.Count, i);
                var content = ResolveSource(
                    appendList[i],
                    jsonPath,
                    "Připojené PDF",
                    "PDF se vykreslí bez něj",
                    resources,
                    runtime,
                    session,
                    diagnostics,
                    cancellationToken);
                // Failed entries are dropped, so appends can be shorter than the template list.
                if (content != null)
                {
                    appends.Add(new PdfSource(jsonPath, content));
                }
            }
        }

        // Every conformance other than None triggers the risk warning, at most once per category;
        // all loaded appended PDFs share one warning at the unindexed list path.
        if (options.PdfConformance != PdfConformance.None)
        {
            if (letterhead != null)
            {
                diagnostics.Add(PdfAConformanceRisk("Hlavičkový papír", LetterheadPath));
            }
            if (appends.Count > 0)
            {
                diagnostics.Add(PdfAConformanceRisk("Připojené PDF", "$.meta.document.append"));
            }
        }

        var attachments = new List<PdfAttachmentFile>();
        // Option attachments come first and are only given a resolved MIME type; duplicates among
        // them are not checked here.
        foreach (var attachment in options.Attachments ?? Array.Empty<PdfAttachment>())
        {
            attachments.Add(ToFile(attachment));
        }

        // The render option overrides the template: an explicit false disables embedding even when
        // the template enables it, and null falls back to the template value, then to false.
        if (options.EmbedData ?? template.Meta?.Document?.EmbedData ?? false)
        {
            // Only PdfA2B blocks embedding; None and other conformance levels allow it.
            if (options.PdfConformance == PdfConformance.PdfA2B)
            {
                diagnostics.Add(BindingDiagnostic.Warning(
                    "Vstupní data (meta.document.embedData) se do PDF nevloží: PDF/A-2b nepovoluje přílohy (PDF/A-3b ano).",
                    "$.meta.document.embedData",
                    "NRP037"));
            }
            else
            {
                // The match ignores case, so an option attachment named "DATA.JSON" also throws.
                // Unlike the other problems handled here, this one is an exception rather than a
                // diagnostic, and it is raised only when data is actually embedded.
                if (attachments.Any(a => string.Equals(a.FileName, "data.json", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException(
                        "Název přílohy 'data.json' je vyhrazený pro vstupní data (meta.document.embedData).",
                        nameof(options));
                }

                // The dataJson string is encoded to UTF-8 as given, without reparsing.
                attachments.Add(new PdfAttachmentFile(
                    "data.json",
                    System.Text.Encoding.UTF8.GetBytes(dataJson),
                    "application/json",
                    "Vstupní data reportu (JSON)",
                    PdfAttachmentRelationship.Supplement));
            }
        }

        // This runs after data.json has been added, so the ISDOC name check also sees the embedded
        // data attachment.
        AddIsdoc(template, session, options, runtime, attachments, diagnostics);

        return new PdfPostProcessingPlan(
            generatedPageCount,
            letterhead,
            appends,
            attachments,
            options.Encryption,
            timestampUtc);
    }

    private static void AddIsdoc(
        TemplateDocument template,
        RenderSession session,
        RenderOptions options,
        BindingRuntime bindings,
        List<PdfAttachmentFile> attachments,
        List<BindingDiagnostic> diagnostics)
    {
        var isdoc = template.Meta?.Document?.Isdoc;
        // EmbedIsdoc false always suppresses ISDOC; null means embed only when the template has
        // the section. A warning appears only when embedding was explicitly requested but the
        // section is missing.
        if (options.EmbedIsdoc == false || isdoc is null)
        {
            if (options.EmbedIsdoc == true)
            {
                diagnostics.Add(BindingDiagnostic.Warning(
                    "ISDOC se nevloží: šablona nemá sekci meta.document.isdoc, ze které by se doklad složil.",
                    IsdocTemplateBuilder.Path,
                    "NRP042"));
            }
            return;
        }

        // The same PDF/A-2b attachment rule applies as for data.json.
        if (options.PdfConformance == PdfConformance.PdfA2B)
        {
            diagnostics.Add(BindingDiagnostic.Warning(
                "ISDOC (meta.document.isdoc) se do PDF nevloží: PDF/A-2b nepovoluje přílohy (PDF/A-3b ano).",
                IsdocTemplateBuilder.Path,
                "NRP037"));
            return;
        }

        // A null result ends this step without any further warning here.
        var attachment = IsdocTemplateBuilder.CreateAttachment(isdoc, bindings, session.RootContext, diagnostics);
        if (attachment == null)
        {
            return;
        }

        // Names are compared ignoring case. An existing attachment, from the options or data.json,
        // takes precedence, and the template ISDOC is dropped with a warning.
        if (attachments.Any(a => string.Equals(a.FileName, attachment.FileName, StringComparison.OrdinalIgnoreCase)))
        {
            diagnostics.Add(BindingDiagnostic.Warning(
                $"ISDOC ze šablony se nevloží: příloha '{attachment.FileName}' je už ve volbách renderu a má přednost.",
                IsdocTemplateBuilder.Path,
                "NRP042"));
            return;
        }

        attachments.Add(ToFile(attachment));
    }

    /// <summary>JSON cesta připojeného PDF: pro jediný zdroj bez indexu, pro více zdrojů s indexem v hranatých závorkách.</summary>
    internal static string AppendPath(int count, int index) =>
        count == 1 ? "$.meta.document.append" : $"$.meta.document.append[{index}]";

    /// <summary>MIME typ přílohy: zadaná hodnota, jinak odvozený z přípony souboru.</summary>
    internal static string ResolveMimeType(string fileName, string? explicitMimeType)
    {
        // A whitespace-only explicit value counts as absent; any other value is returned trimmed
        // but otherwise unchecked.
        if (!string.IsNullOrWhiteSpace(explicitMimeType))
        {
            return explicitMimeType.Trim();
        }

        // The extension is lowercased, so "Invoice.ISDOC" maps to application/xml. A name without
        // an extension yields an empty string and falls through to application/octet-stream.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".xml" or ".isdoc" => "application/xml",
            ".json" => "application/json",
            ".pdf" => "application/pdf",
            ".csv" => "text/csv",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    /// <summary>Převod <see cref="PdfAttachment"/> na přílohu plánu s dořešeným MIME typem.</summary>
    private static PdfAttachmentFile ToFile(PdfAttachment attachment) => new(
        attachment.FileName,
        attachment.Content,
        ResolveMimeType(attachment.FileName, attachment.MimeType),
        attachment.Description,
        attachment.Relationship);

    /// <summary>
    /// Builds the shared NRP038 warning, with the subject placed at the start of the message.
    /// </summary>
    private static BindingDiagnostic PdfAConformanceRisk(string subject, string path) =>
        BindingDiagnostic.Warning(
            $"{subject} je cizí PDF a nemusí splňovat PDF/A (barevný prostor CMYK, nevložená písma, průhlednost): výsledné PDF nemusí projít kontrolou, ověřte ho např. nástrojem veraPDF.",
            path,
            "NRP038");

    /// <summary>Vyhodnotí zdroj ze šablony a načte PDF; když to nejde, přidá varování a vrátí <c>null</c>.</summary>
    private static byte[]? ResolveSource(
        string template,
        string path,
        string subject,
        string consequence,
        RenderResourceContext resources,
        BindingRuntime bindings,
        RenderSession session,
        List<BindingDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        // This is checked before each source, so a cancellation between the letterhead and an
        // appended PDF aborts the whole plan with an exception.
        cancellationToken.ThrowIfCancellationRequested();
        // Trimming makes a whitespace-only result count as empty.
        var resolved = bindings.EvalString(template, session.RootContext, diagnostics, path).Trim();
        if (resolved.Length == 0)
        {
            diagnostics.Add(BindingDiagnostic.Warning(
                $"{subject}: zdroj se vyhodnotil na prázdný text; {consequence}.",
                path,
                "NRP036"));
            return null;
        }

        // Both failure paths use NRP036 with the caller's consequence text; here the loader's
        // reason is also included in the message.
        if (PdfSourceLoader.TryLoad(resolved, resources, cancellationToken, out var bytes, out var reason))
        {
            return bytes;
        }

        diagnostics.Add(BindingDiagnostic.Warning(
            $"{subject} nejde načíst ({reason}); {consequence}.",
            path,
            "NRP036"));
        return null;
    }

}

/*
 * Builds a data contract for a report template by walking the metadata, then eight page sections,
 * then the watermarks, and passing every text that may hold bindings through AnalyzeText. Each
 * binding is parsed into a path, coalesce or C# expression. Paths resolve against a Scope chain
 * that starts at Root. Sources for repeat, rows, perPage, charts and ISDOC lines push aliases onto
 * that chain, and tables push synthetic locals. Each resolved ShapeNode collects usages, a format,
 * kind evidence and a hint through Use. C# code goes to a separate analyzer that is given this
 * walker. Diagnostics go to Issues, deduplicated by message and path and tagged with the id of the
 * node being walked.
 */
using NetReporter.Bindings;
using NetReporter.Common;
using NetReporter.Rendering.Pdf;
using NetReporter.Runtime;
using NetReporter.Runtime.Sorting;
using NetReporter.Template.Ast;
using NetReporter.Template.Parsing;

namespace NetReporter.Template.DataContract;

/// <summary>
/// Walks the template the same way the renderers evaluate it and records what it
/// reads: every binding, repeat source, alias, filter, sort and style reference.
/// </summary>
/// <remarks>
/// <para>
/// The walk mirrors the renderer's scoping rules because the contract has to match
/// what actually renders. A <c>repeat</c> or a table <c>rows</c> pushes a loop scope;
/// the enclosing chain stays visible (<see cref="Scope.TryGetIgnoreCase"/>
/// resolves inward), but an alias declared inside the loop is gone once the loop ends.
/// </para>
/// <para>
/// Shapes are lazy: reading <c>$.Quote.Items[0].Title</c> creates
/// <c>Title</c> under the item even though <c>Quote.Items</c> was only ever reached
/// through the collection as a whole. <see cref="Use"/> records the usage.
/// </para>
/// </remarks>
internal sealed class BindingUsageWalker
{
    /// <summary>
    /// Node types whose content this walk knows how to analyze.
    /// </summary>
    internal static readonly IReadOnlySet<string> HandledNodeTypes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Stack", "Row", "Box", "Absolute", "Spacer", "PageBreak", "PageNumbers", "Line",
            "Text", "Paragraph", "HttpLink", "Image", "Barcode", "Code2D", "PaymentQr",
            "Checkbox", "Emoji", "Icon", "Chart", "Table"
        };

    /// <summary>
    /// Limits how deep WalkNode nests. At the limit, the node and its subtree are skipped with a
    /// warning instead of being walked.
    /// </summary>
    private const int MaxDepth = 256;
    private const string IsdocPath = "$.meta.document.isdoc";

    private readonly TemplateDocument _template;
    /// <summary>
    /// Asset keys from the template metadata, compared case-insensitively. ResolvePath treats
    /// $.Assets.&lt;key&gt; for one of these keys as an asset reference, not a data read.
    /// </summary>
    private readonly HashSet<string> _assets;
    /// <summary>
    /// Built with this walker instance, so C# expressions are analyzed by a separate component that
    /// has access to this walker.
    /// </summary>
    private readonly CSharpUsageAnalyzer _csharp;
    /// <summary>
    /// Pairs of message and JSON path already reported. Report adds a diagnostic only when the pair
    /// is new.
    /// </summary>
    private readonly HashSet<(string Message, string Path)> _reported = new();
    /// <summary>
    /// Distinct C# code texts already added to CSharpExpressions, compared ordinally. The same code
    /// used at several paths is listed once, with its first path.
    /// </summary>
    private readonly HashSet<string> _seenCSharp = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the node being walked, attached to each diagnostic. It is null for metadata and
    /// watermarks, and for nodes whose Guid is empty.
    /// </summary>
    private string? _nodeId;
    /// <summary>
    /// Current WalkNode nesting depth. WalkSection resets it to zero, and WalkNode restores it on
    /// the way out.
    /// </summary>
    private int _depth;

    public BindingUsageWalker(TemplateDocument template)
    {
        _template = template;
        // The root shape uses "$" as both name and path, to match the $-rooted paths that root
        // bindings resolve from.
        Root = new ShapeNode("$", "$");
        Issues = [];
        // When the metadata or its assets are missing, the set is empty and the asset shortcut in
        // ResolvePath never applies.
        _assets = new HashSet<string>(template.Meta?.Assets?.Keys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _csharp = new CSharpUsageAnalyzer(this);
    }

    public ShapeNode Root { get; }

    public List<Diagnostic> Issues { get; }

    /// <summary>
    /// One entry per distinct C# code text, paired with the JSON path where that text first
    /// appeared.
    /// </summary>
    public List<CSharpExpressionUse> CSharpExpressions { get; } = new();

    /// <summary>
    /// Notified for every binding the walker resolves.
    /// </summary>
    public Action<BindingSite>? SiteObserver { get; init; }

    /// <summary>
    /// Every section and watermark starts from the same root scope, so an alias declared in one
    /// section is never visible in another.
    /// </summary>
    public void Walk()
    {
        Scope root = new(Root);
        WalkMeta(root);
        WalkSection(_template.PageBackground, "pageBackground", root);
        WalkSection(_template.PageHeader, "pageHeader", root);
        WalkSection(_template.ReportHeader, "reportHeader", root);
        WalkSection(_template.Content, "content", root);
        WalkSection(_template.ReportFooter, "reportFooter", root);
        WalkSection(_template.FirstPageFooter, "firstPageFooter", root);
        WalkSection(_template.PageFooter, "pageFooter", root);
        WalkSection(_template.PageOverlay, "pageOverlay", root);
        foreach (WatermarkNode watermark in _template.Watermarks)
        {
            // Watermarks are not nodes, so diagnostics raised while analyzing them carry no node
            // id.
            _nodeId = null;
            AnalyzeCondition(watermark.VisibleIf, root, watermark.JsonPath + ".visibleIf");
            AnalyzeText(watermark.Text, root, watermark.JsonPath + ".text");
            // A watermark image that is a single binding is typed as a string with the ImageSource
            // hint.
            AnalyzeText(watermark.Image, root, watermark.JsonPath + ".image", usage: UsageKind.String, hint: DataFieldHint.ImageSource);
        }
    }

    private void WalkMeta(Scope scope)
    {
        // Metadata fields belong to no node, so any diagnostics raised here carry a null node id.
        _nodeId = null;
        if (_template.Page.Letterhead is not null)
        {
            // The letterhead is analyzed before the document metadata check, so it is covered even
            // when Meta or Meta.Document is absent.
            AnalyzeText(_template.Page.Letterhead.Src, scope, "$.page.letterhead.src");
        }

        DocumentMetaNode? document = _template.Meta?.Document;
        if (document is null)
        {
            // With no document metadata, nothing else remains here to analyze.
            return;
        }

        AnalyzeText(document.Title, scope, "$.meta.document.title");
        AnalyzeText(document.Author, scope, "$.meta.document.author");
        AnalyzeText(document.Subject, scope, "$.meta.document.subject");
        AnalyzeText(document.Creator, scope, "$.meta.document.creator");
        AnalyzeText(document.Producer, scope, "$.meta.document.producer");
        // A language that is a single binding is typed as a string with the Language hint.
        AnalyzeText(document.Language, scope, "$.meta.document.language", usage: UsageKind.String, hint: DataFieldHint.Language);
        // Every keyword is analyzed under the same path, without an index, so diagnostics from
        // different keywords share that path.
        foreach (string keyword in document.Keywords ?? Array.Empty<string>())
        {
            AnalyzeText(keyword, scope, "$.meta.document.keywords");
        }

        IReadOnlyList<string>? append = document.Append;
        if (append is not null && append.Count > 0)
        {
            for (int i = 0; i < append.Count; i++)
            {
                // The path comes from PdfPostProcessingPlanner.AppendPath, computed from the entry
                // count and index, so it matches the path that planner uses for the same entry.
                AnalyzeText(append[i], scope, PdfPostProcessingPlanner.AppendPath(append.Count, i));
            }
        }

        if (document.Isdoc is not null)
        {
            WalkIsdoc(document.Isdoc, scope);
        }
    }

    private void WalkIsdoc(IsdocMetaNode isdoc, Scope scope)
    {
        // The ISDOC header fields are read in the enclosing scope. Only lines and vatRecap below
        // open a loop over a source.
        AnalyzeText(isdoc.DocumentType, scope, "$.meta.document.isdoc.documentType");
        AnalyzeText(isdoc.Number, scope, "$.meta.document.isdoc.number");
        AnalyzeText(isdoc.Uuid, scope, "$.meta.document.isdoc.uuid");
        AnalyzeText(isdoc.IssuingSystem, scope, "$.meta.document.isdoc.issuingSystem");
        AnalyzeText(isdoc.IssueDate, scope, "$.meta.document.isdoc.issueDate", usage: UsageKind.Date);
        AnalyzeText(isdoc.TaxPointDate, scope, "$.meta.document.isdoc.taxPointDate", usage: UsageKind.Date);
        AnalyzeText(isdoc.VatApplicable, scope, "$.meta.document.isdoc.vatApplicable", usage: UsageKind.Boolean);
        AnalyzeText(isdoc.ElectronicAgreementReference, scope, "$.meta.document.isdoc.electronicAgreementReference");
        AnalyzeText(isdoc.Note, scope, "$.meta.document.isdoc.note");
        AnalyzeText(isdoc.Currency, scope, "$.meta.document.isdoc.currency");
        AnalyzeText(isdoc.PaidDeposits, scope, "$.meta.document.isdoc.paidDeposits", usage: UsageKind.Number);
        AnalyzeText(isdoc.RoundPayable, scope, "$.meta.document.isdoc.roundPayable", usage: UsageKind.Boolean);

        WalkIsdocParty(isdoc.Supplier, scope, "$.meta.document.isdoc.supplier");
        WalkIsdocParty(isdoc.Customer, scope, "$.meta.document.isdoc.customer");

        if (isdoc.Lines is { } lines)
        {
            const string path = "$.meta.document.isdoc.lines";
            // If the source is missing or does not resolve, a detached node that is not reachable
            // from Root is used instead. Bindings through the alias then still resolve, but they
            // add nothing to the contract.
            ShapeNode linesSource = AnalyzeSource(lines.Source, scope, path + ".source") ?? Detached(lines.As ?? "item", path);
            // A blank As falls back to "item", otherwise the trimmed name is used. For example,
            // {{item.Quantity}} then creates Quantity under the items of the source array.
            Scope linesScope = DeclareAlias(scope, string.IsNullOrWhiteSpace(lines.As) ? "item" : lines.As!.Trim(), linesSource, path + ".as");
            AnalyzeText(lines.Description, linesScope, path + ".description");
            AnalyzeText(lines.Quantity, linesScope, path + ".quantity", usage: UsageKind.Number);
            AnalyzeText(lines.Unit, linesScope, path + ".unit");
            AnalyzeText(lines.UnitPrice, linesScope, path + ".unitPrice", usage: UsageKind.Number);
            AnalyzeText(lines.VatRate, linesScope, path + ".vatRate", usage: UsageKind.Number);
            AnalyzeText(lines.BaseAmount, linesScope, path + ".baseAmount", usage: UsageKind.Number);
            AnalyzeText(lines.VatAmount, linesScope, path + ".vatAmount", usage: UsageKind.Number);
            AnalyzeText(lines.Note, linesScope, path + ".note");
        }

        if (isdoc.VatRecap is { } recap)
        {
            const string path = "$.meta.document.isdoc.vatRecap";
            // The recap loop follows the same rules as lines: the source is resolved in the outer
            // scope, a detached node is used when the source does not resolve, and "item" is the
            // default alias.
            ShapeNode recapSource = AnalyzeSource(recap.Source, scope, path + ".source") ?? Detached(recap.As ?? "item", path);
            Scope recapScope = DeclareAlias(scope, string.IsNullOrWhiteSpace(recap.As) ? "item" : recap.As!.Trim(), recapSource, path + ".as");
            AnalyzeText(recap.Rate, recapScope, path + ".rate", usage: UsageKind.Number);
            AnalyzeText(recap.Base, recapScope, path + ".base", usage: UsageKind.Number);
            AnalyzeText(recap.Vat, recapScope, path + ".vat", usage: UsageKind.Number);
        }

        if (isdoc.Payment is { } payment)
        {
            const string path = "$.meta.document.isdoc.payment";
            // Payment fields are read in the enclosing scope. Only the due date and means code
            // carry a kind.
            AnalyzeText(payment.DueDate, scope, path + ".dueDate", usage: UsageKind.Date);
            AnalyzeText(payment.Iban, scope, path + ".iban");
            AnalyzeText(payment.Bic, scope, path + ".bic");
            AnalyzeText(payment.AccountNumber, scope, path + ".accountNumber");
            AnalyzeText(payment.BankCode, scope, path + ".bankCode");
            AnalyzeText(payment.BankName, scope, path + ".bankName");
            AnalyzeText(payment.VariableSymbol, scope, path + ".variableSymbol");
            AnalyzeText(payment.ConstantSymbol, scope, path + ".constantSymbol");
            AnalyzeText(payment.SpecificSymbol, scope, path + ".specificSymbol");
            AnalyzeText(payment.MeansCode, scope, path + ".meansCode", usage: UsageKind.Number);
        }
    }

    private void WalkIsdocParty(IsdocPartyNode? party, Scope scope, string path)
    {
        // A missing supplier or customer is skipped without a diagnostic.
        if (party is null)
        {
            return;
        }

        AnalyzeText(party.Name, scope, path + ".name");
        AnalyzeText(party.CompanyId, scope, path + ".companyId");
        AnalyzeText(party.VatId, scope, path + ".vatId");
        AnalyzeText(party.Street, scope, path + ".street");
        AnalyzeText(party.BuildingNumber, scope, path + ".buildingNumber");
        AnalyzeText(party.City, scope, path + ".city");
        AnalyzeText(party.PostalCode, scope, path + ".postalCode");
        AnalyzeText(party.CountryCode, scope, path + ".countryCode");
        AnalyzeText(party.CountryName, scope, path + ".countryName");
        AnalyzeText(party.ContactName, scope, path + ".contactName");
        AnalyzeText(party.Phone, scope, path + ".phone");
        AnalyzeText(party.Email, scope, path + ".email");
    }

    private void WalkSection(SectionNode? section, string name, Scope scope)
    {
        if (section is null)
        {
            return;
        }

        // Each section starts from depth zero, so depth from an earlier section never counts
        // against this one.
        _depth = 0;
        if (section.PerPage is null)
        {
            // Without perPage, the section root is walked once, in the scope that was passed in.
            WalkNode(section.Root, scope, $"$.{name}.root");
            return;
        }

        string path = $"$.{name}.perPage";
        // If the per-page source does not resolve, a detached node named after the alias is used,
        // so the body can still bind through the alias.
        ShapeNode source = AnalyzeSource(section.PerPage.Source, scope, path + ".source") ?? Detached(section.PerPage.As, path);
        Scope loop = DeclareAlias(scope, section.PerPage.As, source, path + ".as");
        // The filter and sort see the alias. The loop variable is added only for the root walked
        // below.
        AnalyzeCondition(section.PerPage.Filter, loop, path + ".filter");
        AnalyzeSort(section.PerPage.SortBy, loop, path + ".sortBy");
        WalkNode(section.Root, DeclareLoop(loop, section.PerPage.As), $"$.{name}.root");
    }

    private void WalkNode(Node node, Scope scope, string path)
    {
        // Reaching the limit skips this node and everything under it. The warning is raised once
        // per path.
        if (_depth >= MaxDepth)
        {
            Report(DiagnosticSeverity.Warning, $"Šablona je zanořená hlouběji než {MaxDepth} úrovní; zbytek se neanalyzuje.", path);
            return;
        }

        _depth++;
        // The parent's id is saved and restored in the finally block. After this node returns,
        // even through the early return below, later diagnostics again carry the parent's id.
        string? previousNodeId = _nodeId;
        // Guid.Empty means the node has no id, so its diagnostics carry null.
        _nodeId = node.Id == Guid.Empty ? null : node.Id.ToString();
        try
        {
            // The repeat source is resolved in the outer scope. The node's own visibleIf, styleRef
            // and content are then analyzed inside the loop, so all of them may use the alias.
            if (node.Repeat is { } repeat)
            {
                ShapeNode source = AnalyzeSource(repeat.Source, scope, path + ".repeat.source") ?? Detached(repeat.As, path + ".repeat");
                Scope loop = DeclareAlias(scope, repeat.As, source, path + ".repeat.as");
                AnalyzeCondition(repeat.Filter, loop, path + ".repeat.filter");
                AnalyzeSort(repeat.SortBy, loop, path + ".repeat.sortBy");
                // The return skips the plain content walk below, so the content is analyzed only
                // once, inside the loop.
                WalkNodeContent(node, DeclareLoop(loop, repeat.As), path);
                return;
            }

            WalkNodeContent(node, scope, path);
        }
        finally
        {
            _nodeId = previousNodeId;
            _depth--;
        }
    }

    private void WalkNodeContent(Node node, Scope scope, string path)
    {
        // Every node type gets its visibleIf and styleRef analyzed. Types without a case below,
        // such as Spacer, PageBreak and Line, contribute nothing more.
        AnalyzeCondition(node.VisibleIf, scope, path + ".visibleIf");
        AnalyzeText(node.StyleRef, scope, path + ".styleRef", usage: UsageKind.String, hint: DataFieldHint.StyleName);

        switch (node)
        {
            case StackNode stack:
                WalkChildren(stack.Items, scope, path);
                break;
            case RowNode row:
                WalkChildren(row.Items, scope, path);
                break;
            case BoxNode box:
                WalkNode(box.Child, scope, path + ".child");
                break;
            case AbsoluteNode absolute:
                WalkNode(absolute.Child, scope, path + ".child");
                break;
            case TextNode text:
                AnalyzeStyles(text.Styles, scope, path);
                // The node's Format is passed as the default format. AnalyzeText applies it only
                // when the text holds exactly one binding.
                AnalyzeText(text.Text, scope, path + ".text", defaultFormat: text.Format);
                break;
            case ParagraphNode paragraph:
                for (int i = 0; i < paragraph.Spans.Count; i++)
                {
                    // Each span is analyzed on its own, with its own format and style path. Span
                    // formats therefore never mix.
                    AnalyzeText(paragraph.Spans[i].Text, scope, $"{path}.spans[{i}].text", defaultFormat: paragraph.Spans[i].Format);
                    AnalyzeText(paragraph.Spans[i].StyleRef, scope, $"{path}.spans[{i}].styleRef", usage: UsageKind.String, hint: DataFieldHint.StyleName);
                }
                break;
            case HttpLinkNode link:
                AnalyzeStyles(link.Styles, scope, path);
                AnalyzeText(link.Text, scope, path + ".text");
                // A URL that is a single binding is typed as a string with the Url hint.
                AnalyzeText(link.Url, scope, path + ".url", usage: UsageKind.String, hint: DataFieldHint.Url);
                break;
            case PageNumbersNode numbers:
                AnalyzeText(numbers.Prefix, scope, path + ".prefix");
                AnalyzeText(numbers.Suffix, scope, path + ".suffix");
                AnalyzeText(numbers.Separator, scope, path + ".separator");
                break;
            case ImageNode image:
                AnalyzeText(image.Src, scope, path + ".src", usage: UsageKind.String, hint: DataFieldHint.ImageSource);
                AnalyzeText(image.Alt, scope, path + ".alt");
                break;
            case BarcodeNode barcode:
                AnalyzeText(barcode.Value, scope, path + ".value", usage: UsageKind.String, hint: DataFieldHint.Barcode);
                break;
            case Code2DNode code2D:
                AnalyzeText(code2D.Value, scope, path + ".value", usage: UsageKind.String, hint: DataFieldHint.QrCode);
                break;
            case CheckboxNode checkbox:
                // A checkbox value that is a single binding is typed Boolean.
                AnalyzeText(checkbox.Value, scope, path + ".value", usage: UsageKind.Boolean);
                break;
            case EmojiNode emoji:
                AnalyzeText(emoji.Emoji, scope, path + ".emoji");
                break;
            case IconNode icon:
                AnalyzeText(icon.Name, scope, path + ".name");
                AnalyzeText(icon.Variant, scope, path + ".variant");
                AnalyzeText(icon.Version, scope, path + ".version");
                break;
            case PaymentQrNode qr:
                WalkPaymentQr(qr, scope, path);
                break;
            case ChartNode chart:
                WalkChart(chart, scope, path);
                break;
            case TableNode table:
                WalkTable(table, scope, path);
                break;
        }
    }

    /// <summary>
    /// Each child is walked under an indexed path such as ".items[2]", and in the same scope as its
    /// parent.
    /// </summary>
    private void WalkChildren(IReadOnlyList<Node> items, Scope scope, string path)
    {
        for (int i = 0; i < items.Count; i++)
        {
            WalkNode(items[i], scope, $"{path}.items[{i}]");
        }
    }

    /// <summary>
    /// A null style list means zero iterations. Each style that is a single binding is typed as a
    /// string with the StyleName hint.
    /// </summary>
    private void AnalyzeStyles(IReadOnlyList<string>? styles, Scope scope, string path)
    {
        for (int i = 0; i < (styles?.Count ?? 0); i++)
        {
            AnalyzeText(styles![i], scope, $"{path}.styles[{i}]", usage: UsageKind.String, hint: DataFieldHint.StyleName);
        }
    }

    /// <summary>
    /// The amount and retry days are typed Number, and the due date is typed Date. The message,
    /// recipient name and caption carry no kind.
    /// </summary>
    private void WalkPaymentQr(PaymentQrNode qr, Scope scope, string path)
    {
        AnalyzeText(qr.Iban, scope, path + ".iban", usage: UsageKind.String);
        AnalyzeText(qr.Bic, scope, path + ".bic", usage: UsageKind.String);
        AnalyzeText(qr.Amount, scope, path + ".amount", usage: UsageKind.Number);
        AnalyzeText(qr.Currency, scope, path + ".currency", usage: UsageKind.String);
        AnalyzeText(qr.Vs, scope, path + ".vs", usage: UsageKind.String);
        AnalyzeText(qr.Ss, scope, path + ".ss", usage: UsageKind.String);
        AnalyzeText(qr.Ks, scope, path + ".ks", usage: UsageKind.String);
        AnalyzeText(qr.Message, scope, path + ".message");
        AnalyzeText(qr.RecipientName, scope, path + ".recipientName");
        AnalyzeText(qr.DueDate, scope, path + ".dueDate", usage: UsageKind.Date);
        AnalyzeText(qr.Reference, scope, path + ".reference", usage: UsageKind.String);
        AnalyzeText(qr.AltAccounts, scope, path + ".altAccounts", usage: UsageKind.String);
        AnalyzeText(qr.NotificationAddress, scope, path + ".notificationAddress", usage: UsageKind.String);
        AnalyzeText(qr.RetryDays, scope, path + ".retryDays", usage: UsageKind.Number);
        AnalyzeText(qr.Purpose, scope, path + ".purpose", usage: UsageKind.String);
        AnalyzeText(qr.Caption, scope, path + ".caption");
    }

    private void WalkChart(ChartNode chart, Scope scope, string path)
    {
        // Chart and axis titles are outside the item loop, so they are read in the enclosing
        // scope.
        AnalyzeText(chart.Title, scope, path + ".title");
        AnalyzeText(chart.ValueAxis?.Title, scope, path + ".valueAxis.title");
        AnalyzeText(chart.SecondaryValueAxis?.Title, scope, path + ".secondaryValueAxis.title");
        AnalyzeText(chart.CategoryAxis?.Title, scope, path + ".categoryAxis.title");

        // A blank As falls back to "item". Otherwise the name is used as written, without
        // trimming.
        string alias = string.IsNullOrWhiteSpace(chart.As) ? "item" : chart.As;
        ShapeNode source = AnalyzeSource(chart.Source, scope, path + ".source") ?? Detached(alias, path + ".source");
        Scope loop = DeclareAlias(scope, alias, source, path + ".as");
        AnalyzeCondition(chart.Filter, loop, path + ".filter");
        AnalyzeSort(chart.SortBy, loop, path + ".sortBy");
        // The category and series values are evaluated per item, so they use the body scope, which
        // has the alias and possibly the loop variable.
        Scope body = DeclareLoop(loop, alias);
        AnalyzeText(chart.Category, body, path + ".category");
        for (int i = 0; i < chart.Series.Count; i++)
        {
            // Series names are analyzed in the outer scope, without the chart alias. Only the
            // series values below use the body scope.
            AnalyzeText(chart.Series[i].Name, scope, $"{path}.series[{i}].name");
            AnalyzeChartValue(chart.Series[i].Value, body, $"{path}.series[{i}].value");
        }
    }

    private void AnalyzeChartValue(string? value, Scope scope, string path)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string trimmed = value.Trim();
        // A bare expression is wrapped into a template. For example, "item.Amount" becomes
        // "{{item.Amount}}", while "{{item.Amount}}" is kept as it is. In both cases the single
        // binding is typed Number.
        AnalyzeText(trimmed.Contains("{{", StringComparison.Ordinal) ? trimmed : "{{" + trimmed + "}}", scope, path, usage: UsageKind.Number);
    }

    private void WalkTable(TableNode table, Scope scope, string path)
    {
        // Column headers, header groups and column visibility sit outside the row loop and see
        // only the enclosing scope.
        for (int i = 0; i < table.Columns.Count; i++)
        {
            AnalyzeText(table.Columns[i].Header, scope, $"{path}.columns[{i}].header");
            AnalyzeText(table.Columns[i].HeaderGroup, scope, $"{path}.columns[{i}].headerGroup");
            AnalyzeCondition(table.Columns[i].VisibleIf, scope, $"{path}.columns[{i}].visibleIf");
        }

        TableRowsNode rows = table.Rows;
        // The source is resolved in the outer scope. If it does not resolve, a detached node named
        // after the row alias keeps the cells resolvable.
        ShapeNode source = AnalyzeSource(rows.Source, scope, path + ".rows.source") ?? Detached(rows.As, path + ".rows.source");
        Scope loop = DeclareAlias(scope, rows.As, source, path + ".rows.as");
        AnalyzeCondition(rows.Filter, loop, path + ".rows.filter");
        AnalyzeSort(rows.SortBy, loop, path + ".rows.sortBy");

        TableGroupNode? group = rows.Group;
        // Cell scope is built in layers: first the row alias, then a synthetic "group" when rows
        // are grouped, then the loop variable if it is available.
        Scope cellScope = loop;
        if (group is not null)
        {
            // The merge key is a bare property of the row item; the resolver
            // reads it the same way.
            AnalyzeText(group.By, loop, path + ".rows.group.by", usage: UsageKind.String, hint: DataFieldHint.GroupKey);
            // Reads through "group" hit a synthetic scalar, and Use ignores synthetic nodes, so
            // {{group}} adds nothing to the contract.
            cellScope = DeclareSynthetic(loop, "group", SyntheticKind.Scalar, target: null, path + ".rows.group");
        }

        cellScope = DeclareLoop(cellScope, rows.As);
        AnalyzeText(rows.StyleRef, cellScope, path + ".rows.styleRef", usage: UsageKind.String, hint: DataFieldHint.StyleName);
        // Each cell's default format comes from the column whose key matches the cell key, if
        // there is one.
        foreach (var (key, cell) in rows.Cells)
        {
            AnalyzeCell(cell, ColumnFormat(table, key), cellScope, path + ".rows.cells." + key);
        }

        if (group is not null)
        {
            // The group header and footer run with the group binding in scope.
            Scope groupScope = DeclareSynthetic(scope, "group", SyntheticKind.Scalar, target: null, path + ".rows.group");
            AnalyzeText(group.HeaderText, groupScope, path + ".rows.group.headerText");
            if (group.Summary is { } groupFooter)
            {
                // groupSubtotal resolves to the row item's Total field and groupSums.X to the row
                // field X, both through NumericRowField on the source item node. groupCount is a
                // scalar with no data meaning.
                Scope footerScope = DeclareSynthetic(groupScope, "groupSubtotal", SyntheticKind.Subtotal, source, path + ".rows.group.summary");
                footerScope = DeclareSynthetic(footerScope, "groupSums", SyntheticKind.Sums, source, path + ".rows.group.summary");
                footerScope = DeclareSynthetic(footerScope, "groupCount", SyntheticKind.Scalar, null, path + ".rows.group.summary");
                foreach (var (key, cell) in groupFooter.Cells)
                {
                    AnalyzeCell(cell, ColumnFormat(table, key), footerScope, path + ".rows.group.summary.cells." + key);
                }
            }
        }

        if (table.TotalSummary is { } total)
        {
            // Total summary cells also see the outer scope only. In them, totalSums.X maps to row
            // field X of the source items, and totalCount is a scalar.
            Scope totalScope = DeclareSynthetic(scope, "totalSums", SyntheticKind.Sums, source, path + ".totalSummary");
            totalScope = DeclareSynthetic(totalScope, "totalCount", SyntheticKind.Scalar, null, path + ".totalSummary");
            foreach (var (key, cell) in total.Cells)
            {
                AnalyzeCell(cell, ColumnFormat(table, key), totalScope, path + ".totalSummary.cells." + key);
            }
        }
    }

    /// <summary>
    /// Finds the first column whose key equals the cell key, ignoring case. The result is null when
    /// no column matches or the column has no format.
    /// </summary>
    private static string? ColumnFormat(TableNode table, string key)
        => table.Columns.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))?.Format;

    private void AnalyzeCell(TableCellNode cell, string? columnFormat, Scope scope, string path)
    {
        // The cell's own Format wins over the column's format. The chosen format applies only when
        // the text holds exactly one binding.
        AnalyzeText(cell.Text, scope, path + ".text", defaultFormat: cell.Format ?? columnFormat);
        AnalyzeText(cell.StyleRef, scope, path + ".styleRef", usage: UsageKind.String, hint: DataFieldHint.StyleName);
        // A colSpan that is a single binding is typed Number with the CountValue hint.
        AnalyzeText(cell.ColSpan, scope, path + ".colSpan", usage: UsageKind.Number, hint: DataFieldHint.CountValue);
    }

    /// <summary>
    /// Adds an alias to the scope and returns the extended scope. The caller's scope variable is
    /// left as it was, so siblings of the loop body keep the outer aliases.
    /// </summary>
    private Scope DeclareAlias(Scope scope, string name, ShapeNode item, string path)
    {
        // An Info diagnostic is raised only when the new alias hides an alias declared by an
        // enclosing node. It is skipped when the existing entry is synthetic or is the same shape
        // node.
        if (scope.TryGetIgnoreCase(name, out LocalEntry previous) && previous.Node.Synthetic == SyntheticKind.None && !ReferenceEquals(previous.Node, item))
        {
            Report(DiagnosticSeverity.Info, $"Alias '{name}' zastíní stejně pojmenovaný alias z nadřazeného uzlu.", path);
        }

        // The names root, page and now, in any letter case, get a warning because C# expressions
        // have variables with those names.
        if (name.Equals("root", StringComparison.OrdinalIgnoreCase)
            || name.Equals("page", StringComparison.OrdinalIgnoreCase)
            || name.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            Report(DiagnosticSeverity.Warning, $"Alias '{name}' zastíní v C# výrazech proměnnou stejného jména (root, page, now).", path);
        }

        return scope.With(name, item);
    }

    /// <summary>
    /// Adds a synthetic scalar "loop" only when LoopVariable.IsAvailable accepts the alias. Use
    /// ignores it, so {{loop.index}} leaves the contract unchanged. Otherwise the scope is returned
    /// as it is.
    /// </summary>
    private static Scope DeclareLoop(Scope scope, string alias)
        => LoopVariable.IsAvailable(alias) ? scope.With("loop", new ShapeNode("loop", "loop") { Synthetic = SyntheticKind.Scalar }) : scope;

    /// <summary>
    /// Declares a table-local variable as a synthetic node. For sums and subtotals, Target points
    /// at the row item node, which NumericRowField later reads.
    /// </summary>
    private Scope DeclareSynthetic(Scope scope, string name, SyntheticKind kind, ShapeNode? target, string path)
    {
        if (scope.TryGetIgnoreCase(name, out LocalEntry previous) && previous.Node.Synthetic == SyntheticKind.None)
        {
            // Inside a table cell, `name` resolves to a table-local variable, so the
            // alias is dead there.
            Report(DiagnosticSeverity.Warning, $"Alias '{name}' je zastíněn lokální proměnnou tabulky stejného jména (v těchto buňkách se čte lokál, ne alias).", path);
        }

        return scope.With(name, new ShapeNode(name, name) { Synthetic = kind, Target = target });
    }

    /// <summary>
    /// A null or empty name becomes "item". The path is kept so that anything created under the
    /// node carries where it came from.
    /// </summary>
    private static ShapeNode Detached(string? name, string path)
        => new(string.IsNullOrEmpty(name) ? "item" : name, path);

    /// <summary>
    /// Conditions are read as a Boolean binding. After trimming, one leading '!' is removed. For
    /// example, "!{{inv.Paid}}" becomes "{{inv.Paid}}", so Paid gets Boolean evidence.
    /// </summary>
    internal void AnalyzeCondition(string? condition, Scope scope, string path)
    {
        if (string.IsNullOrWhiteSpace(condition))
        {
            return;
        }

        string expression = condition.Trim();
        if (expression.StartsWith('!'))
        {
            expression = expression[1..];
        }

        AnalyzeText(expression, scope, path, usage: UsageKind.Boolean);
    }

    /// <summary>
    /// A blank sort or one that SortSpec cannot parse is skipped silently. Text keys are analyzed
    /// as written, and other keys are wrapped in braces, all without a kind.
    /// </summary>
    private void AnalyzeSort(string? sortBy, Scope scope, string path)
    {
        if (string.IsNullOrWhiteSpace(sortBy) || !SortSpec.TryParse(sortBy, out SortSpec? spec, out _) || spec is null)
        {
            return;
        }

        foreach (SortOrderKey key in spec.Keys)
        {
            string text = key.Kind == SortKeyKind.Text ? key.Expression : "{{" + key.Expression + "}}";
            AnalyzeText(text, scope, path, usage: UsageKind.None);
        }
    }

    /// <summary>
    /// Texts without "{{" are skipped before parsing, so plain literals cost nothing and add
    /// nothing.
    /// </summary>
    internal void AnalyzeText(string? text, Scope scope, string path, UsageKind usage = UsageKind.None, DataFieldHint hint = DataFieldHint.None, string? defaultFormat = null)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains("{{", StringComparison.Ordinal))
        {
            return;
        }

        TextTemplate parsed = TextTemplateParser.Parse(text);
        // Usage and hint apply only when the whole text is one binding. For example, "{{x.Total}}"
        // gets Number, while "Total: {{x.Total}}" gets no kind.
        bool sole = parsed.Segments.Count == 1 && parsed.Segments[0] is BindingSegment;
        // The default format needs only that exactly one binding exists, even among literal text.
        // In "{{a}} / {{b}}", neither binding gets it.
        bool onlyBinding = parsed.Segments.Count(s => s is BindingSegment) == 1;
        foreach (BindingSegment segment in parsed.Segments.OfType<BindingSegment>())
        {
            // A whole-text binding inherits the format of the node that carries it;
            // when several bindings share the text, the node format is not applied.
            string? format = segment.Format ?? (onlyBinding ? defaultFormat : null);
            AnalyzeExpression(segment.Expression, format, scope, path, sole ? usage : UsageKind.None, sole ? hint : DataFieldHint.None);
        }
    }

    /// <summary>
    /// Dispatches on the expression type. Paths are resolved and recorded. Each coalesce operand is
    /// analyzed with the same format, usage and hint. C# code is listed once per distinct text but
    /// analyzed at every occurrence with the current scope.
    /// </summary>
    private void AnalyzeExpression(BindingExpression expression, string? format, Scope scope, string path, UsageKind usage, DataFieldHint hint)
    {
        switch (expression)
        {
            case PathExpr pathExpr:
                {
                    ShapeNode? node = ResolvePath(pathExpr, scope, path);
                    if (node is not null)
                    {
                        Use(node, path, format, usage, hint);
                    }

                    NotifySite(pathExpr, node, scope, path);
                    break;
                }
            case CoalesceExpr coalesce:
                foreach (BindingExpression operand in coalesce.Operands)
                {
                    AnalyzeExpression(operand, format, scope, path, usage, hint);
                }

                break;
            case CSharpExpr csharp:
                if (_seenCSharp.Add(csharp.Code))
                {
                    CSharpExpressions.Add(new CSharpExpressionUse(csharp.Code, path));
                }

                _csharp.Analyze(csharp.Code, scope, path, usage);
                break;
        }
    }

    /// <summary>
    /// Notifies the observer only for bindings that resolved to a node. The alias is filled only
    /// for paths rooted at a local name found in scope.
    /// </summary>
    private void NotifySite(PathExpr expression, ShapeNode? node, Scope scope, string jsonPath)
    {
        if (SiteObserver is null || node is null)
        {
            return;
        }

        ShapeNode? alias = null;
        if (expression.Root == PathRoot.Local && scope.TryGetIgnoreCase(expression.RootName, out LocalEntry entry))
        {
            alias = entry.Node;
        }

        SiteObserver(new BindingSite(jsonPath, expression, node, alias));
    }

    /// <summary>
    /// Records one read of a shape node: its path, the format, kind evidence from the format and
    /// from the usage kind, and the hint. Synthetic nodes are skipped entirely.
    /// </summary>
    internal void Use(ShapeNode node, string path, string? format = null, UsageKind kind = UsageKind.None, DataFieldHint hint = DataFieldHint.None)
    {
        if (node.Synthetic != SyntheticKind.None)
        {
            // A binding like `{{loop.text}}` says nothing about the data shape.
            return;
        }

        node.AddUsage(path);
        if (!string.IsNullOrWhiteSpace(format))
        {
            // The format string (`{{:dd.MM.yyyy}}`, `:N2`) is an authored statement about
            // what the value is, which is exactly what inference needs.
            node.SetFormat(format!);
            node.AddEvidence(FormatKinds.Infer(format!), DataFieldKindSource.Format);
        }

        // The usage kind maps to field kinds. For example, UsageKind.Date gives Date evidence, and
        // None gives Unknown, which is still added as usage evidence below.
        DataFieldKind evidence = kind switch
        {
            UsageKind.Number => DataFieldKind.Decimal,
            UsageKind.Boolean => DataFieldKind.Boolean,
            UsageKind.Date => DataFieldKind.Date,
            UsageKind.String => DataFieldKind.String,
            _ => DataFieldKind.Unknown
        };

        node.AddEvidence(evidence, DataFieldKindSource.Usage);
        node.SetHint(hint);
    }

    /// <summary>
    /// Resolves a loop source and returns the node for its items, not for the array itself. For
    /// example, "$.Quote.Items" marks Items as used and returns its items node, so {{item.Title}}
    /// creates Title there.
    /// </summary>
    internal ShapeNode? AnalyzeSource(string? source, Scope scope, string path)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        if (BindingExpressionParser.Parse(source, null, string.Empty) is not PathExpr pathExpr)
        {
            // Only a path can serve as a source. Any other expression produces a warning and a
            // null result, so the caller falls back to a detached node.
            Report(DiagnosticSeverity.Warning, $"Zdroj '{source}' musí být cesta k poli (např. $.Items); jiný výraz renderer ignoruje, takže se nic nevykreslí.", path);
            return null;
        }

        ShapeNode? node = ResolvePath(pathExpr, scope, path);
        NotifySite(pathExpr, node, scope, path);
        // Null means an unknown alias, already reported by ResolvePath, or a configured asset.
        if (node is null)
        {
            return null;
        }

        if (node.Synthetic != SyntheticKind.None)
        {
            // A table-local variable cannot be looped over, so it is reported and treated as an
            // unresolved source.
            Report(DiagnosticSeverity.Warning, $"Zdroj '{source}' míří na lokální proměnnou tabulky, která není pole.", path);
            return null;
        }

        node.AddUsage(path);
        return node.GetOrAddItems();
    }

    /// <summary>
    /// Walks a path from either the root shape or a local alias, creating missing properties along
    /// the way. Any array index moves to the same items node, so [0] and [5] share one shape.
    /// </summary>
    internal ShapeNode? ResolvePath(PathExpr path, Scope scope, string usedAt)
    {
        ShapeNode current;
        if (path.Root == PathRoot.Root)
        {
            // A path that points at a configured asset image does not read the data.
            if (path.Steps.Count >= 2 && path.Steps[0] is PropertyStep assets && assets.Name == "Assets"
                && path.Steps[1] is PropertyStep image && _assets.Contains(image.Name))
            {
                return null;
            }

            current = scope.Root;
        }
        else
        {
            // An unknown alias raises a warning and resolves to nothing, so nothing is recorded
            // for the binding.
            if (!scope.TryGetIgnoreCase(path.RootName, out LocalEntry entry))
            {
                Report(DiagnosticSeverity.Warning, $"Alias '{path.RootName}' není na tomto místě definován (definuje ho nadřazené repeat, rows nebo Chart.as).", usedAt);
                return null;
            }

            current = entry.Node;

            switch (current.Synthetic)
            {
                // Table locals do not walk their steps. A subtotal reads the row's Total field,
                // sums read the field named by the first step, sums without a first property step
                // give null, and scalars return themselves.
                case SyntheticKind.Subtotal:
                    return NumericRowField(current.Target, "total", usedAt);
                case SyntheticKind.Sums when path.Steps is [PropertyStep column, ..]:
                    return NumericRowField(current.Target, column.Name, usedAt);
                case SyntheticKind.Sums:
                    return null;
                case SyntheticKind.Scalar:
                    return current;
            }
        }

        foreach (PathStep step in path.Steps)
        {
            current = step switch
            {
                PropertyStep property => current.GetOrAddProperty(property.Name),
                ArrayIndexStep => current.GetOrAddItems(),
                _ => current
            };
        }

        return current;
    }

    /// <summary>
    /// Sums and subtotals read the row's numeric field. A cell names it `Qty`
    /// while the row property may be `Quantity`, so both spellings merge into one node.
    /// </summary>
    internal ShapeNode? NumericRowField(ShapeNode? target, string columnKey, string usedAt)
    {
        if (target is null)
        {
            return null;
        }

        // The column key "qty" maps to Quantity and "vat" to Vat, ignoring case. Any other key is
        // used as it is.
        string resolved = columnKey.ToLowerInvariant() switch
        {
            "qty" => "Quantity",
            "vat" => "Vat",
            _ => columnKey
        };

        // Looks for an existing property by the column key, then by the mapped name, then creates
        // the mapped name with its first letter in upper case. For example, "qty" on an item that
        // has only "quantity" reuses "quantity", and on an empty item creates "Quantity".
        ShapeNode node = target.FindPropertyIgnoreCase(columnKey)
            ?? (resolved == columnKey ? null : target.FindPropertyIgnoreCase(resolved))
            ?? target.GetOrAddProperty(char.ToUpper(resolved[0], System.Globalization.CultureInfo.InvariantCulture) + resolved[1..]);
        node.AddUsage(usedAt);
        // A sum or subtotal implies a number, so the row field always gets Decimal evidence from
        // this path.
        node.AddEvidence(DataFieldKind.Decimal, DataFieldKindSource.Usage);
        return node;
    }

    internal void Report(DiagnosticSeverity severity, string message, string path)
    {
        // The same message at the same path is reported once.
        if (_reported.Add((message, path)))
        {
            // Each diagnostic carries the id of the node being walked when it is raised, or null
            // outside nodes.
            Issues.Add(new Diagnostic(severity, message, path, _nodeId));
        }
    }
}

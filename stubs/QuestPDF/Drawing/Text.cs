// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Text layout: spans in their styles, wrapped at spaces on measured widths ('\n' breaks, U+00A0
// does not, a word longer than the line breaks between characters), split across pages by line.
// Characters the chosen face lacks are drawn in a system face that has them.
// Accepted and ignored: justify (drawn left-aligned).
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal enum PageNumberKind { Current, Total, SectionBegin, SectionEnd, WithinSection, TotalWithinSection }

internal sealed class TextSpan
{
    public string Text = "";
    public PageNumberKind? PageNumber;
    public Func<int?, string>? Format;
    public TextStyle Style = TextStyle.Empty;
}

internal sealed class TextElement : Element
{
    public readonly List<TextSpan> Spans = [];
    /// <summary>0 left, 0.5 centre, 1 right.</summary>
    public float Align;
    public int? MaxLines;
    public string Ellipsis = "";
    private TextStyle _style = TextStyle.Root;
    private int _nextLine;
    private (int Page, int Total) _cacheKey;
    private List<Run>? _runs;
    private readonly Dictionary<float, List<Line>> _lines = [];

    private sealed record Run(string Text, SKFont Font, SKColor Color, SKColor? Background, float LineHeight, float Ascent);

    private sealed class Fragment(Run run, float x)
    {
        public readonly Run Run = run;
        public readonly float X = x;
        public string Text = "";
        public float Width;
    }

    private sealed class Line
    {
        public readonly List<Fragment> Fragments = [];
        public float Width, Height, Ascent;

        public void Fit(Run run)
        {
            Height = Math.Max(Height, run.LineHeight);
            Ascent = Math.Max(Ascent, run.Ascent);
        }

        public void Add(Run run, string text, float width)
        {
            Fit(run);
            if (Fragments.Count == 0 || Fragments[^1].Run != run) Fragments.Add(new Fragment(run, Width));
            Fragments[^1].Text += text;
            Fragments[^1].Width += width;
            Width += width;
        }
    }

    public override void Prepare(TextStyle style) => _style = style;

    private string SpanText(PageContext ctx, TextSpan span)
    {
        if (span.PageNumber is not { } kind) return span.Text;
        // This stub tracks no sections. SectionBegin always gives 1 and WithinSection gives the
        // current page. SectionEnd and TotalWithinSection give the total page count, as if the
        // whole document were one section. QuestPDF instead resolves the first and last page of
        // the named section.
        int? number = kind is PageNumberKind.Current or PageNumberKind.WithinSection ? ctx.PageNumber
            : kind == PageNumberKind.SectionBegin ? 1 : ctx.TotalPages;
        return span.Format is { } format ? format(number) : number.ToString()!;
    }

    /// <summary>Runs of one font each; page numbers are filled in for the page being laid out.</summary>
    private List<Run> Runs(PageContext ctx)
    {
        var runs = new List<Run>();
        foreach (var span in Spans)
        {
            var style = span.Style.Over(_style);
            var weight = style.Weight ?? 400;
            var italic = style.IsItalic ?? false;
            var families = style.Families ?? ["Lato"];
            var typeface = FontManager.Resolve(families, weight, italic);
            Run Make(SKTypeface face, string text)
            {
                var font = new SKFont(face, style.Size ?? 12) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
                var m = font.Metrics;
                var natural = m.Descent - m.Ascent;
                var height = style.LineHeightFactor is { } f ? font.Size * f : natural + m.Leading;
                return new Run(text, font, Container.Color(style.Color ?? "#000000"),
                    style.Background is { } bg ? Container.Color(bg) : null, height, -m.Ascent + (height - natural) / 2);
            }
            var text = SpanText(ctx, span);
            using var probe = new SKFont(typeface);
            if (probe.ContainsGlyphs(text)) { runs.Add(Make(typeface, text)); continue; }
            // Split into runs by the face that has each character.
            var start = 0;
            SKTypeface? current = null;
            for (var i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                var cp = char.ConvertToUtf32(text, i);
                var face = char.IsWhiteSpace(text, i) || probe.ContainsGlyph(cp) ? typeface
                    : SKFontManager.Default.MatchCharacter(families[0], weight, 5, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright, null, cp) ?? typeface;
                if (current is not null && face.FamilyName != current.FamilyName) { runs.Add(Make(current, text[start..i])); start = i; }
                if (current is null || face.FamilyName != current.FamilyName) current = face;
            }
            runs.Add(Make(current ?? typeface, text[start..]));
        }
        return runs;
    }

    private List<Line> Layout(PageContext ctx, float width)
    {
        var key = Spans.Any(s => s.PageNumber is not null) ? (ctx.PageNumber, ctx.TotalPages) : (0, 0);
        if (_runs is null || key != _cacheKey) { _runs = Runs(ctx); _lines.Clear(); _cacheKey = key; }
        if (_lines.TryGetValue(width, out var cached)) return cached;

        var lines = new List<Line> { new() };
        var pending = new List<(Run Run, string Text, float Width)>();
        // Words with what follows them, up to the next space or break; glued across spans.
        var word = new List<(Run Run, string Text, float Width)>();
        void PlaceWord()
        {
            if (word.Count == 0) return;
            var line = lines[^1];
            var wordWidth = word.Sum(p => p.Width);
            if (line.Fragments.Count > 0 && line.Width + pending.Sum(p => p.Width) + wordWidth > width + Eps)
            {
                lines.Add(line = new Line());
                pending.Clear();
            }
            foreach (var p in pending) line.Add(p.Run, p.Text, p.Width);
            pending.Clear();
            foreach (var (run, text, w) in word)
            {
                if (line.Width + w <= width + Eps) { line.Add(run, text, w); continue; }
                // Longer than a line: break between characters.
                var rest = text;
                while (rest.Length > 0)
                {
                    var count = (int)run.Font.BreakText(rest, Math.Max(width - line.Width, 0));
                    if (count == 0 && line.Fragments.Count == 0) count = char.IsSurrogatePair(rest, 0) ? 2 : 1;
                    if (count > 0) line.Add(run, rest[..count], run.Font.MeasureText(rest[..count]));
                    rest = rest[count..];
                    if (rest.Length > 0) lines.Add(line = new Line());
                }
            }
            word.Clear();
        }
        foreach (var run in _runs)
        {
            lines[^1].Fit(run);
            var i = 0;
            while (i < run.Text.Length)
            {
                var c = run.Text[i];
                var j = i + 1;
                if (c == '\n')
                {
                    PlaceWord();
                    pending.Clear();
                    lines.Add(new Line());
                    lines[^1].Fit(run);
                    i = j;
                    continue;
                }
                if (c == '\r') { i = j; continue; }
                var space = c is ' ' or '\t';
                while (j < run.Text.Length && run.Text[j] is not ('\n' or '\r') && (run.Text[j] is ' ' or '\t') == space) j++;
                var piece = run.Text[i..j];
                if (space)
                {
                    PlaceWord();
                    if (lines[^1].Fragments.Count > 0 || lines.Count == 1) pending.Add((run, piece, run.Font.MeasureText(piece)));
                }
                else word.Add((run, piece, run.Font.MeasureText(piece)));
                i = j;
            }
        }
        PlaceWord();

        if (MaxLines is { } max && lines.Count > max)
        {
            lines.RemoveRange(max, lines.Count - max);
            var last = lines[^1];
            var run = last.Fragments.LastOrDefault()?.Run ?? _runs.LastOrDefault();
            if (run is not null)
            {
                var ellipsis = run.Font.MeasureText(Ellipsis);
                while (last.Fragments.Count > 0 && (last.Width + ellipsis > width + Eps || last.Fragments[^1].Text.EndsWith(' ')))
                {
                    var f = last.Fragments[^1];
                    f.Text = f.Text[..^1];
                    var w = f.Run.Font.MeasureText(f.Text);
                    last.Width -= f.Width - w;
                    f.Width = w;
                    if (f.Text.Length == 0) last.Fragments.RemoveAt(last.Fragments.Count - 1);
                }
                last.Add(run, Ellipsis, ellipsis);
            }
        }
        _lines[width] = lines;
        return lines;
    }

    private (int End, float Width, float Height) Fitting(List<Line> lines, float height)
    {
        float w = 0, h = 0;
        var k = _nextLine;
        for (; k < lines.Count && h + lines[k].Height <= height + Eps; k++)
        {
            h += lines[k].Height;
            w = Math.Max(w, lines[k].Width);
        }
        return (k, w, h);
    }

    public override Plan Measure(PageContext ctx, float width, float height)
    {
        var lines = Layout(ctx, width);
        if (_nextLine >= lines.Count) return Plan.Empty;
        var (end, w, h) = Fitting(lines, height);
        return end == _nextLine ? Plan.Wrap : new(w, h, end == lines.Count ? Fit.Full : Fit.Partial);
    }

    public override void Draw(PageContext ctx, SKRect r)
    {
        var lines = Layout(ctx, r.Width);
        var (end, _, _) = Fitting(lines, r.Height);
        var y = r.Top;
        for (var k = _nextLine; k < end; y += lines[k].Height, k++)
        {
            var line = lines[k];
            var x = r.Left + (r.Width - line.Width) * Align;
            if (ctx.Canvas is not { } canvas) continue;
            foreach (var f in line.Fragments)
            {
                if (f.Run.Background is { } bg)
                {
                    using var bgPaint = new SKPaint { Color = bg };
                    canvas.DrawRect(SKRect.Create(x + f.X, y, f.Width, line.Height), bgPaint);
                }
                using var paint = new SKPaint { Color = f.Run.Color, IsAntialias = true };
                canvas.DrawText(f.Text, x + f.X, y + line.Ascent, SKTextAlign.Left, f.Run.Font, paint);
            }
        }
        _nextLine = end;
    }

    public override void Reset(bool all) => _nextLine = 0;
}

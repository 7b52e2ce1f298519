// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// Text content: spans, page numbers and alignment. Sections are never declared, so the
// section page numbers count the whole document. Accepted and ignored: Justify (drawn
// left-aligned) and the style refinements TextStyle lists.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class TextDescriptor
{
    private readonly TextElement _text;

    internal TextDescriptor(TextElement text) => _text = text;

    public void AlignLeft() => _text.Align = 0;
    public void AlignCenter() => _text.Align = 0.5f;
    public void AlignRight() => _text.Align = 1;
    public void Justify() => _text.Align = 0;

    /// <summary>Keeps the first <paramref name="maxLines"/> lines, the last one ending in <paramref name="ellipsis"/> when text was cut.</summary>
    public void ClampLines(int maxLines, string ellipsis = "…")
    {
        _text.MaxLines = maxLines;
        _text.Ellipsis = ellipsis;
    }

    internal TextSpan AddSpan(string text, PageNumberKind? pageNumber = null)
    {
        var span = new TextSpan { Text = text, PageNumber = pageNumber };
        _text.Spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string? text) => new(AddSpan(text ?? ""));

    public TextPageNumberDescriptor CurrentPageNumber() => new(AddSpan("", PageNumberKind.Current));
    public TextPageNumberDescriptor TotalPages() => new(AddSpan("", PageNumberKind.Total));
    public TextPageNumberDescriptor BeginPageNumberOfSection(string sectionName) => new(AddSpan("", PageNumberKind.SectionBegin));
    public TextPageNumberDescriptor EndPageNumberOfSection(string sectionName) => new(AddSpan("", PageNumberKind.SectionEnd));
    public TextPageNumberDescriptor PageNumberWithinSection(string sectionName) => new(AddSpan("", PageNumberKind.WithinSection));
    public TextPageNumberDescriptor TotalPagesWithinSection(string sectionName) => new(AddSpan("", PageNumberKind.TotalWithinSection));
}

/// <summary>Styles one span; each call changes the span and returns this descriptor.</summary>
public class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    private TextSpanDescriptor Set(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontFamily(params string[] families) => Set(s => s.FontFamily(families));
    public TextSpanDescriptor FontSize(float value) => Set(s => s.FontSize(value));
    public TextSpanDescriptor FontColor(string color) => Set(s => s.FontColor(color));
    public TextSpanDescriptor BackgroundColor(string color) => Set(s => s.BackgroundColor(color));
    public TextSpanDescriptor LineHeight(float? factor) => Set(s => s.LineHeight(factor));
    /// <summary>
    /// Letter and word spacing, underline, overline, strikethrough, every decoration setting,
    /// subscript, superscript and font features all return the descriptor without changing the span
    /// in this stub, whereas QuestPDF applies each of them to the span's style.
    /// </summary>
    public TextSpanDescriptor LetterSpacing(float value) => this;
    public TextSpanDescriptor WordSpacing(float value) => this;
    public TextSpanDescriptor Italic() => Set(s => s.Italic());
    public TextSpanDescriptor Underline() => this;
    public TextSpanDescriptor Overline() => this;
    public TextSpanDescriptor Strikethrough() => this;
    public TextSpanDescriptor DecorationSolid() => this;
    public TextSpanDescriptor DecorationDouble() => this;
    public TextSpanDescriptor DecorationWavy() => this;
    public TextSpanDescriptor DecorationDotted() => this;
    public TextSpanDescriptor DecorationDashed() => this;
    public TextSpanDescriptor DecorationColor(string color) => this;
    public TextSpanDescriptor DecorationThickness(float value) => this;
    public TextSpanDescriptor Thin() => Set(s => s.Thin());
    public TextSpanDescriptor ExtraLight() => Set(s => s.ExtraLight());
    public TextSpanDescriptor Light() => Set(s => s.Light());
    public TextSpanDescriptor NormalWeight() => Set(s => s.NormalWeight());
    public TextSpanDescriptor Medium() => Set(s => s.Medium());
    public TextSpanDescriptor SemiBold() => Set(s => s.SemiBold());
    public TextSpanDescriptor Bold() => Set(s => s.Bold());
    public TextSpanDescriptor ExtraBold() => Set(s => s.ExtraBold());
    public TextSpanDescriptor Black() => Set(s => s.Black());
    public TextSpanDescriptor ExtraBlack() => Set(s => s.ExtraBlack());
    public TextSpanDescriptor Subscript() => this;
    public TextSpanDescriptor Superscript() => this;
    public TextSpanDescriptor EnableFontFeature(string feature) => this;
}

/// <summary>A page number span; Format turns the number into its text.</summary>
public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextPageNumberDescriptor(TextSpan span) : base(span) => _span = span;

    public TextPageNumberDescriptor Format(Func<int?, string> format)
    {
        _span.Format = format;
        return this;
    }
}

/// <summary>The one span of a Text(string) block, with the block's alignment.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextElement _text;

    internal TextBlockDescriptor(TextElement text, TextSpan span) : base(span) => _text = text;

    public TextBlockDescriptor AlignLeft() => Align(0);
    public TextBlockDescriptor AlignCenter() => Align(0.5f);
    public TextBlockDescriptor AlignRight() => Align(1);
    public TextBlockDescriptor Justify() => Align(0);

    private TextBlockDescriptor Align(float value)
    {
        _text.Align = value;
        return this;
    }
}

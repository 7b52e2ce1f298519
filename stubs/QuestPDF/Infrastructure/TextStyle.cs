// A stand-in for QuestPDF, which the package feed does not serve (see the README).
// A text style: family, size, weight, slant, colour, background and line height are used.
// Accepted and ignored (refinements the plain layout does without): underline, overline,
// strikethrough, the decoration style, colour and thickness, letter and word spacing,
// subscript, superscript and font features.
namespace QuestPDF.Infrastructure;

/// <summary>An immutable text style; unset values come from the enclosing style.</summary>
public sealed class TextStyle
{
    internal string[]? Families { get; private set; }
    internal float? Size { get; private set; }
    internal string? Color { get; private set; }
    internal string? Background { get; private set; }
    internal float? LineHeightFactor { get; private set; }
    internal int? Weight { get; private set; }
    internal bool? IsItalic { get; private set; }

    internal static TextStyle Empty { get; } = new();

    /// <summary>Lato 12 pt black, the style a document starts with.</summary>
    internal static TextStyle Root { get; } = new() { Families = ["Lato"], Size = 12, Color = "#000000", Weight = 400, IsItalic = false };

    private TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }

    /// <summary>This style's values over <paramref name="parent"/>'s.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Families = Families ?? parent.Families,
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        Background = Background ?? parent.Background,
        LineHeightFactor = LineHeightFactor ?? parent.LineHeightFactor,
        Weight = Weight ?? parent.Weight,
        IsItalic = IsItalic ?? parent.IsItalic,
    };

    public TextStyle FontFamily(params string[] families) => With(s => s.Families = families);
    public TextStyle FontSize(float value) => With(s => s.Size = value);
    public TextStyle FontColor(string color) => With(s => s.Color = color);
    public TextStyle BackgroundColor(string color) => With(s => s.Background = color);
    public TextStyle LineHeight(float? factor) => With(s => s.LineHeightFactor = factor);
    public TextStyle Italic() => With(s => s.IsItalic = true);
    public TextStyle Thin() => With(s => s.Weight = 100);
    public TextStyle ExtraLight() => With(s => s.Weight = 200);
    public TextStyle Light() => With(s => s.Weight = 300);
    public TextStyle NormalWeight() => With(s => s.Weight = 400);
    public TextStyle Medium() => With(s => s.Weight = 500);
    public TextStyle SemiBold() => With(s => s.Weight = 600);
    public TextStyle Bold() => With(s => s.Weight = 700);
    public TextStyle ExtraBold() => With(s => s.Weight = 800);
    public TextStyle Black() => With(s => s.Weight = 900);
    public TextStyle ExtraBlack() => With(s => s.Weight = 1000);
    public TextStyle LetterSpacing(float value) => this;
    public TextStyle WordSpacing(float value) => this;
    public TextStyle Underline() => this;
    public TextStyle Overline() => this;
    public TextStyle Strikethrough() => this;
    public TextStyle DecorationSolid() => this;
    public TextStyle DecorationDouble() => this;
    public TextStyle DecorationWavy() => this;
    public TextStyle DecorationDotted() => this;
    public TextStyle DecorationDashed() => this;
    public TextStyle DecorationColor(string color) => this;
    public TextStyle DecorationThickness(float value) => this;
    public TextStyle Subscript() => this;
    public TextStyle Superscript() => this;
    public TextStyle EnableFontFeature(string feature) => this;
}

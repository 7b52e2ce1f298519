// A stand-in for QuestPDF, which the package feed does not serve (see the README).
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    /// <summary>
    /// Width and Height are internal in this stub, while QuestPDF's PageSize exposes them publicly.
    /// </summary>
    internal float Width { get; }
    internal float Height { get; }

    public PageSize(float width, float height, Unit unit = Unit.Point)
    {
        var factor = unit == Unit.Millimetre ? 72f / 25.4f : 1f;
        Width = width * factor;
        Height = height * factor;
    }

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));

    public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
}

public static class PageSizes
{
    public static PageSize A0 => new(841, 1189, Unit.Millimetre);
    public static PageSize A1 => new(594, 841, Unit.Millimetre);
    public static PageSize A2 => new(420, 594, Unit.Millimetre);
    public static PageSize A3 => new(297, 420, Unit.Millimetre);
    public static PageSize A4 => new(210, 297, Unit.Millimetre);
    public static PageSize A5 => new(148, 210, Unit.Millimetre);
    public static PageSize A6 => new(105, 148, Unit.Millimetre);
    public static PageSize A7 => new(74, 105, Unit.Millimetre);
    public static PageSize B4 => new(250, 353, Unit.Millimetre);
    public static PageSize B5 => new(176, 250, Unit.Millimetre);
    public static PageSize C4 => new(229, 324, Unit.Millimetre);
    public static PageSize C5 => new(162, 229, Unit.Millimetre);
    public static PageSize C6 => new(114, 162, Unit.Millimetre);
    public static PageSize Letter => new(215.9f, 279.4f, Unit.Millimetre);
    public static PageSize Legal => new(215.9f, 355.6f, Unit.Millimetre);
    public static PageSize Tabloid => new(279.4f, 431.8f, Unit.Millimetre);
    public static PageSize Executive => new(184.15f, 266.7f, Unit.Millimetre);
}

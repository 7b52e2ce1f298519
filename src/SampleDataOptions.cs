namespace NetReporter;

/// <summary>
/// Settings for <see cref="TemplateTools.GenerateSampleDataAsync"/>. Unset values follow the template
/// and the current date.
/// </summary>
public sealed record SampleDataOptions
{
    /// <summary>English sample texts instead of Czech; null follows the template's culture.</summary>
    public bool? English { get; init; }

    /// <summary>The date sample dates are counted from; null means today.</summary>
    public DateOnly? ReferenceDate { get; init; }
}

namespace NetReporter.Template.DataContract;

/// <summary>
/// One value the template reads from the data: a scalar, an object with <see cref="Properties"/>
/// or an array whose elements are described by <see cref="Items"/>.
/// </summary>
/// <param name="Name">Property name; array elements are named <c>[*]</c> and the root <c>$</c>.</param>
/// <param name="Path">JSON path in the data, e.g. <c>$.Items[*].Price</c>.</param>
/// <param name="Kind">Value type resolved from the template's evidence.</param>
/// <param name="KindSource">Which evidence decided <paramref name="Kind"/>.</param>
public sealed record DataField(string Name, string Path, DataFieldKind Kind, DataFieldKindSource KindSource)
{
    /// <summary>Special role of the value, such as an image source or a link target.</summary>
    public DataFieldHint Hint { get; init; }

    /// <summary>The format string the template displays the value with, if any.</summary>
    public string? Format { get; init; }

    /// <summary>Literal values the template compares the field with, e.g. "Paid".</summary>
    public IReadOnlyList<string> ExampleValues { get; init; } = [];

    /// <summary>Template JSON paths where the value is read.</summary>
    public IReadOnlyList<string> Usages { get; init; } = [];

    public IReadOnlyList<DataField> Properties { get; init; } = [];

    public DataField? Items { get; init; }
}

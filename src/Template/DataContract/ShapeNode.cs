namespace NetReporter.Template.DataContract;

/// <summary>
/// One position in the shape of the data as the template reads it: an object's properties, an
/// array's item node, and the evidence gathered about the value found there. The walker grows the
/// tree lazily; <see cref="TemplateDataContractAnalyzer"/> turns it into <see cref="DataField"/>s.
/// </summary>
internal sealed class ShapeNode
{
    /// <summary>
    /// Ordinal, like property lookup in the data, so "Name" and "name" are two properties.
    /// </summary>
    private readonly Dictionary<string, ShapeNode> _byName = new(StringComparer.Ordinal);
    private readonly List<ShapeNode> _properties = [];
    private readonly List<string> _usages = [];
    private readonly List<KindEvidence> _evidence = [];
    private readonly List<string> _examples = [];

    public ShapeNode(string name, string path)
    {
        Name = name;
        Path = path;
    }

    public string Name { get; }

    /// <summary>JSON path of the value in the data, e.g. <c>$.Items[*].Price</c>.</summary>
    public string Path { get; }

    /// <summary>A table or loop local rather than a place in the data.</summary>
    public SyntheticKind Synthetic { get; init; }

    /// <summary>The row item node a sums or subtotal local reads from.</summary>
    public ShapeNode? Target { get; init; }

    /// <summary>Properties in the order the template first reads them.</summary>
    public IReadOnlyList<ShapeNode> Properties => _properties;

    /// <summary>The node of the array's elements, once the value is read as a collection.</summary>
    public ShapeNode? Items { get; private set; }

    public bool IsObject => _properties.Count > 0;

    public string? Format { get; private set; }

    public DataFieldHint Hint { get; private set; }

    /// <summary>Template JSON paths that read this value, each listed once.</summary>
    public IReadOnlyList<string> Usages => _usages;

    public IReadOnlyList<KindEvidence> Evidence => _evidence;

    public IReadOnlyList<string> ExampleValues => _examples;

    public void AddUsage(string path)
    {
        if (!_usages.Contains(path))
        {
            _usages.Add(path);
        }
    }

    /// <summary>The first format read for the value is kept.</summary>
    public void SetFormat(string format) => Format ??= format;

    public void AddEvidence(DataFieldKind kind, DataFieldKindSource source = DataFieldKindSource.Usage)
        => _evidence.Add(new KindEvidence(kind, source));

    /// <summary>A hint once set is not cleared by a later plain read.</summary>
    public void SetHint(DataFieldHint hint)
    {
        if (hint != DataFieldHint.None)
        {
            Hint = hint;
        }
    }

    public ShapeNode GetOrAddItems() => Items ??= new ShapeNode("[*]", Path + "[*]");

    public ShapeNode GetOrAddProperty(string name)
    {
        if (!_byName.TryGetValue(name, out ShapeNode? node))
        {
            node = new ShapeNode(name, Path + "." + name);
            _byName.Add(name, node);
            _properties.Add(node);
        }

        return node;
    }

    public ShapeNode? FindPropertyIgnoreCase(string name)
        => _properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public void AddExampleValue(string value)
    {
        if (!_examples.Contains(value))
        {
            _examples.Add(value);
        }
    }
}

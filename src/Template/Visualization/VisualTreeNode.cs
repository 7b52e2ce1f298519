/*
 * Describes one node of the template visual tree with init-only values: a required id, path and
 * type, an optional label, a property map and child nodes. The constructor runs before object
 * initializers, so Properties and Children start as empty collections that an initializer may
 * replace.
 */
using System.Collections.ObjectModel;

namespace NetReporter.Template.Visualization;

/// <summary>Represents a stable designer-visible element in the template visual tree.</summary>
public sealed record VisualTreeNode
{
    private readonly string id;
    private readonly string path;
    private readonly string type;
    private readonly string? label;
    private readonly global::System.Collections.Generic.IReadOnlyDictionary<string, object?> properties;
    /// <summary>
    /// Record equality compares this list and the property map by reference, so nodes whose
    /// contents match but are held in distinct collections compare unequal.
    /// </summary>
    private readonly global::System.Collections.Generic.IReadOnlyList<global::NetReporter.Template.Visualization.VisualTreeNode> children;

    public required string Id {
        get => id;
        init => id = value;
    }

    public required string Path {
        get => path;
        init => path = value;
    }

    public required string Type {
        get => type;
        init => type = value;
    }

    public string? Label {
        get => label;
        init => label = value;
    }

    public global::System.Collections.Generic.IReadOnlyDictionary<string, object?> Properties {
        get => properties;
        init => properties = value;
    }

    public global::System.Collections.Generic.IReadOnlyList<global::NetReporter.Template.Visualization.VisualTreeNode> Children {
        get => children;
        init => children = value;
    }

    public VisualTreeNode()
    {
        properties = new ReadOnlyDictionary<string, object?>(new global::System.Collections.Generic.Dictionary<string, object?>());
        // Array.Empty returns a shared zero-length array, so a node without children costs no
        // allocation here.
        children = global::System.Array.Empty<global::NetReporter.Template.Visualization.VisualTreeNode>();
    }
}

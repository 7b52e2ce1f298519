namespace NetReporter.Template.Visualization;

/// <summary>Represents the complete visual tree for a template.</summary>
public sealed record TemplateVisualTree
{
    private readonly global::NetReporter.Template.Visualization.VisualTreeNode root;

    /// <summary>
    /// Tree equality relies on node equality, so collection instances matter.
    /// </summary>
    public required global::NetReporter.Template.Visualization.VisualTreeNode Root {
        get => root;
        init => root = value;
    }
}

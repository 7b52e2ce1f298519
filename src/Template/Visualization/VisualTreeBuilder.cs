/*
 * Turns a parsed template document into a read-only tree for display. The root node holds the
 * version and page settings, and has one child per section that is present. Each child is expanded
 * recursively into nodes for its child elements. A node's Id and Path are the same path string,
 * built by appending segments to the section path. Properties come from fixed keys plus reflection
 * over the node's public properties, keeping only simple values.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using NetReporter.Template.Ast;
using NetReporter.Template.Parsing;

namespace NetReporter.Template.Visualization;

public sealed class VisualTreeBuilder
{
    private static readonly IReadOnlyDictionary<string, object?> EmptyProperties =
        new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>());

    /// <summary>
    /// Sections are added in this fixed order, which becomes the order of the root's children.
    /// Absent optional sections are skipped, while Content is read without a null check and so must
    /// be present.
    /// </summary>
    public TemplateVisualTree Build(TemplateDocument document)
    {
        var children = new List<VisualTreeNode>();

        AddSectionNode(document.PageBackground?.Root, "$.pageBackground.root", "Pozadí stránky", children);
        AddSectionNode(document.PageHeader?.Root, "$.pageHeader.root", "Záhlaví stránky", children);
        AddSectionNode(document.ReportHeader?.Root, "$.reportHeader.root", "Záhlaví reportu", children);
        AddSectionNode(document.Content.Root, "$.content.root", "Obsah", children);
        AddSectionNode(document.ReportFooter?.Root, "$.reportFooter.root", "Patička reportu", children);
        AddSectionNode(document.FirstPageFooter?.Root, "$.firstPageFooter.root", "Patička první stránky", children);
        AddSectionNode(document.PageFooter?.Root, "$.pageFooter.root", "Patička stránky", children);
        AddSectionNode(document.PageOverlay?.Root, "$.pageOverlay.root", "Překryv stránky", children);

        var rootProperties = new Dictionary<string, object?>
        {
            ["version"] = document.Version,
            ["page.size"] = document.Page.Size,
            ["page.orientation"] = document.Page.Orientation
        };

        // Width and height in millimetres are added only when PageFormats.IsCustom reports the
        // size as custom.
        if (PageFormats.IsCustom(document.Page.Size))
        {
            rootProperties["page.widthMm"] = document.Page.WidthMm;
            rootProperties["page.heightMm"] = document.Page.HeightMm;
        }

        const string rootPath = "$";

        var root = new VisualTreeNode
        {
            Id = rootPath,
            Path = rootPath,
            Type = "Template",
            Label = "Šablona",
            Properties = new ReadOnlyDictionary<string, object?>(rootProperties),
            Children = children
        };

        return new TemplateVisualTree
        {
            Root = root
        };
    }

    /// <summary>
    /// A null section root adds nothing, so a missing section leaves no placeholder child.
    /// </summary>
    private void AddSectionNode(
        Node? node,
        string path,
        string label,
        List<VisualTreeNode> target)
    {
        if (node is null)
        {
            return;
        }

        target.Add(BuildNode(node, path, label));
    }

    /// <summary>
    /// Children are built depth-first before the node itself. The label falls back to the node's
    /// Type only when null, so an empty label passed by the caller is kept.
    /// </summary>
    private VisualTreeNode BuildNode(
        Node node,
        string path,
        string? label = null)
    {
        // Example: the second item of a stack at the content root gets the path
        // "$.content.root.items[1]", and a box child under it gets
        // "$.content.root.items[1].child".
        var children = EnumerateChildren(node)
            .Select(child => BuildNode(
                child.Node,
                Combine(path, child.PathSegment),
                child.Label))
            .ToList();

        return new VisualTreeNode
        {
            Id = path,
            Path = path,
            Type = node.Type,
            Label = label ?? node.Type,
            Properties = BuildProperties(node),
            Children = children
        };
    }

    /// <summary>
    /// Explicit keys are set first and reflection fills in the rest. The dictionary ignores case,
    /// so a reflected name that differs from an existing key only in case overwrites it.
    /// </summary>
    private IReadOnlyDictionary<string, object?> BuildProperties(Node node)
    {
        var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["styleRef"] = node.StyleRef
        };

        if (node.Style is not null)
        {
            properties["style"] = "inline";
        }

        if (node.Repeat is not null)
        {
            properties["repeat.source"] = node.Repeat.Source;
            properties["repeat.as"] = node.Repeat.As;
        }

        // Type, Style, StyleRef and Repeat are skipped because they are handled above. Properties
        // holding a Node or a sequence of Nodes are skipped too, because those become child nodes
        // rather than values.
        foreach (var property in node.GetType().GetProperties(
                     BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.Name is nameof(Node.Type) or nameof(Node.Style) or nameof(Node.StyleRef) or
                nameof(Node.Repeat))
            {
                continue;
            }

            if (typeof(Node).IsAssignableFrom(property.PropertyType) ||
                typeof(IEnumerable<Node>).IsAssignableFrom(property.PropertyType))
            {
                continue;
            }

            var value = property.GetValue(node);

            if (value is null)
            {
                continue;
            }

            // Strings, ints, decimals and bools are kept as they are. String sequences are joined,
            // e.g. ["a","b"] becomes "a, b". Any other value type, such as an enum, is kept boxed,
            // and remaining reference types are dropped.
            if (value is string or int or decimal or bool)
            {
                properties[property.Name] = value;
                continue;
            }

            if (value is IEnumerable<string> strings)
            {
                properties[property.Name] = string.Join(", ", strings);
                continue;
            }

            if (value.GetType().IsValueType)
            {
                properties[property.Name] = value;
            }
        }

        return properties.Count == 0
            ? EmptyProperties
            : new ReadOnlyDictionary<string, object?>(properties);
    }

    /// <summary>
    /// Only stack, row, box and absolute nodes have children here; every other node type is a leaf.
    /// Stack and row items are labeled by their own Type, or by an empty string when it is null.
    /// </summary>
    private IEnumerable<VisualChild> EnumerateChildren(Node node) =>
        node switch
        {
            StackNode stack =>
                stack.Items.Select((child, index) =>
                    new VisualChild(child, child.Type ?? "", $"items[{index}]")),

            RowNode row =>
                row.Items.Select((child, index) =>
                    new VisualChild(child, child.Type ?? "", $"items[{index}]")),

            BoxNode box =>
                new[]
                {
                    new VisualChild(box.Child, "Child", "child")
                },

            AbsoluteNode absolute =>
                new[]
                {
                    new VisualChild(absolute.Child, "Absolute child", "child")
                },

            _ =>
                Array.Empty<VisualChild>()
        };

    /// <summary>
    /// Inserts a dot unless the parent already ends with one, e.g. "$.content.root" and "child"
    /// give "$.content.root.child".
    /// </summary>
    private static string Combine(
        string parentPath,
        string childSegment) =>
        parentPath.EndsWith('.')
            ? parentPath + childSegment
            : parentPath + "." + childSegment;
}

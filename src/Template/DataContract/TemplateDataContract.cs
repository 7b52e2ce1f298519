using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetReporter.Common;

namespace NetReporter.Template.DataContract;

/// <summary>
/// Represents the data contract produced by parsing a template.
/// This is a "semantic model" of what data fields the template expects.
/// </summary>
public sealed record TemplateDataContract(
    DataField Root,
    IReadOnlyList<Diagnostic> Issues,
    IReadOnlyList<Diagnostic> TemplateDiagnostics)
{
    /// <summary>
    /// Gets the template name for the source.
    /// </summary>
    public string? TemplateName { get; init; }
    /// <summary>
    /// Gets the template culture for the source.
    /// </summary>
    public string? Culture { get; init; }
    /// <summary>
    /// Gets the distinct C# expressions (<c>{{# … }}</c>) of the template, in the order they first appear.
    /// </summary>
    public IReadOnlyList<CSharpExpressionUse> CSharpExpressions { get; init; } = [];

    /// <summary>
    /// Gets a value indicating if the template produced no error diagnostics.
    /// </summary>
    public bool IsComplete => TemplateDiagnostics.All(d => d.Severity != DiagnosticSeverity.Error);

    /// <summary>
    /// Returns all fields in the contract, flattened into a linear sequence.
    /// </summary>
    public IEnumerable<DataField> EnumerateFields()
    {
        // Depth-first pre-order walk with an explicit stack, so deep nesting cannot overflow the
        // call stack. The root itself is never yielded, only its descendants.
        Stack<DataField> stack = new();
        // Pushing in reverse makes siblings pop in their declared order.
        foreach (DataField child in Root.Properties.Reverse())
            stack.Push(child);

        // Pushed after the root's properties, so the root's item field and its subtree come out
        // before any root property.
        if (Root.Items is not null)
            stack.Push(Root.Items);

        while (stack.Count > 0)
        {
            DataField field = stack.Pop();
            yield return field;

            // Pushed before this field's properties, so the item field is yielded only after every
            // property subtree of this field.
            if (field.Items is not null)
                stack.Push(field.Items);

            foreach (DataField child in field.Properties.Reverse())
                stack.Push(child);
        }
    }

    /// <summary>
    /// A warning listing the template's C# expressions, which are compiled and run at render time;
    /// null when the template has none.
    /// </summary>
    public Diagnostic? CreateCSharpExpressionsNote()
    {
        if (CSharpExpressions.Count == 0)
            return null;

        string list = string.Join(", ", CSharpExpressions.Select(e => $"'{e.Code.Trim()}' ({e.JsonPath})"));
        return new Diagnostic(DiagnosticSeverity.Warning,
            $"Šablona obsahuje C# výrazy ({CSharpExpressions.Count}), které se při renderu kompilují a spouštějí: {list}.",
            CSharpExpressions[0].JsonPath);
    }

    /// <summary>
    /// Produces a JSON Schema representation of this contract.
    /// </summary>
    public string ToJsonSchema(bool indented = true)
        => DataContractJsonSchemaWriter.Write(this, indented);

    /// <summary>
    /// Produces a <see cref="JsonNode"/> representing the JSON Schema of this contract.
    /// </summary>
    public JsonNode ToJsonSchemaNode()
        => DataContractJsonSchemaWriter.Build(this);
}

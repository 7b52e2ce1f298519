/*
 * Turns a template's data contract into a JSON Schema document. Build walks the field tree
 * recursively from the root and maps each field kind to a schema type. Write serializes the
 * result, indented on request and without escaping non-ASCII characters.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NetReporter.Template.DataContract;

/// <summary>
/// Writes a <see cref="TemplateDataContract"/> as a JSON Schema (draft 2020-12) of the data the
/// template reads.
/// </summary>
internal static class DataContractJsonSchemaWriter
{
    public static string Write(TemplateDataContract contract, bool indented)
        => Build(contract).ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });

    public static JsonNode Build(TemplateDataContract contract)
    {
        JsonObject schema = Field(contract.Root);
        // Inserting at index 0 and then 1 puts $schema first and title second, ahead of the keys
        // Field already added.
        schema.Insert(0, "$schema", "https://json-schema.org/draft/2020-12/schema");
        if (contract.TemplateName is { } name)
        {
            schema.Insert(1, "title", name);
        }

        return schema;
    }

    /// <summary>
    /// Unknown kinds get no type, so any value is accepted; dates are strings with a date format.
    /// </summary>
    private static JsonObject Field(DataField field)
    {
        var schema = new JsonObject();
        switch (field.Kind)
        {
            case DataFieldKind.Object:
                schema["type"] = "object";
                var properties = new JsonObject();
                foreach (DataField property in field.Properties)
                {
                    // Each property recurses into Field, so nested objects and arrays become
                    // nested schemas.
                    properties[property.Name] = Field(property);
                }

                schema["properties"] = properties;
                break;
            case DataFieldKind.Array:
                schema["type"] = "array";
                // An array with no known item shape gets no items keyword, so elements of any type
                // are accepted.
                if (field.Items is not null)
                {
                    schema["items"] = Field(field.Items);
                }

                break;
            case DataFieldKind.String:
                schema["type"] = "string";
                break;
            case DataFieldKind.Decimal:
                schema["type"] = "number";
                break;
            case DataFieldKind.Integer:
                schema["type"] = "integer";
                break;
            case DataFieldKind.Boolean:
                schema["type"] = "boolean";
                break;
            // Date and DateTime become strings carrying the draft's date or date-time format
            // keyword.
            case DataFieldKind.Date:
                schema["type"] = "string";
                schema["format"] = "date";
                break;
            case DataFieldKind.DateTime:
                schema["type"] = "string";
                schema["format"] = "date-time";
                break;
        }

        if (field.ExampleValues.Count > 0)
        {
            // Example values are strings, so each becomes a JSON string even for numeric fields.
            schema["examples"] = new JsonArray([.. field.ExampleValues.Select(v => (JsonNode?)v)]);
        }

        return schema;
    }
}

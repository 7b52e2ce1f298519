using System.Security.Cryptography;
using System.Text;

namespace NetReporter.Template.Parsing;

/// <summary>Node ids derived from the template's <c>id</c> strings.</summary>
internal static class NodeIds
{
    /// <summary>The same id string always gives the same Guid (the first 16 bytes of its SHA-256).</summary>
    internal static Guid FromId(string id) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(id)).AsSpan(0, 16));
}

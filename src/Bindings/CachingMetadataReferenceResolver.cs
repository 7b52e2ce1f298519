/*
 * Wraps another resolver and memoizes missing-assembly lookups per requested identity and
 * requesting reference, so repeated script compilations reuse one result. Reference resolution
 * passes straight through.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;

namespace NetReporter.Bindings;

/// <summary>
/// A per-process cache of referenced assembly metadata for Roslyn C# script expressions.
/// Static metadata references and collected import references do not depend on the current report rows.
/// </summary>
internal sealed class CachingMetadataReferenceResolver : MetadataReferenceResolver
{
    private readonly MetadataReferenceResolver _inner;
    private readonly ConcurrentDictionary<string, Lazy<PortableExecutableReference?>> _missing = new(StringComparer.Ordinal);

    public CachingMetadataReferenceResolver(MetadataReferenceResolver inner)
    {
        _inner = inner;
    }

    internal int ResolvedMissingAssemblyCount => _missing.Count;

    public override bool ResolveMissingAssemblies => _inner.ResolveMissingAssemblies;

    public override PortableExecutableReference? ResolveMissingAssembly(MetadataReference definition, AssemblyIdentity referenceIdentity)
    {
        var key = referenceIdentity.GetDisplayName() + "|" + definition.Display;
        // The Lazy with ExecutionAndPublication runs the inner lookup once per key, even when
        // threads race. A null result is cached as well.
        return _missing.GetOrAdd(key, _ => new Lazy<PortableExecutableReference?>(
            () => _inner.ResolveMissingAssembly(definition, referenceIdentity),
            LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    public override ImmutableArray<PortableExecutableReference> ResolveReference(string reference, string? baseFilePath, MetadataReferenceProperties properties)
    {
        return _inner.ResolveReference(reference, baseFilePath, properties);
    }

    /// <summary>
    /// Equality is by instance alone, so two wrappers over the same inner resolver never compare
    /// equal.
    /// </summary>
    public override bool Equals(object? other)
    {
        return ReferenceEquals(this, other);
    }

    public override int GetHashCode()
    {
        return RuntimeHelpers.GetHashCode(this);
    }
}

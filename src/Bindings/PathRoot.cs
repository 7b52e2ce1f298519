namespace NetReporter.Bindings;

/// <summary>The scope an explicit data path binds to: the document root (<c>$data</c>) or the current loop item (<c>$</c>).</summary>
public enum PathRoot
{
    /// <summary>The whole data root, written <c>$data.…</c>.</summary>
    Root,

    /// <summary>The current loop item, written <c>$.…</c>.</summary>
    Local,
}

namespace NetReporter.Rendering.Resources;

/// <summary>The uniform outcome of one resource resolver step.</summary>
internal enum ResolveOutcome
{
    /// <summary>Not this step's responsibility; the next registered resolver tries.</summary>
    NotHandled,

    /// <summary>Resource content was produced.</summary>
    Resolved,

    /// <summary>This step is responsible but cannot produce the resource.</summary>
    Failed,
}

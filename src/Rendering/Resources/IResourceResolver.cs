using NetReporter.Bindings;
using NetReporter.Resources;

namespace NetReporter.Rendering.Resources;

/// <summary>
/// Registrovaný krok, který zdroj (např. <c>asset:</c> odkaz) vyřeší dřív, než se zkusí data URI,
/// http nebo lokální soubor. Kroky se zkoušejí v pořadí registrace.
/// </summary>
internal interface IResourceResolver
{
    /// <summary>Asynchronně si předem načte, co bude render synchronně žádat; varování přidá do <paramref name="diagnostics"/>.</summary>
    Task PrefetchAsync(string templateJson, string dataJson, List<BindingDiagnostic> diagnostics, CancellationToken cancellationToken);

    /// <summary>Vyřeší zdroj; <see cref="ResolveOutcome.NotHandled"/> předá zdroj dalšímu kroku.</summary>
    ResolveOutcome TryResolve(string source, ResourceKind kind, out ResolvedResource? resource, out string? error);
}

namespace NetReporter.Icons;

/// <summary>Metadata for one optional emoji icon pack installed on this device.</summary>
/// <param name="Edition">Pack edition identifier.</param>
/// <param name="Version">Pack version string.</param>
/// <param name="Path">Local pack file path.</param>
/// <param name="SizeBytes">Installed pack size in bytes.</param>
public sealed record InstalledIconPack(string Edition, string Version, string Path, long SizeBytes);

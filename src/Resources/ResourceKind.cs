namespace NetReporter.Resources;

/// <summary>Druh načítaného zdroje; podle něj se volí limit velikosti a povolení lokálních souborů.</summary>
public enum ResourceKind
{
    Image,
    Font,
    Pdf,
}

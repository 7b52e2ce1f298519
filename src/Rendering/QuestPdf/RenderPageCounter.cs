namespace NetReporter.Rendering.QuestPdf;

/// <summary>
/// Nejvyšší vykreslené číslo stránky. Hodnota jen roste a aktualizuje se přes <c>Interlocked.CompareExchange</c>,
/// takže <see cref="Observe"/> lze volat i z více vláken současně.
/// </summary>
internal sealed class RenderPageCounter
{
    /// <summary>
    /// Never decreases, so Count read at any time is the largest page number observed up to that
    /// moment.
    /// </summary>
    private int _count;

    /// <summary>Největší doposud vykreslené číslo stránky (<c>0</c> = žádná).</summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>Zaznamená vykreslenou stránku; menší číslo, než je dosavadní maximum, počet nezmění.</summary>
    public void Observe(int pageNumber)
    {
        var snapshot = Volatile.Read(ref _count);
        while (pageNumber > snapshot)
        {
            var actual = Interlocked.CompareExchange(ref _count, pageNumber, snapshot);
            if (actual == snapshot)
            {
                return;
            }

            // Another thread won the exchange; retry against its value. The loop ends once the
            // stored maximum already reaches pageNumber.
            snapshot = actual;
        }
    }
}

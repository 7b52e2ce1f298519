/*
 * Declares the ways to render a template stream together with a JSON data stream. RenderAsync
 * returns a single stream. The RenderSvgPagesAsync, RenderPngPagesAsync, RenderJpegPagesAsync and
 * RenderWebpPagesAsync methods return lists, SVG as strings and the raster formats as byte arrays.
 * Overloads of the same name differ only in whether an observer, options, or both are passed.
 */
using NetReporter.Runtime.Abstractions;

namespace NetReporter;

/// <summary>
/// Render šablony a JSON dat do PDF, HTML, JSON, SVG nebo obrázků (viz <see cref="ReportRenderer"/>).
/// </summary>
public interface IReportRenderer
{
    Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, CancellationToken cancellationToken = default);

    /// <summary>
    /// Here options is not nullable, while the four-argument overload below accepts null for both
    /// observer and options.
    /// </summary>
    Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, RenderOptions options, CancellationToken cancellationToken = default);

    Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, CancellationToken cancellationToken = default);

    Task<Stream> RenderAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, RenderOptions? options, CancellationToken cancellationToken = default);

    /// <summary>
    /// In every page-list method options is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<string>> RenderSvgPagesAsync(Stream templateStream, Stream dataStream, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> RenderSvgPagesAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(Stream templateStream, Stream dataStream, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderPngPagesAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(Stream templateStream, Stream dataStream, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderJpegPagesAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(Stream templateStream, Stream dataStream, RenderOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<byte[]>> RenderWebpPagesAsync(Stream templateStream, Stream dataStream, IReportPipelineObserver? observer, RenderOptions? options = null, CancellationToken cancellationToken = default);
}

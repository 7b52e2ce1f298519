/*
 * Contract for receiving pipeline events, in which every callback returns void and takes the
 * shared ReportPipelineContext. The parse-completed, render-completed and error callbacks also
 * receive a result or error object.
 */
namespace NetReporter.Runtime.Abstractions;

/// <summary>
/// 診断ツールがパイプラインのイベントを受けるためのオブザーバーインターフェース。
/// 実装は Task を返さない契約
/// （重い処理は fire-and-forget でディスパッチする）。
/// </summary>
public interface IReportPipelineObserver
{
    void OnPipelineStarted(ReportPipelineContext context);
    void OnParseStarted(ReportPipelineContext context);
    void OnParseCompleted(ReportPipelineContext context, ParseCompletedContext result);
    void OnRenderStarted(ReportPipelineContext context);
    void OnRenderCompleted(ReportPipelineContext context, RenderCompletedContext result);
    void OnError(ReportPipelineContext context, PipelineError error);
}

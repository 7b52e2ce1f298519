/*
 * Names the source a field kind is attributed to; Usage is the zero default.
 */
namespace NetReporter.Template.DataContract;

public enum DataFieldKindSource
{
    Usage,
    Format,
    Name,
    Default,
}

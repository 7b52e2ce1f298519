/*
 * One step of a parsed JSON path; a null Name marks a non-property step.
 */
namespace NetReporter.Template.Fixes;

internal readonly record struct PathSegment(string Name, int Index)
{
    public bool IsProperty => Name != null;
}

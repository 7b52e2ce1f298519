namespace NetReporter.Template.DataContract;

/// <summary>
/// A distinct <c>{{# … }}</c> C# expression of the template, with the template JSON path it first
/// appears at.
/// </summary>
public sealed record CSharpExpressionUse(string Code, string JsonPath);

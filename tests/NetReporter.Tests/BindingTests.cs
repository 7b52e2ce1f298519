/*
 * Exercises the binding layer: templates are parsed into literal and binding segments, evaluated
 * by a runtime against a JSON root under a given culture, and failures become diagnostics instead
 * of exceptions. The amount-to-words and aggregate helpers are checked on their own.
 */
using System.Globalization;
using System.Text.Json;
using NetReporter.Bindings;
using NetReporter.Bindings.Functions;
using Xunit;

namespace NetReporter.Tests;

public class BindingTests
{
    /// <summary>
    /// Contexts default to Czech culture, so numbers format with a comma decimal and a no-break
    /// space between thousands.
    /// </summary>
    private static DataContext Context(string json, string culture = "cs-CZ") =>
        new(JsonDocument.Parse(json).RootElement, culture: CultureInfo.GetCultureInfo(culture));

    [Fact]
    public void EvalString_resolves_paths_formats_coalesce_and_csharp_against_json()
    {
        var runtime = new BindingRuntime(renderBindingsAsExpressions: false, maxCSharpExpressions: 100);
        var ctx = Context("""{"customer":{"name":"Alena"},"total":1234.5,"items":[{"p":10},{"p":2.5}]}""");
        var diags = new List<BindingDiagnostic>();

        // Covers each binding form: a path, a path with format N2, a coalesce whose path is absent
        // so the quoted fallback prints, and two C# expressions, where Sum adds 10 and 2.5 to give
        // 12,5.
        var text = runtime.EvalString(
            "{{$.customer.name}}: {{$.total:N2}} | {{$.note ?? 'bez poznámky'}} | {{# root.total > 1000 ? \"velká\" : \"malá\" }} {{# Sum(root.items, \"p\") }}",
            ctx, diags, "$.text");

        Assert.Equal("Alena: 1\u00a0234,50 | bez poznámky | velká 12,5", text);
        Assert.Empty(diags);

        // The coalesce lacks its right operand: the binding renders as nothing, both spaces stay,
        // and one Error is added under the path given as the last argument.
        var broken = runtime.EvalString("Součet {{$.total ?? }} konec", ctx, diags, "$.broken");
        Assert.Equal("Součet  konec", broken);
        var diag = Assert.Single(diags);
        Assert.Equal(BindingDiagSeverity.Error, diag.Severity);
        Assert.Equal("$.broken", diag.JsonPath);
    }

    [Fact]
    public void Parser_splits_literals_bindings_and_formats_but_keeps_csharp_bodies_whole()
    {
        // The format splits at the first colon, so HH:mm survives; the C# body holds "}}" inside a
        // string literal and anonymous-object braces, and neither may end the binding.
        var t = TextTemplateParser.Parse("Čas {{now:HH:mm}}, {{# x ? \"a}}\" : new { B = 1 }.B.ToString() }}!");

        Assert.Collection(t.Segments,
            s => Assert.Equal("Čas ", ((TextLiteralSegment)s).Text),
            s => Assert.Equal("HH:mm", ((BindingSegment)s).Format),
            s => Assert.Equal(", ", ((TextLiteralSegment)s).Text),
            s =>
            {
                var b = (BindingSegment)s;
                Assert.Null(b.Format);
                Assert.Equal("x ? \"a}}\" : new { B = 1 }.B.ToString()", ((CSharpExpr)b.Expression).Code.Trim());
                Assert.Equal("{{# x ? \"a}}\" : new { B = 1 }.B.ToString() }}", b.Raw);
            },
            s => Assert.Equal("!", ((TextLiteralSegment)s).Text));
        Assert.Empty(t.ParseDiagnostics);

        // The colon inside the quoted fallback is not the format separator.
        var coalesce = (BindingSegment)TextTemplateParser.Parse("{{ a ?? 'x: y' :N0 }}").Segments[0];
        Assert.Equal("N0", coalesce.Format);
        Assert.IsType<CoalesceExpr>(coalesce.Expression);

        // An unclosed binding stays literal text; the diagnostic path is empty because Parse is
        // given none.
        var unclosed = TextTemplateParser.Parse("Cena {{$.total");
        Assert.Equal("Cena {{$.total", Assert.IsType<TextLiteralSegment>(Assert.Single(unclosed.Segments)).Text);
        Assert.Equal("", Assert.Single(unclosed.ParseDiagnostics).JsonPath);
    }

    [Fact]
    public void Echo_runtime_prints_the_bindings_as_written()
    {
        // In echo mode the template text returns unchanged, format included.
        var runtime = new BindingRuntime(renderBindingsAsExpressions: true, maxCSharpExpressions: 100);
        Assert.Equal("Celkem {{$.total:N2}} Kč", runtime.EvalString("Celkem {{$.total:N2}} Kč", Context("{}")));
    }

    [Theory]
    [InlineData(1, "CZK", "jedna koruna česká")]
    [InlineData(21, "CZK", "dvacet jedna korun českých")]
    [InlineData(1234.50, "CZK", "tisíc dvě stě třicet čtyři koruny české a padesát haléřů")]
    [InlineData(2_002_000, "CZK", "dva miliony dva tisíce korun českých")]
    [InlineData(112, "EUR", "sto dvanáct eur")]
    [InlineData(2.01, "EUR", "dvě eura a jeden cent")]
    public void AmountWords_declines_numerals_and_currency_nouns(double value, string currency, string expected) =>
        Assert.Equal(expected, AmountWords.Format((decimal)value, currency));

    [Fact]
    public void Aggregates_read_dotted_fields_and_skip_values_that_are_not_numbers()
    {
        var items = JsonDynamicValue.Wrap(JsonDocument.Parse("""[{"P":{"Net":"1,5"}},{"P":{"Net":2}},{"P":{"Net":"x"}},{"P":null}]""").RootElement);
        // "1,5" parses as 1.5 under Czech culture; "x" and the null object are skipped.
        Assert.Equal(new[] { 1.5m, 2m }, Aggregates.Numbers(items, "P..Net", CultureInfo.GetCultureInfo("cs-CZ")));
    }
}

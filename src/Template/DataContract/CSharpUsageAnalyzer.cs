/*
 * Walks a parsed C# template expression recursively and records, through the shared
 * BindingUsageWalker, which data-shape nodes the expression reads and as what kind of value. Eval
 * resolves an expression to the ShapeNode it denotes, or to null when the expression yields a
 * computed value; Value then records the resolved node with the usage that the surrounding
 * operator or call implies. Operators, casts, LINQ-style methods and the known template functions
 * each pick the usage for their operands. Lambda arguments run in a nested Context whose scope
 * binds the parameter to the collection's item node. Constructs that are not modelled set the
 * Context's Partial flag, and Analyze turns that flag into one warning after the walk.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using NetReporter.Bindings;
using NetReporter.Common;

namespace NetReporter.Template.DataContract;

// Analyzátor C# výrazů šablony: z Roslynového stromu výrazu odvozuje, která pole dat výraz čte
// a jakým způsobem (číslo, text, logická hodnota, kolekce).

internal sealed class CSharpUsageAnalyzer
{
    private BindingUsageWalker _walker;

    public CSharpUsageAnalyzer(BindingUsageWalker walker) => _walker = walker;

    /// <summary>
    /// Entry point for one expression string. Path is the template location passed to every Use and
    /// Report call, and expected is the usage the template slot gives the whole expression, for
    /// example Boolean for a condition.
    /// </summary>
    public void Analyze( string code, Scope scope, string path, UsageKind expected )
    {
        var expression = SyntaxFactory.ParseExpression( code );
        // Only diagnostics of Error severity stop the analysis. A text that does not parse yields
        // no field usage at all, rather than a guess drawn from a broken tree.
        if ( expression.GetDiagnostics().Any(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error) )
        {
            _walker.Report( NetReporter.Common.DiagnosticSeverity.Warning,
                "C# výraz '" + Shorten( code ) + "' má chybnou syntaxi, proto se z něj nečtou žádná pole dat.", path );
            return;
        }

        // One Context is shared by the whole top-level walk, so a Partial flag raised anywhere in
        // the tree, including inside lambdas that merge their flag back, is seen here.
        var context = new Context( scope, path );
        Value( expression, context, expected );
        if ( context.Partial )
            _walker.Report( NetReporter.Common.DiagnosticSeverity.Warning,
                "C# výraz '" + Shorten( code ) + "' byl analyzován jen částečně: pole, která čte jinak než přes root, alias nebo J(\"…\"), se v kontraktu nemusí objevit.", path );
    }

    /// <summary>
    /// Flattens line breaks into spaces and caps the text for warning messages. For example, a
    /// 100-character expression becomes its first 80 characters followed by an ellipsis.
    /// </summary>
    private static string Shorten( string code )
    {
        string s = code.ReplaceLineEndings( " " ).Trim();
        return s.Length <= 80 ? s : s[..80] + "…";
    }

    /// <summary>
    /// Resolves the expression and records the node with an explicit usage kind. When Eval returns
    /// null there is nothing to record, because any fields inside a computed value were already
    /// recorded during the recursion.
    /// </summary>
    private void Value( ExpressionSyntax expression, Context context, UsageKind usage )
    {
        var node = Eval( expression, context, usage );
        if ( node is not null )
            _walker.Use( node, context.Path, kind: usage );
    }

    /// <summary>
    /// Records that a node is read without claiming any value kind. Collection methods use it to
    /// mark the collection itself as used.
    /// </summary>
    private void Touch( ShapeNode? node, Context context )
    {
        if ( node is not null )
            _walker.Use( node, context.Path );
    }

    /// <summary>
    /// Returns the node the expression stands for, so that callers such as member access can keep
    /// navigating from it. Cases that compute a new value record their operands here and return
    /// null.
    /// </summary>
    private ShapeNode? Eval( ExpressionSyntax expression, Context context, UsageKind usage )
    {
        switch ( expression )
        {
            // Parentheses are transparent, so the outer usage passes straight through to the inner
            // expression.
            case ParenthesizedExpressionSyntax pa:
                return Eval( pa.Expression, context, usage );
            case IdentifierNameSyntax id:
                return EvalIdentifier( id.Identifier.Text, context );
            case MemberAccessExpressionSyntax member:
                return EvalMember( member, context );
            case ElementAccessExpressionSyntax element:
                return EvalElement( element, context );
            case ConditionalAccessExpressionSyntax conditional:
                return EvalConditionalAccess( conditional, context );
            case InvocationExpressionSyntax invocation:
                return EvalInvocation( invocation, context, usage );
            // A cast to one of the listed numeric type names marks the operand as a number, and
            // any other cast marks it as read only. The cast result is a computed value, so
            // nothing further can be navigated from it.
            case CastExpressionSyntax cast:
                Value( cast.Expression, context,
                    NumericCastTypes.Contains( cast.Type.ToString() ) ? UsageKind.Number : UsageKind.None );
                return null;
            case BinaryExpressionSyntax binary:
                return EvalBinary( binary, context, usage );
            // Logical not makes the operand Boolean. Every other prefix operator, such as unary
            // minus, makes it Number.
            case PrefixUnaryExpressionSyntax unary:
                Value( unary.Operand, context,
                    unary.IsKind( SyntaxKind.LogicalNotExpression ) ? UsageKind.Boolean : UsageKind.Number );
                return null;
            // The condition is always Boolean, while both branches inherit the usage expected of
            // the whole conditional expression.
            case ConditionalExpressionSyntax conditional:
                Value( conditional.Condition, context, UsageKind.Boolean );
                Value( conditional.WhenTrue, context, usage );
                Value( conditional.WhenFalse, context, usage );
                return null;
            case LiteralExpressionSyntax:
                return null;
            // Only the holes of an interpolated string are visited. Their values are formatted as
            // text, so no kind is claimed for them.
            case InterpolatedStringExpressionSyntax interpolated:
                foreach ( var content in interpolated.Contents.OfType<InterpolationSyntax>() )
                    Value( content.Expression, context, UsageKind.None );
                return null;
            // For an unmodelled construct, the analysis is marked partial, but every direct child
            // expression is still visited. Fields read inside it are then at least recorded as
            // used.
            default:
                context.Partial = true;
                foreach ( var child in expression.ChildNodes().OfType<ExpressionSyntax>() )
                    Value( child, context, UsageKind.None );
                return null;
        }
    }

    /// <summary>
    /// Resolves a bare name. Scope entries come first, so a lambda parameter or alias named root
    /// hides the data root.
    /// </summary>
    private ShapeNode? EvalIdentifier( string name, Context context )
    {
        if ( context.Scope.TryGetExact( name, out var local ) )
        {
            // A Subtotal alias stands for the numeric total field of its target rows, not for a
            // data node of its own.
            return local.Node.Synthetic == SyntheticKind.Subtotal
                ? _walker.NumericRowField( local.Node.Target, "total", context.Path )
                : local.Node;
        }
        if ( name == "root" || name == "Root" )
            return context.Scope.Root;
        // page and now are known names that read no data fields, so they return null without
        // marking the analysis partial.
        if ( name == "page" || name == "now" )
            return null;

        context.Partial = true;
        return null;
    }

    /// <summary>
    /// Handles a.b. Receivers named Math, DateTime and the other listed type names are static
    /// members, so nothing is read from the data.
    /// </summary>
    private ShapeNode? EvalMember( MemberAccessExpressionSyntax member, Context context )
    {
        if ( member.Expression is IdentifierNameSyntax id && id.Identifier.Text is
                "Math" or "decimal" or "int" or "double" or
                "string" or "DateTime" or "DateTimeOffset" )
            return null;

        var receiver = Eval( member.Expression, context, UsageKind.None );
        return receiver is null
            ? null
            : Property( receiver, member.Name.Identifier.Text, context );
    }

    /// <summary>
    /// Maps a property name on a resolved node to a child node. Synthetic receivers are handled
    /// first because they have no ordinary children.
    /// </summary>
    private ShapeNode? Property( ShapeNode receiver, string name, Context context )
    {
        // On a Sums node, any property name denotes a numeric field of the target rows, for
        // example sums.Price.
        if ( receiver.Synthetic == SyntheticKind.Sums )
            return _walker.NumericRowField( receiver.Target, name, context.Path );

        if ( receiver.Synthetic != SyntheticKind.None )
            return null;

        // Count or Length on a non-object is read as the size of a collection. The receiver gets
        // an items shape and is marked used, and the count itself is a computed value. On an
        // object node, the same names are ordinary properties.
        if ( (name == "Count" || name == "Length") && !receiver.IsObject )
        {
            receiver.GetOrAddItems();
            Touch(receiver, context);
            return null;
        }

        return receiver.GetOrAddProperty( name );
    }

    /// <summary>
    /// Handles a[...]. A single non-empty string literal is treated as a property name; any other
    /// index makes the receiver a collection and returns its item node.
    /// </summary>
    private ShapeNode? EvalElement( ElementAccessExpressionSyntax element, Context context )
    {
        var receiver = Eval( element.Expression, context, UsageKind.None );
        var arguments = element.ArgumentList.Arguments;

        // sums["Price"] is the indexer form of sums.Price and goes to the same numeric row field.
        if ( receiver is { Synthetic: SyntheticKind.Sums } && arguments.Count == 1 &&
             arguments[0].Expression is LiteralExpressionSyntax l0 && l0.Token.Value is string fieldName )
            return _walker.NumericRowField( receiver.Target, fieldName, context.Path );

        // When the receiver cannot be navigated, the index arguments are still visited so that
        // fields inside them are recorded.
        if ( receiver is null || receiver.Synthetic != SyntheticKind.None )
        {
            foreach ( var argument in arguments )
                Value( argument.Expression, context, UsageKind.None );
            return null;
        }

        // For example, root["Name"] resolves exactly like root.Name.
        if ( arguments.Count == 1 && arguments[0].Expression is LiteralExpressionSyntax l1 &&
             l1.Token.Value is string name && name.Length > 0 )
            return receiver.GetOrAddProperty( name );

        // A computed index such as root.Items[i] marks i as Number. Literal indexes read no data,
        // and the result is the shared item node for every position.
        foreach ( var argument in arguments )
            Value( argument.Expression, context,
                argument.Expression is LiteralExpressionSyntax ? UsageKind.None : UsageKind.Number );
        return receiver.GetOrAddItems();
    }

    /// <summary>
    /// Handles a?.rest. The left side is resolved once, and EvalBinding then replays the chain
    /// after ?. against that node.
    /// </summary>
    private ShapeNode? EvalConditionalAccess( ConditionalAccessExpressionSyntax conditional, Context context )
    {
        var receiver = Eval( conditional.Expression, context, UsageKind.None );
        return EvalBinding( conditional.WhenNotNull, receiver, context );
    }

    /// <summary>
    /// Evaluates the part after ?., where member and element bindings have no receiver of their own
    /// and take the node passed in. The cases recurse so that chains such as a?.b.c, a?.b.Sum() and
    /// a?.b?.c resolve from left to right.
    /// </summary>
    private ShapeNode? EvalBinding( ExpressionSyntax expression, ShapeNode? receiver, Context context )
    {
        switch ( expression )
        {
            case MemberBindingExpressionSyntax binding:
                return receiver is null ? null : Property( receiver, binding.Name.Identifier.Text, context );
            // ?[...] yields the item node. Its index arguments are not visited.
            case ElementBindingExpressionSyntax:
                return receiver?.Synthetic == SyntheticKind.None ? receiver.GetOrAddItems() : null;
            case MemberAccessExpressionSyntax memberAccess:
            {
                var resolved = EvalBinding( memberAccess.Expression, receiver, context );
                return resolved is null ? null : Property( resolved, memberAccess.Name.Identifier.Text, context );
            }
            // a?.Where(...) dispatches to the same collection handling as a.Where(...).
            case InvocationExpressionSyntax invocation when invocation.Expression is MemberBindingExpressionSyntax method:
                return CollectionMethod( method.Name.Identifier.Text, receiver, invocation.ArgumentList.Arguments, context );
            case InvocationExpressionSyntax invocation when invocation.Expression is MemberAccessExpressionSyntax memberAccess:
            {
                var resolved = EvalBinding( memberAccess.Expression, receiver, context );
                return CollectionMethod( memberAccess.Name.Identifier.Text, resolved, invocation.ArgumentList.Arguments, context );
            }
            case ConditionalAccessExpressionSyntax conditional:
            {
                var inner = EvalBinding( conditional.Expression, receiver, context );
                return EvalBinding( conditional.WhenNotNull, inner, context );
            }
            // Any other shape after ?. is not modelled.
            default:
                context.Partial = true;
                return null;
        }
    }

    /// <summary>
    /// Handles calls in priority order: J("…"), then bare global functions, then a few static
    /// owners, and finally methods on a data receiver.
    /// </summary>
    private ShapeNode? EvalInvocation( InvocationExpressionSyntax invocation, Context context, UsageKind usage )
    {
        var arguments = invocation.ArgumentList.Arguments;

        // J with one string literal resolves a binding path through the walker, sharing the path
        // syntax used elsewhere in templates.
        if ( invocation.Expression is IdentifierNameSyntax globalName && globalName.Identifier.Text == "J" &&
             arguments.Count == 1 && arguments[0].Expression is LiteralExpressionSyntax literal &&
             literal.Token.Value is string jsonPath )
        {
            // A literal that does not parse as a path reads nothing, and the analysis is not
            // marked partial for it.
            if ( BindingExpressionParser.Parse( jsonPath ) is not PathExpr path )
                return null;

            return _walker.ResolvePath( path, context.Scope, context.Path );
        }

        if ( invocation.Expression is IdentifierNameSyntax functionName )
            return GlobalFunction( functionName.Identifier.Text, arguments, context, usage );

        if ( invocation.Expression is MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax owner } qualified )
        {
            switch ( owner.Identifier.Text )
            {
                // Static Enumerable.X(source, ...) is rewritten as source.X(...): the first
                // argument becomes the receiver, and the rest are passed as the method's
                // arguments.
                case "Enumerable":
                    if ( arguments.Count > 0 )
                    {
                        var source = Eval( arguments[0].Expression, context, UsageKind.None );
                        return CollectionMethod( qualified.Name.Identifier.Text,
                            source, arguments.Skip( 1 ).ToList(), context );
                    }
                    // With no arguments, control falls through and Enumerable is evaluated as an
                    // ordinary receiver name.
                    break;
                case "Math":
                    foreach ( var argument in arguments )
                        Value( argument.Expression, context, UsageKind.Number );
                    return null;
                // For example, Convert.ToDecimal(x) marks x as Number, while Convert.ToString(x)
                // claims no kind for x.
                case "Convert" or "decimal" or "int" or "long" or "double":
                    foreach ( var argument in arguments )
                        Value( argument.Expression, context,
                            qualified.Name.Identifier.Text == "ToString" ? UsageKind.None : UsageKind.Number );
                    return null;
                default:
                    break;
            }
        }

        // Any other a.M(...) resolves a and treats M as a collection or string method on it.
        if ( invocation.Expression is MemberAccessExpressionSyntax member )
        {
            var receiver = Eval( member.Expression, context, UsageKind.None );
            return CollectionMethod( member.Name.Identifier.Text, receiver, arguments, context );
        }

        context.Partial = true;
        foreach ( var argument in arguments )
            Value( argument.Expression, context, UsageKind.None );
        return null;
    }

    /// <summary>
    /// Models LINQ-style and string methods on a node. The return value is the node the call still
    /// denotes: the item node for element pickers, the receiver itself for filters and reorderings,
    /// and null for scalar or projected results.
    /// </summary>
    private ShapeNode? CollectionMethod( string method, ShapeNode? receiver, IReadOnlyList<ArgumentSyntax> arguments, Context context )
    {
        // Without a navigable receiver, the arguments are still walked. Lambda parameters are not
        // bound, so a reference to a parameter inside such a lambda resolves as an unknown name
        // and marks the analysis partial.
        if ( receiver is null || receiver.Synthetic != SyntheticKind.None )
        {
            foreach ( var argument in arguments )
                EvalLambdaOrValue( argument.Expression, null, context, UsageKind.None );
            return null;
        }

        switch ( method )
        {
            // Element pickers return the item node, so root.Items.First().Name reaches
            // Items[].Name. A predicate lambda binds its parameter to the item and marks the body
            // Boolean.
            case "First" or "FirstOrDefault" or "Single" or "SingleOrDefault" or
                 "Last" or "LastOrDefault" or "ElementAt" or "ElementAtOrDefault":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.Boolean );
                return items;
            }
            // These produce a number or a Boolean, so nothing further can be navigated from the
            // result.
            case "Count" or "LongCount" or "Any" or "All":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.Boolean );
                return null;
            }
            // Filters keep the same collection, which lets calls chain. For example,
            // root.Items.Where(x => x.Active).Sum(x => x.Price) marks Items[].Active as Boolean
            // and Items[].Price as Number.
            case "Where" or "SkipWhile" or "TakeWhile":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.Boolean );
                return receiver;
            }
            case "ThenBy" or "OrderBy" or "OrderByDescending" or "ThenByDescending":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.None );
                return receiver;
            }
            // The grouped result has a different shape, so it is not followed further.
            case "GroupBy":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.None );
                return null;
            }
            // Arguments such as the counts for Take or Skip are numbers, and the result is still
            // the receiver collection.
            case "Take" or "Skip" or "Distinct" or "Reverse" or "ToList" or "ToArray":
                Touch( receiver, context );
                receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    Value( argument.Expression, context, UsageKind.Number );
                return receiver;
            // The selector fields are recorded, but the projected shape is not tracked, so the
            // result is null.
            case "Select" or "SelectMany":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.None );
                return null;
            }
            // Selector bodies are numeric. Without a selector, the item node itself gets Decimal
            // evidence.
            case "Sum" or "Average" or "Min" or "Max":
            {
                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                if ( arguments.Count == 0 ) // Sum() without selektoru: the collection is the numbers themselves.
                    items.AddEvidence( DataFieldKind.Decimal );
                foreach ( var argument in arguments )
                    EvalLambdaOrValue( argument.Expression, items, context, UsageKind.Number );
                return null;
            }
            // Text methods mark the receiver as String. ToString only reads the receiver without
            // claiming a kind.
            case "Contains" or "StartsWith" or "EndsWith" or "ToString" or
                 "Substring" or "Trim" or "TrimStart" or "TrimEnd" or
                 "Replace" or "Split" or "ToUpper" or "ToLower" or "PadLeft" or "PadRight":
                _walker.Use( receiver, context.Path, kind: method == "ToString" ? UsageKind.None : UsageKind.String );
                foreach ( var argument in arguments )
                    Value( argument.Expression, context, UsageKind.None );
                return null;
            default:
                Touch( receiver, context );
                break;
        }

        // An unknown method name marks the analysis partial, but its arguments are still walked
        // without binding any lambda parameter.
        context.Partial = true;
        foreach ( var argument in arguments )
            EvalLambdaOrValue( argument.Expression, null, context, UsageKind.None );
        return null;
    }

    /// <summary>
    /// Evaluates one method argument. When it is a lambda, its first parameter is bound to items in
    /// a nested scope and the body is evaluated with bodyUsage.
    /// </summary>
    private void EvalLambdaOrValue( ExpressionSyntax argument, ShapeNode? items, Context context, UsageKind bodyUsage )
    {
        // Parentheses and casts around a lambda are looked through only to recognise the lambda;
        // non-lambda arguments are evaluated in their original form.
        var unwrapped = Unwrap( argument );
        string? name;
        CSharpSyntaxNode? body;
        switch ( unwrapped )
        {
            case SimpleLambdaExpressionSyntax lambda:
                name = lambda.Parameter.Identifier.Text;
                body = lambda.Body;
                break;
            case ParenthesizedLambdaExpressionSyntax parenthesized:
                name = parenthesized.ParameterList.Parameters.FirstOrDefault()?.Identifier.Text;
                body = parenthesized.Body;
                break;
            // A non-lambda argument takes bodyUsage only when an item node exists, and is
            // otherwise read without a kind.
            default:
                Value( argument, context, items is null ? UsageKind.None : bodyUsage );
                return;
        }

        // A block-bodied lambda has statements, not one expression, and is skipped as a whole.
        if ( body is not ExpressionSyntax expression )
        {
            context.Partial = true; // tělo lambdy s blokem se neanalyzuje.
            return;
        }

        // With no parameter name, as in () => ..., or no item node, the body runs in the outer
        // scope.
        var scope = items is not null && name is not null ? context.Scope.With( name, items ) : context.Scope;
        var inner = context.With( scope, context );
        Value( expression, inner, bodyUsage );
        // The inner Context is a separate object, so a partial flag raised inside the lambda has
        // to be merged back here or Analyze would not see it.
        context.Partial |= inner.Partial;
    }

    /// <summary>
    /// Strips any nesting of parentheses and casts, for example ((Func&lt;T, bool&gt;)(x =&gt;
    /// x.A)) becomes x =&gt; x.A.
    /// </summary>
    private static ExpressionSyntax Unwrap( ExpressionSyntax expression )
    {
        while ( true )
        {
            if ( expression is ParenthesizedExpressionSyntax p )
                expression = p.Expression;
            else if ( expression is CastExpressionSyntax c )
                expression = c.Expression;
            else
                return expression;
        }
    }

    /// <summary>
    /// Applies the usage rules for the known template functions by argument position. An unknown
    /// name marks the analysis partial and reads its arguments without a kind.
    /// </summary>
    private ShapeNode? GlobalFunction( string name, IReadOnlyList<ArgumentSyntax> arguments, Context context, UsageKind usage )
    {
        switch ( name )
        {
            // Slovy takes a number and two text arguments. Missing trailing arguments are skipped
            // by ValueAt.
            case "Slovy":
                ValueAt( arguments, 0, context, UsageKind.Number );
                ValueAt( arguments, 1, context, UsageKind.String );
                ValueAt( arguments, 2, context, UsageKind.String );
                return null;
            // Plural takes a number first, and every remaining argument is treated as text.
            case "Plural":
                ValueAt( arguments, 0, context, UsageKind.Number );
                for ( int i = 1; i < arguments.Count; i++ )
                    Value( arguments[i].Expression, context, UsageKind.String );
                return null;
            // Aggregates take a collection first, with an optional string path to the summed
            // field.
            case "Sum" or "Avg" or "Max" or "Min":
            {
                var receiver = arguments.Count > 0 ? Eval( arguments[0].Expression, context, UsageKind.None ) : null;
                if ( receiver is null || receiver.Synthetic != SyntheticKind.None )
                    return null;

                Touch( receiver, context );
                var items = receiver.GetOrAddItems();
                // A dotted path is walked from the item node. For example, Sum(root.Lines,
                // "Price.Amount") marks Lines[].Price.Amount as Number.
                if ( arguments.Count > 1 && arguments[1].Expression is LiteralExpressionSyntax l &&
                     l.Token.Value is string path && path.Length > 0 )
                {
                    ShapeNode field = items;
                    foreach ( var segment in path.Split( '.', StringSplitOptions.RemoveEmptyEntries ) )
                        field = field.GetOrAddProperty( segment );
                    _walker.Use( field, context.Path, kind: UsageKind.Number );
                }
                else
                {
                    // Without a field path, the items themselves are the numbers being aggregated.
                    items.AddEvidence( DataFieldKind.Decimal );
                }

                return null;
            }
            // IfEmpty returns its first argument's node, so the caller records the outer usage on
            // it. The fallback argument is recorded with the same usage.
            case "IfEmpty":
            {
                var items = arguments.Count > 0 ? Eval( arguments[0].Expression, context, usage ) : null;
                ValueAt( arguments, 1, context, usage );
                return items;
            }
            case "Iban":
                ValueAt( arguments, 0, context, UsageKind.String );
                return null;
            default:
                context.Partial = true;
                foreach ( var argument in arguments )
                    Value( argument.Expression, context, UsageKind.None );
                return null;
        }
    }

    /// <summary>
    /// Evaluates an optional positional argument, and does nothing when the call has fewer
    /// arguments.
    /// </summary>
    private void ValueAt( IReadOnlyList<ArgumentSyntax> arguments, int index, Context context, UsageKind usage )
    {
        if ( index < arguments.Count )
            Value( arguments[index].Expression, context, usage );
    }

    /// <summary>
    /// Derives operand usage from the operator. Only ?? returns a node; every other operator
    /// produces a computed value.
    /// </summary>
    private ShapeNode? EvalBinary( BinaryExpressionSyntax binary, Context context, UsageKind usage )
    {
        switch ( binary.Kind() )
        {
            // Because ContainsText recurses through nested +, in "a" + b + c, parsed as ("a" + b)
            // + c, both b and c are read without a kind. In root.A + root.B, both operands are
            // Number.
            case SyntaxKind.AddExpression:
            {
                // A text operand on either side makes `+` a string concatenation.
                var text = ContainsText( binary.Left ) || ContainsText( binary.Right );
                var operandUsage = text ? UsageKind.None : UsageKind.Number;
                Value( binary.Left, context, operandUsage );
                Value( binary.Right, context, operandUsage );
                return null;
            }
            // Arithmetic and ordering comparisons are numeric on both sides.
            case SyntaxKind.SubtractExpression:
            case SyntaxKind.MultiplyExpression:
            case SyntaxKind.DivideExpression:
            case SyntaxKind.ModuloExpression:
            case SyntaxKind.LessThanExpression:
            case SyntaxKind.LessThanOrEqualExpression:
            case SyntaxKind.GreaterThanExpression:
            case SyntaxKind.GreaterThanOrEqualExpression:
                Value( binary.Left, context, UsageKind.Number );
                Value( binary.Right, context, UsageKind.Number );
                return null;
            // Each operand is visited once across the two calls. x == "Paid" records x as String
            // with the example "Paid", while x == y reads both sides without a kind.
            case SyntaxKind.EqualsExpression:
            case SyntaxKind.NotEqualsExpression:
                // The side of a text literal marks the type of the other value.
                Compare( binary.Left, binary.Right, context );
                Compare( binary.Right, binary.Left, context );
                return null;
            case SyntaxKind.LogicalAndExpression:
            case SyntaxKind.LogicalOrExpression:
                Value( binary.Left, context, UsageKind.Boolean );
                Value( binary.Right, context, UsageKind.Boolean );
                return null;
            // The left side is returned unrecorded so that the caller applies the outer usage to
            // it. The right side, being the fallback, gets that same usage directly.
            case SyntaxKind.CoalesceExpression:
            {
                var receiver = Eval( binary.Left, context, usage );
                Value( binary.Right, context, usage );
                return receiver;
            }
            // Bitwise, shift, is, as and other binary operators are not modelled.
            default:
                context.Partial = true;
                Value( binary.Left, context, UsageKind.None );
                Value( binary.Right, context, UsageKind.None );
                return null;
        }
    }

    /// <summary>True, pokud výraz obsahuje textový literál (i uvnitř spojení `+`).</summary>
    private static bool ContainsText( ExpressionSyntax expression ) =>
        expression switch
        {
            InterpolatedStringExpressionSyntax => true,
            LiteralExpressionSyntax { Token.Value: string } => true,
            ParenthesizedExpressionSyntax p => ContainsText( p.Expression ),
            BinaryExpressionSyntax b when b.IsKind( SyntaxKind.AddExpression ) => ContainsText( b.Left ) || ContainsText( b.Right ),
            _ => false
        };

    /// <summary>
    /// Records one side of an equality. A kind is inferred only when this side is a non-literal and
    /// the other side is a literal.
    /// </summary>
    private void Compare( ExpressionSyntax operand, ExpressionSyntax other, Context context )
    {
        // When the other side is not a literal, no kind can be inferred, so the operand is only
        // read. A literal operand reads nothing.
        if ( operand is LiteralExpressionSyntax || other is not LiteralExpressionSyntax o )
        {
            if ( operand is not LiteralExpressionSyntax )
                Value( operand, context, UsageKind.None );
            return;
        }

        var node = Eval( operand, context, UsageKind.None );
        if ( node is null )
            return;

        // The literal's runtime value decides the kind: 0 or 1.5 gives Number, true gives Boolean,
        // and null gives no kind, because any field may be null.
        var usage = o.Token.Value switch
        {
            string => UsageKind.String,
            bool => UsageKind.Boolean,
            null => UsageKind.None,
            _ => UsageKind.Number
        };
        _walker.Use( node, context.Path, kind: usage );
        // Compared string literals are kept as example values for the field.
        if ( o.Token.Value is string s )
            node.AddExampleValue( s );
    }

    /// <summary>Typy, jejichž přetypování značí číselnou hodnotu.</summary>
    private static readonly HashSet<string> NumericCastTypes = new( StringComparer.Ordinal )
    {
        "decimal", "double", "float", "int", "long", "short", "byte", "uint", "ulong", "ushort", "sbyte"
    };

    /// <summary>Stav analýzy jednoho výrazu: rozsah jmen, cesta v šabloně a příznak částečné analýzy.</summary>
    private sealed class Context
    {
        /// <summary>
        /// Holds per-walk state: the name scope, the template path used in reports, and the partial
        /// flag.
        /// </summary>
        public Context( Scope scope, string path )
        {
            Scope = scope;
            Path = path;
        }

        public Scope Scope { get; }
        public string Path { get; }
        /// <summary>
        /// Once set, the flag is never cleared; nested contexts copy it in and their results are
        /// merged back with a logical or.
        /// </summary>
        public bool Partial { get; set; }

        /// <summary>
        /// Creates a lambda-body context that keeps the template path and starts from the current
        /// partial flag.
        /// </summary>
        public Context With( Scope inner, Context shared ) => new Context( inner, shared.Path ) { Partial = shared.Partial };
    }
}

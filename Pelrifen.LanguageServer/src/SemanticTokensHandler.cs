/*
 * Produces LSP semantic tokens for documents of the "pelrifen" language by classifying each lexer
 * token. Identifier kinds come from a map of source ranges to IdentifierType built in two passes.
 * In the first, MarkProcess, MarkBehaviour and MarkExpression walk the parsed model recursively,
 * tagging declared and referenced names and recording positions whose neighbouring tokens the
 * model does not classify. In the second, SecondPass walks the token list, tags built-in names and
 * scans backward from each recorded position to classify those neighbours. Tokenize reads a map of
 * this shape stored with the document and pushes one token per lexer token, using ScopeInformation
 * tables that nested scopes copy rather than change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrifen.Expressions;
using Pelrifen.Language;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Progress;
using Range = OmniSharp.Extensions.LanguageServer.Protocol.Models.Range;

namespace Pelrifen.LanguageServer;

/// <summary>
/// Holds no state of its own besides the document store; Tokenize rereads the document's tokens and
/// identifier map on each call.
/// </summary>
public class SemanticTokensHandler : SemanticTokensHandlerBase
{
    /// <summary>
    /// Source of the token list and the identifier-type map that Tokenize looks up by document URI.
    /// </summary>
    private readonly Documents documents;

    public SemanticTokensHandler(Documents documents) => this.documents = documents;

    /// <summary>
    /// The legend echoes the token types and modifiers the client declared, so pushed types are
    /// indexed against the client's own lists; full requests with deltas and range requests are
    /// both advertised.
    /// </summary>
    protected override SemanticTokensRegistrationOptions CreateRegistrationOptions(
        SemanticTokensCapability capability, 
        ClientCapabilities clientCapabilities) =>
        new()
        {
            DocumentSelector = TextDocumentSelector.ForLanguage("pelrifen"),
            Legend = new SemanticTokensLegend
            {
                TokenModifiers = capability.TokenModifiers,
                TokenTypes = capability.TokenTypes,
            },
            Full = new SemanticTokensCapabilityRequestFull { Delta = true },
            Range = true,
        };

    /// <summary>
    /// Kinds of identifier the classifier assigns; IdentifierTypeToSemanticToken turns each of them
    /// into an LSP token type and modifiers.
    /// </summary>
    public enum IdentifierType
    {
        Variable,
        Parameter,
        Process,
        Constant,
        Action,
        Property,
        Function,
        Datatype,
        Exception,
        ProbabilityDistribution,
        BuiltInConstant,
        BuiltInProperty,
        BuiltInFunction,
        BuiltInAction,
        /// <summary>
        /// Has no case in IdentifierTypeToSemanticToken, so passing it there throws
        /// ArgumentOutOfRangeException; nothing in this class assigns it.
        /// </summary>
        Nothing,
    }
    
    /// <summary>
    /// Tags a position recorded during the model walk; it tells SecondPass which delimiter ends the
    /// backward token scan and which IdentifierType the identifiers found before that delimiter
    /// receive.
    /// </summary>
    private enum UnknownType
    {
        VariableDeclaration,
        FunctionType,
        DatatypeMember,
        DatatypeMemberType,
        FunctionParameter,
        ProcessParameter,
        /// <summary>
        /// Recorded at the end of a relabeling rather than its start; the scan goes back to the
        /// preceding Semicolon token and looks names up as actions or exceptions.
        /// </summary>
        Relabeling,
    }

    /// <summary>
    /// A scope's name tables: variable-like names (variables, constants, parameters, built-ins) in
    /// one dictionary and action and exception names in another, since the two are looked up in
    /// different places.
    /// </summary>
    private class ScopeInformation
    {
        /// <summary>
        /// Starting table for a process with no enclosing scope, filled once in the static
        /// constructor; this class only copies or reads it.
        /// </summary>
        public static readonly ScopeInformation BuiltInInformation;

        static ScopeInformation()
        {
            var variableTypes = new Dictionary<string, IdentifierType>();
            var actionOrExceptionTypes = new Dictionary<string, IdentifierType>();

            // Categories are written in this order, so a name in several built-in lists keeps the
            // last one; a name that is both a built-in function and a built-in constant ends up as
            // BuiltInConstant.
            foreach (var variableName in  ExpressionLexer.ExtraPropertyReservedWords.ToList())
            {
                variableTypes[variableName] = IdentifierType.BuiltInProperty;
            }
            
            foreach (var variableName in FunctionSymbol.BuiltInFunctions.Select(builtInFunction => builtInFunction.Name).ToList())
            {
                variableTypes[variableName] = IdentifierType.BuiltInFunction;
            }

            foreach (var variableName in ConstantValue.BuiltInConstants)
            {
                variableTypes[variableName] = IdentifierType.BuiltInConstant;
            }

            // Each distribution is registered under its full name and, when it has one, its short
            // name, both as ProbabilityDistribution.
            foreach (var builtInDistribution in ProbabilityDistributionSymbol.BuiltInDistributions)
            {
                variableTypes[builtInDistribution.Name] = IdentifierType.ProbabilityDistribution;
                
                if (builtInDistribution.ShortName is not null)
                {
                    variableTypes[builtInDistribution.ShortName] = IdentifierType.ProbabilityDistribution;
                }
            }

            // Built-in action names live in the action table, not the variable table, so the
            // built-in check on identifiers in SecondPass never sees them; they are reached only
            // through relabeling lookups.
            actionOrExceptionTypes[ActionSymbol.BreakAction.Name] = IdentifierType.BuiltInAction;
            actionOrExceptionTypes[ActionSymbol.ErrorAction.Name] = IdentifierType.BuiltInAction;
            actionOrExceptionTypes[PelrifenEdgeLabel.Silent.Name] = IdentifierType.BuiltInAction;
            actionOrExceptionTypes["tau"] = IdentifierType.BuiltInAction;
            
            BuiltInInformation = new ScopeInformation(
                variableTypes, actionOrExceptionTypes);
        }
        
        private ScopeInformation(
            Dictionary<string, IdentifierType> variableTypes,
            Dictionary<string, IdentifierType> actionOrExceptionTypes)
        {
            VariableTypes = variableTypes;
            ActionOrExceptionTypes = actionOrExceptionTypes;
        }
        
        public Dictionary<string, IdentifierType> VariableTypes { get; }
        public Dictionary<string, IdentifierType> ActionOrExceptionTypes { get; }

        /// <summary>
        /// Copies both dictionaries so a nested scope can add or shadow names without changing its
        /// parent; the stored values are enums, so nothing else is shared between the copies.
        /// </summary>
        public ScopeInformation Copy() => new(
            new Dictionary<string, IdentifierType>(VariableTypes),
            new Dictionary<string, IdentifierType>(ActionOrExceptionTypes)
        );
    }

    /// <summary>
    /// The model pass yields known ranges plus recorded positions, then the token pass adds
    /// built-ins and neighbours of those positions into the same dictionary, which is returned;
    /// either input being null gives an empty map.
    /// </summary>
    public static Dictionary<Range, IdentifierType> CreateIdentifierTypes(IEnumerable<PelrifenToken> tokens,
        PelrifenModel? model)
    {
        if (tokens == null || model == null)
        {
            return new Dictionary<Range, IdentifierType>();
        }

        var unknownPositions =
            new Dictionary<Position, Pair<UnknownType, ScopeInformation>>();
        var result = MarkProcess(model.Process, unknownPositions);
        // The tokens are materialized into a list because SecondPass walks backward by index from
        // each matching token.
        SecondPass(tokens.ToList(), unknownPositions, result);

        return result;
    }

    /// <summary>
    /// Classifies one process's declarations, function bodies, behaviour and collected expressions;
    /// outer is the enclosing process's table for child processes, or null for the top process,
    /// which starts from the built-ins.
    /// </summary>
    private static Dictionary<Range, IdentifierType> MarkProcess(ProcessSymbol process,
        IDictionary<Position, Pair<UnknownType, ScopeInformation>> unknownPositions,
        ScopeInformation? outer = null)
    {
        // The incoming table is copied so names declared here reach this process and its children
        // but not the parent or sibling processes.
        var scopeInformation = outer?.Copy() ?? ScopeInformation.BuiltInInformation.Copy();
        var result = new Dictionary<Range, IdentifierType>();
        
        // Type, value, property and initial-value expressions are gathered here and marked only at
        // the end, once every variable, constant and parameter of this process is in the table,
        // because MarkExpression resolves variable references with the dictionary indexer.
        var expressions = new List<Expression>();

        foreach (var variable in process.Variables)
        {
            // The model does not classify the type written with a declaration, so the
            // declaration's start is recorded; SecondPass later marks the unknown identifiers
            // between the previous DoubleColon or Colon token and the declaration as Datatype.
            unknownPositions[variable.Location.ToRange().Start] =
                new Pair<UnknownType, ScopeInformation>(UnknownType.VariableDeclaration, scopeInformation);

            result[variable.Location.ToRange()] = IdentifierType.Variable;
            expressions.AddAll(variable.Type.Expressions);
            // Names are keyed only by text, so a later registration of the same name overwrites
            // this entry; parameters are registered after variables and constants and win over a
            // same-named one.
            scopeInformation.VariableTypes[variable.Name] = IdentifierType.Variable;
        }
        
        foreach (var constant in process.Constants)
        {
            result[constant.Location.ToRange()] = IdentifierType.Constant;
            expressions.AddAll(constant.Type.Expressions);
            expressions.Add(constant.Value);
            scopeInformation.VariableTypes[constant.Name] = IdentifierType.Constant;
        }
        
        foreach (var datatype in process.Datatypes)
        {
            result[datatype.Location.ToRange()] = IdentifierType.Datatype;
            expressions.AddAll(datatype.Expressions);
            
            foreach (var member in datatype.Members)
            {
                // Member types are recovered like variable types, but the backward scan stops at a
                // Colon or Comma token.
                unknownPositions[member.Location.ToRange().Start] =
                    new Pair<UnknownType, ScopeInformation>(UnknownType.DatatypeMemberType, scopeInformation);

                // Member names are tagged Parameter, the same kind DatatypeAccess gives a member
                // name inside expressions.
                result[member.Location.ToRange()] = IdentifierType.Parameter;
                expressions.AddAll(member.Type.Expressions);
            }
        }

        foreach (var property in process.Properties)
        {
            var range = property.Location.ToRange();
            var nameRange = new Range(
                range.Start.Line,
                range.Start.Character,
                range.Start.Line,
                range.Start.Character + property.Name.Length
            );
            result[nameRange] = IdentifierType.Property;
            expressions.Add(property.Expression);
        }
        
        foreach (var function in process.Functions)
        {
            unknownPositions[function.Location.ToRange().Start] =
                new Pair<UnknownType, ScopeInformation>(UnknownType.FunctionType, scopeInformation);

            result[function.Location.ToRange()] = IdentifierType.Function;
            expressions.AddAll(function.Type.Expressions);

            // The body gets its own copy of the table so function parameters stay out of the
            // process scope.
            var innerScopeInformation = scopeInformation.Copy();

            // Process parameters are added to the body's table here because the process-level
            // table only receives them in the parameter loop further down.
            foreach (var processParameter in process.Parameters)
            {
                innerScopeInformation.VariableTypes[processParameter.Name] = IdentifierType.Parameter;
            }
            
            foreach (var parameter in function.Parameters)
            {
                // The parameter's start is recorded so SecondPass marks its written type as
                // Datatype, scanning back to a LeftBrace or Comma token.
                unknownPositions[parameter.Location.ToRange().Start] =
                    new Pair<UnknownType, ScopeInformation>(UnknownType.FunctionParameter, scopeInformation);
                result[parameter.Location.ToRange()] = IdentifierType.Parameter;
                expressions.AddAll(parameter.Type.Expressions);
                
                innerScopeInformation.VariableTypes[parameter.Name] = IdentifierType.Parameter;
            }

            // Function bodies are marked right away with the inner table rather than deferred with
            // the other expressions.
            result.AddAllWithReplace(MarkExpression(function.Body, unknownPositions, innerScopeInformation));
        }
        
        // Actions and exceptions go into the separate action table, which SecondPass reads for
        // relabelings; they are added before child processes and behaviour are handled, so both
        // see them.
        foreach (var action in process.Actions)
        {
            result[action.Location.ToRange()] = IdentifierType.Action;
            scopeInformation.ActionOrExceptionTypes[action.Name] = IdentifierType.Action;
        }
        
        foreach (var exception in process.Exceptions)
        {
            result[exception.Location.ToRange()] = IdentifierType.Exception;
            scopeInformation.ActionOrExceptionTypes[exception.Name] = IdentifierType.Exception;
        }
        
        // Each parameter's start is recorded as ProcessParameter so its written type is marked
        // Datatype, scanning back to a LeftBrace or Comma token.
        foreach (var parameter in process.Parameters)
        {
            unknownPositions[parameter.Location.ToRange().Start] =
                new Pair<UnknownType, ScopeInformation>(UnknownType.ProcessParameter, scopeInformation);
            result[parameter.Location.ToRange()] = IdentifierType.Parameter;
            expressions.AddAll(parameter.Type.Expressions);
            scopeInformation.VariableTypes[parameter.Name] = IdentifierType.Parameter;
        }
        
        // Child processes are handled after all of this process's names are registered, so the
        // copy each child takes includes them; the child's own name range is tagged Process.
        foreach (var childProcess in process.ChildProcesses)
        {
            result[childProcess.Location.ToRange()] = IdentifierType.Process;
            result.AddAllWithReplace(MarkProcess(childProcess, unknownPositions, scopeInformation));
        }
        
        // The behaviour tree is marked with the complete table, including actions, exceptions and
        // parameters.
        result.AddAllWithReplace(MarkBehaviour(process.Behaviour, unknownPositions, scopeInformation));
        
        // Initial values join the deferred expressions and are resolved against the finished
        // table.
        expressions.AddAll(process.InitialValues);

        foreach (var expression in expressions)
        {
            result.AddAllWithReplace(MarkExpression(expression, unknownPositions, scopeInformation));
        }
        
        return result;
    }

    /// <summary>
    /// Tags process and action call names, records relabeling positions, then recurses into child
    /// constructs and hands nested expressions to MarkExpression with the same table.
    /// </summary>
    private static Dictionary<Range, IdentifierType> MarkBehaviour(Construct behavior,
        IDictionary<Position, Pair<UnknownType, ScopeInformation>> unknownPositions,
        ScopeInformation scopeInformation)
    {
        var result = new Dictionary<Range, IdentifierType>();
        
        switch (behavior)
        {
            case ProcessCall processCall:
            {
                var range = processCall.Location.ToRange();
                // The name range begins at the call's start and spans the process name's length on
                // that line, so any argument text after the name is not covered.
                var nameRange = new Range(
                    range.Start.Line,
                    range.Start.Character,
                    range.Start.Line,
                    range.Start.Character + processCall.Process.Name.Length
                );
            
                result[nameRange] = IdentifierType.Process;
                break;
            }
            case ActionCall actionCall:
            {
                // Covers only the action's name, without a following '?' or '!'.
                var range = actionCall.Location.ToRange();
                result[new Range(range.Start.Line, range.Start.Character, range.Start.Line,
                    range.Start.Character + actionCall.Action.Name.Length)] = IdentifierType.Action;
                break;
            }
            case Relabeling relabeling:
                // A relabeling's names are not classified by the model, so its end position is
                // recorded; SecondPass finds the token containing it, scans back to the preceding
                // Semicolon token and looks each identifier up in the action table, defaulting to
                // Action.
                unknownPositions[relabeling.Location.ToRange().End] =
                    new Pair<UnknownType, ScopeInformation>(UnknownType.Relabeling, scopeInformation);
                break;
        }

        foreach (var child in behavior.Children)
        {
            result.AddAllWithReplace(MarkBehaviour(child, unknownPositions, scopeInformation));
        }
        
        foreach (var child in behavior.ChildExpressions)
        {
            result.AddAllWithReplace(MarkExpression(child, unknownPositions, scopeInformation));
        }
        
        return result;
    }
    
    /// <summary>
    /// Classifies names inside one expression tree and returns them; a null expression yields an
    /// empty map. Binding constructs get a copied table so the bound name is visible only in their
    /// body.
    /// </summary>
    private static Dictionary<Range, IdentifierType> MarkExpression(
        Expression? expression,
        IDictionary<Position, Pair<UnknownType, ScopeInformation>> unknownPositions,
        ScopeInformation scopeInformation)
    {
        var result = new Dictionary<Range, IdentifierType>();
        
        switch (expression)
        {
            case null:
                break;
            case VariableReference variableReference:
            {
                string variableName = variableReference.Variable.Name;
                // The name must already be in the table, since the indexer is used; a shadowing
                // local wins, so a name bound by an array constructor that matches a process
                // variable is reported as Parameter inside the constructor.
                result[variableReference.Location.ToRange()] = scopeInformation.VariableTypes[variableName];
                break;
            }
            // ConstantValue and ConstantReference nodes both get Constant over their whole
            // location.
            case ConstantValue or ConstantReference:
                result[expression.Location.ToRange()] = IdentifierType.Constant;
                break;
            case FunctionCall functionCall:
            {
                var range = functionCall.Location.ToRange();
                // Only the leading function name is tagged; the arguments are classified
                // separately by the recursion below.
                var nameRange = new Range(
                    range.Start.Line,
                    range.Start.Character,
                    range.Start.Line,
                    range.Start.Character + functionCall.Function.Name.Length
                );
            
                result[nameRange] = IdentifierType.Function;

                foreach (var parameter in functionCall.Parameters)
                {
                    result.AddAllWithReplace(MarkExpression(parameter, unknownPositions, scopeInformation));
                }
                break;
            }
            case DatatypeValue datatype:
            {
                var range = datatype.Location.ToRange();
                var nameRange = new Range(
                    range.Start.Line,
                    range.Start.Character,
                    range.Start.Line,
                    range.Start.Character + datatype.Datatype.Name.Length
                );
            
                result[nameRange] = IdentifierType.Datatype;

                // Each member expression's start is recorded so SecondPass marks the member name
                // written before it, back to the previous Colon or Comma token, as Parameter.
                foreach (var member in expression.Children)
                {
                    unknownPositions[member.Location.ToRange().Start] =
                        new Pair<UnknownType, ScopeInformation>(UnknownType.DatatypeMember, scopeInformation);
                    result.AddAllWithReplace(MarkExpression(member, unknownPositions, scopeInformation));
                }
                break;
            }
            case DatatypeAccess datatypeAccess:
            {
                var range = datatypeAccess.Location.ToRange();
                // The member name sits at the end of the access, so its range is counted back from
                // the end: an access ending at column 20 with member "len" covers columns 17 to 20
                // of the end line.
                var nameRange = new Range(
                    range.End.Line,
                    range.End.Character - datatypeAccess.MemberName.Length,
                    range.End.Line,
                    range.End.Character
                );
            
                result[nameRange] = IdentifierType.Parameter;
            
                result.AddAllWithReplace(MarkExpression(datatypeAccess.Prefix, unknownPositions, scopeInformation));
                break;
            }
            case ArrayConstructor arrayConstructor:
            {
                // The bound variable is tagged Parameter and added only to a copy of the table, so
                // it shadows outer names inside the element expression and is gone afterwards.
                result[arrayConstructor.Variable.Location.ToRange()] = IdentifierType.Parameter;

                var newScope = scopeInformation.Copy();
                newScope.VariableTypes[arrayConstructor.Variable.Variable.Name] = IdentifierType.Parameter;
            
                result.AddAllWithReplace(MarkExpression(arrayConstructor.Expression, unknownPositions, newScope));
                break;
            }
            // Same scoping as the array constructor: the bound variable is a Parameter visible
            // only inside the constraint.
            case Nondeterministic nondeterministic:
                result[nondeterministic.Variable.Location.ToRange()] = IdentifierType.Parameter;

                var newScope2 = scopeInformation.Copy();
                newScope2.VariableTypes[nondeterministic.Variable.Variable.Name] = IdentifierType.Parameter;
            
                result.AddAllWithReplace(MarkExpression(nondeterministic.Constraint, unknownPositions, newScope2));
                break;
            // Any other expression gets no tag of its own; only its children are visited.
            default:
                foreach (var child in expression.Children)
                {
                    result.AddAllWithReplace(MarkExpression(child, unknownPositions, scopeInformation));
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Writes into the map from the model pass and never overwrites an entry already there, so
    /// model-derived kinds take precedence over built-in names and over the guesses from backward
    /// scans.
    /// </summary>
    private static void SecondPass(IList<PelrifenToken> tokens,
        IDictionary<Position, Pair<UnknownType, ScopeInformation>> unknownPositions,
        IDictionary<Range, IdentifierType> knownIdentifierTypes)
    {
        for (var i = 0; i < tokens.Count; i++)
        {
            PelrifenToken token = tokens[i];

            // Tokens without a location are skipped.
            if (token?.Location == null)
                continue;
            var range = token.Location.ToRange();
            
            // An identifier the model did not tag whose text is in the built-in variable table
            // gets that built-in kind; a distribution's short name, for example, becomes
            // ProbabilityDistribution.
            if (token.Type == TokenType.Identifier && !knownIdentifierTypes.ContainsKey(token.Location.ToRange()) &&
                ScopeInformation.BuiltInInformation.VariableTypes.ContainsKey(token.Text))
            {
                knownIdentifierTypes[range] = ScopeInformation.BuiltInInformation.VariableTypes[token.Text];
            }

            // Linear search over all recorded positions for one inside this token's range, done
            // for every token whatever its type; if several lie inside, only the first one the
            // dictionary yields is used.
            var firstMatch = unknownPositions.Keys.FirstOrDefault(pos => range.Contains(pos));

            // Position is a reference type, so FirstOrDefault gives null when no recorded position
            // falls inside the token.
            if (firstMatch == null)
                continue;

            var unknownPosition = unknownPositions[firstMatch];
            var unknownType = unknownPosition.Item1;
            var symbolTable = unknownPosition.Item2;

            // Scans backward from the token before the matching one, which is itself left alone;
            // if no delimiter is met the scan runs to the first token.
            for (var index = i - 1; index >= 0; index--)
            {
                var previous = tokens[index];

                // Chooses the delimiter that ends the scan for this kind of position; the
                // delimiter token itself is never classified.
                var isDelimiter = unknownType switch
                {
                    UnknownType.VariableDeclaration =>
                        previous.PelrifenType == PelrifenTokenType.DoubleColon || previous.Type == TokenType.Colon,
                    UnknownType.FunctionType => previous.PelrifenType == PelrifenTokenType.Function,
                    UnknownType.DatatypeMember or UnknownType.DatatypeMemberType =>
                        previous.Type == TokenType.Colon || previous.Type == TokenType.Comma,
                    UnknownType.FunctionParameter or UnknownType.ProcessParameter =>
                        previous.Type == TokenType.LeftBrace || previous.Type == TokenType.Comma,
                    UnknownType.Relabeling => previous.PelrifenType == PelrifenTokenType.Semicolon,
                    _ => throw new ArgumentOutOfRangeException()
                };

                if (isDelimiter)
                    break;

                // Tokens that are not identifiers, such as brackets, are passed over without
                // ending the scan.
                if (previous.Type == TokenType.Identifier)
                {
                    var previousRange = previous.Location.ToRange();

                    // Ranges already tagged keep their kind, so a reference the model resolved
                    // inside a type expression is not turned into Datatype.
                    if (!knownIdentifierTypes.ContainsKey(previousRange))
                    {
                        // Every position kind marks Datatype except datatype members, whose
                        // preceding identifier is the member name and becomes Parameter, and
                        // relabelings, which read the scope's action table and fall back to
                        // Action.
                        knownIdentifierTypes[previousRange] = unknownType switch
                        {
                            UnknownType.VariableDeclaration => IdentifierType.Datatype,
                            UnknownType.FunctionType => IdentifierType.Datatype,
                            UnknownType.DatatypeMemberType => IdentifierType.Datatype,
                            UnknownType.DatatypeMember => IdentifierType.Parameter,
                            UnknownType.FunctionParameter => IdentifierType.Datatype,
                            UnknownType.ProcessParameter => IdentifierType.Datatype,
                            
                            UnknownType.Relabeling =>
                                symbolTable.ActionOrExceptionTypes.GetValueOrDefault(previous.Text, IdentifierType.Action),
                            _ => throw new ArgumentOutOfRangeException()
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps an identifier kind to a standard LSP token type plus modifiers, or null when there are
    /// none; Constant becomes Variable with Readonly, and BuiltInConstant adds DefaultLibrary.
    /// Actions share Variable with plain variables and properties share Method with processes;
    /// Nothing has no case and throws.
    /// </summary>
    private static Pair<SemanticTokenType, SemanticTokenModifier[]?> IdentifierTypeToSemanticToken(
        IdentifierType type) => type switch
    {
        IdentifierType.Variable => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Variable, null),
        IdentifierType.Action => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Variable, null),
        IdentifierType.Parameter => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Parameter, null),
        IdentifierType.Process => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Method, null),
        IdentifierType.Constant => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Variable, new[] { SemanticTokenModifier.Readonly }),
        IdentifierType.Property => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Method, null),
        IdentifierType.Function => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Function, null),
        IdentifierType.Exception => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Class, null),
        IdentifierType.Datatype => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Type, null),
        IdentifierType.ProbabilityDistribution => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Function, new[] { SemanticTokenModifier.DefaultLibrary }),
        IdentifierType.BuiltInConstant => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Variable, new[] { SemanticTokenModifier.Readonly, SemanticTokenModifier.DefaultLibrary }),
        IdentifierType.BuiltInProperty => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Keyword, new[] { SemanticTokenModifier.DefaultLibrary }),
        IdentifierType.BuiltInFunction => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Function, new[] { SemanticTokenModifier.DefaultLibrary }),
        IdentifierType.BuiltInAction => new Pair<SemanticTokenType, SemanticTokenModifier[]?>(
            SemanticTokenType.Variable, new[] { SemanticTokenModifier.DefaultLibrary }),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// Emits semantic tokens in the order of the document's stored token list, passing each token's
    /// location straight to the builder.
    /// </summary>
    protected override Task Tokenize(SemanticTokensBuilder builder, ITextDocumentIdentifierParams identifier,
        CancellationToken cancellationToken)
    {
        // The document is expected to exist and to have a token list, as the null-forgiving
        // operators assume.
        var document = documents.GetDocument(identifier.TextDocument.Uri);
        // Without a stored identifier map every identifier falls back to Variable.
        var knownIdentifierTypes = document!.IdentifierTypes ?? new Dictionary<Range, IdentifierType>();
        
        foreach (var token in document.Tokens!)
        {
            switch (token.Type)
            {
                case TokenType.Identifier:
                    // Identifiers absent from the map, such as names neither pass reached, are
                    // shown as plain Variable.
                    var type = knownIdentifierTypes.GetValueOrDefault(
                        token.Location!.ToRange(), IdentifierType.Variable);

                    var semanticToken = IdentifierTypeToSemanticToken(type);
                    
                    // The overload with modifiers is used only when the mapping supplies some.
                    if (semanticToken.Item2 is not null)
                    {
                        builder.Push(token.Location, semanticToken.Item1, semanticToken.Item2);
                    }
                    else
                    {
                        builder.Push(token.Location, semanticToken.Item1);
                    }
                    continue;
                // Language-specific tokens carry TokenType.Other and are split further by
                // PelrifenType into keywords and operators.
                case TokenType.Other:
                    switch (token.PelrifenType)
                    {
                        // None produces no semantic token.
                        case PelrifenTokenType.None:
                            break;
                        case PelrifenTokenType.Abort:
                        case PelrifenTokenType.Action:
                        case PelrifenTokenType.Alt:
                        case PelrifenTokenType.Binary:
                        case PelrifenTokenType.Boolean:
                        case PelrifenTokenType.Broadcast:
                        case PelrifenTokenType.By:
                        case PelrifenTokenType.Catch:
                        case PelrifenTokenType.Clock:
                        case PelrifenTokenType.Const:
                        case PelrifenTokenType.Constrain:
                        case PelrifenTokenType.Delay:
                        case PelrifenTokenType.Do:
                        case PelrifenTokenType.Exception:
                        case PelrifenTokenType.Expression:
                        case PelrifenTokenType.Extend:
                        case PelrifenTokenType.Function:
                        case PelrifenTokenType.Hide:
                        case PelrifenTokenType.Impatient:
                        case PelrifenTokenType.Integer:
                        case PelrifenTokenType.Invariant:
                        case PelrifenTokenType.Observable:
                        case PelrifenTokenType.Option:
                        case PelrifenTokenType.Palt:
                        case PelrifenTokenType.Par:
                        case PelrifenTokenType.Patient:
                        case PelrifenTokenType.Process:
                        case PelrifenTokenType.Property:
                        case PelrifenTokenType.Rate:
                        case PelrifenTokenType.Real:
                        case PelrifenTokenType.Relabel:
                        case PelrifenTokenType.Restrict:
                        case PelrifenTokenType.Stop:
                        case PelrifenTokenType.Struct:
                        case PelrifenTokenType.Throw:
                        case PelrifenTokenType.Transient:
                        case PelrifenTokenType.Try:
                        case PelrifenTokenType.Urgent:
                        case PelrifenTokenType.Continuous:
                        case PelrifenTokenType.When:
                        case PelrifenTokenType.While:
                        case PelrifenTokenType.With:
                        // The Semicolon token is highlighted as a keyword, not as an operator.
                        case PelrifenTokenType.Semicolon:
                            builder.Push(token.Location, SemanticTokenType.Keyword);
                            break;
                        case PelrifenTokenType.DoubleDot:
                        case PelrifenTokenType.DoubleColon:
                        case PelrifenTokenType.LeftAssignmentBrace:
                        case PelrifenTokenType.RightAssignmentBrace:
                        case PelrifenTokenType.Assignment:
                        case PelrifenTokenType.AssignPlus:
                        case PelrifenTokenType.AssignMinus:
                        case PelrifenTokenType.AssignMultiply:
                        case PelrifenTokenType.AssignDivide:
                        case PelrifenTokenType.AssignModulo:
                        case PelrifenTokenType.AssignOr:
                        case PelrifenTokenType.AssignAnd:
                        case PelrifenTokenType.Increment:
                        case PelrifenTokenType.Decrement:
                            builder.Push(token.Location, SemanticTokenType.Operator);
                            break;
                        // A PelrifenType with no case here throws, so each new language-specific
                        // token type needs a case in this switch.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    continue;
                case TokenType.NumericValue:
                    builder.Push(token.Location, SemanticTokenType.Number);
                    continue;
                case TokenType.StringValue:
                    builder.Push(token.Location, SemanticTokenType.String);
                    continue;
                case TokenType.True:
                case TokenType.False:
                case TokenType.Array:
                case TokenType.Derivative:
                case TokenType.EmptyOption:
                case TokenType.Nondeterministic:
                case TokenType.OptionValue:
                case TokenType.If:
                case TokenType.Then:
                case TokenType.Else:
                case TokenType.ProbabilityMax:
                case TokenType.ProbabilityMin:
                case TokenType.SteadyStateMax:
                case TokenType.SteadyStateMin:
                case TokenType.ExpectedMax:
                case TokenType.ExpectedMin:
                case TokenType.Filter:
                case TokenType.Release:
                case TokenType.Until:
                case TokenType.WeakUntil:
                case TokenType.Eventually:
                case TokenType.Always:
                case TokenType.Exists:
                case TokenType.ForAll:
                case TokenType.StepAccumulation:
                case TokenType.TimeAccumulation:
                case TokenType.ExitAccumulation:
                case TokenType.Initial:
                case TokenType.Deadlock:
                case TokenType.Timelock:
                    builder.Push(token.Location, SemanticTokenType.Keyword);
                    continue;
                case TokenType.And:
                case TokenType.Or:
                case TokenType.Not:
                case TokenType.GreaterOrEqual:
                case TokenType.LessOrEqual:
                case TokenType.Less:
                case TokenType.Greater:
                case TokenType.NotEqual:
                case TokenType.Equal:
                case TokenType.Implies:
                case TokenType.Modulo:
                case TokenType.Multiply:
                case TokenType.Divide:
                case TokenType.Plus:
                case TokenType.Minus:
                case TokenType.Comma:
                case TokenType.Colon:
                case TokenType.Dot:
                case TokenType.LeftCurly:
                case TokenType.RightCurly:
                case TokenType.LeftBracket:
                case TokenType.RightBracket:
                case TokenType.LeftBrace:
                case TokenType.RightBrace:
                case TokenType.Question:
                case TokenType.IntegerCast:
                    builder.Push(token.Location, SemanticTokenType.Operator);
                    continue;
                // Reached only for token types with no case anywhere in this switch; EOF, BOF and
                // Error below still match, because case order does not matter in a C# switch.
                default:
                    throw new ArgumentOutOfRangeException();
                // Start and end of file and error tokens produce no semantic token.
                case TokenType.EOF:
                case TokenType.BOF:
                case TokenType.Error:
                    continue;
            }
        }


        return Task.CompletedTask;
    }

    /// <summary>
    /// A range request is answered with the whole document's tokens, encoded from line 0, which
    /// the protocol allows; the library's range answer is encoded from the range's first line.
    /// </summary>
    public override Task<SemanticTokens?> Handle(SemanticTokensRangeParams request, CancellationToken cancellationToken) =>
        Handle(new SemanticTokensParams { TextDocument = request.TextDocument }, cancellationToken);

    /// <summary>
    /// Creates a new token document from the registered legend on each call, so pushed token types
    /// are indexed against the lists the client declared.
    /// </summary>
    protected override Task<SemanticTokensDocument> GetSemanticTokensDocument(ITextDocumentIdentifierParams @params,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new SemanticTokensDocument(RegistrationOptions.Legend));
    }
}

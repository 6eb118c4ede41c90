/*
 * Parses a Pelrifen model from a token stream into a ProcessSymbol, using recursive descent. Names
 * are not resolved while parsing. Each reference to a variable, constant, function, datatype,
 * action, exception or process becomes a new placeholder symbol, recorded in a shared set, and
 * once the model is built DummySymbolInstantiator rewrites it to replace those placeholders. One
 * State object is shared by every parse method and carries the lexer, the process prototype being
 * filled, pending derivative assignments and two lexical flags. Declaration parsers catch
 * ParsingFailedException, report it, and skip to the next semicolon or closing curly brace so that
 * parsing can go on. A failure they cannot recover from travels up to ParseModel, which then
 * returns null.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language;

/// <summary>
/// Contains methods for parsing models in the Pelrifen modelling language from a stream of tokens .
/// </summary>
public static class PelrifenParser
{
    /// <summary>
    /// Parses a model in the Pelrifen modelling language from a stream of tokens.
    /// </summary>
    /// <param name="lexer">A <see cref="PelrifenLexer"/> instance.</param>
    /// <param name="reportError">A <see cref="ComponentErrorHandler"/>.</param>
    /// <returns>A <see cref="ProcessSymbol"/> corresponding to the model described by the stream of tokens, or <see langword="null"/>, if a parsing error has occurred.</returns>
    public static ProcessSymbol? ParseModel(PelrifenLexer lexer, ComponentErrorHandler reportError)
    {
        // The symbol table and the state refer to each other. The table is created first and gets
        // its State link right after the State exists, so no lookup may happen between these two
        // lines.
        var dummySymbolTable = new DummySymbolTable();
        var state = new State(lexer, dummySymbolTable, new HashSet<object>(), reportError);
        dummySymbolTable.State = state;

        // Loads the first token. Every parse method reads state.Current as the next unconsumed
        // token and calls Next only after it has accepted that token.
        state.Next();

        // The location of the whole document part. It is used for the implicit top-level process
        // and as the error position when an exception carries none.
        var documentPartLocation = new DocumentPartLocation(state.Current.Location.DocumentPart);
        // The top-level prototype has no enclosing process. ParseProcessBody relies on that null
        // to end this body at end of file rather than at a closing curly brace.
        var mainPrototype = new ProcessPrototype("Main", null, documentPartLocation);
        state.Process = mainPrototype;

        try
        {
            ParseProcessBody(state);
        }
        catch (ParsingFailedException ex)
        {
            // An exception with an empty message stands for an error that was already reported
            // where it arose, so only exceptions with text are reported here. In both cases no
            // model is returned.
            if (!string.IsNullOrEmpty(ex.Message))
                reportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? documentPartLocation);
            return null;
        }
        catch (ConsistencyException ex)
        {
            // A ConsistencyException also ends the whole parse, and the document-part location is
            // used when it carries no location of its own.
            reportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? documentPartLocation);
            return null;
        }

        // Recovered errors let parsing continue so that more of them can be reported. Any report
        // with Error severity sets HasError through the handler wrapped in State, and then no
        // model is built.
        if (state.HasError)
            return null;

        if (state.Current.Type is not TokenType.EOF)
        {
            reportError(string.Empty, "Expected end of file.", Severity.Error, state.Current.Location);
            return null;
        }

        // Construct turns the prototype tree into a ProcessSymbol whose references still point at
        // the placeholder symbols.
        var model = mainPrototype.Construct(null, reportError)!;
        if (model is null)
            return null;

        // The instantiator receives every placeholder collected during parsing. It rewrites the
        // model scope by scope through ForProcess and ForFunction, and turns each property into a
        // filtered one where needed.
        var postProcessor = new DummySymbolInstantiator(state.DummySymbols);
        model = model.Transform(postProcessor, reportError);

        return model;
    }

    // this is a helper function so that I don't have to repeat the parameters each time
    private static VariableSymbol GetDummyVariable(State state, string name, ILocation loc)
    {
        // Each call creates a new object, even for a name that was seen before, and records it in
        // DummySymbols so that the instantiator can find it. The real type and false flags are
        // fixed placeholder values.
        var result = new VariableSymbol(name, RealType.Instance, isTransient: false, isObservable: false, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static ConstantSymbol GetDummyConstant(State state, string name, ILocation loc)
    {
        // The constant has no value. Placeholders of this kind come from identifiers read while
        // NeedsConstantExpression is set, for example inside initial values and type bounds.
        var result = new ConstantSymbol(name, RealType.Instance, val: null, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static FunctionSymbol GetDummyFunction(State state, string name, ILocation loc)
    {
        // Built-in functions match by Name and distributions by Name or ShortName. These symbols
        // are returned as they are and are not recorded, so the instantiator never sees them as
        // placeholders.
        var result = FunctionSymbol.BuiltInFunctions.FirstOrDefault(fs => fs.Name == name)
            ?? (FunctionSymbol?)ProbabilityDistributionSymbol.BuiltInDistributions.FirstOrDefault(pd => pd.Name == name || pd.ShortName == name);
        if (result is not null)
            return result;

        // Any other function name becomes a user-defined placeholder of real type.
        result = new UserDefinedFunctionSymbol(name, RealType.Instance, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static Datatype GetDummyDatatype(State state, string name, ILocation loc)
    {
        // Serves type names in declarations, and also identifiers that first looked like actions
        // but turned out to start a variable declaration.
        var result = new Datatype(name, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static PelrifenEdgeLabel GetDummyAction(State state, string name, ILocation loc)
    {
        // "tau" and "τ" both map to the shared silent label and "break" maps to the break action,
        // so these names never become placeholders. All other actions are created with
        // SyncMode.Binary, and ParseIdentifierConstruct uses that to tell the predefined labels
        // apart.
        if (name is "tau" or "τ")
            return PelrifenEdgeLabel.Silent;
        else if (name is "break")
            return ActionSymbol.BreakAction;

        var result = new PelrifenEdgeLabel(name, SyncMode.Binary, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static ExceptionSymbol GetDummyException(State state, string name, ILocation loc)
    {
        // Exception names in throw and catch clauses are placeholders in the same way as actions.
        var result = new ExceptionSymbol(name, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    private static ProcessSymbol GetDummyProcess(State state, string name, ILocation loc)
    {
        // Used for every process call, so a call names its target only by a placeholder until the
        // instantiator runs.
        var result = new ProcessSymbol(name, loc);
        state.DummySymbols.Add(result);
        return result;
    }

    /// <summary>
    /// Parses the declarations and at most one behaviour of state.Process. At top level it returns
    /// at end of file. In a nested process it returns at the closing curly brace, which it leaves
    /// for ParseProcessDeclaration to consume. Declaration parsers recover from their own errors,
    /// so the loop continues after them. ParsingFailedException thrown outside those parsers leaves
    /// this method.
    /// </summary>
    private static void ParseProcessBody(State state)
    {
        while (true)
        {
            switch (state.Current.PelrifenType)
            {
                case PelrifenTokenType.Option:
                    state.Next();
                    ParseOptionDeclaration(state);
                    break;
                case PelrifenTokenType.Action:
                    state.Next();
                    // The Action token with no modifier in front declares actions with the same
                    // impatient mode as the Impatient modifier.
                    ParseActionDeclaration(SyncMode.PelrifenImpatient, state);
                    break;
                case PelrifenTokenType.Patient:
                    {
                        state.Next();
                        var loc = state.Current.Location;
                        // This is outside any try block. A modifier that is not followed by the
                        // Action token therefore aborts the whole body, and the enclosing
                        // ParseProcessDeclaration or ParseModel handles it. loc is only scratch
                        // space here.
                        EatToken(PelrifenTokenType.Action, state, ref loc);
                        ParseActionDeclaration(SyncMode.PelrifenPatient, state);
                    }
                    break;
                case PelrifenTokenType.Impatient:
                    {
                        state.Next();
                        var loc = state.Current.Location;
                        EatToken(PelrifenTokenType.Action, state, ref loc);
                        ParseActionDeclaration(SyncMode.PelrifenImpatient, state);
                    }
                    break;
                case PelrifenTokenType.Binary:
                    {
                        state.Next();
                        var loc = state.Current.Location;
                        EatToken(PelrifenTokenType.Action, state, ref loc);
                        ParseActionDeclaration(SyncMode.Binary, state);
                    }
                    break;
                case PelrifenTokenType.Broadcast:
                    {
                        state.Next();
                        var loc = state.Current.Location;
                        EatToken(PelrifenTokenType.Action, state, ref loc);
                        ParseActionDeclaration(SyncMode.Broadcast, state);
                    }
                    break;
                case PelrifenTokenType.Exception:
                    state.Next();
                    ParseExceptionDeclaration(state);
                    break;
                case PelrifenTokenType.Const:
                    state.Next();
                    // ParseType runs before the declaration's own try block, so an invalid type
                    // here is not recovered locally either.
                    ParseConstantDeclaration(ParseType(state), state);
                    break;
                case PelrifenTokenType.Observable:
                case PelrifenTokenType.Transient:
                    {
                        // ParseVariableSymbolModifiers consumes all modifiers before the type, so
                        // "transient observable" and "observable transient" give the same result.
                        var modifiers = ParseVariableSymbolModifiers(state);
                        ParseVariableDeclaration(ParseType(state), modifiers, state);
                    }
                    break;
                case PelrifenTokenType.Boolean:
                case PelrifenTokenType.Clock:
                case PelrifenTokenType.Integer:
                case PelrifenTokenType.Real:
                case PelrifenTokenType.Continuous:
                    // A type keyword starts a declaration without modifiers. There is no Next call
                    // first because ParseType consumes the keyword itself.
                    ParseVariableDeclaration(ParseType(state), new VariableSymbolModifiers(false, false), state);
                    break;
                case PelrifenTokenType.Struct:
                    state.Next();
                    ParseDatatypeDeclarations(state);
                    break;
                case PelrifenTokenType.Function:
                    state.Next();
                    ParseFunctionDeclaration(state);
                    break;
                case PelrifenTokenType.Property:
                    // The lexer is switched into property mode before it reads the first token
                    // after the Property keyword, because ParsePropertyDeclaration reads that
                    // token at once.
                    state.Next(isPropertyExpression: true);
                    ParsePropertyDeclaration(state);
                    break;
                case PelrifenTokenType.Process:
                    state.Next();
                    ParseProcessDeclaration(state);
                    break;
                default:
                    if (state.Current.Type is TokenType.Derivative)
                    {
                        state.Next();
                        // Derivative assignments are only collected here. They are attached when
                        // the process ends, because only then is it known whether a behaviour
                        // exists.
                        ParseDerivativeAssignment(state);
                    }
                    else
                    {
                        // end of process
                        if ((state.Process.EnclosingProcess is null && state.Current.Type is TokenType.EOF) ||
                            (state.Process.EnclosingProcess is not null && state.Current.Type is TokenType.RightCurly))
                        {
                            // The gathered assignments are passed on only if a behaviour exists.
                            // If none was given, the error points at the first derivative
                            // assignment, and the assignments are discarded.
                            if (state.DerivativeAssignments.Count != 0)
                            {
                                if (state.Process.Behaviour is null)
                                    state.ReportError(string.Empty, "The behaviour for this process has not been defined.", Severity.Error, state.DerivativeAssignments[0].Item3);
                                else
                                    state.Process.AddDerivativeAssignments(state.DerivativeAssignments);

                                // The list is dropped after the handover. ParseProcessDeclaration
                                // puts back the enclosing process's own list when this nested body
                                // returns.
                                state.DerivativeAssignments = null!;
                            }
                            return;
                        }
                        else
                        {
                            // this is tricky, as we have some semantic checks in ParseSingleBehaviour (is it a type t, or a process P?) but we do not have all the information
                            // so we pass returnNullOnVariableDeclaration, and if it returns null, we know we need to parse a variable declaration
                            var dummyDatatypeName = state.Current.Text;
                            var loc = state.Current.Location;
                            var behaviour = ParseBehaviour(state, returnNullOnVariableDeclaration: true);
                            if (behaviour is null)
                            {
                                var dummyDatatype = GetDummyDatatype(state, dummyDatatypeName, loc);
                                ParseVariableDeclaration(ParseTypeSuffix(state, dummyDatatype, loc), new VariableSymbolModifiers(false, false), state);
                            }
                            else if (state.Process.Behaviour is not null)
                            {
                                // A process has at most one behaviour. A second one is reported
                                // and dropped, and parsing continues.
                                state.ReportError(string.Empty, "The behaviour for this process has already been defined.", Severity.Error, behaviour.Location);
                            }
                            else
                            {
                                state.Process.Behaviour = behaviour;
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Skips every token up to the next semicolon and consumes it. If end of file or an error token
    /// comes first, an exception with an empty message propagates, and outer handlers treat it as
    /// already reported.
    /// </summary>
    private static void TryErrorRecoveryForSingleLineDeclaration(State state)
    {
        if (FindToken(state, PelrifenTokenType.Semicolon))
        {
            SkipToken(state, PelrifenTokenType.Semicolon);
        }
        else
        {
            throw new ParsingFailedException();
        }
    }

    private static void TryErrorRecoveryForCurlyBracesDeclaration(State state)
    {
        // FindToken stops on the first closing curly brace it meets and Next consumes it. The
        // process declaration ends there whether or not that brace was its own.
        if (FindToken(state, TokenType.RightCurly))
        {
            state.Next();
        }
        else
        {
            throw new ParsingFailedException();
        }
    }

    /// <summary>
    /// Expects a string literal naming an option, then a semicolon.
    /// </summary>
    private static void ParseOptionDeclaration(State state)
    {
        ILocation? loc = null;

        try
        {
            // ExpectToken only reports a mismatch and does not throw. If no string literal is
            // present, the text of whatever token is current is handed to PelrifenOption.TryParse.
            ExpectToken(TokenType.StringValue, state, ref loc);
            if (PelrifenOption.TryParse(state.Current.Text, out var option))
                state.Process.AddOption(option);
            else
                state.ReportError(string.Empty, "Invalid option declaration.", Severity.Error, state.Current.Location);
            // Moves past the option token whether or not it was a valid option.
            state.Next();
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    /// <summary>
    /// Names that cannot be declared as actions: the names of the break, error and silent labels,
    /// plus the "τ" spelling of the silent one.
    /// </summary>
    private static readonly string[] PredefinedActions = [ActionSymbol.BreakAction.Name, ActionSymbol.ErrorAction.Name, PelrifenEdgeLabel.Silent.Name, "τ"];

    private static void ParseActionDeclaration(SyncMode syncMode, State state)
    {
        ILocation? loc = null;

        try
        {
            // A comma-separated list of names ending at a semicolon. An empty list is reported,
            // but the semicolon is still required.
            var actions = ParseIdentifierList(state, PelrifenTokenType.Semicolon);
            if (actions.Length == 0)
            {
                state.ReportError(string.Empty, "Invalid action declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var (name, loc2) in actions)
                {
                    // Reserved names are reported and skipped. Every other name is added to the
                    // current process with the sync mode chosen by ParseProcessBody.
                    if (PredefinedActions.Contains(name))
                        state.ReportError(string.Empty, $"Cannot declare an action named \"{name}\".", Severity.Error, state.Current.Location);
                    else
                        state.Process.AddAction(name, syncMode, loc2, state.ReportError);
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    private static void ParseExceptionDeclaration(State state)
    {
        ILocation? loc = null;

        try
        {
            // Same shape as an action declaration, but there are no reserved names and no sync
            // mode.
            var exceptions = ParseIdentifierList(state, PelrifenTokenType.Semicolon);
            if (exceptions.Length == 0)
            {
                state.ReportError(string.Empty, "Invalid exception declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var (name, loc2) in exceptions)
                    state.Process.AddException(name, loc2, state.ReportError);
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    private static void ParseConstantDeclaration(ValueSymbolType type, State state)
    {
        ILocation? loc = null;

        try
        {
            // Each entry is a name with an optional "= value". Values are parsed in constant mode,
            // so names inside them become constant placeholders.
            var consts = ParseList(state, ParseDeclarationAssignment, PelrifenTokenType.Semicolon);
            if (consts.Length == 0)
            {
                state.ReportError(string.Empty, "Invalid constant declaration (empty).", Severity.Error, state.Current.Location);
            }
            else if (state.Process.EnclosingProcess is not null)
            {
                state.ReportError(string.Empty, "Local constant declarations are not allowed.", Severity.Error, consts[0].Item3.Merge(consts[^1].Item3));
            }
            else if (ClockType.Instance.Equals(type) || ContinuousType.Instance.Equals(type))
            {
                state.ReportError(string.Empty, """Constants cannot be of type "clock", "reward" or "var".""", Severity.Error, consts[0].Item3.Merge(consts[^1].Item3));
            }
            else if (type is not AtomicType)
            {
                state.ReportError(string.Empty, "Constants cannot be of composite type.", Severity.Error, consts[0].Item3.Merge(consts[^1].Item3));
            }
            else
            {
                foreach (var (name, val, loc2) in consts)
                {
                    // A constant without a value is allowed. A value that is present must report
                    // IsConstant, but it is added even when it does not.
                    if (val is not null && !val.IsConstant)
                        state.ReportError(string.Empty, "Expected constant expression.", Severity.Error, val.Location);

                    state.Process.AddConstant(name, type, val, loc2, state.ReportError);
                }
            }

            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    private static void ParseVariableDeclaration(ValueSymbolType type, VariableSymbolModifiers modifiers, State state)
    {
        ILocation? loc = null;

        try
        {
            var vars = ParseList(state, ParseDeclarationAssignment, PelrifenTokenType.Semicolon);
            if (vars.Length == 0)
            {
                state.ReportError(string.Empty, "Invalid variable declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                // Every name in the list shares the type and modifiers parsed before it. Each name
                // keeps its own initial value, or null.
                foreach (var (name, val, loc2) in vars)
                    state.Process.AddVariable(name, type, modifiers.IsTransient, modifiers.IsObservable, val, loc2, state.ReportError);
            }

            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    /// <summary>
    /// Reads "name" or "name = expr". The returned location covers only the identifier. The value
    /// is parsed in constant mode, so for variables too, names in an initial value resolve to
    /// constant placeholders.
    /// </summary>
    private static Tuple<string, Expression?, ILocation> ParseDeclarationAssignment(State state)
    {
        ILocation? loc = null;
        var name = state.Current.Text;
        EatToken(TokenType.Identifier, state, ref loc);
        Expression? value = null;
        if (state.Current.PelrifenType is PelrifenTokenType.Assignment)
        {
            state.Next();
            value = ParseExpressionUsingConstants(state);
        }
        return Tuple.Create(name, value, loc!);
    }

    /// <summary>
    /// Flags gathered from the modifier keywords. Its default value has both flags false.
    /// </summary>
    private readonly record struct VariableSymbolModifiers(bool IsTransient, bool IsObservable);

    /// <summary>
    /// Consumes all consecutive modifiers. The parameter lets a caller start from modifiers it has
    /// already gathered.
    /// </summary>
    private static VariableSymbolModifiers ParseVariableSymbolModifiers(State state, VariableSymbolModifiers modifiers = default)
    {
        // Each modifier is consumed and the method calls itself with that flag set, until a token
        // that is not a modifier. Repeating a modifier just sets the same flag again.
        switch (state.Current.PelrifenType)
        {
            case PelrifenTokenType.Observable:
                state.Next();
                return ParseVariableSymbolModifiers(state, modifiers with { IsObservable = true });

            case PelrifenTokenType.Transient:
                state.Next();
                return ParseVariableSymbolModifiers(state, modifiers with { IsTransient = true });

            default:
                return modifiers;
        }
    }

    private static void ParseDerivativeAssignment(State state)
    {
        try
        {
            // The Derivative token has already been consumed, so the expected form is "(name) =
            // expr;". loc grows from the opening parenthesis to the semicolon, while loc2 keeps
            // only the name's location.
            var loc = state.Current.Location;
            EatToken(TokenType.LeftBrace, state, ref loc);
            var name = state.Current.Text;
            ILocation? loc2 = null;
            EatToken(TokenType.Identifier, state, ref loc2);
            EatToken(TokenType.RightBrace, state, ref loc);
            EatToken(PelrifenTokenType.Assignment, state, ref loc);
            var value = ParseExpression(state);
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);

            // The target is a fresh variable placeholder. The tuple waits in the per-process list
            // until ParseProcessBody reaches the end of the body.
            state.DerivativeAssignments.Add(Triple.Create(GetDummyVariable(state, name, loc2!), value, loc));
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    private static void ParseDatatypeDeclarations(State state)
    {
        try
        {
            ILocation? loc = null;
            // Several datatypes may share one declaration, separated by commas and ended by a
            // semicolon. Each entry is parsed by ParseDatatypeDeclaration.
            var decls = ParseList(state, ParseDatatypeDeclaration, PelrifenTokenType.Semicolon);
            if (decls.Length == 0)
            {
                state.ReportError(string.Empty, "Invalid datatype declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var dt in decls)
                    state.Process.AddDatatype(dt, state.ReportError);
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    /// <summary>
    /// Reads "Name = { member, ... }". The Datatype object is created as soon as the name is read,
    /// so its location is the name's alone. Later EatToken calls extend only the local variable.
    /// </summary>
    private static Datatype ParseDatatypeDeclaration(State state)
    {
        ILocation? loc = null;
        var name = state.Current.Text;
        EatToken(TokenType.Identifier, state, ref loc);
        var result = new Datatype(name, loc);
        EatToken(PelrifenTokenType.Assignment, state, ref loc);
        EatToken(TokenType.LeftCurly, state, ref loc);

        var members = ParseList(state, ParseDatatypeMemberDeclaration, TokenType.RightCurly);
        if (members.Length == 0)
        {
            // A datatype with no members is reported and its Members are left unset, but it is
            // still returned and added.
            state.ReportError(string.Empty, "A datatype must have at least one member.", Severity.Error, state.Current.Location);
        }
        else
        {
            result.Members = members;
        }

        EatToken(TokenType.RightCurly, state, ref loc);
        return result;
    }

    private static NamedMember ParseDatatypeMemberDeclaration(State state)
    {
        return ParseNamedMemberDeclaration(state, (type, loc) =>
        {
            // A clock member is reported but kept, so the declaration still completes.
            if (ClockType.Instance.Equals(type))
                state.ReportError(string.Empty, """Datatype members cannot be of type "clock", "reward" or "var".""", Severity.Error, loc);
        });
    }

    private static NamedMember ParseNamedMemberDeclaration(State state, Action<ValueSymbolType, ILocation>? checkType = null)
    {
        // The location of the start of the type is passed to checkType. loc is then reset, so the
        // member's location covers only its name.
        var loc = state.Current.Location;
        var type = ParseType(state);
        checkType?.Invoke(type, loc);
        var name = state.Current.Text;
        loc = null;
        EatToken(TokenType.Identifier, state, ref loc);
        return new NamedMember(name, type, loc);
    }

    private static void ParseFunctionDeclaration(State state)
    {
        try
        {
            ILocation? loc = null;
            // Reads "type name(parameters) = expr;". A clock return type is reported, and parsing
            // continues so that the rest of the declaration is still checked.
            var typeLoc = state.Current.Location;
            var type = ParseType(state);
            if (ClockType.Instance.Equals(type))
                state.ReportError(string.Empty, """A function's return type cannot be "clock", "reward" or "var".""", Severity.Error, typeLoc);
            var name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            // Keeps the name's location before later EatToken calls extend loc up to the
            // semicolon.
            var loc2 = loc!;
            var parameters = ParseFormalParameterList(state);
            EatToken(PelrifenTokenType.Assignment, state, ref loc);
            var value = ParseExpression(state);
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);

            state.Process.AddFunction(name, type, parameters, value, loc2, state.ReportError);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    private static void ParseProcessDeclaration(State state)
    {
        try
        {
            ILocation? loc = null;
            var name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            var loc2 = loc!;

            // Parameters are read before the prototype exists. On failure ParseFormalParameterList
            // returns an empty array, so the process is still created.
            var parameters = ParseFormalParameterList(state);

            // The child is registered with the enclosing process before its body is parsed, and
            // its parameters are already set.
            var p = new ProcessPrototype(name, state.Process, loc2);
            p.SetParameters(parameters);
            state.Process.AddChildProcess(p, state.ReportError);

            EatToken(TokenType.LeftCurly, state, ref loc);

            // From here on, every declaration and the behaviour inside the braces go to the child
            // prototype.
            state.Process = p;

            var oldDerivativeAssignments = state.DerivativeAssignments;
            // Each process collects its own derivative assignments, so the enclosing list is saved
            // and an empty one is installed.
            state.DerivativeAssignments = [];

            try
            {
                ParseProcessBody(state);
            }
            finally
            {
                // The finally block restores the enclosing process and its list even if the body
                // throws. Recovery in the catch below then runs in the right scope.
                state.Process = state.Process.EnclosingProcess!;
                state.DerivativeAssignments = oldDerivativeAssignments;
            }
            // The nested ParseProcessBody stops on the closing curly brace without consuming it,
            // so it is consumed here.
            EatToken(TokenType.RightCurly, state, ref loc);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForCurlyBracesDeclaration(state);
        }
    }

    /// <summary>
    /// Reads "(type name, ...)" and reports repeated names. Each parameter is compared with all
    /// earlier ones. For "(int a, int a, int a)" there are three reports: one for the second a and
    /// two for the third.
    /// </summary>
    private static NamedParameter[] ParseFormalParameterList(State state)
    {
        try
        {
            ILocation? loc = null;
            EatToken(TokenType.LeftBrace, state, ref loc);
            var result = ParseList(state, ParseFormalParameter, TokenType.RightBrace);
            EatToken(TokenType.RightBrace, state, ref loc);
            for (var i = 1; i < result.Length; ++i)
            {
                var name = result[i].Name;
                for (var j = 0; j < i; ++j)
                {
                    if (name == result[j].Name)
                        state.ReportError(string.Empty, $"Duplicate parameter with name \"{name}\".", Severity.Error, result[i].Location);
                }
            }

            return result;
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);

            // After a failure it skips to the next opening curly brace, consumes it and returns no
            // parameters. If no such brace comes before end of file or an error token, an empty
            // exception propagates.
            if (!FindToken(state, TokenType.LeftCurly))
                throw new ParsingFailedException();
            state.Next();

            return [];
        }
    }

    private static NamedParameter ParseFormalParameter(State state)
    {
        // Clock parameters are reported but kept.
        var member = ParseNamedMemberDeclaration(state, (type, loc) =>
        {
            if (ClockType.Instance.Equals(type))
                state.ReportError(string.Empty, """Process and function parameters cannot be of type "clock", "reward" or "var".""", Severity.Error, loc);
        });

        return new NamedParameter(member.Name, member.Type, member.Location);
    }

    /// <summary>
    /// A type keyword maps to its singleton type, and any other identifier becomes a datatype
    /// placeholder. The base token is consumed, and suffixes are then read by ParseTypeSuffix with
    /// a location that starts at the base token.
    /// </summary>
    private static ValueSymbolType ParseType(State state)
    {
        var loc = state.Current.Location;
        ValueSymbolType valSymtype;

        switch (state.Current.PelrifenType)
        {
            case PelrifenTokenType.Boolean:
                valSymtype = BooleanType.Instance;
                break;

            case PelrifenTokenType.Integer:
                valSymtype = IntegerType.Instance;
                break;

            case PelrifenTokenType.Real:
                valSymtype = RealType.Instance;
                break;

            case PelrifenTokenType.Clock:
                valSymtype = ClockType.Instance;
                break;

            case PelrifenTokenType.Continuous:
                valSymtype = ContinuousType.Instance;
                break;

            default:
                if (state.Current.Type is not TokenType.Identifier)
                    throw new ParsingFailedException("Invalid type.", loc);

                valSymtype = GetDummyDatatype(state, state.Current.Text, loc);
                break;
        }
        state.Next();

        return ParseTypeSuffix(state, valSymtype, loc);
    }

    // this is a separate method so that we can skip parsing the first type if it is an undefined datatype.
    private static ValueSymbolType ParseTypeSuffix(State state, ValueSymbolType type, ILocation loc)
    {
        while (true)
        {
            // A question mark already consumed as a receive marker by ParseIdentifierConstruct is
            // applied here as an option suffix. The flag is cleared so that it is applied only
            // once.
            if (state.JustAteQuestion)
            {
                type = new OptionType(type);
                state.JustAteQuestion = false;
                continue;
            }

            if (state.Current.Type is TokenType.LeftBrace)
            {
                loc = loc.Merge(state.Current.Location);
                // Bounds are accepted only directly on int or real, so "bool(0..1)" and
                // "int[](0..1)" both fail with "Invalid type".
                if (!IntegerType.Instance.Equals(type) && !RealType.Instance.Equals(type))
                    throw new ParsingFailedException("Invalid type", loc);

                state.Next();
                // Either bound may be left out. "int(..5)" has no lower bound, and "int(..)"
                // leaves the plain int unchanged. Bounds are parsed in constant mode.
                var min = state.Current.PelrifenType is PelrifenTokenType.DoubleDot ? null : ParseExpressionUsingConstants(state);
                EatToken(PelrifenTokenType.DoubleDot, state, ref loc);
                var max = state.Current.Type is TokenType.RightBrace ? null : ParseExpressionUsingConstants(state);
                EatToken(TokenType.RightBrace, state, ref loc);
                if (min is not null || max is not null)
                    type = new BoundedType(type, min, max, loc);
                continue;
            }

            if (state.Current.Type is TokenType.LeftBracket)
            {
                loc = loc.Merge(state.Current.Location);
                state.Next();
                // An array suffix has no size: the opening bracket must be followed at once by the
                // closing one.
                EatToken(TokenType.RightBracket, state, ref loc);
                type = new ArrayType(type, loc);
                continue;
            }

            // The question mark and the Option keyword are interchangeable. Repeating the suffix
            // nests option types.
            if (state.Current.Type is TokenType.Question || state.Current.PelrifenType is PelrifenTokenType.Option)
            {
                loc = loc.Merge(state.Current.Location);
                state.Next();
                type = new OptionType(type);
                continue;
            }

            break;
        }

        return type;
    }

    private static void ParsePropertyDeclaration(State state)
    {
        try
        {
            ILocation? loc = null;
            string? name = null;

            // if it's an identifier or string literal, it's a property with a name
            if (state.Current.Type is TokenType.Identifier or TokenType.StringValue)
            {
                loc = state.Current.Location;
                name = state.Current.Text;
                state.Next(isPropertyExpression: true);
                EatToken(PelrifenTokenType.Assignment, state, ref loc, isPropertyExpression: true);
            }

            // The body is parsed by the shared ExpressionParser with the same lexer and
            // placeholder table. A null result aborts with an empty message and leads to skipping
            // to the semicolon.
            var value = ExpressionParser<PelrifenToken>.ParseProperty(state.Lexer, state.SymbolTable, state.ReportError, false)
                        ?? throw new ParsingFailedException();
            // An unnamed property takes the location of its expression.
            loc ??= value.Location;
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);

            state.Process.AddProperty(name, value, loc, state.ReportError);
        }
        catch (ParsingFailedException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message))
                state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);
            TryErrorRecoveryForSingleLineDeclaration(state);
        }
    }

    /// <summary>
    /// Used where a body must be either a process call "P(...)" or a behaviour in curly braces.
    /// </summary>
    private static Construct ParseBracedBehaviour(State state)
    {
        if (state.Current.Type is TokenType.Identifier)
        {
            var name = state.Current.Text;
            var loc2 = state.Current.Location;
            state.Next();
            return ParseProcessCall(state, name, loc2);
        }
        else if (state.Current.Type is TokenType.LeftCurly)
        {
            state.Next();
            var result = ParseBehaviour(state);
            ILocation? loc = null;
            EatToken(TokenType.RightCurly, state, ref loc);
            return result;
        }
        else
            throw new ParsingFailedException("Expected \"{\" or process call.", state.Current.Location);
    }

    /// <summary>
    /// Sequential composition nests to the right: "a; b; c" becomes Sequence(a, Sequence(b, c)),
    /// spanning from a to c. A trailing semicolon before a closing curly brace or "::" is reported,
    /// and the behaviour before it is kept.
    /// </summary>
    private static Construct ParseBehaviour(State state, bool returnNullOnVariableDeclaration = false)
    {
        var result = ParseSingleBehaviour(state, returnNullOnVariableDeclaration);
        if (state.Current.PelrifenType is PelrifenTokenType.Semicolon)
        {
            state.Next();

            // A semicolon here must be followed by another behaviour. Stopping at these two tokens
            // leaves them for the enclosing block or alternative list.
            if (state.Current.Type is TokenType.RightCurly || state.Current.PelrifenType is PelrifenTokenType.DoubleColon)
            {
                state.ReportError(string.Empty, """Unexpected ";".""", Severity.Error, state.Current.Location);
            }
            else
            {
                var next = ParseBehaviour(state);
                result = new Sequence(result, next, result.Location.Merge(next.Location));
            }
        }

        return result;
    }

    private static Construct ParseSingleBehaviour(State state, bool returnNullOnVariableDeclaration = false)
    {
        // Each keyword is consumed before its helper is called, and the helper receives the
        // keyword's location as the start of the construct.
        var loc = state.Current.Location;
        switch (state.Current.PelrifenType)
        {
            case PelrifenTokenType.Abort:
                state.Next();
                return new ErrorProcess(loc);

            case PelrifenTokenType.Alt:
                state.Next();
                return ParseAlternative(state, loc);

            case PelrifenTokenType.Constrain:
            case PelrifenTokenType.Invariant:
                state.Next();
                return ParseConstraint(state, loc);

            case PelrifenTokenType.Delay:
                state.Next();
                return ParseDelay(state, loc);

            case PelrifenTokenType.Do:
                state.Next();
                return ParseLoop(state, loc);

            case PelrifenTokenType.Extend:
                state.Next();
                return ParseExtend(state, loc);

            case PelrifenTokenType.Hide:
                state.Next();
                return ParseHide(state, loc);

            case PelrifenTokenType.LeftAssignmentBrace:
                state.Next();
                return ParseLonelyAssignmentBlock(state, null, loc);

            case PelrifenTokenType.Palt:
                state.Next();
                // A Palt block without an action in front uses the silent action as its prefix.
                return ParseProbabilisticAlternative(state, new ActionCall(PelrifenEdgeLabel.Silent, SyncRole.Sync, loc), loc);

            case PelrifenTokenType.Par:
                state.Next();
                return ParseParallel(state, loc);

            case PelrifenTokenType.Rate:
                state.Next();
                return ParseRate(state, loc);

            case PelrifenTokenType.Relabel:
                state.Next();
                return ParseRelabel(state, loc);

            case PelrifenTokenType.Restrict:
                state.Next();
                return ParseRestrict(state, loc);

            case PelrifenTokenType.Stop:
                state.Next();
                return new StopProcess(loc);

            case PelrifenTokenType.Throw:
                state.Next();
                return ParseThrow(state, loc);

            case PelrifenTokenType.Try:
                state.Next();
                return ParseTryCatch(state, loc);

            case PelrifenTokenType.Urgent:
                state.Next();
                return ParseUrgent(state, loc);

            case PelrifenTokenType.When:
                state.Next();
                return ParseGuard(state, loc);

            case PelrifenTokenType.While:
                state.Next();
                return ParseWhile(state, loc);

            case PelrifenTokenType.With:
                state.Next();
                return ParseWith(state, loc);

            default:
                if (state.Current.Type is TokenType.If)
                {
                    state.Next();
                    return ParseIfElse(state, loc);
                }
                else if (state.Current.Type is TokenType.Identifier)
                {
                    string name = state.Current.Text;
                    state.Next();
                    // Only this path passes returnNullOnVariableDeclaration on. That is how
                    // ParseProcessBody learns that an identifier began a variable declaration.
                    return ParseIdentifierConstruct(state, name, loc, returnNullOnVariableDeclaration);
                }
                else if (state.Current.Type is TokenType.StringValue)
                {
                    string name = state.Current.Text;
                    state.Next();
                    // A string literal followed by a colon labels the next single behaviour, and
                    // the NamedBehaviour spans from the label to the end of that behaviour.
                    EatToken(TokenType.Colon, state, ref loc);
                    var inner = ParseSingleBehaviour(state);
                    if (inner is not null)
                        inner = new NamedBehaviour(name, inner, loc.Merge(inner.Location));
                    return inner!;
                }
                break;
        }

        // Any other token cannot start a behaviour.
        throw new ParsingFailedException(state.Current.Location);
    }

    private static Construct ParseIdentifierConstruct(State state, string name, ILocation loc, bool returnNullOnVariableDeclaration = false)
    {
        // An identifier directly followed by an opening parenthesis is a process call, so no
        // action placeholder is created for it.
        if (state.Current.Type is TokenType.LeftBrace)
            return ParseProcessCall(state, name, loc);

        var role = SyncRole.Sync;
        var label = GetDummyAction(state, name, loc);

        if (state.Current.Type is TokenType.Not or TokenType.Question)
        {
            // "!" marks sending and "?" marks receiving. The question mark is remembered in
            // JustAteQuestion in case the caller finds that this was a type name followed by an
            // option suffix.
            role = state.Current.Type is TokenType.Question ? SyncRole.Receive : SyncRole.Send;
            loc = loc.Merge(state.Current.Location);
            state.Next();
            if (role == SyncRole.Receive)
                state.JustAteQuestion = true;
            // Placeholder labels are always binary, so only the silent and break labels returned
            // by GetDummyAction reach this error.
            if (label.SyncMode != SyncMode.Binary)
                state.ReportError(string.Empty, "The silent and break actions cannot be sending or receiving.", Severity.Error, loc);
        }

        var actionPrefix = new ActionCall(label, role, loc);

        // An action followed by the Palt token becomes the prefix of a probabilistic choice, and
        // one followed by an assignment block becomes the prefix of a single weighted branch. The
        // question mark was a receive marker after all, so the flag is cleared.
        if (state.Current.PelrifenType == PelrifenTokenType.Palt)
        {
            state.Next();
            state.JustAteQuestion = false;
            return ParseProbabilisticAlternative(state, actionPrefix, loc);
        }
        else if (state.Current.PelrifenType == PelrifenTokenType.LeftAssignmentBrace)
        {
            state.Next();
            state.JustAteQuestion = false;
            return ParseLonelyAssignmentBlock(state, actionPrefix, loc);
        }
        else if (returnNullOnVariableDeclaration && (state.Current.Type is TokenType.LeftBracket or TokenType.Question
            || state.Current.PelrifenType is PelrifenTokenType.Option || state.Current.Type is TokenType.Identifier)) // this is not especially nice, but we know that we can only parse the next symbol as part of a variable declaration if one of these conditions hold and we had a failure in the previous semantic checks
        {
            // Only ParseProcessBody asks for this. It returns null only when the next token can
            // continue a type or begin a declarator name, and the caller then reparses the
            // consumed identifier as a datatype.
            return null!;
        }

        // For a plain action prefix the question mark was a receive marker, so the flag must not
        // leak into later type parsing.
        state.JustAteQuestion = false;

        return actionPrefix;
    }

    private static ProcessCall ParseProcessCall(State state, string name, ILocation loc)
    {
        // The call target is a process placeholder, and its arguments are a comma-separated list
        // of expressions that may be empty.
        var p = GetDummyProcess(state, name, loc);
        EatToken(TokenType.LeftBrace, state, ref loc);

        var args = ParseList(state, ParseExpression, TokenType.RightBrace);
        EatToken(TokenType.RightBrace, state, ref loc);

        return new ProcessCall(p, args, loc);
    }

    private static ProbabilisticAlternative ParseProbabilisticAlternative(State state, ActionCall actionPrefix, ILocation loc)
    {
        // The prefix is compared with the break action, which GetDummyAction returns for the name
        // "break".
        if (actionPrefix.Action == ActionSymbol.BreakAction)
            state.ReportError(string.Empty, "The action prefix of a probabilistic alternative cannot be \"break\".", Severity.Error, actionPrefix.Location);

        EatToken(TokenType.LeftCurly, state, ref loc);

        var alt = new List<WeightedAlternative>();
        WeightedAlternative? w;
        // Each weighted branch starts with a colon, and the loop ends at the first other token,
        // which must be the closing curly brace. A block with no branches is accepted here.
        while ((w = TryParseWeightedAlternative(state)) is not null)
            alt.Add(w);

        EatToken(TokenType.RightCurly, state, ref loc);
        return new ProbabilisticAlternative(actionPrefix, [.. alt], loc);
    }

    /// <summary>
    /// Reads ": weight : continuation". ": 2 : {= x = 1 =}; P" gives weight 2, assignment x = 1 and
    /// continuation P. ": 2 : {= x = 1 =}" ends in a TerminatedProcess. ": 2 : P" has no
    /// assignments.
    /// </summary>
    private static WeightedAlternative? TryParseWeightedAlternative(State state)
    {
        if (state.Current.Type is not TokenType.Colon)
            return null;

        var loc = state.Current.Location;
        state.Next();

        var weightExpression = ParseExpression(state);
        EatToken(TokenType.Colon, state, ref loc);
        Assignment[] assignments;
        Construct continuation;
        if (state.Current.PelrifenType is PelrifenTokenType.LeftAssignmentBrace)
        {
            state.Next();
            assignments = ParseList(state, ParseAssignment, PelrifenTokenType.RightAssignmentBrace);
            EatToken(PelrifenTokenType.RightAssignmentBrace, state, ref loc);
            if (state.Current.PelrifenType is PelrifenTokenType.Semicolon)
            {
                state.Next();
                // A semicolon after the assignment block must be followed by a behaviour.
                // Otherwise the error is reported and the branch just terminates.
                if (state.Current.Type is TokenType.RightCurly || state.Current.PelrifenType is PelrifenTokenType.DoubleColon)
                {
                    state.ReportError(string.Empty, "Unexpected \";\"", Severity.Error, state.Current.Location);
                    continuation = new TerminatedProcess(loc);
                }
                else
                {
                    continuation = ParseBehaviour(state);
                }
            }
            else
                continuation = new TerminatedProcess(loc);
        }
        else
        {
            assignments = [];
            // Without an assignment block the continuation is a full behaviour, which may include
            // a sequence.
            continuation = ParseBehaviour(state);
        }

        loc = loc.Merge(continuation.Location);
        return new WeightedAlternative(weightExpression, assignments, continuation, loc);
    }

    /// <summary>
    /// If-else becomes an Alternative of two guards, cond and its negation, and the else branch is
    /// required. "if (a) {P} else if (b) {Q} else {R}" becomes Alternative(Guard(a, P), Guard(!a,
    /// Alternative(Guard(b, Q), Guard(!b, R)))).
    /// </summary>
    private static Alternative ParseIfElse(State state, ILocation loc)
    {
        EatToken(TokenType.LeftBrace, state, ref loc);
        var cond = ParseExpression(state);
        EatToken(TokenType.RightBrace, state, ref loc);

        var left = ParseBracedBehaviour(state);
        EatToken(TokenType.Else, state, ref loc);

        Construct? right;
        if (state.Current.Type is TokenType.If)
        {
            state.Next();
            right = ParseIfElse(state, loc);
        }
        else
        {
            right = ParseBracedBehaviour(state);
        }

        loc = loc.Merge(right.Location);
        var result = new BooleanNot(cond, cond.Location);
        return new Alternative([new Guard(cond, left, cond.Location), new Guard(result, right, result.Location)], loc);
    }

    private static Guard ParseGuard(State state, ILocation loc)
    {
        // "when (c) P" is a plain guard. "when urgent (c) P" uses the same condition twice: as the
        // guard and as the urgency condition around P.
        if (state.Current.Type is TokenType.LeftBrace)
        {
            state.Next();

            var cond = ParseExpression(state);
            EatToken(TokenType.RightBrace, state, ref loc);
            var inner = ParseSingleBehaviour(state);
            loc = loc.Merge(inner.Location);
            return new Guard(cond, inner, loc);
        }
        else if (state.Current.PelrifenType is PelrifenTokenType.Urgent)
        {
            state.Next();
            EatToken(TokenType.LeftBrace, state, ref loc);
            var cond = ParseExpression(state);
            EatToken(TokenType.RightBrace, state, ref loc);

            var inner = ParseSingleBehaviour(state);
            loc = loc.Merge(inner.Location);
            return new Guard(cond, new Urgent(cond, inner, loc), loc);
        }
        else
        {
            throw new ParsingFailedException("Expected \"(\" or \"urgent\".", state.Current.Location);
        }
    }

    private static Urgent ParseUrgent(State state, ILocation loc)
    {
        Expression cond;
        // Without a parenthesised condition the urgency condition is the constant true, located at
        // the keyword.
        if (state.Current.Type is TokenType.LeftBrace)
        {
            state.Next();
            cond = ParseExpression(state);
            EatToken(TokenType.RightBrace, state, ref loc);
        }
        else
        {
            cond = new BooleanValue(true, loc);
        }

        var inner = ParseSingleBehaviour(state);
        loc = loc.Merge(inner.Location);
        return new Urgent(cond, inner, loc);
    }

    private static Construct ParseConstraint(State state, ILocation loc)
    {
        EatToken(TokenType.LeftBrace, state, ref loc);
        var cond = ParseExpression(state);
        EatToken(TokenType.RightBrace, state, ref loc);
        // A body in curly braces gives a StaticInvariant over a whole behaviour. Otherwise the
        // invariant wraps only the next single behaviour. Constrain and Invariant are parsed the
        // same way.
        if (state.Current.Type is TokenType.LeftCurly)
        {
            state.Next();
            var body = ParseBehaviour(state);
            EatToken(TokenType.RightCurly, state, ref loc);
            loc = loc.Merge(body.Location);
            return new StaticInvariant(cond, body, loc);
        }
        else
        {
            var inner = ParseSingleBehaviour(state);
            loc = loc.Merge(inner.Location);
            return new Invariant(cond, inner, loc);
        }
    }

    private static Construct ParseWith(State state, ILocation loc)
    {
        EatToken(TokenType.LeftBrace, state, ref loc);
        var cond = ParseExpression(state);
        EatToken(TokenType.RightBrace, state, ref loc);
        // The same split as in ParseConstraint: a body in curly braces gives StaticWith, and a
        // single behaviour gives With.
        if (state.Current.Type is TokenType.LeftCurly)
        {
            state.Next();
            var body = ParseBehaviour(state);
            EatToken(TokenType.RightCurly, state, ref loc);
            loc = loc.Merge(body.Location);
            return new StaticWith(cond, body, loc);
        }
        else
        {
            var inner = ParseSingleBehaviour(state);
            loc = loc.Merge(inner.Location);
            return new With(cond, inner, loc);
        }
    }

    private static Delay ParseDelay(State state, ILocation loc)
    {
        // startLoc keeps the keyword's location for the generated default condition and fresh
        // variables, while loc grows to cover the whole construct.
        var startLoc = loc;
        EatToken(TokenType.LeftBrace, state, ref loc);
        var delayExpr = ParseExpression(state);

        Expression cond;
        // "delay(d, c) P" sets the condition c; "delay(d) P" defaults it to true.
        if (state.Current.Type is TokenType.Comma)
        {
            state.Next();
            cond = ParseExpression(state);
        }
        else
        {
            cond = new BooleanValue(true, startLoc);
        }

        EatToken(TokenType.RightBrace, state, ref loc);
        var inner = ParseSingleBehaviour(state);
        loc = loc.Merge(inner.Location);
        // Each delay adds two new variables to the current process, a clock and a real, and the
        // Delay node refers to both of them.
        var clockVar = state.Process.AddFreshVariable(ClockType.Instance, isTransient: false, isObservable: false, initialValue: null, startLoc);
        var globClockVar = state.Process.AddFreshVariable(RealType.Instance, isTransient: false, isObservable: false, initialValue: null, startLoc);
        return new Delay(delayExpr, cond, inner, new VariableReference(clockVar, startLoc), new VariableReference(globClockVar, startLoc), loc);
    }

    private static Rate ParseRate(State state, ILocation loc)
    {
        EatToken(TokenType.LeftBrace, state, ref loc);
        var expr = ParseExpression(state);
        EatToken(TokenType.RightBrace, state, ref loc);
        var inner = ParseSingleBehaviour(state);
        loc = loc.Merge(inner.Location);
        return new Rate(expr, inner, loc);
    }

    private static Relabeling ParseHide(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        // Hidden action names become placeholders, and the result is a Relabeling built from this
        // single list.
        var names = ParseIdentifierList(state, TokenType.RightCurly).SelectArray(e => GetDummyAction(state, e.Item1, e.Item2));
        EatToken(TokenType.RightCurly, state, ref loc);
        var behaviour = ParseBracedBehaviour(state);
        loc = loc.Merge(behaviour.Location);
        return new Relabeling(names, behaviour, loc);
    }

    private static Extend ParseExtend(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        var names = ParseIdentifierList(state, TokenType.RightCurly).SelectArray(e => GetDummyAction(state, e.Item1, e.Item2));
        EatToken(TokenType.RightCurly, state, ref loc);
        var behaviour = ParseBracedBehaviour(state);
        loc = loc.Merge(behaviour.Location);
        return new Extend(names, behaviour, loc);
    }

    private static Relabeling ParseRelabel(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        // "relabel {a, b} by {c, d} P" pairs the two lists by position. Their lengths are not
        // compared here.
        var oldNames = ParseIdentifierList(state, TokenType.RightCurly).SelectArray(e => GetDummyAction(state, e.Item1, e.Item2));
        EatToken(TokenType.RightCurly, state, ref loc);
        EatToken(PelrifenTokenType.By, state, ref loc);
        EatToken(TokenType.LeftCurly, state, ref loc);
        var newNames = ParseIdentifierList(state, TokenType.RightCurly).SelectArray(e => GetDummyAction(state, e.Item1, e.Item2));
        EatToken(TokenType.RightCurly, state, ref loc);
        var behaviour = ParseBracedBehaviour(state);
        loc = loc.Merge(behaviour.Location);
        return new Relabeling(oldNames, newNames, behaviour, loc);
    }

    private static Restrict ParseRestrict(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        // Each entry may carry a "?" or "!" role, and "-" entries are rejected. The label-role
        // pairs are split into two arrays of equal length for Restrict.
        var actions = ParseActionList(state, TokenType.RightCurly, false).SelectArray(e => Pair.Create(GetDummyAction(state, e.Item1!, e.Item3)!, e.Item2));
        EatToken(TokenType.RightCurly, state, ref loc);
        var behaviour = ParseBracedBehaviour(state);
        loc = loc.Merge(behaviour.Location);
        return new Restrict(behaviour, actions.SelectArray(rac => rac.Item1), actions.SelectArray(rac => rac.Item2), loc);
    }

    private static Loop ParseLoop(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        // "do { :: P :: Q }" loops over several bodies, and "do { P }" loops over one.
        var bodies = state.Current.PelrifenType is PelrifenTokenType.DoubleColon ? ParseAlternatives(state) : [ParseBehaviour(state)];
        EatToken(TokenType.RightCurly, state, ref loc);
        if (bodies.Length == 0)
            throw new ParsingFailedException("\"do\" cannot be empty.", loc);

        return new Loop(bodies, loc);
    }

    private static Loop ParseWhile(State state, ILocation loc)
    {
        var startLoc = loc;
        EatToken(TokenType.LeftBrace, state, ref loc);
        var cond = ParseExpression(state);
        EatToken(TokenType.RightBrace, state, ref loc);
        var inner = ParseBracedBehaviour(state);
        loc = loc.Merge(inner.Location);
        // A while loop becomes a Loop with two guarded bodies. When cond holds, the body runs.
        // When it does not hold, the break action is taken urgently. The negated condition's
        // location extends back to the keyword.
        var notCond = new BooleanNot(cond, cond.Location.Merge(startLoc));
        return new Loop([
            new Guard(cond, inner, loc),
            new Guard(notCond, new Urgent(notCond, new ActionCall(ActionSymbol.BreakAction, SyncRole.Sync, startLoc), startLoc), startLoc)
            ], loc);
    }

    private static Alternative ParseAlternative(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        var alts = ParseAlternatives(state);
        EatToken(TokenType.RightCurly, state, ref loc);
        // alt needs at least two "::" branches, so "alt { :: P }" is rejected after its closing
        // curly brace has been consumed.
        if (alts.Length <= 1)
            throw new ParsingFailedException("\"alt\" needs at least two alternatives.", loc);

        return new Alternative(alts, loc);
    }

    private static Construct ParseParallel(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        // "par { :: P :: Q }" is plain parallel composition. Any other content is read as a sync
        // vector specification.
        if (state.Current.PelrifenType is PelrifenTokenType.DoubleColon)
        {
            var pars = ParseAlternatives(state);
            EatToken(TokenType.RightCurly, state, ref loc);
            if (pars.Length <= 1)
                throw new ParsingFailedException("\"par\" needs at least two parallel processes.", loc);

            // The branches are folded to the left: three branches P, Q, R give
            // Parallel(Parallel(P, Q), R).
            var result = pars[0];
            for (var i = 1; i < pars.Length; ++i)
                result = new Parallel(result, pars[i], result.Location.Merge(pars[i].Location));

            return result;
        }
        else
        {
            // The first brace pair lists the resulting labels with optional roles. The second
            // lists, for each process, its own label or "-" for every resulting label.
            var resultLabels = ParseActionList(state, TokenType.RightCurly, false)
                .SelectArray(e => Pair.Create(GetDummyAction(state, e.Item1!, e.Item3)!, e.Item2));
            EatToken(TokenType.RightCurly, state, ref loc);
            EatToken(TokenType.LeftCurly, state, ref loc);
            var syncs = ParseSyncVectorBehaviours(state)
                .SelectArray(e => Pair.Create(e.Item1.SelectArray(e2 => Pair.Create(e2.Item1 is null ? null : GetDummyAction(state, e2.Item1, e2.Item3), e2.Item2)), e.Item2));
            EatToken(TokenType.RightCurly, state, ref loc);

            // Each process must supply exactly one entry per resulting label, and no entry may be
            // the silent action. Entries given as "-" carry a null label and pass the second
            // check.
            if (syncs.Any(sb => sb.Item1.Length != resultLabels.Length))
                throw new ParsingFailedException("Invalid sync vector specification in \"par\".", loc);
            if (syncs.Any(sb => sb.Item1.Any(sve => sve.Item1 == PelrifenEdgeLabel.Silent)))
                throw new ParsingFailedException("Cannot synchronise on the silent action.", loc);

            // The table is transposed into one vector per resulting label. With result labels {a,
            // b} and processes ": x, - : P" and ": y, z : Q", vector a holds (x, y) and vector b
            // holds (null, z).
            var syncVectors = new PelrifenSyncVector[resultLabels.Length];
            for (var i = 0; i < resultLabels.Length; ++i)
            {
                syncVectors[i] = new PelrifenSyncVector(new PelrifenEdgeLabel[syncs.Length], new SyncRole[syncs.Length],
                    resultLabels[i].Item1, resultLabels[i].Item2, resultLabels[i].Item1.Location, null);
                for (var j = 0; j < syncs.Length; ++j)
                {
                    syncVectors[i].Labels[j] = syncs[j].Item1[i].Item1!;
                    syncVectors[i].Roles[j] = syncs[j].Item1[i].Item2;
                }
            }

            return new SyncVectorParallel(syncs.Select(sb => sb.Item2).ToArray(), syncVectors, loc);
        }
    }

    private static Construct[] ParseAlternatives(State state)
    {
        // Each "::" starts a new behaviour, and the loop stops at the first other token without
        // consuming it.
        var result = new List<Construct>();
        while (state.Current.PelrifenType is PelrifenTokenType.DoubleColon)
        {
            state.Next();
            result.Add(ParseBehaviour(state));
        }

        return result.ToArray();
    }

    private static Pair<Triple<string?, SyncRole, ILocation>[], Construct>[] ParseSyncVectorBehaviours(State state)
    {
        ILocation? loc = null;
        var pars = new List<Pair<Triple<string?, SyncRole, ILocation>[], Construct>>();
        Triple<string?, SyncRole, ILocation>[]? currentActions = null;
        while (true)
        {
            // ": a, -, b? : P" gives P together with its list of sync entries. A branch started
            // with "::" gets an empty list, so it passes the length check in ParseParallel only
            // when there are no resulting labels.
            if (state.Current.Type is TokenType.Colon)
            {
                state.Next();
                var actions = ParseActionList(state, TokenType.Colon, true);
                EatToken(TokenType.Colon, state, ref loc);

                var casesBehaviour = ParseBehaviour(state);
                pars.Add(Pair.Create(actions, casesBehaviour));
            }
            else if (state.Current.PelrifenType is PelrifenTokenType.DoubleColon)
            {
                state.Next();

                pars.Add(Pair.Create(currentActions ?? [], ParseBehaviour(state)));
            }
            else
                break;
        }

        return pars.ToArray();
    }

    private static Throw ParseThrow(State state, ILocation loc)
    {
        // Both "throw e" and "throw (e)" are accepted. The exception placeholder takes the name's
        // own location, while the Throw spans the whole statement.
        var hasParentheses = state.Current.Type is TokenType.LeftBrace;
        if (hasParentheses)
            state.Next();

        var name = state.Current.Text;
        var loc2 = state.Current.Location;
        EatToken(TokenType.Identifier, state, ref loc);

        if (hasParentheses)
            EatToken(TokenType.RightBrace, state, ref loc);

        return new Throw(GetDummyException(state, name, loc2), loc);
    }

    private static TryCatch ParseTryCatch(State state, ILocation loc)
    {
        EatToken(TokenType.LeftCurly, state, ref loc);
        var body = ParseBehaviour(state);
        EatToken(TokenType.RightCurly, state, ref loc);

        // Any number of catch clauses may follow the try block, including none. exceptions and
        // handlers stay parallel lists, one entry per clause.
        var exceptions = new List<ExceptionSymbol>();
        var handlers = new List<Construct>();
        while (state.Current.PelrifenType is PelrifenTokenType.Catch)
        {
            state.Next();
            var hasParentheses = state.Current.Type is TokenType.LeftBrace;
            if (hasParentheses)
                state.Next();

            var name = state.Current.Text;
            var loc2 = state.Current.Location;
            EatToken(TokenType.Identifier, state, ref loc);

            if (hasParentheses)
                EatToken(TokenType.RightBrace, state, ref loc);

            exceptions.Add(GetDummyException(state, name, loc2));

            EatToken(TokenType.LeftCurly, state, ref loc);
            handlers.Add(ParseBehaviour(state));
            EatToken(TokenType.RightCurly, state, ref loc);
        }

        return new TryCatch(body, [.. exceptions], [.. handlers], loc);
    }

    private static ProbabilisticAlternative ParseLonelyAssignmentBlock(State state, ActionCall? actionPrefix, ILocation loc)
    {
        // result keeps the block's starting location for the generated parts before loc is
        // extended to the closing brace.
        var result = loc;
        var assignments = ParseList(state, ParseAssignment, PelrifenTokenType.RightAssignmentBrace);
        EatToken(PelrifenTokenType.RightAssignmentBrace, state, ref loc);

        // A lone assignment block becomes a probabilistic choice with a single branch of weight 1
        // that performs the assignments and then terminates. Without an action in front the prefix
        // is the silent action.
        var alternative = new WeightedAlternative(new NumericValue(Rational.One, result), assignments,
            new TerminatedProcess(result), loc);

        return new ProbabilisticAlternative(actionPrefix ?? new ActionCall(PelrifenEdgeLabel.Silent, SyncRole.Sync, result),
            [alternative], loc);
    }

    private static Assignment ParseAssignment(State state)
    {
        ILocation? loc = null;

        // The optional "n:" prefix sets the assignment index, and without it the index is 0. A
        // minus sign sets the index to -2, and the number then adds one and multiplies. "-3:"
        // gives (-2 + 1) × 3 = -3, and "2:" gives (0 + 1) × 2 = 2.
        var index = 0;
        if (state.Current.Type is TokenType.Minus)
        {
            index = -2;
            loc = state.Current.Location;
            state.Next();
        }

        if (state.Current.Type is TokenType.NumericValue)
        {
            ++index;
            loc = loc is null ? state.Current.Location : loc.Merge(state.Current.Location);
            // The index must be an integer literal below 256 in magnitude. A minus sign with no
            // number after it is an error.
            if (state.Current.Denominator != 1)
                throw new ParsingFailedException("Expected integer number.", loc);
            if (state.Current.Numerator >= 256)
                throw new ParsingFailedException("Assignment index too high.", loc);
            if (state.Current.Numerator <= -256)
                throw new ParsingFailedException("Assignment index too low.", loc);
            index *= (int)state.Current.Numerator;
            state.Next();
            EatToken(TokenType.Colon, state, ref loc);
        }
        else if (index == -2)
        {
            throw new ParsingFailedException("Expected integer number.", loc);
        }

        // The target is parsed as a full expression and must come back as an LValue, for example a
        // variable reference.
        var assignmentLabelValue = ParseLValue(state);
        loc = loc is null ? assignmentLabelValue.Location : loc.Merge(assignmentLabelValue.Location);

        Func<LValue, Expression, ILocation, Assignment> f;
        switch (state.Current.PelrifenType)
        {
            case PelrifenTokenType.Increment:
                {
                    var oneLoc = state.Current.Location;
                    state.Next();

                    // "x++" and "x--" become x = x + 1 and x = x - 1. The literal 1 is located at
                    // the operator, and the index is kept.
                    return new Assignment(assignmentLabelValue,
                        new Addition(assignmentLabelValue, new NumericValue(Rational.One, oneLoc), loc!),
                        index, loc!);
                }

            case PelrifenTokenType.Decrement:
                {
                    var oneLoc = state.Current.Location;
                    state.Next();

                    return new Assignment(assignmentLabelValue,
                        new Subtraction(assignmentLabelValue, new NumericValue(Rational.One, oneLoc), loc!),
                        index, loc!);
                }

            case PelrifenTokenType.AssignPlus:
                state.Next();
                // Compound operators become a plain assignment of a binary expression: "x += e"
                // gives Assignment(x, x + e). The same LValue object is used as both target and
                // left operand.
                f = (left, right, l) => new Assignment(left, new Addition(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignMinus:
                state.Next();
                f = (left, right, l) => new Assignment(left, new Subtraction(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignMultiply:
                state.Next();
                f = (left, right, l) => new Assignment(left, new Multiplication(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignDivide:
                state.Next();
                f = (left, right, l) => new Assignment(left, new Division(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignModulo:
                state.Next();
                f = (left, right, l) => new Assignment(left, new Modulo(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignOr:
                state.Next();
                f = (left, right, l) => new Assignment(left, new BooleanOr(left, right, l), index, l);
                break;

            case PelrifenTokenType.AssignAnd:
                state.Next();
                f = (left, right, l) => new Assignment(left, new BooleanAnd(left, right, l), index, l);
                break;

            case PelrifenTokenType.Assignment:
                state.Next();
                f = (left, right, l) => new Assignment(left, right, index, l);
                break;

            default:
                throw new ParsingFailedException("Expected assignment operator (\"=\", \"+=\", \"-=\", \"*=\", \"/=\", \"%=\", \"++\" or \"--\").", state.Current.Location);
        }

        // The location spans from the index prefix, or the target, to the end of the right-hand
        // side.
        var rightValue = ParseExpression(state);
        loc = loc!.Merge(rightValue.Location);
        return f(assignmentLabelValue, rightValue, loc);
    }

    private static Tuple<string, ILocation>[] ParseIdentifierList(State state, PelrifenTokenType endToken)
    {
        // Each element must be an identifier. The finally block moves to the next token only after
        // the tuple has been built from the current one.
        return ParseList(state, s =>
        {
            if (s.Current.Type is not TokenType.Identifier)
                throw new ParsingFailedException("Expected identifier.", s.Current.Location);
            try
            {
                return Tuple.Create(s.Current.Text, s.Current.Location);
            }
            finally { s.Next(); }
        }, endToken);
    }

    private static Tuple<string, ILocation>[] ParseIdentifierList(State state, TokenType endToken)
    {
        return ParseList(state, s =>
        {
            if (s.Current.Type is not TokenType.Identifier)
                throw new ParsingFailedException("Expected identifier.", s.Current.Location);
            try
            {
                return Tuple.Create(s.Current.Text, s.Current.Location);
            }
            finally { s.Next(); }
        }, endToken);
    }

    private static Triple<string?, SyncRole, ILocation>[] ParseActionList(State state, TokenType endToken, bool allowNullEntries)
    {
        // An entry is an identifier, or "-" when allowNullEntries is set, optionally followed by
        // "?" for receive or "!" for send. "-" yields a null name, and roles default to Sync.
        return ParseList(state, s =>
        {
            if (s.Current.Type is not TokenType.Identifier)
            {
                if (!(allowNullEntries && (s.Current.Type is TokenType.Minus)))
                    throw new ParsingFailedException("Expected identifier" + (allowNullEntries ? "or \"-\"" : string.Empty) + ".", s.Current.Location);
            }
            var name = s.Current.Type is TokenType.Identifier ? s.Current.Text : null;
            var loc = s.Current.Location;
            s.Next();
            SyncRole role;
            switch (s.Current.Type)
            {
                case TokenType.Question:
                    role = SyncRole.Receive;
                    loc = loc.Merge(s.Current.Location);
                    s.Next();
                    break;

                case TokenType.Not:
                    role = SyncRole.Send;
                    loc = loc.Merge(s.Current.Location);
                    s.Next();
                    break;

                default:
                    role = SyncRole.Sync;
                    break;
            }
            return Triple.Create(name, role, loc);
        }, endToken);
    }

    private static LValue ParseLValue(State state)
    {
        var loc = state.Current.Location;
        return ParseExpression(state) as LValue ?? throw new ParsingFailedException("Invalid lvalue.", loc);
    }

    private static Expression ParseExpressionUsingConstants(State state)
    {
        // The previous flag is restored in finally, so nested calls and exceptions leave constant
        // mode as it was before.
        var old = state.NeedsConstantExpression;
        state.NeedsConstantExpression = true;
        try
        {
            return ParseExpression(state);
        }
        finally
        {
            state.NeedsConstantExpression = old;
        }
    }

    private static Expression ParseExpression(State state)
    {
        // Expressions are parsed by the shared ExpressionParser using the same lexer and the
        // placeholder table. A null result becomes an exception with an empty message.
        return ExpressionParser<PelrifenToken>.ParseExpression(state.Lexer, state.SymbolTable, state.ReportError, false) ?? throw new ParsingFailedException();
    }

    private static T[] ParseList<T>(State state, Func<State, T> parseElement, PelrifenTokenType endToken)
    {
        // A list that starts at its end token is empty, and that token is left for the caller to
        // consume.
        if (state.Current.PelrifenType == endToken)
            return [];
        return DoParseList(state, parseElement);
    }

    private static T[] ParseList<T>(State state, Func<State, T> parseElement, TokenType endToken)
    {
        if (state.Current.Type == endToken)
            return [];
        return DoParseList(state, parseElement);
    }

    // the actual list parser, which is called from the above methods.
    private static T[] DoParseList<T>(State state, Func<State, T> parseElement)
    {
        // Parses comma-separated elements. An element that fails is reported and left out, and
        // parsing skips to the next comma and goes on. When no comma follows, an empty exception
        // propagates, so "a, ?, b" keeps a and b.
        var result = new List<T>();
        while (true)
        {
            try
            {
                result.Add(parseElement(state));
            }
            catch (ParsingFailedException ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                    state.ReportError(string.Empty, ex.Message, Severity.Error, ex.Location ?? state.Current.Location);

                if (!FindToken(state, TokenType.Comma))
                    throw new ParsingFailedException();
            }

            if (state.Current.Type is not TokenType.Comma)
                break;
            state.Next();
        }
        return result.ToArray();
    }

    private static bool ExpectToken(PelrifenTokenType expectedType, State state, ref ILocation? loc)
    {
        // Only reports; the caller decides whether to throw. No message is added when the current
        // token is an error token.
        if (state.Current.PelrifenType != expectedType)
        {
            if (state.Current.Type is not TokenType.Error)
                state.ReportError(string.Empty, $"Expected \"{PelrifenToken.TypeToString(expectedType)}\".", Severity.Error, state.Current.Location);
            return false;
        }

        // On a match the expected token's location is merged into loc, so a sequence of EatToken
        // calls builds one span.
        loc = loc is null ? state.Current.Location : loc.Merge(state.Current.Location);

        return true;
    }

    private static void EatToken(PelrifenTokenType expectedType, State state, ref ILocation? loc, bool isPropertyExpression = false)
    {
        // Throws with an empty message because ExpectToken has already reported the mismatch. The
        // lexer mode for the next token follows isPropertyExpression.
        if (!ExpectToken(expectedType, state, ref loc))
            throw new ParsingFailedException();
        state.Next(isPropertyExpression);
    }

    private static bool ExpectToken(TokenType expectedType, State state, ref ILocation? loc)
    {
        if (state.Current.Type != expectedType)
        {
            if (state.Current.Type is not TokenType.Error)
                state.ReportError(string.Empty, $"Expected {Token.TypeToString(expectedType, quoteSymbols: true)}.", Severity.Error, state.Current.Location);
            return false;
        }

        loc = loc is null ? state.Current.Location : loc.Merge(state.Current.Location);

        return true;
    }

    private static void EatToken(TokenType expectedType, State state, ref ILocation? loc, bool isPropertyExpression = false)
    {
        if (!ExpectToken(expectedType, state, ref loc))
            throw new ParsingFailedException();
        state.Next(isPropertyExpression);
    }

    private static bool FindToken(State state, TokenType expectedType)
    {
        // Moves forward without consuming the wanted token, and stops and returns false at end of
        // file or an error token.
        while (state.Current.Type != expectedType)
        {
            if (state.Current.Type is TokenType.EOF or TokenType.Error)
                return false;
            state.Next();
        }

        return true;
    }

    private static bool FindToken(State state, PelrifenTokenType expectedType)
    {
        while (state.Current.PelrifenType != expectedType)
        {
            if (state.Current.Type is TokenType.EOF or TokenType.Error)
                return false;
            state.Next();
        }

        return true;
    }

    private static void SkipToken(State state, PelrifenTokenType skipType)
    {
        // Consumes the token only if it has the given type.
        if (state.Current.PelrifenType == skipType)
            state.Next();
    }

    /// <summary>
    /// The symbol table handed to ExpressionParser. Every lookup creates a new placeholder through
    /// the GetDummy helpers, so two uses of the same name yield two different objects.
    /// </summary>
    private sealed class DummySymbolTable : ISymbolTable
    {
        public State State = null!;

        public ValueSymbol LookupVariableOrConstant(string name, ILocation loc)
        {
            // Inside constant mode identifiers become constant placeholders, and elsewhere they
            // become variable placeholders.
            if (State.NeedsConstantExpression)
                return GetDummyConstant(State, name, loc);
            else
                return GetDummyVariable(State, name, loc);
        }

        public VariableSymbol LookupVariable(string name, ILocation loc)
        {
            return GetDummyVariable(State, name, loc);
        }

        #region ISymbolTable Members
        public FunctionSymbol LookupFunction(string name, ILocation loc)
        {
            return GetDummyFunction(State, name, loc);
        }

        public Datatype LookupDatatype(string name, ILocation loc)
        {
            return GetDummyDatatype(State, name, loc);
        }
        #endregion
    }

    /// <summary>
    /// Mutable parse state shared by all methods. Process and DerivativeAssignments switch when a
    /// nested process is entered, NeedsConstantExpression changes lookups, and JustAteQuestion
    /// passes a consumed question mark from behaviour parsing to type parsing.
    /// </summary>
    private sealed class State
    {
        public readonly PelrifenLexer Lexer;
        public readonly HashSet<object> DummySymbols = [];
        public readonly ComponentErrorHandler ReportError;
        public bool HasError;
        public ISymbolTable SymbolTable;
        public ProcessPrototype Process = null!;
        public List<Triple<VariableSymbol, Expression, ILocation>> DerivativeAssignments = [];
        public bool NeedsConstantExpression;
        public bool JustAteQuestion;
        public PelrifenToken Current => Lexer.Current;

        public State(PelrifenLexer lexer, ISymbolTable symtab, HashSet<object> dummySymbols, ComponentErrorHandler reportError)
        {
            ArgumentNullException.ThrowIfNull(lexer, nameof(lexer));
            ArgumentNullException.ThrowIfNull(symtab, nameof(symtab));
            ArgumentNullException.ThrowIfNull(dummySymbols, nameof(dummySymbols));
            ArgumentNullException.ThrowIfNull(reportError, nameof(reportError));

            Lexer = lexer;
            DummySymbols = dummySymbols;
            // Wraps the caller's handler so that any Error report also sets HasError. ParseModel
            // checks that flag before building the model.
            ReportError = (identifier, message, severity, location) =>
            {
                if (severity == Severity.Error)
                    HasError = true;
                reportError(identifier, message, severity, location);
            };
            SymbolTable = symtab;
        }

        /// <summary>
        /// The flag lets the lexer read the next token in property mode.
        /// </summary>
        public void Next(bool isPropertyExpression = false)
        {
            Lexer.Next(isPropertyExpression);
        }
    }

    /// <summary>
    /// Rewrites the constructed model through SymbolRelabeling, using a DummySymbolDictionary built
    /// from the placeholders collected during parsing.
    /// </summary>
    private sealed class DummySymbolInstantiator : ProcessSymbol.SymbolRelabeling, ProcessSymbol.ITransformer
    {
        private readonly DummySymbolDictionary dict;

        private DummySymbolInstantiator(DummySymbolDictionary dict)
            : base(dict, dict)
        {
            this.dict = dict;
        }

        public DummySymbolInstantiator(HashSet<object> dummySymbolsAndTypes)
            : this(new DummySymbolDictionary(dummySymbolsAndTypes))
        {
        }

        public Property FixProperty(Property property)
        {
            // A property whose expression already contains a filter is kept as it is. Otherwise it
            // is wrapped in a filter over the initial states: ForAll for boolean expressions, Max
            // for all others.
            if (property.Expression.Descendants.OfType<PropertyFilter>().Any())
                return property;
            var initState = new InitialStatePredicate(property.Location);
            if (BooleanType.Instance.IsAssignableFrom(property.Expression.Type))
                return new(property.Name, new PropertyFilter(FilterFunction.ForAll, property.Expression, initState, property.Location), property.Location);
            return new(property.Name, new PropertyFilter(FilterFunction.Max, property.Expression, initState, property.Location), property.Location);
        }

        public ProcessSymbol.ITransformer ForProcess(ProcessSymbol process)
        {
            // Each process and each user-defined function gets its own transformer, built over the
            // dictionary scoped to it.
            return new DummySymbolInstantiator(dict.ForProcess(process));
        }

        public ProcessSymbol.ITransformer ForFunction(UserDefinedFunctionSymbol function)
        {
            return new DummySymbolInstantiator(dict.ForFunction(function));
        }

        public void Add(Symbol oldSymbol, Symbol newSymbol)
        {
            // Both overloads record the replacement of a placeholder in the shared dictionary.
            dict.AddDummy(oldSymbol, newSymbol);
        }

        public void Add(Datatype oldDatatype, Datatype newDatatype)
        {
            dict.AddDummy(oldDatatype, newDatatype);
        }

        // Only the resolved action has its declared sync mode, so the call's role is checked here.
        protected internal override Construct Transform(ActionCall element)
        {
            var call = (ActionCall)base.Transform(element);
            call.CheckSyncRole(throwOnError: true);
            return call;
        }
    }
}

/*
 * Turns Pelrifen source text into a process symbol in two phases. While tokens are read, every
 * referenced name becomes a fresh placeholder symbol recorded in one shared set, with no scope
 * lookup. After the whole input is consumed, the root prototype is constructed and a relabeling
 * transformer swaps those placeholders for the declarations they name. One State object is
 * threaded through all the recursive-descent methods. It carries the lexer cursor, the prototype
 * currently being filled, pending derivative assignments and flags that steer how names met by the
 * external expression parser are resolved. Hard syntax errors unwind as ParsingFailedException to
 * ParseModel; softer ones are reported and only mark the state as failed, so parsing continues.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language
{
    /// <summary>
    /// A parser that can create processes from Pelrifen code.
    /// </summary>
    public static class PelrifenParser
    {
        /// <summary>
        /// Parses one process description in Pelrifen code.
        /// </summary>
        /// <param name="lexer">
        /// The Pelrifen lexer.
        /// </param>
        /// <param name="reportError">
        /// The error handler.
        /// </param>
        /// <returns>
        /// The process symbol or null if a parse error has occurred.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Any of the arguments is null.
        /// </exception>
        public static ProcessSymbol ParseModel(PelrifenLexer lexer, ComponentErrorHandler reportError)
        {
            // The table and the state refer to each other, so the table is created first and gets
            // its State on the following line. Every name lookup made by the expression parser
            // goes through this table into the placeholder factories below, so no lookup may
            // happen before that assignment.
            var symtab = new DummySymbolTable();
            // The set passed here is the one every GetDummy* call adds to. At the end it is handed
            // to DummySymbolInstantiator, which builds its replacement dictionary from exactly
            // these objects.
            var st = new State(lexer, symtab, new HashSet<object>(), reportError);
            symtab.State = st;
            // Primes the lexer so Current holds the first token; the document-part location used
            // as a fallback for errors is read from it.
            st.Next();
            var loc = new DocumentPartLocation(st.Current.Location.DocumentPart);
            // The whole file is the body of an implicit top-level prototype named Main with no
            // enclosing process. ParseProcessBody checks for that null parent to decide that end
            // of file, not a closing brace, ends this body.
            var rootProcess = new ProcessPrototype("Main", null, loc);
            st.Process = rootProcess;
            try
            {
                ParseProcessBody(st);
            }
            catch (ParsingFailedException ex)
            {
                // Only exceptions carrying a non-empty message are reported here. The
                // parameterless throws after a failed ExpectToken follow an error already reported
                // there.
                if (!String.IsNullOrEmpty(ex.Message))
                {
                    reportError(String.Empty, ex.Message, Severity.Error, ex.Location != null ? ex.Location : loc);
                }
                return null;
            }
            catch (ConsistencyException ex)
            {
                reportError(String.Empty, ex.Message, Severity.Error, ex.Location != null ? ex.Location : loc);
                return null;
            }
            // Errors reported through the state's wrapped handler without throwing, such as a bad
            // option or a reserved action name, let parsing continue so later errors are found
            // too. The HasError flag they set still stops the result from being built.
            if (st.HasError)
            {
                return null;
            }
            // Guards that the root body consumed the entire token stream before construction
            // starts.
            if (st.Current.Type != TokenType.EOF)
            {
                reportError(String.Empty, "Expected end of file.", Severity.Error, st.Current.Location);
                return null;
            }
            // Construct turns the prototype tree into a process symbol and does the semantic
            // checks the parse phase skipped. Null means it reported errors itself, so nothing
            // more is reported here.
            var result = rootProcess.Construct(null, reportError);
            if (result == null)
            {
                return null;
            }
            // Every placeholder created during parsing is replaced here by the declared symbol it
            // names, using the set collected in State. Built-in functions and the predefined
            // action labels were never added to that set, so they pass through unchanged.
            result = result.Transform(new DummySymbolInstantiator(st.DummySymbols), reportError);
            return result;
        }

        /// <summary>
        /// Each call creates a new object even for a name seen before, so two uses of x produce two
        /// distinct placeholders, each with its own location. The type is always real here whatever
        /// the later declaration says; the real type is known only after instantiation.
        /// </summary>
        private static VariableSymbol GetDummyVariable(State state, string name, ILocation loc)
        {
            var symbol = new VariableSymbol(name, RealType.Instance, false, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// Used instead of GetDummyVariable while NeedsConstantExpression is set, for example
        /// inside declaration initialisers and type bounds. The value is left null because the
        /// constant's definition is unknown at parse time.
        /// </summary>
        private static ConstantSymbol GetDummyConstant(State state, string name, ILocation loc)
        {
            var symbol = new ConstantSymbol(name, RealType.Instance, null, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// Built-in functions are searched by name first, then probability distributions by full or
        /// short name. A hit is returned as is and not added to the placeholder set, so the
        /// instantiator never remaps it. Only an unknown name gets a user-defined function
        /// placeholder.
        /// </summary>
        private static FunctionSymbol GetDummyFunction(State state, string name, ILocation loc)
        {
            var symbol = FunctionSymbol.BuiltInFunctions.FirstOrDefault(fs => fs.Name == name)
                ?? (FunctionSymbol) ProbabilityDistributionSymbol.BuiltInDistributions.FirstOrDefault(pd => pd.Name == name || pd.ShortName == name);
            if (symbol != null)
            {
                return symbol;
            }
            symbol = new UserDefinedFunctionSymbol(name, RealType.Instance, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// Called both for type names in declarations and for the fallback in ParseProcessBody
        /// where an identifier turns out to start a variable declaration of a user type.
        /// </summary>
        private static Datatype GetDummyDatatype(State state, string name, ILocation loc)
        {
            var symbol = new Datatype(name, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// tau, its Greek alias and break map to shared predefined labels instead of placeholders.
        /// Every other name gets a new label with binary sync mode. ParseIdentifierConstruct relies
        /// on that: a non-binary mode there can only come from a label returned by the early exits
        /// here.
        /// </summary>
        private static PelrifenEdgeLabel GetDummyAction(State state, string name, ILocation loc)
        {
            if (name == "tau" || name == "τ")
            {
                return PelrifenEdgeLabel.Silent;
            }
            if (name == "break")
            {
                return ActionSymbol.BreakAction;
            }
            var symbol = new PelrifenEdgeLabel(name, SyncMode.Binary, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// Used by both throw and catch clauses, so each occurrence of an exception name gets its
        /// own placeholder to be matched to the declaration later.
        /// </summary>
        private static ExceptionSymbol GetDummyException(State state, string name, ILocation loc)
        {
            var symbol = new ExceptionSymbol(name, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// A placeholder is made for every process call site; ParseProcessCall attaches the parsed
        /// arguments to it.
        /// </summary>
        private static ProcessSymbol GetDummyProcess(State state, string name, ILocation loc)
        {
            var symbol = new ProcessSymbol(name, loc);
            state.DummySymbols.Add(symbol);
            return symbol;
        }

        /// <summary>
        /// Names that ParseActionDeclaration refuses to declare: the break, error and silent action
        /// names plus the Greek alias of the silent action.
        /// </summary>
        private static readonly string[] PredefinedActions = { ActionSymbol.BreakAction.Name, ActionSymbol.ErrorAction.Name, PelrifenEdgeLabel.Silent.Name, "τ" };

        /// <summary>
        /// The single mutable object shared by every parse method during one ParseModel call. It
        /// holds the lexer position, the prototype being filled, pending derivative assignments and
        /// the two mode flags below.
        /// </summary>
        private class State
        {
            public readonly HashSet<object> DummySymbols = new HashSet<object>();
            public readonly PelrifenLexer Lexer;
            public readonly ComponentErrorHandler ReportError;
            public ISymbolTable SymbolTable;
            public bool HasError;
            public ProcessPrototype Process;
            /// <summary>
            /// Collects derivative assignments of the current process body. ParseProcessDeclaration
            /// saves and replaces this list around each nested body, and the end of a body hands
            /// the entries to the prototype and then sets the field to null.
            /// </summary>
            public List<Triple<VariableSymbol, Expression, ILocation>> DerivativeAssignments = new List<Triple<VariableSymbol, Expression, ILocation>>();

            /// <summary>
            /// NeedsConstantExpression makes DummySymbolTable hand out constant instead of variable
            /// placeholders. JustAteQuestion records that an identifier was just followed by '?',
            /// which ParseTypeSuffix turns into an option type if that identifier proves to be a
            /// type name.
            /// </summary>
            public bool NeedsConstantExpression, JustAteQuestion;

            public PelrifenToken Current
            {
                get { return Lexer.Current; }
            }

            /// <summary>
            /// All four arguments are required; the wrapped handler assigned below is what every
            /// parse method reports through.
            /// </summary>
            public State(PelrifenLexer lexer, ISymbolTable symtab, HashSet<object> dummySymbols, ComponentErrorHandler reportError)
            {
                if (lexer == null)
                {
                    throw new ArgumentNullException("lexer");
                }
                if (symtab == null)
                {
                    throw new ArgumentNullException("symtab");
                }
                if (dummySymbols == null)
                {
                    throw new ArgumentNullException("dummySymbols");
                }
                if (reportError == null)
                {
                    throw new ArgumentNullException("reportError");
                }
                this.Lexer = lexer;
                this.DummySymbols = dummySymbols;
                // Wraps the caller's handler so any Error-severity report also sets HasError,
                // which ParseModel checks after parsing. Warnings pass through without marking
                // failure.
                this.ReportError = (identifier, message, severity, location) =>
                {
                    if (severity == Severity.Error)
                    {
                        this.HasError = true;
                    }
                    reportError(identifier, message, severity, location);
                };
                this.SymbolTable = symtab;
            }

            /// <summary>
            /// The flag is passed to the lexer. Property declarations advance with true so their
            /// tokens are read in property-expression mode.
            /// </summary>
            public void Next(bool isPropertyExpression = false)
            {
                this.Lexer.Next(isPropertyExpression);
            }
        }

        #region Instantiation of dummy symbols

        /// <summary>
        /// Replaces the placeholders collected while parsing. The same dictionary serves as both
        /// mappings of the base relabeling, and a new instance with a scoped dictionary is created
        /// for each process and function. That way names inside a body are resolved against that
        /// body's declarations.
        /// </summary>
        private sealed class DummySymbolInstantiator : ProcessSymbol.SymbolRelabeling, ProcessSymbol.ITransformer
        {
            private readonly DummySymbolDictionary dict;

            /// <summary>
            /// The one dictionary is given to the base class for both of its mapping arguments and
            /// kept here so the scoped variants and the Add overloads can reach it.
            /// </summary>
            private DummySymbolInstantiator(DummySymbolDictionary dict)
                : base(dict, dict)
            {
                this.dict = dict;
            }

            public DummySymbolInstantiator(HashSet<object> dummySymbolsAndTypes) : this(new DummySymbolDictionary(dummySymbolsAndTypes)) { }

            /// <summary>
            /// A property that already contains a filter anywhere in its expression is returned
            /// unchanged. Otherwise it is wrapped in a filter evaluated from the initial states: a
            /// boolean expression such as x &gt; 3 gets AllPaths_Globally, and a numeric one such
            /// as x + 1 gets Minimum.
            /// </summary>
            public Property FixProperty(Property property)
            {
                if (property.Expression.Descendants.OfType<PropertyFilter>().Any())
                {
                    return property;
                }
                var init = new InitialStatePredicate(property.Location);
                if (BooleanType.Instance.IsAssignableFrom(property.Expression.Type))
                {
                    return new Property(property.Name, new PropertyFilter(FilterFunction.AllPaths_Globally, property.Expression, init, property.Location), property.Location);
                }
                return new Property(property.Name, new PropertyFilter(FilterFunction.Minimum, property.Expression, init, property.Location), property.Location);
            }

            /// <summary>
            /// Returns a transformer bound to a dictionary scoped to this process, so lookups
            /// inside it see the process's own declarations.
            /// </summary>
            public ProcessSymbol.ITransformer ForProcess(ProcessSymbol process)
            {
                return new DummySymbolInstantiator(this.dict.ForProcess(process));
            }

            public ProcessSymbol.ITransformer ForFunction(Expressions.UserDefinedFunctionSymbol function)
            {
                return new DummySymbolInstantiator(this.dict.ForFunction(function));
            }

            /// <summary>
            /// Both Add overloads record a placeholder-to-declaration pair in the dictionary; the
            /// datatype overload keeps datatype mappings on their own typed path.
            /// </summary>
            public void Add(Symbol oldSymbol, Symbol newSymbol)
            {
                this.dict.AddDummy(oldSymbol, newSymbol);
            }

            public void Add(Datatype oldDatatype, Datatype newDatatype)
            {
                this.dict.AddDummy(oldDatatype, newDatatype);
            }
        }

        /// <summary>
        /// The ISymbolTable given to the external expression parser. It never fails a lookup: every
        /// name becomes a fresh placeholder recorded in State, so undeclared names are only noticed
        /// during construction. Its State field must be set before the first lookup.
        /// </summary>
        private sealed class DummySymbolTable : ISymbolTable
        {
            public State State;

            public DummySymbolTable()
            {
            }

            /// <summary>
            /// While ParseExpressionUsingConstants is active a name becomes a constant placeholder,
            /// so an initialiser like n + 1 refers to a constant n; otherwise it becomes a variable
            /// placeholder.
            /// </summary>
            public ValueSymbol LookupVariableOrConstant(string name, ILocation loc)
            {
                return State.NeedsConstantExpression ? (ValueSymbol)GetDummyConstant(State, name, loc) : GetDummyVariable(State, name, loc);
            }

            public VariableSymbol LookupVariable(string name, ILocation loc)
            {
                return GetDummyVariable(State, name, loc);
            }

            public FunctionSymbol LookupFunction(string name, ILocation loc)
            {
                return GetDummyFunction(State, name, loc);
            }

            public Datatype LookupDatatype(string name, ILocation loc)
            {
                return GetDummyDatatype(State, name, loc);
            }
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Reads one declaration or behaviour per loop pass, dispatching on the first token, until
        /// the body's end token. Every branch except the default consumes its keyword before
        /// calling the specific parser. Anything not starting with a known declaration keyword is
        /// tried as a behaviour, with a fallback to a variable declaration of a user datatype.
        /// </summary>
        private static void ParseProcessBody(State state)
        {
            while (true)
            {
                ILocation loc = state.Current.Location;
                switch (state.Current.PelrifenType)
                {
                    case PelrifenTokenType.Option:
                        {
                            state.Next();
                            ParseOptionDeclaration(state);
                            break;
                        }

                    // A bare "action" declares impatient actions, exactly as "impatient action"
                    // does.
                    case PelrifenTokenType.Action:
                        {
                            state.Next();
                            ParseActionDeclaration(SyncMode.PelrifenImpatient, state);
                            break;
                        }

                    // The sync-mode keywords must be followed by "action"; otherwise EatToken
                    // reports the mismatch and throws.
                    case PelrifenTokenType.Patient:
                        {
                            state.Next();
                            EatToken(PelrifenTokenType.Action, state, ref loc);
                            ParseActionDeclaration(SyncMode.PelrifenPatient, state);
                            break;
                        }

                    case PelrifenTokenType.Impatient:
                        {
                            state.Next();
                            EatToken(PelrifenTokenType.Action, state, ref loc);
                            ParseActionDeclaration(SyncMode.PelrifenImpatient, state);
                            break;
                        }

                    case PelrifenTokenType.Binary:
                        {
                            state.Next();
                            EatToken(PelrifenTokenType.Action, state, ref loc);
                            ParseActionDeclaration(SyncMode.Binary, state);
                            break;
                        }

                    case PelrifenTokenType.Broadcast:
                        {
                            state.Next();
                            EatToken(PelrifenTokenType.Action, state, ref loc);
                            ParseActionDeclaration(SyncMode.Broadcast, state);
                            break;
                        }

                    case PelrifenTokenType.Exception:
                        {
                            state.Next();
                            ParseExceptionDeclaration(state);
                            break;
                        }

                    // After "const" the type is read first, so "const int n = 3;" passes int and
                    // the declarator list to ParseConstantDeclaration.
                    case PelrifenTokenType.Const:
                        {
                            state.Next();
                            ParseConstantDeclaration(ParseType(state), state);
                            break;
                        }

                    case PelrifenTokenType.Transient:
                        {
                            state.Next();
                            ParseVariableDeclaration(ParseType(state), true, state);
                            break;
                        }

                    // The type keyword is not consumed here because ParseType reads and consumes
                    // it itself.
                    case PelrifenTokenType.Boolean:
                    case PelrifenTokenType.Clock:
                    case PelrifenTokenType.Integer:
                    case PelrifenTokenType.Real:
                    case PelrifenTokenType.Continuous:
                        {
                            ParseVariableDeclaration(ParseType(state), false, state);
                            break;
                        }

                    case PelrifenTokenType.Struct:
                        {
                            state.Next();
                            ParseDatatypeDeclarations(state);
                            break;
                        }

                    case PelrifenTokenType.Function:
                        {
                            state.Next();
                            ParseFunctionDeclaration(state);
                            break;
                        }

                    // The keyword is left with Next(true) so the name or expression after
                    // "property" is tokenised in property-expression mode.
                    case PelrifenTokenType.Property:
                        {
                            state.Next(true);
                            ParsePropertyDeclaration(state);
                            break;
                        }

                    case PelrifenTokenType.Process:
                        {
                            state.Next();
                            ParseProcessDeclaration(state);
                            break;
                        }

                    // These keywords start behaviours, not declarations, so they share the default
                    // path with every other token.
                    case PelrifenTokenType.Alt:
                    case PelrifenTokenType.By:
                    case PelrifenTokenType.Catch:
                    case PelrifenTokenType.Constrain:
                    case PelrifenTokenType.Delay:
                    case PelrifenTokenType.Do:
                    case PelrifenTokenType.Extend:
                    case PelrifenTokenType.Hide:
                    case PelrifenTokenType.Invariant:
                    case PelrifenTokenType.Palt:
                    case PelrifenTokenType.Par:
                    case PelrifenTokenType.Rate:
                    case PelrifenTokenType.Relabel:
                    case PelrifenTokenType.Restrict:
                    case PelrifenTokenType.Stop:
                    case PelrifenTokenType.Throw:
                    default:
                        // An apostrophe starts a derivative assignment such as '(x) = 2 * y; which
                        // is collected now and attached when the body ends.
                        if (state.Current.Type == TokenType.Apostrophe)
                        {
                            state.Next();
                            ParseDerivativeAssignment(state);
                            break;
                        }
                        // && binds tighter than ||, so this reads as "root body at end of file, or
                        // nested body at a closing brace". The brace is not consumed here;
                        // ParseProcessDeclaration eats it after this method returns.
                        if (state.Process.EnclosingProcess == null && state.Current.Type == TokenType.EOF || state.Process.EnclosingProcess != null && state.Current.Type == TokenType.RightBrace)
                        {
                            // End
                            if (state.DerivativeAssignments.Count > 0)
                            {
                                // Derivative assignments may appear anywhere in the body but are
                                // attached only at its end, once the behaviour is known. They
                                // require a behaviour, and the error is placed at the first
                                // collected assignment.
                                if (state.Process.Behaviour == null)
                                {
                                    state.ReportError(String.Empty, "The behaviour for this process has not been defined.", Severity.Error, state.DerivativeAssignments[0].Item3);
                                }
                                else
                                {
                                    state.Process.AddDerivativeAssignments(state.DerivativeAssignments);
                                }
                                // The handled list is dropped. For a nested process,
                                // ParseProcessDeclaration then restores the parent's list in its
                                // finally block.
                                state.DerivativeAssignments = null;
                            }
                            return;
                        }
                        {
                            // Construct or datatype
                            string superName = state.Current.Text;
                            // The name text was saved before this call because ParseBehaviour
                            // consumes it. With the flag set, ParseBehaviour returns null when the
                            // identifier is followed by '[', '?', 'option' or another identifier.
                            // In that case the text is taken as a datatype and the rest as a
                            // variable declaration. Example: "Point? p;" eats "Point?" as a
                            // receive action and sets JustAteQuestion, sees identifier p and
                            // returns null. ParseTypeSuffix then wraps the Point placeholder in an
                            // option type.
                            var construct = ParseBehaviour(state, true);
                            if (construct == null)
                            {
                                Datatype superType = GetDummyDatatype(state, superName, loc);
                                ParseVariableDeclaration(ParseTypeSuffix(state, superType, loc), false, state);
                                break;
                            }
                            else if (state.Process.Behaviour != null)
                            {
                                state.ReportError(String.Empty, "The behaviour for this process has already been defined.", Severity.Error, construct.Location);
                            }
                            else
                            {
                                state.Process.Behaviour = construct;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Expects "option" already consumed and a string next. ExpectToken checks the token
        /// without consuming it, so its text can still be read for PelrifenOption.TryParse before
        /// it is skipped.
        /// </summary>
        private static void ParseOptionDeclaration(State state)
        {
            ILocation loc = null;
            ExpectToken(TokenType.String, state, ref loc);
            PelrifenOption opt;
            if (PelrifenOption.TryParse(state.Current.Text, out opt))
            {
                state.Process.AddOption(opt);
            }
            else
            {
                state.ReportError(String.Empty, "Invalid option declaration.", Severity.Error, state.Current.Location);
            }
            state.Next();
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// Declares each comma-separated name with the given sync mode in the current prototype. A
        /// reserved name is reported at the token after the list, not at the name itself, and is
        /// skipped while the other names are still declared.
        /// </summary>
        private static void ParseActionDeclaration(SyncMode syncMode, State state)
        {
            ILocation loc = null;
            var list = ParseIdentifierList(state, PelrifenTokenType.Semicolon);
            if (list.Length == 0)
            {
                state.ReportError(String.Empty, "Invalid action declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var item in list)
                {
                    if (PredefinedActions.Contains(item.Item1))
                    {
                        state.ReportError(String.Empty, "Cannot declare an action named \"" + item.Item1 + "\".", Severity.Error, state.Current.Location);
                    }
                    else
                    {
                        state.Process.AddAction(item.Item1, syncMode, item.Item2, state.ReportError);
                    }
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// Parsed like action declarations but with no reserved names; each name is added to the
        /// current prototype as an exception.
        /// </summary>
        private static void ParseExceptionDeclaration(State state)
        {
            ILocation loc = null;
            var list = ParseIdentifierList(state, PelrifenTokenType.Semicolon);
            if (list.Length == 0)
            {
                state.ReportError(String.Empty, "Invalid exception declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var item in list)
                {
                    state.Process.AddException(item.Item1, item.Item2, state.ReportError);
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// The checks run in order and only the first applicable one reports: empty list, constant
        /// inside a nested process, clock or continuous type, then composite type. Any of them
        /// means no constant of the statement is added. Multi-declarator errors span from the first
        /// to the last declarator's location. A declarator without "=" passes a null value.
        /// </summary>
        private static void ParseConstantDeclaration(ValueSymbolType type, State state)
        {
            ILocation loc = null;
            var list = ParseList(state, ParseDeclarationAssignment, PelrifenTokenType.Semicolon);
            if (list.Length == 0)
            {
                state.ReportError(String.Empty, "Invalid constant declaration (empty).", Severity.Error, state.Current.Location);
            }
            else if (state.Process.EnclosingProcess != null)
            {
                state.ReportError(String.Empty, "Local constant declarations are not allowed.", Severity.Error, list[0].Item3.Merge(list[list.Length - 1].Item3));
            }
            else if (ClockType.Instance.Equals(type) || ContinuousType.Instance.Equals(type))
            {
                state.ReportError(String.Empty, "Constants cannot be of type \"clock\", \"reward\" or \"var\".", Severity.Error, list[0].Item3.Merge(list[list.Length - 1].Item3));
            }
            else if (!(type is AtomicType))
            {
                state.ReportError(String.Empty, "Constants cannot be of composite type.", Severity.Error, list[0].Item3.Merge(list[list.Length - 1].Item3));
            }
            else
            {
                foreach (var item in list)
                {
                    // The initialiser was parsed in constant mode, but an expression can still
                    // fail IsConstant, for example through a function call placeholder. It is
                    // reported yet the constant is still added.
                    if (item.Item2 != null && !item.Item2.IsConstant)
                    {
                        state.ReportError(String.Empty, "Expected constant expression.", Severity.Error, item.Item2.Location);
                    }
                    state.Process.AddConstant(item.Item1, type, item.Item2, item.Item3, state.ReportError);
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// Each declarator becomes a variable of the same type in the current prototype.
        /// isTransient is true only when the statement began with "transient".
        /// </summary>
        private static void ParseVariableDeclaration(ValueSymbolType type, bool isTransient, State state)
        {
            ILocation loc = null;
            var list = ParseList(state, ParseDeclarationAssignment, PelrifenTokenType.Semicolon);
            if (list.Length == 0)
            {
                state.ReportError(String.Empty, "Invalid variable declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var item in list)
                {
                    state.Process.AddVariable(item.Item1, type, isTransient, item.Item2, item.Item3, state.ReportError);
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// Reads "name" or "name = expr". The location covers the name and the "=" but not the
        /// expression. The initialiser is always parsed in constant mode, for variables as well as
        /// constants.
        /// </summary>
        private static Tuple<string, Expression, ILocation> ParseDeclarationAssignment(State state)
        {
            ILocation loc = null;
            string name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            Expression assignment = null;
            if (state.Current.PelrifenType == PelrifenTokenType.Assignment)
            {
                loc = loc.Merge(state.Current.Location);
                state.Next();
                assignment = ParseExpressionUsingConstants(state);
            }
            return Tuple.Create(name, assignment, loc);
        }

        /// <summary>
        /// Called after the apostrophe is consumed and expects "(name) = expr;". nameLoc2 captures
        /// the location accumulated up to the name for the variable placeholder, while the stored
        /// entry uses the location extended through the semicolon. The right-hand side is parsed in
        /// normal, non-constant mode.
        /// </summary>
        private static void ParseDerivativeAssignment(State state)
        {
            ILocation loc = state.Current.Location;
            EatToken(TokenType.LeftParen, state, ref loc);
            string name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            var nameLoc2 = loc;
            EatToken(TokenType.RightParen, state, ref loc);
            EatToken(PelrifenTokenType.Assignment, state, ref loc);
            var expr = ParseExpression(state);
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
            state.DerivativeAssignments.Add(Triple.Create(GetDummyVariable(state, name, nameLoc2), expr, loc));
        }

        /// <summary>
        /// Handles "struct A = { int x }, B = { bool y };". Every datatype parsed, even one
        /// reported as memberless, is added to the current prototype.
        /// </summary>
        private static void ParseDatatypeDeclarations(State state)
        {
            ILocation loc = null;
            var list = ParseList(state, ParseDatatypeDeclaration, PelrifenTokenType.Semicolon);
            if (list.Length == 0)
            {
                state.ReportError(String.Empty, "Invalid datatype declaration (empty).", Severity.Error, state.Current.Location);
            }
            else
            {
                foreach (var item in list)
                {
                    state.Process.AddDatatype(item, state.ReportError);
                }
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
        }

        /// <summary>
        /// With zero members the error is reported and Members is left unset, but the datatype is
        /// still returned and the closing brace still consumed so parsing can go on.
        /// </summary>
        private static Datatype ParseDatatypeDeclaration(State state)
        {
            ILocation loc = null;
            string name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            Datatype result = new Datatype(name, loc);
            EatToken(PelrifenTokenType.Assignment, state, ref loc);
            EatToken(TokenType.LeftBrace, state, ref loc);
            NamedMember[] members = ParseList(state, ParseDatatypeMemberDeclaration, TokenType.RightBrace);
            if (members.Length == 0)
            {
                state.ReportError(String.Empty, "A datatype must have at least one member.", Severity.Error, state.Current.Location);
            }
            else
            {
                result.Members = members;
            }
            EatToken(TokenType.RightBrace, state, ref loc);
            return result;
        }

        /// <summary>
        /// Members are type-then-name pairs; only the clock type is rejected for them.
        /// </summary>
        private static NamedMember ParseDatatypeMemberDeclaration(State state)
        {
            return ParseNamedMemberDeclaration(state, (type, loc) =>
            {
                if (ClockType.Instance.Equals(type))
                {
                    state.ReportError(String.Empty, "Datatype members cannot be of type \"clock\", \"reward\" or \"var\".", Severity.Error, loc);
                }
            });
        }

        /// <summary>
        /// The type's start location is captured before ParseType consumes tokens so that a
        /// checkType error points at the type. The returned member's location covers only the name.
        /// </summary>
        private static NamedMember ParseNamedMemberDeclaration(State state, Action<ValueSymbolType, ILocation> checkType = null)
        {
            var typeLoc = state.Current.Location;
            var type = ParseType(state);
            if (checkType != null)
            {
                checkType(type, typeLoc);
            }
            string name = state.Current.Text;
            ILocation loc = null;
            EatToken(TokenType.Identifier, state, ref loc);
            return new NamedMember(name, type, loc);
        }

        /// <summary>
        /// Expects "function" consumed, then "type name(params) = expr;". The location handed to
        /// AddFunction is the one accumulated up to the name, before the parameter list.
        /// </summary>
        private static void ParseFunctionDeclaration(State state)
        {
            ILocation loc = null;
            var type = ParseType(state);
            if (ClockType.Instance.Equals(type))
            {
                state.ReportError(String.Empty, "A function's return type cannot be \"clock\", \"reward\" or \"var\".", Severity.Error, loc);
            }
            string name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            var prmsLoc = loc;
            var prms = ParseFormalParameterList(state);
            EatToken(PelrifenTokenType.Assignment, state, ref loc);
            var body = ParseExpression(state);
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
            state.Process.AddFunction(name, type, prms, body, prmsLoc, state.ReportError);
        }

        /// <summary>
        /// The child prototype is registered with its parent before its body is parsed. The body is
        /// then parsed with state.Process pointing at the child and with a fresh
        /// derivative-assignment list. Both are restored in the finally block even when the body
        /// throws. The closing brace is eaten here because ParseProcessBody returns on it without
        /// consuming it.
        /// </summary>
        private static void ParseProcessDeclaration(State state)
        {
            ILocation loc = null;
            string name = state.Current.Text;
            EatToken(TokenType.Identifier, state, ref loc);
            var prmsLoc = loc;
            var prms = ParseFormalParameterList(state);
            var BaseCase = new ProcessPrototype(name, state.Process, prmsLoc);
            BaseCase.SetParameters(prms);
            state.Process.AddChildProcess(BaseCase, state.ReportError);
            EatToken(TokenType.LeftBrace, state, ref loc);
            state.Process = BaseCase;
            var assignmentsBackup = state.DerivativeAssignments;
            state.DerivativeAssignments = new List<Triple<VariableSymbol, Expression, ILocation>>();
            try
            {
                ParseProcessBody(state);
            }
            finally
            {
                state.Process = state.Process.EnclosingProcess;
                state.DerivativeAssignments = assignmentsBackup;
            }
            EatToken(TokenType.RightBrace, state, ref loc);
        }

        /// <summary>
        /// Parameters are parenthesised and comma-separated, and an empty list is allowed. Each
        /// parameter is compared with all earlier ones, so (int a, real a) reports one duplicate at
        /// the second a. The parameters are still returned.
        /// </summary>
        private static NamedParameter[] ParseFormalParameterList(State state)
        {
            ILocation loc = null;
            EatToken(TokenType.LeftParen, state, ref loc);
            var parameters = ParseList(state, ParseFormalParameter, TokenType.RightParen);
            EatToken(TokenType.RightParen, state, ref loc);
            for (int i = 1; i < parameters.Length; i++)
            {
                string s = parameters[i].Name;
                for (int j = 0; j < i; j++)
                {
                    if (s == parameters[j].Name)
                    {
                        state.ReportError(String.Empty, "Duplicate parameter with name \"" + s + "\".", Severity.Error, parameters[i].Location);
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Parameters are parsed as named members, clock types are rejected, and the member is
        /// rewrapped as a parameter with the same name, type and location.
        /// </summary>
        private static NamedParameter ParseFormalParameter(State state)
        {
            var decl = ParseNamedMemberDeclaration(state, (type, loc) =>
            {
                if (ClockType.Instance.Equals(type))
                {
                    state.ReportError(String.Empty, "Process and function parameters cannot be of type \"clock\", \"reward\" or \"var\".", Severity.Error, loc);
                }
            });
            return new NamedParameter(decl.Name, decl.Type, decl.Location);
        }

        /// <summary>
        /// A type keyword maps to its singleton type and an identifier to a datatype placeholder;
        /// anything else throws. The base token is consumed before suffixes are read, so "int[]"
        /// reaches ParseTypeSuffix on the '['.
        /// </summary>
        private static ValueSymbolType ParseType(State state)
        {
            ILocation loc = state.Current.Location;
            ValueSymbolType result;
            switch (state.Current.PelrifenType)
            {
                case PelrifenTokenType.Boolean:
                    result = BooleanType.Instance;
                    break;
                case PelrifenTokenType.Integer:
                    result = IntegerType.Instance;
                    break;
                case PelrifenTokenType.Real:
                    result = RealType.Instance;
                    break;
                case PelrifenTokenType.Clock:
                    result = ClockType.Instance;
                    break;
                case PelrifenTokenType.Continuous:
                    result = ContinuousType.Instance;
                    break;
                default:
                    if (state.Current.Type != TokenType.Identifier)
                    {
                        throw new ParsingFailedException("Invalid type.", loc);
                    }
                    result = GetDummyDatatype(state, state.Current.Text, loc);
                    break;
            }
            state.Next();
            return ParseTypeSuffix(state, result, loc);
        }

        /// <summary>
        /// Applies suffixes left to right, each wrapping the type built so far: a pending '?' from
        /// JustAteQuestion, a range '(lo..hi)', '[]' for arrays, and '?' or "option" for option
        /// types. Example: int(0..5)[]? yields option of array of int bounded by 0 and 5.
        /// </summary>
        private static ValueSymbolType ParseTypeSuffix(State state, ValueSymbolType type, ILocation loc)
        {
            while (true)
            {
                if (state.JustAteQuestion)
                {
                    type = new OptionType(type);
                    state.JustAteQuestion = false;
                    continue;
                }
                if (state.Current.Type == TokenType.LeftParen)
                {
                    loc = loc.Merge(state.Current.Location);
                    // Only int and real may carry a range. Either bound may be omitted, as in
                    // int(..10) or real(0..), and bounds are parsed in constant mode. If both are
                    // omitted, as in int(..), the type stays unbounded.
                    if (!IntegerType.Instance.Equals(type) && !RealType.Instance.Equals(type))
                    {
                        throw new ParsingFailedException("Invalid type", loc);
                    }
                    state.Next();
                    var lower = (state.Current.PelrifenType == PelrifenTokenType.DoubleDot ? null : ParseExpressionUsingConstants(state));
                    EatToken(PelrifenTokenType.DoubleDot, state, ref loc);
                    var upper = (state.Current.Type == TokenType.RightParen ? null : ParseExpressionUsingConstants(state));
                    EatToken(TokenType.RightParen, state, ref loc);
                    if (lower == null && upper == null)
                    {
                        continue;
                    }
                    type = new BoundedType(type, lower, upper);
                    continue;
                }
                if (state.Current.Type == TokenType.LeftBracket)
                {
                    loc = loc.Merge(state.Current.Location);
                    state.Next();
                    EatToken(TokenType.RightBracket, state, ref loc);
                    type = new ArrayType(type, loc);
                    continue;
                }
                if (state.Current.Type == TokenType.QuestionMark || state.Current.PelrifenType == PelrifenTokenType.Option)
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

        /// <summary>
        /// Accepts "property name = expr;", "property "text" = expr;" or an unnamed "property
        /// expr;". The name path advances in property mode. Without a name the property takes the
        /// body's location and a null name.
        /// </summary>
        private static void ParsePropertyDeclaration(State state)
        {
            ILocation loc = null;
            string name = null;
            if (state.Current.Type == TokenType.Identifier || state.Current.Type == TokenType.String)
            {
                loc = state.Current.Location;
                name = state.Current.Text;
                state.Next(true);
                EatToken(PelrifenTokenType.Assignment, state, ref loc, true);
            }
            var body = ExpressionParser<PelrifenToken>.ParseProperty(state.Lexer, state.SymbolTable, state.ReportError);
            if (body == null)
            {
                throw new ParsingFailedException();
            }
            if (loc == null)
            {
                loc = body.Location;
            }
            EatToken(PelrifenTokenType.Semicolon, state, ref loc);
            state.Process.AddProperty(name, body, loc, state.ReportError);
        }

        /// <summary>
        /// Used where the grammar wants a single process call or a braced block, such as the
        /// branches of if and while or the body of hide. A bare identifier here is always a process
        /// call and must be followed by '('.
        /// </summary>
        private static Construct ParseBracedBehaviour(State state)
        {
            if (state.Current.Type == TokenType.Identifier)
            {
                string name = state.Current.Text;
                var loc = state.Current.Location;
                state.Next();
                return ParseProcessCall(state, name, loc);
            }
            if (state.Current.Type == TokenType.LeftBrace)
            {
                state.Next();
                var result = ParseBehaviour(state);
                ILocation loc = null;
                EatToken(TokenType.RightBrace, state, ref loc);
                return result;
            }
            throw new ParsingFailedException("Expected \"{\" or process call.", state.Current.Location);
        }

        /// <summary>
        /// Sequential composition with ';'. The recursive call consumes every later ';', so "a; b;
        /// c" becomes Sequence(a, Sequence(b, c)) and the loop body runs at most once. A ';'
        /// directly before '}' or '::' is rejected. Only the first element gets
        /// returnNullOnVariableDeclaration; if it returns null the next token is an identifier, so
        /// null comes back unchanged.
        /// </summary>
        private static Construct ParseBehaviour(State state, bool returnNullOnVariableDeclaration = false)
        {
            var result = ParseSingleBehaviour(state, returnNullOnVariableDeclaration);
            while (state.Current.PelrifenType == PelrifenTokenType.Semicolon)
            {
                state.Next();
                if (state.Current.Type == TokenType.RightBrace || state.Current.PelrifenType == PelrifenTokenType.DoubleColon)
                {
                    throw new ParsingFailedException("Unexpected \";\".", state.Current.Location);
                }
                var second = ParseBehaviour(state);
                result = new Sequence(result, second, result.Location.Merge(second.Location));
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the keyword that starts a behaviour, consumes it and passes its start
        /// location to the specific parser. palt and '{=' without a preceding action use the silent
        /// action as prefix. A token that starts no behaviour throws with a location but no
        /// message.
        /// </summary>
        private static Construct ParseSingleBehaviour(State state, bool returnNullOnVariableDeclaration = false)
        {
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
                    if (state.Current.Type == TokenType.If)
                    {
                        state.Next();
                        return ParseIfElse(state, loc);
                    }
                    if (state.Current.Type == TokenType.Identifier)
                    {
                        string name = state.Current.Text;
                        state.Next();
                        return ParseIdentifierConstruct(state, name, loc, returnNullOnVariableDeclaration);
                    }
                    throw new ParsingFailedException(state.Current.Location);
            }
        }

        /// <summary>
        /// An identifier followed by '(' is a process call. Otherwise it is an action, optionally
        /// marked '!' for send or '?' for receive, then optionally followed by palt or an
        /// assignment block. JustAteQuestion is set on '?' and cleared on every return except the
        /// null one, so ParseTypeSuffix sees it only when the identifier turned out to be a type
        /// name.
        /// </summary>
        private static Construct ParseIdentifierConstruct(State state, string name, ILocation loc, bool returnNullOnVariableDeclaration = false)
        {
            if (state.Current.Type == TokenType.LeftParen)
            {
                return ParseProcessCall(state, name, loc);
            }
            var role = SyncRole.Sync;
            var label = GetDummyAction(state, name, loc);
            if (state.Current.Type == TokenType.ExclamationMark || state.Current.Type == TokenType.QuestionMark)
            {
                role = (state.Current.Type == TokenType.QuestionMark ? SyncRole.Receive : SyncRole.Send);
                loc = loc.Merge(state.Current.Location);
                state.Next();
                if (role == SyncRole.Receive)
                {
                    state.JustAteQuestion = true;
                }
                // Every placeholder from GetDummyAction is binary, so this error can only fire for
                // the predefined labels that method returns for tau, τ and break.
                if (label.SyncMode != SyncMode.Binary)
                {
                    state.ReportError(String.Empty, "The silent and break actions cannot be sending or receiving.", Severity.Error, loc);
                }
            }
            var actionPrefix = new ActionCall(label, role, loc);
            if (state.Current.PelrifenType == PelrifenTokenType.Palt)
            {
                state.Next();
                state.JustAteQuestion = false;
                return ParseProbabilisticAlternative(state, actionPrefix, loc);
            }
            if (state.Current.PelrifenType == PelrifenTokenType.LeftAssignmentBrace)
            {
                state.Next();
                state.JustAteQuestion = false;
                return ParseLonelyAssignmentBlock(state, actionPrefix, loc);
            }
            if (returnNullOnVariableDeclaration)
            {
                if (state.Current.Type == TokenType.LeftBracket || state.Current.Type == TokenType.QuestionMark || state.Current.PelrifenType == PelrifenTokenType.Option || state.Current.Type == TokenType.Identifier)
                {
                    return null;
                }
            }
            state.JustAteQuestion = false;
            return actionPrefix;
        }

        /// <summary>
        /// Arguments are full expressions separated by commas, and an empty list is allowed. The
        /// location grows over both parentheses.
        /// </summary>
        private static Construct ParseProcessCall(State state, string name, ILocation loc)
        {
            var decl = GetDummyProcess(state, name, loc);
            EatToken(TokenType.LeftParen, state, ref loc);
            var args = ParseList(state, ParseExpression, TokenType.RightParen);
            EatToken(TokenType.RightParen, state, ref loc);
            return new ProcessCall(decl, args, loc);
        }

        /// <summary>
        /// Parses "prefix palt { :w1: B1 :w2: B2 }", collecting alternatives while each starts with
        /// ':'. An empty set of alternatives is accepted here.
        /// </summary>
        private static Construct ParseProbabilisticAlternative(State state, ActionCall actionPrefix, ILocation loc)
        {
            if (actionPrefix.Action == ActionSymbol.BreakAction)
            {
                state.ReportError(String.Empty, "The action prefix of a probabilistic alternative cannot be \"break\".", Severity.Error, actionPrefix.Location);
            }
            EatToken(TokenType.LeftBrace, state, ref loc);
            var alternatives = new List<WeightedAlternative>();
            WeightedAlternative alt;
            while ((alt = TryParseWeightedAlternative(state)) != null)
            {
                alternatives.Add(alt);
            }
            EatToken(TokenType.RightBrace, state, ref loc);
            return new ProbabilisticAlternative(actionPrefix, alternatives.ToArray(), loc);
        }

        /// <summary>
        /// Returns null without consuming anything when no ':' starts an alternative, which ends
        /// the loop in ParseProbabilisticAlternative. After ":weight:" comes either a behaviour, or
        /// "{= updates =}" optionally followed by "; behaviour". An update block alone continues
        /// with a terminated process.
        /// </summary>
        private static WeightedAlternative TryParseWeightedAlternative(State state)
        {
            if (state.Current.Type != TokenType.Colon)
            {
                return null;
            }
            ILocation loc = state.Current.Location;
            state.Next();
            var weight = ParseExpression(state);
            EatToken(TokenType.Colon, state, ref loc);
            Construct construct;
            Assignment[] updates;
            if (state.Current.PelrifenType == PelrifenTokenType.LeftAssignmentBrace)
            {
                state.Next();
                updates = ParseList(state, ParseAssignment, PelrifenTokenType.RightAssignmentBrace);
                EatToken(PelrifenTokenType.RightAssignmentBrace, state, ref loc);
                if (state.Current.PelrifenType == PelrifenTokenType.Semicolon)
                {
                    state.Next();
                    construct = ParseBehaviour(state);
                }
                else
                {
                    construct = new TerminatedProcess(loc);
                }
            }
            else
            {
                updates = Assignments.None;
                construct = ParseBehaviour(state);
            }
            loc = loc.Merge(construct.Location);
            return new WeightedAlternative(weight, updates, construct, loc);
        }

        /// <summary>
        /// Called after "if" and always requires an else. "else if" recurses, so chains nest. The
        /// result is an alternative of two guards, cond and not cond. Example: if (x &gt; 0) {A}
        /// else {B} becomes alt of when(x &gt; 0) A and when(!(x &gt; 0)) B.
        /// </summary>
        private static Construct ParseIfElse(State state, ILocation loc)
        {
            EatToken(TokenType.LeftParen, state, ref loc);
            var cond = ParseExpression(state);
            EatToken(TokenType.RightParen, state, ref loc);
            var ifConstruct = ParseBracedBehaviour(state);
            EatToken(TokenType.Else, state, ref loc);
            Construct elseConstruct;
            if (state.Current.Type == TokenType.If)
            {
                state.Next();
                elseConstruct = ParseIfElse(state, loc);
            }
            else
            {
                elseConstruct = ParseBracedBehaviour(state);
            }
            loc = loc.Merge(elseConstruct.Location);
            var notCond = new BooleanNot(cond, cond.Location);
            return new Alternative(new Construct[] { new Guard(cond, ifConstruct, cond.Location), new Guard(notCond, elseConstruct, notCond.Location) }, loc);
        }

        /// <summary>
        /// "when (g) S" yields a guard. "when urgent (g) S" yields a guard whose body is Urgent
        /// with the same expression object, so the urgency condition equals the guard. The guarded
        /// behaviour is a single behaviour, not a ';' sequence.
        /// </summary>
        private static Construct ParseGuard(State state, ILocation loc)
        {
            if (state.Current.Type == TokenType.LeftParen)
            {
                state.Next();
                var guard = ParseExpression(state);
                EatToken(TokenType.RightParen, state, ref loc);
                var result = ParseSingleBehaviour(state);
                loc = loc.Merge(result.Location);
                return new Guard(guard, result, loc);
            }
            else if (state.Current.PelrifenType == PelrifenTokenType.Urgent)
            {
                state.Next();
                EatToken(TokenType.LeftParen, state, ref loc);
                var guard = ParseExpression(state);
                EatToken(TokenType.RightParen, state, ref loc);
                var construct = ParseSingleBehaviour(state);
                loc = loc.Merge(construct.Location);
                return new Guard(guard, new Urgent(guard, construct, loc), loc);
            }
            else
            {
                throw new ParsingFailedException("Expected \"(\" or \"urgent\".", state.Current.Location);
            }
        }

        /// <summary>
        /// Without a parenthesised condition the urgency condition is the constant true located at
        /// the keyword.
        /// </summary>
        private static Construct ParseUrgent(State state, ILocation loc)
        {
            Expression guard;
            if (state.Current.Type == TokenType.LeftParen)
            {
                state.Next();
                guard = ParseExpression(state);
                EatToken(TokenType.RightParen, state, ref loc);
            }
            else
            {
                guard = new BooleanValue(true, loc);
            }
            var construct = ParseSingleBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Urgent(guard, construct, loc);
        }

        /// <summary>
        /// Serves both "constrain" and "invariant". A braced body produces a StaticInvariant over a
        /// full sequence; a single behaviour produces an Invariant.
        /// </summary>
        private static Construct ParseConstraint(State state, ILocation loc)
        {
            EatToken(TokenType.LeftParen, state, ref loc);
            var constraint = ParseExpression(state);
            EatToken(TokenType.RightParen, state, ref loc);
            if (state.Current.Type == TokenType.LeftBrace)
            {
                state.Next();
                var result = ParseBehaviour(state);
                EatToken(TokenType.RightBrace, state, ref loc);
                loc = loc.Merge(result.Location);
                return new StaticInvariant(constraint, result, loc);
            }
            else
            {
                var construct = ParseSingleBehaviour(state);
                loc = loc.Merge(construct.Location);
                return new Invariant(constraint, construct, loc);
            }
        }

        /// <summary>
        /// Mirrors ParseConstraint: a braced body gives StaticWith, a single behaviour gives With.
        /// </summary>
        private static Construct ParseWith(State state, ILocation loc)
        {
            EatToken(TokenType.LeftParen, state, ref loc);
            var constraint = ParseExpression(state);
            EatToken(TokenType.RightParen, state, ref loc);
            if (state.Current.Type == TokenType.LeftBrace)
            {
                state.Next();
                var result = ParseBehaviour(state);
                EatToken(TokenType.RightBrace, state, ref loc);
                loc = loc.Merge(result.Location);
                return new StaticWith(constraint, result, loc);
            }
            else
            {
                var construct = ParseSingleBehaviour(state);
                loc = loc.Merge(construct.Location);
                return new With(constraint, construct, loc);
            }
        }

        /// <summary>
        /// Parses "delay(d) S" or "delay(d, g) S", with guard true when omitted. Each delay adds a
        /// fresh clock and a fresh real variable to the current prototype and passes references to
        /// them into the Delay node.
        /// </summary>
        private static Construct ParseDelay(State state, ILocation loc)
        {
            var globalLocation = loc;
            EatToken(TokenType.LeftParen, state, ref loc);
            var delay = ParseExpression(state);
            Expression guard;
            if (state.Current.Type == TokenType.Comma)
            {
                state.Next();
                guard = ParseExpression(state);
            }
            else
            {
                guard = new BooleanValue(true, globalLocation);
            }
            EatToken(TokenType.RightParen, state, ref loc);
            var construct = ParseSingleBehaviour(state);
            loc = loc.Merge(construct.Location);
            var tempClock = state.Process.AddFreshVariable(ClockType.Instance, false, null, globalLocation);
            var tempReal = state.Process.AddFreshVariable(RealType.Instance, false, null, globalLocation);
            return new Delay(delay, guard, construct, new VariableReference(tempClock, globalLocation), new VariableReference(tempReal, globalLocation), loc);
        }

        /// <summary>
        /// Parses "rate(expr) S", where S is a single behaviour.
        /// </summary>
        private static Construct ParseRate(State state, ILocation loc)
        {
            EatToken(TokenType.LeftParen, state, ref loc);
            var constraint = ParseExpression(state);
            EatToken(TokenType.RightParen, state, ref loc);
            var construct = ParseSingleBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Rate(constraint, construct, loc);
        }

        /// <summary>
        /// "hide {a, b} P" becomes a relabeling given only the list of hidden actions; the body may
        /// be a process call or a braced block.
        /// </summary>
        private static Construct ParseHide(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var actions = ParseIdentifierList(state, TokenType.RightBrace).SelectArray(a => (PelrifenEdgeLabel)GetDummyAction(state, a.Item1, a.Item2));
            EatToken(TokenType.RightBrace, state, ref loc);
            var construct = ParseBracedBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Relabeling(actions, construct, loc);
        }

        /// <summary>
        /// "extend {a, b} P" has the same shape as hide but builds an Extend node.
        /// </summary>
        private static Construct ParseExtend(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var actions = ParseIdentifierList(state, TokenType.RightBrace).SelectArray(a => (PelrifenEdgeLabel)GetDummyAction(state, a.Item1, a.Item2));
            EatToken(TokenType.RightBrace, state, ref loc);
            var construct = ParseBracedBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Extend(actions, construct, loc);
        }

        /// <summary>
        /// Parses "relabel {a, b} by {c, d} P". The two lists are passed as parsed, position by
        /// position; their lengths are not compared here.
        /// </summary>
        private static Construct ParseRelabel(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var source = ParseIdentifierList(state, TokenType.RightBrace).SelectArray(a => (PelrifenEdgeLabel)GetDummyAction(state, a.Item1, a.Item2));
            EatToken(TokenType.RightBrace, state, ref loc);
            EatToken(PelrifenTokenType.By, state, ref loc);
            EatToken(TokenType.LeftBrace, state, ref loc);
            var target = ParseIdentifierList(state, TokenType.RightBrace).SelectArray(a => (PelrifenEdgeLabel)GetDummyAction(state, a.Item1, a.Item2));
            EatToken(TokenType.RightBrace, state, ref loc);
            var construct = ParseBracedBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Relabeling(source, target, construct, loc);
        }

        /// <summary>
        /// Parses "restrict {a!, b?, c} P", where each action carries its sync role; '-' entries
        /// are not allowed. The pairs are split into parallel arrays of labels and roles for the
        /// Restrict node.
        /// </summary>
        private static Construct ParseRestrict(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var source = ParseActionList(state, TokenType.RightBrace, false).SelectArray(e => Pair.Create((PelrifenEdgeLabel)GetDummyAction(state, e.Item1, e.Item3), e.Item2));
            EatToken(TokenType.RightBrace, state, ref loc);
            var construct = ParseBracedBehaviour(state);
            loc = loc.Merge(construct.Location);
            return new Restrict(construct, source.SelectArray(rac => rac.Item1), source.SelectArray(rac => rac.Item2), loc);
        }

        /// <summary>
        /// The body of "do { ... }" is either '::'-prefixed alternatives or one behaviour, which
        /// becomes a one-element array.
        /// </summary>
        private static Construct ParseLoop(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var cs = (state.Current.PelrifenType == PelrifenTokenType.DoubleColon ? ParseAlternatives(state) : new[] { ParseBehaviour(state) });
            EatToken(TokenType.RightBrace, state, ref loc);
            if (cs.Length == 0)
            {
                throw new ParsingFailedException("\"do\" cannot be empty.", loc);
            }
            return new Loop(cs, loc);
        }

        /// <summary>
        /// "while (c) B" is desugared into a loop with two branches. One is guarded by c and runs
        /// B. The other is guarded by not c and is an urgent break action under that same negated
        /// condition.
        /// </summary>
        private static Construct ParseWhile(State state, ILocation loc)
        {
            var globalLoc = loc;
            EatToken(TokenType.LeftParen, state, ref loc);
            var condition = ParseExpression(state);
            EatToken(TokenType.RightParen, state, ref loc);
            var construct = ParseBracedBehaviour(state);
            loc = loc.Merge(construct.Location);
            var notCondition = new BooleanNot(condition, condition.Location.Merge(globalLoc));
            return new Loop(new Construct[] { new Guard(condition, construct, loc), new Guard(notCondition, new Urgent(notCondition, new ActionCall(ActionSymbol.BreakAction, SyncRole.Sync, globalLoc), globalLoc), globalLoc) }, loc);
        }

        /// <summary>
        /// "alt { :: A :: B }" requires at least two '::' branches.
        /// </summary>
        private static Construct ParseAlternative(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var cs = ParseAlternatives(state);
            EatToken(TokenType.RightBrace, state, ref loc);
            if (cs.Length <= 1)
            {
                throw new ParsingFailedException("\"alt\" needs at least two alternatives.", loc);
            }
            return new Alternative(cs, loc);
        }

        /// <summary>
        /// Two forms exist. "par { :: A :: B :: C }" folds left into Parallel(Parallel(A, B), C).
        /// The sync-vector form is "par { r1, r2 } { :a1, b1: P :b2, -: Q }", which lists the
        /// result actions and then, per component, one action or '-' for each result.
        /// </summary>
        private static Construct ParseParallel(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            Construct result;
            if (state.Current.PelrifenType == PelrifenTokenType.DoubleColon)
            {
                var cs = ParseAlternatives(state);
                EatToken(TokenType.RightBrace, state, ref loc);
                if (cs.Length <= 1)
                {
                    throw new ParsingFailedException("\"par\" needs at least two parallel processes.", loc);
                }
                result = cs[0];
                for (int i = 1; i < cs.Length; i++)
                {
                    result = new Parallel(result, cs[i], result.Location.Merge(cs[i].Location));
                }
            }
            else
            {
                var resultLabels = ParseActionList(state, TokenType.RightBrace, false).SelectArray(e => Pair.Create((PelrifenEdgeLabel)GetDummyAction(state, e.Item1, e.Item3), e.Item2));
                EatToken(TokenType.RightBrace, state, ref loc);
                EatToken(TokenType.LeftBrace, state, ref loc);
                // Each component's action names become label placeholders, and '-' entries stay
                // null. A component introduced by '::' has an empty list, so it passes the length
                // check below only when the result list is empty.
                var syncVectorBehaviours = ParseSyncVectorBehaviours(state).SelectArray(e => Pair.Create(e.Item1.SelectArray(e2 => Pair.Create(e2.Item1 == null ? null : (PelrifenEdgeLabel)GetDummyAction(state, e2.Item1, e2.Item3), e2.Item2)), e.Item2));
                EatToken(TokenType.RightBrace, state, ref loc);
                if (syncVectorBehaviours.Any(sb => sb.Item1.Length != resultLabels.Length))
                {
                    throw new ParsingFailedException("Invalid sync vector specification in \"par\".", loc);
                }
                if (syncVectorBehaviours.Any(sb => sb.Item1.Any(sve => sve.Item1 == PelrifenEdgeLabel.Silent)))
                {
                    throw new ParsingFailedException("Cannot synchronise on the silent action.", loc);
                }
                // Vector j is the column j of the components' lists. Example: results {s} with
                // components ":a: P" and ":b?: Q" give one vector synchronising P's a and Q's b as
                // receive into s.
                var syncVectors = new Pelrifen.Language.PelrifenSyncVector[resultLabels.Length];
                for (int j = 0; j < resultLabels.Length; j++)
                {
                    syncVectors[j] = new PelrifenSyncVector(new PelrifenEdgeLabel[syncVectorBehaviours.Length], new SyncRole[syncVectorBehaviours.Length], resultLabels[j].Item1, resultLabels[j].Item2, resultLabels[j].Item1.Location, null);
                    for (int i = 0; i < syncVectorBehaviours.Length; i++)
                    {
                        syncVectors[j].Labels[i] = syncVectorBehaviours[i].Item1[j].Item1;
                        syncVectors[j].Roles[i] = syncVectorBehaviours[i].Item1[j].Item2;
                    }
                }
                result = new SyncVectorParallel(syncVectorBehaviours.SelectArray(sb => sb.Item2), syncVectors, loc);
            }
            return result;
        }

        private static Construct[] ParseAlternatives(State state)
        {
            List<Construct> result = new List<Construct>();
            while (state.Current.PelrifenType == PelrifenTokenType.DoubleColon)
            {
                state.Next();
                result.Add(ParseBehaviour(state));
            }
            return result.ToArray();
        }

        /// <summary>
        /// A component starts with ':' followed by its action list, '-' allowed, a closing ':' and
        /// its behaviour; or with '::' and a behaviour, sharing one empty action array. Collection
        /// stops at the first other token.
        /// </summary>
        private static Pair<Triple<string, SyncRole, ILocation>[], Construct>[] ParseSyncVectorBehaviours(State state)
        {
            ILocation loc = null;
            List<Pair<Triple<string, SyncRole, ILocation>[], Construct>> result = new List<Pair<Triple<string, SyncRole, ILocation>[], Construct>>();
            Triple<string, SyncRole, ILocation>[] last = null;
            while (true)
            {
                if (state.Current.Type == TokenType.Colon)
                {
                    state.Next();
                    var sva = ParseActionList(state, TokenType.Colon, true);
                    EatToken(TokenType.Colon, state, ref loc);
                    result.Add(Pair.Create(sva, ParseBehaviour(state)));
                    continue;
                }
                if (state.Current.PelrifenType == PelrifenTokenType.DoubleColon)
                {
                    state.Next();
                    result.Add(Pair.Create(last ?? (last = new Triple<string, SyncRole, ILocation>[0]), ParseBehaviour(state)));
                    continue;
                }
                break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Accepts both "throw e" and "throw(e)"; the exception placeholder gets the location of
        /// the name alone.
        /// </summary>
        private static Construct ParseThrow(State state, ILocation loc)
        {
            bool needsClosingParen = state.Current.Type == TokenType.LeftParen;
            if (needsClosingParen)
            {
                state.Next();
            }
            var name = state.Current.Text;
            var nameLoc = state.Current.Location;
            EatToken(TokenType.Identifier, state, ref loc);
            if (needsClosingParen)
            {
                EatToken(TokenType.RightParen, state, ref loc);
            }
            return new Throw(GetDummyException(state, name, nameLoc), loc);
        }

        /// <summary>
        /// Parses "try { B } catch e { H } catch(f) { K }". Zero catch clauses are accepted.
        /// Exceptions and handlers are kept in two lists in matching order.
        /// </summary>
        private static Construct ParseTryCatch(State state, ILocation loc)
        {
            EatToken(TokenType.LeftBrace, state, ref loc);
            var construct = ParseBehaviour(state);
            EatToken(TokenType.RightBrace, state, ref loc);
            var exceptions = new List<ExceptionSymbol>();
            var constructs = new List<Construct>();
            while (state.Current.PelrifenType == PelrifenTokenType.Catch)
            {
                state.Next();
                var needsClosingParen = state.Current.Type == TokenType.LeftParen;
                if (needsClosingParen)
                {
                    state.Next();
                }
                var name = state.Current.Text;
                var nameLoc = state.Current.Location;
                EatToken(TokenType.Identifier, state, ref loc);
                if (needsClosingParen)
                {
                    EatToken(TokenType.RightParen, state, ref loc);
                }
                exceptions.Add(GetDummyException(state, name, nameLoc));
                EatToken(TokenType.LeftBrace, state, ref loc);
                constructs.Add(ParseBehaviour(state));
                EatToken(TokenType.RightBrace, state, ref loc);
            }
            return new TryCatch(construct, exceptions.ToArray(), constructs.ToArray(), loc);
        }

        /// <summary>
        /// A bare "{= ... =}" block, optionally after an action, becomes a probabilistic
        /// alternative with one weight-1 branch that applies the updates and terminates. Without an
        /// action the prefix is the silent action.
        /// </summary>
        private static Construct ParseLonelyAssignmentBlock(State state, ActionCall actionPrefix, ILocation loc)
        {
            var globalLoc = loc;
            var updates = ParseList(state, ParseAssignment, PelrifenTokenType.RightAssignmentBrace);
            EatToken(PelrifenTokenType.RightAssignmentBrace, state, ref loc);
            var alt = new WeightedAlternative(new NumericValue(1, globalLoc), updates, new TerminatedProcess(globalLoc), loc);
            return new ProbabilisticAlternative(actionPrefix ?? new ActionCall(PelrifenEdgeLabel.Silent, SyncRole.Sync, globalLoc), new[] { alt }, loc);
        }

        /// <summary>
        /// An optional index prefix "n:" or "-n:" is read first. index starts at 0, becomes -2 on a
        /// dash, then 1 is added and the result is multiplied by n. So "3: x = 1" gives 3 and "-3:
        /// x = 1" gives (-2 + 1) * 3 = -3. Without a prefix it stays 0. A dash without a number is
        /// rejected.
        /// </summary>
        private static Assignment ParseAssignment(State state)
        {
            ILocation loc = null;
            int index = 0;
            if (state.Current.Type == TokenType.Dash)
            {
                index = -2;
                loc = state.Current.Location;
                state.Next();
            }
            if (state.Current.Type == TokenType.Number)
            {
                index += 1;
                loc = loc == null ? state.Current.Location : loc.Merge(state.Current.Location);
                if (state.Current.Denominator != 1)
                {
                    throw new ParsingFailedException("Expected integer number.", loc);
                }
                // The number must be an integer whose numerator lies strictly between -256 and
                // 256.
                if (state.Current.Numerator >= 256)
                {
                    throw new ParsingFailedException("Assignment index too high.", loc);
                }
                if (state.Current.Numerator <= -256)
                {
                    throw new ParsingFailedException("Assignment index too low.", loc);
                }
                index *= (int)state.Current.Numerator;
                state.Next();
                EatToken(TokenType.Colon, state, ref loc);
            }
            else if (index == -2)
            {
                throw new ParsingFailedException("Expected integer number.", loc);
            }
            var name = ParseLValue(state);
            loc = loc == null ? name.Location : loc.Merge(name.Location);
            switch (state.Current.PelrifenType)
            {
                // "x++" and "x--" become plain assignments of x + 1 and x - 1, where the literal 1
                // carries the operator's location.
                case PelrifenTokenType.Increment:
                    var incLoc = state.Current.Location;
                    state.Next();
                    return new Assignment(name, new Addition(name, new NumericValue(1, incLoc), loc), index, loc);
                case PelrifenTokenType.Decrement:
                    var decLoc = state.Current.Location;
                    state.Next();
                    return new Assignment(name, new Subtraction(name, new NumericValue(1, decLoc), loc), index, loc);
                default:
                    {
                        // Compound operators are desugared into a plain assignment of a binary
                        // expression, so "x *= 2" becomes x = x * 2. The chosen constructor is
                        // applied once the right-hand side is parsed, and every form carries the
                        // index read above.
                        Func<LValue, Expression, ILocation, Assignment> createResult;
                        switch (state.Current.PelrifenType)
                        {
                            case PelrifenTokenType.AssignPlus:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new Addition(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignMinus:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new Subtraction(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignMultiply:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new Multiplication(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignDivide:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new Division(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignModulo:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new Modulo(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignOr:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new BooleanOr(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.AssignAnd:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, new BooleanAnd(left, right, l), index, l);
                                break;
                            case PelrifenTokenType.Assignment:
                                state.Next();
                                createResult = (left, right, l) => new Assignment(left, right, index, l);
                                break;
                            default:
                                throw new ParsingFailedException("Expected assignment operator (\"=\", \"+=\", \"-=\", \"*=\", \"/=\", \"%=\", \"++\" or \"--\").", state.Current.Location);
                        }
                        var value = ParseExpression(state);
                        loc = loc.Merge(value.Location);
                        return createResult(name, value, loc);
                    }
            }
        }

        /// <summary>
        /// Comma-separated identifiers up to a Pelrifen end token, which is not consumed. The
        /// finally block advances past each identifier only after its text and location are
        /// captured.
        /// </summary>
        private static Tuple<string, ILocation>[] ParseIdentifierList(State state, PelrifenTokenType endToken)
        {
            return ParseList(state, s =>
            {
                if (s.Current.Type != TokenType.Identifier)
                {
                    throw new ParsingFailedException("Expected identifier.", s.Current.Location);
                }
                try
                {
                    return Tuple.Create(s.Current.Text, s.Current.Location);
                }
                finally
                {
                    s.Next();
                }
            }, endToken);
        }

        /// <summary>
        /// Identical to the overload above except that the end token is a general token type such
        /// as '}'.
        /// </summary>
        private static Tuple<string, ILocation>[] ParseIdentifierList(State state, TokenType endToken)
        {
            return ParseList(state, s =>
            {
                if (s.Current.Type != TokenType.Identifier)
                {
                    throw new ParsingFailedException("Expected identifier.", s.Current.Location);
                }
                try
                {
                    return Tuple.Create(s.Current.Text, s.Current.Location);
                }
                finally
                {
                    s.Next();
                }
            }, endToken);
        }

        /// <summary>
        /// Each entry is an identifier, or '-' when allowNullEntries is set, which yields a null
        /// name. It may be followed by '?' for receive or '!' for send, and otherwise the role is
        /// sync. The location grows to cover the role mark.
        /// </summary>
        private static Triple<string, SyncRole, ILocation>[] ParseActionList(State state, TokenType endToken, bool allowNullEntries)
        {
            return ParseList(state, s =>
            {
                if ((s.Current.Type != TokenType.Identifier) && (!allowNullEntries || s.Current.Type != TokenType.Dash))
                {
                    throw new ParsingFailedException("Expected identifier" + (allowNullEntries ? "or \"-\"" : String.Empty) + ".", s.Current.Location);
                }
                var name = s.Current.Type == TokenType.Identifier ? s.Current.Text : null;
                ILocation loc = s.Current.Location;
                s.Next();
                SyncRole role;
                switch (s.Current.Type)
                {
                    case TokenType.QuestionMark:
                        role = SyncRole.Receive;
                        loc = loc.Merge(s.Current.Location);
                        s.Next();
                        break;
                    case TokenType.ExclamationMark:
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

        /// <summary>
        /// The target is parsed as a full expression by the expression parser and must come back as
        /// an LValue. An "Invalid lvalue" error is placed at where the expression started.
        /// </summary>
        private static LValue ParseLValue(State state)
        {
            var loc = state.Current.Location;
            var name = ExpressionParser<PelrifenToken>.ParseExpression(state.Lexer, state.SymbolTable, state.ReportError);
            if (name == null)
            {
                throw new ParsingFailedException();
            }
            var lValue = name as LValue;
            if (lValue == null)
            {
                throw new ParsingFailedException("Invalid lvalue.", loc);
            }
            return lValue;
        }

        /// <summary>
        /// Saving and restoring the flag in finally keeps nested calls correct: an inner
        /// constant-mode parse leaves the flag as the outer context had it, even when parsing
        /// throws.
        /// </summary>
        private static Expression ParseExpressionUsingConstants(State state)
        {
            bool backup = state.NeedsConstantExpression;
            state.NeedsConstantExpression = true;
            try
            {
                return ParseExpression(state);
            }
            finally
            {
                state.NeedsConstantExpression = backup;
            }
        }

        /// <summary>
        /// A null result from the expression parser becomes a ParsingFailedException without a
        /// message, so ParseModel adds no second report for it.
        /// </summary>
        private static Expression ParseExpression(State state)
        {
            var expression = ExpressionParser<PelrifenToken>.ParseExpression(state.Lexer, state.SymbolTable, state.ReportError);
            if (expression == null)
            {
                throw new ParsingFailedException();
            }
            return expression;
        }

        /// <summary>
        /// Returns an empty array when the first token is already the end token; the end token is
        /// never consumed.
        /// </summary>
        private static T[] ParseList<T>(State state, Func<State, T> parseElement, PelrifenTokenType endToken)
        {
            if (state.Current.PelrifenType == endToken)
            {
                return new T[0];
            }
            return DoParseList(state, parseElement);
        }

        private static T[] ParseList<T>(State state, Func<State, T> parseElement, TokenType endToken)
        {
            if (state.Current.Type == endToken)
            {
                return new T[0];
            }
            return DoParseList(state, parseElement);
        }

        /// <summary>
        /// Elements are separated by commas with no trailing comma allowed. After "a, b," the
        /// element parser is called on whatever token follows and fails there.
        /// </summary>
        private static T[] DoParseList<T>(State state, Func<State, T> parseElement)
        {
            List<T> result = new List<T>();
            while (true)
            {
                result.Add(parseElement(state));
                if (state.Current.Type != TokenType.Comma)
                {
                    break;
                }
                state.Next();
            }
            return result.ToArray();
        }

        /// <summary>
        /// Checks the current token without consuming it. On success the token's location is merged
        /// into loc, or starts it when loc is null. On mismatch an error is reported, except for an
        /// Undefined token, and false is returned.
        /// </summary>
        private static bool ExpectToken(PelrifenTokenType expectedType, State state, ref ILocation loc)
        {
            if (state.Current.PelrifenType != expectedType)
            {
                if (state.Current.Type != TokenType.Undefined)
                {
                    state.ReportError(String.Empty, "Expected \"" + PelrifenToken.TypeToString(expectedType) + "\".", Severity.Error, state.Current.Location);
                }
                return false;
            }
            loc = (loc == null ? state.Current.Location : loc.Merge(state.Current.Location));
            return true;
        }

        /// <summary>
        /// Like ExpectToken but throws a ParsingFailedException without a message on mismatch, then
        /// advances, optionally in property-expression mode.
        /// </summary>
        private static void EatToken(PelrifenTokenType expectedType, State state, ref ILocation loc, bool isPropertyExpression = false)
        {
            if (!ExpectToken(expectedType, state, ref loc))
            {
                throw new ParsingFailedException();
            }
            state.Next(isPropertyExpression);
        }

        /// <summary>
        /// Same as the Pelrifen overload but compares general token types and names the expected
        /// type in the message through Token.TypeToString.
        /// </summary>
        private static bool ExpectToken(TokenType expectedType, State state, ref ILocation loc)
        {
            if (state.Current.Type != expectedType)
            {
                if (state.Current.Type != TokenType.Undefined)
                {
                    state.ReportError(String.Empty, "Expected " + Token.TypeToString(expectedType, true) + ".", Severity.Error, state.Current.Location);
                }
                return false;
            }
            loc = (loc == null ? state.Current.Location : loc.Merge(state.Current.Location));
            return true;
        }

        private static void EatToken(TokenType expectedType, State state, ref ILocation loc, bool isPropertyExpression = false)
        {
            if (!ExpectToken(expectedType, state, ref loc))
            {
                throw new ParsingFailedException();
            }
            state.Next(isPropertyExpression);
        }

        #endregion
    }
}

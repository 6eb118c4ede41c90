/*
 * Represents a process: its declarations, its child processes and its behaviour. It also builds
 * independent copies of a process tree. Instantiate works in three passes. First, Declare walks
 * the tree, creates new symbols for each declaration, registers them in the transformer's scopes
 * and queues the rewriting of bodies. Next, the queued actions run once every symbol exists. Last,
 * ProcessCallRelabeling redirects process calls to the new processes through processMap.
 * ITransformer controls scoping and rewriting. SymbolRelabeling rewrites through two maps, and
 * InstanceTransformer is the flat-map implementation used by CreateInstance. Transform turns the
 * parse, consistency and error exceptions named in its catch clauses into reports to the error
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// A process: its declarations (actions, exceptions, constants, datatypes, parameters,
    /// variables with their initial values, functions, properties, options), its child processes
    /// and its behaviour. The global process has no enclosing process.
    /// </summary>
    public sealed class ProcessSymbol : Symbol
    {
        private readonly ProcessSymbol enclosingProcess;
        private readonly PelrifenEdgeLabel[] actions;
        private readonly ExceptionSymbol[] exceptions;
        private readonly ConstantSymbol[] constants;
        private readonly Datatype[] datatypes;
        private readonly NamedParameter[] parameters;
        private readonly VariableSymbol[] variables;
        private readonly UserDefinedFunctionSymbol[] functions;
        private readonly Expression[] initialValues;
        private readonly PelrifenOption[] options;

        /// <summary>
        /// A process known only by name, as the parser creates for a process call before the
        /// called process is resolved. It has no declarations, children or behaviour.
        /// </summary>
        public ProcessSymbol(string name, ILocation location)
            : this(name, null, Array.Empty<PelrifenEdgeLabel>(), Array.Empty<ExceptionSymbol>(), Array.Empty<ConstantSymbol>(), Array.Empty<Datatype>(),
                   Array.Empty<NamedParameter>(), Array.Empty<VariableSymbol>(), Array.Empty<UserDefinedFunctionSymbol>(), Array.Empty<Expression>(),
                   Array.Empty<Property>(), Array.Empty<ProcessSymbol>(), null, Array.Empty<PelrifenOption>(), location)
        {
        }

        /// <summary>
        /// The arrays are kept as passed. Child processes and behaviour may be null here and set
        /// later, since children refer to their enclosing process. initialValues is index-aligned
        /// with variables; a null entry means the type's default value.
        /// </summary>
        public ProcessSymbol(string name, ProcessSymbol enclosingProcess, PelrifenEdgeLabel[] actions, ExceptionSymbol[] exceptions,
                             ConstantSymbol[] constants, Datatype[] datatypes, NamedParameter[] parameters, VariableSymbol[] variables,
                             UserDefinedFunctionSymbol[] functions, Expression[] initialValues, Property[] properties,
                             ProcessSymbol[] childProcesses, Construct behaviour, PelrifenOption[] options, ILocation location)
            : base(name, location)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            if (exceptions == null) throw new ArgumentNullException(nameof(exceptions));
            if (constants == null) throw new ArgumentNullException(nameof(constants));
            if (datatypes == null) throw new ArgumentNullException(nameof(datatypes));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (variables == null) throw new ArgumentNullException(nameof(variables));
            if (functions == null) throw new ArgumentNullException(nameof(functions));
            if (initialValues == null) throw new ArgumentNullException(nameof(initialValues));
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Each variable needs an initial value slot. Example: three variables require an array
            // of length three, and its entries may be null.
            if (initialValues.Length != variables.Length) throw new ArgumentException(null, nameof(initialValues));

            this.enclosingProcess = enclosingProcess;
            this.actions = actions;
            this.exceptions = exceptions;
            this.constants = constants;
            this.datatypes = datatypes;
            this.parameters = parameters;
            this.variables = variables;
            this.functions = functions;
            this.initialValues = initialValues;
            // Properties, ChildProcesses and Behaviour are settable because Declare assigns
            // children and behaviour only after the process object exists.
            this.Properties = properties;
            this.ChildProcesses = childProcesses;
            this.Behaviour = behaviour;
            this.options = options;
        }

        public ProcessSymbol EnclosingProcess => enclosingProcess;
        public PelrifenEdgeLabel[] Actions => actions;
        public ExceptionSymbol[] Exceptions => exceptions;
        public ConstantSymbol[] Constants => constants;
        public Datatype[] Datatypes => datatypes;
        public NamedParameter[] Parameters => parameters;
        public VariableSymbol[] Variables => variables;
        public UserDefinedFunctionSymbol[] Functions => functions;
        public Expression[] InitialValues => initialValues;
        public PelrifenOption[] Options => options;
        public Property[] Properties { get; set; }
        public ProcessSymbol[] ChildProcesses { get; set; }
        public Construct Behaviour { get; set; }

        /// <summary>
        /// The process as Pelrifen source text.
        /// </summary>
        public string Format()
        {
            var builder = new System.Text.StringBuilder();
            // The formatter writes into the builder through the text stream, and the builder's
            // text is the result.
            PelrifenFormatter.Instance.Format(this, new StringBuilderTextStream(builder));
            return builder.ToString();
        }

        /// <summary>
        /// A copy of this process and its children with fresh symbols for every declaration, in
        /// the same hierarchy, so that it can be changed without touching this process.
        /// </summary>
        public ProcessSymbol CreateInstance()
        {
            // The copy keeps the same enclosing process. That process is not copied, and its
            // ChildProcesses array is not changed here.
            return Instantiate(enclosingProcess, new InstanceTransformer());
        }

        /// <summary>
        /// Like <see cref="CreateInstance()"/>, below the given enclosing process and resolving
        /// through the given transformer (a fresh one if null).
        /// </summary>
        public ProcessSymbol CreateInstance(ProcessSymbol enclosingProcess, ITransformer transformer)
        {
            // A null transformer gets a fresh InstanceTransformer, so no mappings are shared with
            // earlier calls.
            return Instantiate(enclosingProcess, transformer ?? new InstanceTransformer());
        }

        /// <summary>
        /// Rebuilds this process tree through the transformer: every declaration gets a new
        /// symbol, and every expression, type, property and behaviour is rewritten in the scope
        /// of its process. Returns null after reporting an error (such as the use of an undefined
        /// symbol).
        /// </summary>
        public ProcessSymbol Transform(ITransformer transformer, ComponentErrorHandler errors)
        {
            if (transformer == null) throw new ArgumentNullException(nameof(transformer));
            if (errors == null) throw new ArgumentNullException(nameof(errors));
            try
            {
                return Instantiate(enclosingProcess, transformer);
            }
            catch (ParsingFailedException ex)
            {
                // The report uses an empty id. When the exception carries no location, this
                // process's location is used instead.
                errors(string.Empty, ex.Message, Severity.Error, ex.Location ?? Location);
                return null;
            }
            catch (ConsistencyException ex)
            {
                errors(string.Empty, ex.Message, Severity.Error, ex.Location ?? Location);
                return null;
            }
            catch (ErrorException ex)
            {
                // An ErrorException reports itself through the handler. Exceptions of any other
                // type are not caught and propagate to the caller.
                ex.RaiseComponentError(errors);
                return null;
            }
        }

        private ProcessSymbol Instantiate(ProcessSymbol newEnclosingProcess, ITransformer transformer)
        {
            // processMap maps each old process in the tree to its copy. pending holds the rewrite
            // steps that must wait until all declarations are mapped.
            var processMap = new Dictionary<ProcessSymbol, ProcessSymbol>();
            var pending = new List<Action>();
            // Declare finishes the whole tree before any pending action runs. A body can therefore
            // refer to declarations of processes declared after its own, for example those of a
            // child.
            var result = Declare(this, newEnclosingProcess, transformer, processMap, pending);
            // Bodies are rewritten only once every process and declaration has its new symbol.
            foreach (var action in pending)
                action();
            // Declare never adds processes to the symbol maps, so calls still name the old
            // processes after the pending rewrite. This pass swaps them through processMap. Calls
            // to processes outside the copied tree have no entry and stay unchanged.
            var callRelabeling = new ProcessCallRelabeling(processMap);
            foreach (var newProcess in processMap.Values)
                if (newProcess.Behaviour != null)
                    newProcess.Behaviour = callRelabeling.Relabel(newProcess.Behaviour);
            return result;
        }

        /// <summary>
        /// Creates the new symbols of one process and its children, in scope order: datatypes,
        /// constants, variables, parameters, functions, then the children. Values, bodies,
        /// properties and behaviour are queued in pending, to run once all symbols exist.
        /// </summary>
        private static ProcessSymbol Declare(ProcessSymbol old, ProcessSymbol newEnclosingProcess, ITransformer enclosingScope,
                                             Dictionary<ProcessSymbol, ProcessSymbol> processMap, List<Action> pending)
        {
            // All symbols of this process are added to the scope returned for it. With
            // InstanceTransformer this is the same shared object for every process.
            var scope = enclosingScope.ForProcess(old);

            // Datatypes are created without members, so that member types can refer to any
            // datatype of the process. Members are filled in by the pending action.
            var newDatatypes = old.datatypes.SelectArray(dt => new Datatype(dt.Name, dt.Location));
            for (int i = 0; i < newDatatypes.Length; i++)
                scope.Add(old.datatypes[i], newDatatypes[i]);

            // Constants start without a value, which is set later. This lets a constant's value
            // refer to constants declared after it.
            var newConstants = old.constants.SelectArray(c => new ConstantSymbol(c.Name, scope.Relabel(c.Type), null, c.Location, c.Comment));
            for (int i = 0; i < newConstants.Length; i++)
                scope.Add(old.constants[i], newConstants[i]);

            var newVariables = old.variables.SelectArray(v => new VariableSymbol(v.Name, scope.Relabel(v.Type), v.IsTransient, v.Location, v.Comment));
            for (int i = 0; i < newVariables.Length; i++)
                scope.Add(old.variables[i], newVariables[i]);

            // Parameters come last, so that they shadow members of the same name.
            var newParameters = old.parameters.SelectArray(p => new NamedParameter(p.Name, scope.Relabel(p.Type), p.Location));
            for (int i = 0; i < newParameters.Length; i++)
                scope.Add(old.parameters[i].Variable, newParameters[i].Variable);

            // Only the return type is rewritten now. Function parameters and bodies need a
            // function scope and are handled in the pending action.
            var newFunctions = old.functions.SelectArray(f => new UserDefinedFunctionSymbol(f.Name, scope.Relabel(f.Type), f.Location));
            for (int i = 0; i < newFunctions.Length; i++)
                scope.Add(old.functions[i], newFunctions[i]);

            // The empty array is handed to the new process and filled in place later. Because the
            // constructor keeps arrays as passed, the new process sees the values once the pending
            // action runs.
            var newInitialValues = new Expression[old.initialValues.Length];
            // Actions, exceptions and options are passed as the old arrays. Properties start as
            // the old array and are replaced in the pending action. Children and behaviour are
            // null until set below.
            var newProcess = new ProcessSymbol(old.Name, newEnclosingProcess, old.actions, old.exceptions, newConstants, newDatatypes, newParameters,
                newVariables, newFunctions, newInitialValues, old.Properties, null, null, old.options, old.Location);
            // Dictionary.Add throws ArgumentException if the same process object appears twice in
            // the tree.
            processMap.Add(old, newProcess);

            // This closure captures this process's scope and new arrays. Actions run in queue
            // order: a parent is queued before its children, so its rewrite runs first.
            pending.Add(() =>
            {
                for (int i = 0; i < newDatatypes.Length; i++)
                    if (old.datatypes[i].Members != null)
                        newDatatypes[i].Members = old.datatypes[i].Members.SelectArray(m => new NamedMember(m.Name, scope.Relabel(m.Type), m.Location));
                for (int i = 0; i < newConstants.Length; i++)
                    if (old.constants[i].Value != null)
                        newConstants[i].SetValue(scope.Relabel(old.constants[i].Value));
                for (int i = 0; i < newInitialValues.Length; i++)
                    if (old.initialValues[i] != null)
                        newInitialValues[i] = scope.Relabel(old.initialValues[i]);
                for (int i = 0; i < newFunctions.Length; i++)
                {
                    var oldFunction = old.functions[i];
                    // Function parameters are added to a scope of their own, so references in the
                    // body resolve to the new parameters.
                    var functionScope = scope.ForFunction(oldFunction);
                    var oldFunctionParameters = oldFunction.Parameters;
                    var newFunctionParameters = oldFunctionParameters.SelectArray(p => new NamedParameter(p.Name, functionScope.Relabel(p.Type), p.Location));
                    for (int j = 0; j < newFunctionParameters.Length; j++)
                        functionScope.Add(oldFunctionParameters[j].Variable, newFunctionParameters[j].Variable);
                    newFunctions[i].SetParameters(newFunctionParameters);
                    newFunctions[i].Body = functionScope.Relabel(oldFunction.Body);
                }
                // Each property expression is rewritten first, and then passed through the
                // transformer's FixProperty hook.
                newProcess.Properties = old.Properties.SelectArray(p => scope.FixProperty(new Property(p.Name, scope.Relabel(p.Expression), p.Location, p.Comment)));
                if (old.Behaviour != null)
                    newProcess.Behaviour = scope.Relabel(old.Behaviour);
            });

            // Children are declared under the new process and inside this process's scope. A null
            // child array counts as empty, so the copy always gets a non-null array.
            newProcess.ChildProcesses = (old.ChildProcesses ?? Array.Empty<ProcessSymbol>()).SelectArray(c => Declare(c, newProcess, scope, processMap, pending));
            return newProcess;
        }

        /// <summary>
        /// What <see cref="Transform"/> needs to rebuild a process tree: scopes for processes and
        /// functions, the mapping of old declarations to new ones, and the rewriting of types,
        /// expressions and behaviours (which <see cref="SymbolRelabeling"/> provides).
        /// </summary>
        public interface ITransformer
        {
            Property FixProperty(Property property);
            /// <summary>
            /// Returns the scope in which the given process's declarations are added and its bodies
            /// rewritten.
            /// </summary>
            ITransformer ForProcess(ProcessSymbol process);
            /// <summary>
            /// Returns the scope for a function's parameters and body, nested in the current scope.
            /// </summary>
            ITransformer ForFunction(UserDefinedFunctionSymbol function);
            void Add(Symbol oldSymbol, Symbol newSymbol);
            void Add(Datatype oldDatatype, Datatype newDatatype);
            Expression Relabel(Expression expression);
            ValueSymbolType Relabel(ValueSymbolType type);
            Construct Relabel(Construct behaviour);
        }

        /// <summary>
        /// Rewrites expressions, types and behaviours by replacing the symbols and types found in
        /// the two maps. A symbol the map does not contain stays as it is; a map may throw for a
        /// symbol it knows to be undefined.
        /// </summary>
        public class SymbolRelabeling : SyntaxTransformer
        {
            private readonly IDictionary<Symbol, Symbol> symbols;
            private readonly IDictionary<ValueSymbolType, ValueSymbolType> types;

            public SymbolRelabeling(IDictionary<Symbol, Symbol> symbols, IDictionary<ValueSymbolType, ValueSymbolType> types)
            {
                this.symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
                this.types = types ?? throw new ArgumentNullException(nameof(types));
            }

            public Expression Relabel(Expression expression)
            {
                return expression == null ? null : DoTransform(expression);
            }

            public Construct Relabel(Construct behaviour)
            {
                return behaviour == null ? null : DoTransform(behaviour);
            }

            public ValueSymbolType Relabel(ValueSymbolType type)
            {
                switch (type)
                {
                    case null:
                        return null;
                    case Datatype:
                        // A datatype that is mapped to null, or not mapped at all, stays as it is.
                        return types.ContainsKey(type) ? types[type] ?? type : type;
                    case BoundedType bounded:
                    {
                        var baseType = Relabel(bounded.BaseType);
                        var lower = Relabel(bounded.LowerBound);
                        var upper = Relabel(bounded.UpperBound);
                        // A new BoundedType is built only when the base type or a bound changed.
                        // Otherwise the same object comes back, so unchanged types keep their
                        // identity.
                        return ReferenceEquals(baseType, bounded.BaseType) && ReferenceEquals(lower, bounded.LowerBound) && ReferenceEquals(upper, bounded.UpperBound)
                            ? type : new BoundedType(baseType, lower, upper);
                    }
                    case ArrayType array:
                    {
                        var elementType = Relabel(array.ElementType);
                        return ReferenceEquals(elementType, array.ElementType) ? type : new ArrayType(elementType, array.Location);
                    }
                    // An OptionType without an element type falls to the default case and is
                    // returned as it is.
                    case OptionType option when option.ElementType != null:
                    {
                        var elementType = Relabel(option.ElementType);
                        return ReferenceEquals(elementType, option.ElementType) ? type : new OptionType(elementType);
                    }
                    default:
                        return type;
                }
            }

            private T RelabelSymbol<T>(T symbol) where T : Symbol
            {
                if (symbol == null || !symbols.ContainsKey(symbol))
                    return symbol;
                // A map entry of null keeps the old symbol. The cast throws InvalidCastException
                // if a symbol maps to a symbol of another kind.
                return (T)symbols[symbol] ?? symbol;
            }

            /// <summary>
            /// Returns null for an unmapped symbol, which sends the callers below to their default
            /// branch.
            /// </summary>
            private Symbol Lookup(Symbol symbol)
            {
                return symbols.ContainsKey(symbol) ? symbols[symbol] : null;
            }

            protected override Expression Transform(VariableReference element)
            {
                // A name read as a variable may turn out to be a constant.
                switch (Lookup(element.Variable))
                {
                    // The mapped symbol decides the kind of reference. A variable reference whose
                    // name now maps to a constant becomes a ConstantReference, and the reverse
                    // happens in the next method.
                    case VariableSymbol variable: return new VariableReference(variable, element.Location);
                    case ConstantSymbol constant: return new ConstantReference(constant, element.Location);
                    default: return element;
                }
            }

            protected override Expression Transform(ConstantReference element)
            {
                switch (Lookup(element.Constant))
                {
                    case ConstantSymbol constant: return new ConstantReference(constant, element.Location);
                    case VariableSymbol variable: return new VariableReference(variable, element.Location);
                    default: return element;
                }
            }

            protected override Expression Transform(FunctionCall element)
            {
                var function = Lookup(element.Function) as FunctionSymbol;
                // Only the function symbol is swapped. The new call keeps element.Parameters
                // exactly as this method received them.
                return function != null ? new FunctionCall(function, element.Parameters, element.Location) : element;
            }

            protected override Expression Transform(DatatypeValue element)
            {
                var datatype = Relabel(element.Datatype);
                return !ReferenceEquals(datatype, element.Datatype) ? new DatatypeValue(datatype, element.MemberValues, element.Location) : element;
            }

            protected internal override Construct Transform(ActionCall element)
            {
                var action = RelabelSymbol(element.Action);
                return ReferenceEquals(action, element.Action) ? element : new ActionCall(action, element.SyncRole, element.Location);
            }

            protected internal override Construct Transform(Parallel element)
            {
                // A parallel composition without a synchronisation alphabet has no labels to
                // rewrite.
                if (!element.HasSynchronisationAlphabet)
                    return element;
                var alphabet = element.SynchronizationAlphabet.SelectArray(l => RelabelSymbol(l));
                // The node is rebuilt only if some label actually changed.
                return alphabet.SequenceEqual(element.SynchronizationAlphabet) ? element : new Parallel(element.FirstBehaviour, element.SecondBehaviour, alphabet, element.Location);
            }

            protected internal override Construct Transform(Extend element)
            {
                var actions = element.Actions.SelectArray(l => RelabelSymbol(l));
                return actions.SequenceEqual(element.Actions) ? element : new Extend(actions, element.Behaviour, element.Location);
            }

            protected internal override Construct Transform(Relabeling element)
            {
                var original = element.OriginalLabels.SelectArray(l => RelabelSymbol(l));
                var relabeled = element.NewLabels.SelectArray(l => RelabelSymbol(l));
                return original.SequenceEqual(element.OriginalLabels) && relabeled.SequenceEqual(element.NewLabels)
                    ? element : new Relabeling(original, relabeled, element.Behaviour, element.Location);
            }

            protected internal override Construct Transform(Restrict element)
            {
                var labels = element.Labels.SelectArray(l => RelabelSymbol(l));
                return labels.SequenceEqual(element.Labels) ? element : new Restrict(element.Behaviour, labels, element.Roles, element.Location);
            }

            protected internal override Construct Transform(Throw element)
            {
                var exception = RelabelSymbol(element.Exception);
                return ReferenceEquals(exception, element.Exception) ? element : new Throw(exception, element.Location);
            }

            protected internal override Construct Transform(TryCatch element)
            {
                var caught = element.CaughtExceptions.SelectArray(l => RelabelSymbol(l));
                return caught.SequenceEqual(element.CaughtExceptions) ? element : new TryCatch(element.Behaviour, caught, element.CatchBlocks, element.Location);
            }

            protected internal override Construct Transform(ProcessCall element)
            {
                var process = RelabelSymbol(element.Process);
                return ReferenceEquals(process, element.Process) ? element : new ProcessCall(process, element.Parameters, element.Location);
            }

            protected internal override Construct Transform(SyncVectorParallel element)
            {
                bool changed = false;
                var vectors = element.SyncVectors.SelectArray(sv =>
                {
                    // Null label entries stay null, and only the non-null labels are mapped.
                    var labels = sv.Labels.SelectArray(l => l == null ? null : RelabelSymbol(l));
                    var result = sv.Result == null ? null : RelabelSymbol(sv.Result);
                    if (labels.SequenceEqual(sv.Labels) && ReferenceEquals(result, sv.Result))
                        return sv;
                    changed = true;
                    return new PelrifenSyncVector(labels, sv.Roles, result, sv.ResultRole, sv.SourceLocation, sv.Comment);
                });
                // The construct is replaced only when at least one vector was rebuilt.
                return changed ? new SyncVectorParallel(element.Behaviours, vectors, element.Location) : element;
            }
        }

        /// <summary>
        /// The transformer of <see cref="CreateInstance()"/>: one flat map of old to new
        /// declarations (old declarations are distinct objects, so scopes need no copies).
        /// </summary>
        private sealed class InstanceTransformer : SymbolRelabeling, ITransformer
        {
            private readonly Dictionary<Symbol, Symbol> symbolMap;
            private readonly Dictionary<ValueSymbolType, ValueSymbolType> typeMap;

            /// <summary>
            /// Datatypes are keyed by object identity through ReferenceEqualityComparer, so two
            /// distinct datatypes never share an entry even if they compare equal by Equals.
            /// </summary>
            public InstanceTransformer()
                : this(new Dictionary<Symbol, Symbol>(), new Dictionary<ValueSymbolType, ValueSymbolType>(ReferenceEqualityComparer.Instance))
            {
            }

            private InstanceTransformer(Dictionary<Symbol, Symbol> symbolMap, Dictionary<ValueSymbolType, ValueSymbolType> typeMap)
                : base(symbolMap, typeMap)
            {
                this.symbolMap = symbolMap;
                this.typeMap = typeMap;
            }

            public Property FixProperty(Property property) => property;
            /// <summary>
            /// Every process and function scope is this same object, so all additions go into one
            /// map.
            /// </summary>
            public ITransformer ForProcess(ProcessSymbol process) => this;
            public ITransformer ForFunction(UserDefinedFunctionSymbol function) => this;
            /// <summary>
            /// The indexer overwrites, so adding an old symbol twice keeps the last new symbol and
            /// does not throw.
            /// </summary>
            public void Add(Symbol oldSymbol, Symbol newSymbol) => symbolMap[oldSymbol] = newSymbol;
            public void Add(Datatype oldDatatype, Datatype newDatatype) => typeMap[oldDatatype] = newDatatype;
        }

        /// <summary>
        /// Points process calls at the new processes.
        /// </summary>
        private sealed class ProcessCallRelabeling : SyntaxTransformer
        {
            private readonly Dictionary<ProcessSymbol, ProcessSymbol> processMap;

            public ProcessCallRelabeling(Dictionary<ProcessSymbol, ProcessSymbol> processMap)
            {
                this.processMap = processMap;
            }

            public Construct Relabel(Construct behaviour) => behaviour == null ? null : DoTransform(behaviour);

            protected internal override Construct Transform(ProcessCall element)
            {
                // Only processes copied in this instantiation have an entry. Other calls are kept
                // as they are.
                return processMap.TryGetValue(element.Process, out var process) ? new ProcessCall(process, element.Parameters, element.Location) : element;
            }
        }
    }
}

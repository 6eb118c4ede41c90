/*
 * Collects the declarations of one process, checks each new name against the ones already
 * collected, and later builds a ProcessSymbol from them. Each Add method throws on a null required
 * argument. A rejected declaration is reported through the component error handler and returns
 * false; otherwise it is appended to its list and the method returns true. Prototypes nest through
 * the enclosing prototype and the child list, and a null enclosing prototype marks the global
 * process. Behaviour must be set before Construct or AddDerivativeAssignments is called, and
 * Construct builds the children only after the parent symbol exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// Intermediate representation for constructing process symbols.
    /// </summary>
    sealed class ProcessPrototype
    {
        private readonly string name;
        private readonly ProcessPrototype enclosingProcessPrototype;
        private readonly ILocation location;

        /// <summary>
        /// Set through the Behaviour property, which allows it only once; AddDerivativeAssignments
        /// is the only code that replaces it afterwards.
        /// </summary>
        private Construct behaviour;

        private readonly List<PelrifenEdgeLabel> actions = new List<PelrifenEdgeLabel>();
        private readonly List<ExceptionSymbol> exceptions = new List<ExceptionSymbol>();
        private readonly List<ConstantSymbol> constants = new List<ConstantSymbol>();
        private readonly List<Datatype> datatypes = new List<Datatype>();
        private readonly List<NamedParameter> parameters = new List<NamedParameter>();
        private readonly List<VariableSymbol> variables = new List<VariableSymbol>();
        private readonly List<UserDefinedFunctionSymbol> functions = new List<UserDefinedFunctionSymbol>();
        /// <summary>
        /// Parallel to variables: entry i is the initial value of variable i and may be null, so
        /// both lists must always grow together.
        /// </summary>
        private readonly List<Expression> initialValues = new List<Expression>();
        private readonly List<Property> properties = new List<Property>();
        private readonly List<ProcessPrototype> childProcessPrototypes = new List<ProcessPrototype>();
        /// <summary>
        /// A set, so adding the same option twice keeps one copy.
        /// </summary>
        private readonly HashSet<PelrifenOption> options = new HashSet<PelrifenOption>();

        public ProcessPrototype(string name, ProcessPrototype enclosingProcessPrototype, ILocation location)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (location == null) throw new ArgumentNullException(nameof(location));

            this.name = name;
            this.enclosingProcessPrototype = enclosingProcessPrototype;
            this.location = location;
        }

        public ProcessPrototype EnclosingProcess => enclosingProcessPrototype;

        public Construct Behaviour
        {
            get => behaviour;
            // A second assignment throws once a non-null behaviour is stored. Assigning null
            // leaves the property settable again.
            set
            {
                if (behaviour != null) throw new InvalidOperationException();

                behaviour = value;
            }
        }

        public bool AddAction(string name, SyncMode syncMode, ILocation location, ComponentErrorHandler ceh)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            // Actions and exceptions share one namespace, so a name used by either kind rejects
            // the other. Built-in constant names are not checked for these.
            if (actions.Exists(act2 => act2.Name == name) ||
                exceptions.Exists(excp2 => excp2.Name == name))
            {
                ceh(string.Empty, "Redeclaration of action or exception \"" + name + "\".", Severity.Error, location);

                return false;
            }

            // The label keeps the given sync mode, while exceptions are always built with
            // SyncMode.None through ExceptionSymbol.
            var action = new PelrifenEdgeLabel(name, syncMode, location);
            actions.Add(action);

            return true;
        }

        public bool AddException(string name, ILocation location, ComponentErrorHandler ceh)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            if (actions.Exists(act2 => act2.Name == name) ||
                exceptions.Exists(excp2 => excp2.Name == name))
            {
                ceh(string.Empty, "Redeclaration of action or exception \"" + name + "\".", Severity.Error, location);

                return false;
            }

            var exception = new ExceptionSymbol(name, location);
            exceptions.Add(exception);

            return true;
        }

        public bool AddConstant(string name, ValueSymbolType type, Expression value, ILocation location, ComponentErrorHandler ceh)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            // Built-in constant names are reserved for constants, datatypes, variables, named
            // properties and functions alike.
            if (ConstantValue.BuiltInConstants.Contains(name))
            {
                ceh(string.Empty, "Cannot declare a constant named \"" + name + "\".", Severity.Error, location);

                return false;
            }

            // Constants and variables share one namespace; AddVariable makes the same check with
            // the lists swapped.
            if (constants.Exists(csym2 => csym2.Name == name) ||
                variables.Exists(vsym2 => vsym2.Name == name))
            {
                ceh(string.Empty, "Redeclaration of variable or constant \"" + name + "\".", Severity.Error, location);

                return false;
            }

            var constant = new ConstantSymbol(name, type, value, location);
            constants.Add(constant);

            return true;
        }

        public bool AddDatatype(Datatype datatype, ComponentErrorHandler ceh)
        {
            if (datatype == null) throw new ArgumentNullException(nameof(datatype));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            if (ConstantValue.BuiltInConstants.Contains(datatype.Name))
            {
                ceh(string.Empty, "Cannot declare a datatype named \"" + datatype.Name + "\".", Severity.Error, datatype.Location);

                return false;
            }

            // Datatype names are compared only with other datatypes.
            if (datatypes.Exists(datatype2 => datatype2.Name == datatype.Name))
            {
                ceh(string.Empty, "Redeclaration of datatype \"" + datatype.Name + "\".", Severity.Error, datatype.Location);

                return false;
            }

            datatypes.Add(datatype);

            return true;
        }

        public void SetParameters(NamedParameter[] parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            // Replaces the list rather than extending it, setting the capacity to the new count
            // before copying.
            this.parameters.Clear();
            this.parameters.Capacity = parameters.Length;
            this.parameters.AddRange(parameters);
        }

        public bool AddVariable(string name, ValueSymbolType type, bool isTransient, bool isObservable, Expression initialValue, ILocation location, ComponentErrorHandler ceh)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            if (ConstantValue.BuiltInConstants.Contains(name))
            {
                ceh(string.Empty, "Cannot declare a variable named \"" + name + "\".", Severity.Error, location);

                return false;
            }

            if (variables.Exists(vsym2 => vsym2.Name == name) ||
                constants.Exists(csym2 => csym2.Name == name))
            {
                ceh(string.Empty, "Redeclaration of variable or constant \"" + name + "\".", Severity.Error, location);

                return false;
            }

            var variable = new VariableSymbol(name, type, isTransient, isObservable, location);
            variables.Add(variable);
            // Appending to both lists together keeps the index pairing with initialValues.
            initialValues.Add(initialValue);

            return true;
        }

        public VariableSymbol AddFreshVariable(ValueSymbolType type, bool isTransient, bool isObservable, Expression initialValue, ILocation location)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (location == null) throw new ArgumentNullException(nameof(location));

            // Generates the names __1, __2 and so on, and takes the first one no variable uses.
            // For example, with __1 and __2 taken it returns __3. Only variables are searched.
            string name;
            int count = 0;
            do
            {
                name = "__" + (++count).ToString(CultureInfo.InvariantCulture);
            } while (variables.Exists(vsym => vsym.Name == name));

            var variable = new VariableSymbol(name, type, false, isObservable, location);
            variables.Add(variable);
            initialValues.Add(initialValue);

            return variable;
        }

        public bool AddProperty(string name, Expression propExp, ILocation location, ComponentErrorHandler ceh)
        {
            if (propExp == null) throw new ArgumentNullException(nameof(propExp));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            // Properties may be declared only in the global process, the one without an enclosing
            // prototype.
            if (enclosingProcessPrototype != null)
            {
                ceh(string.Empty, "Local property declarations are not allowed.", Severity.Error, location);

                return false;
            }

            if (name == null)
            {
                // Unnamed properties are numbered from the current count plus one, skipping names
                // already taken. With two properties it tries Property 3, then Property 4 if that
                // exists. Generated names bypass the built-in and constant checks below.
                int count = properties.Count;
                do
                {
                    name = "Property " + (++count).ToString(CultureInfo.InvariantCulture);
                } while (properties.Exists(prop2 => prop2.Name == name));
            }
            else
            {
                if (ConstantValue.BuiltInConstants.Contains(name))
                {
                    ceh(string.Empty, "Cannot declare a property named \"" + name + "\".", Severity.Error, location);

                    return false;
                }

                // A named property clashes with other properties and with constants, but not with
                // variables.
                if (properties.Exists(vsym2 => vsym2.Name == name) ||
                    constants.Exists(csym2 => csym2.Name == name))
                {
                    ceh(string.Empty, "Redeclaration of property \"" + name + "\".", Severity.Error, location);

                    return false;
                }
            }

            // The property keeps the given location whether its name was supplied or generated.
            properties.Add(new Property(name, propExp, location));

            return true;
        }

        public bool AddFunction(string name, ValueSymbolType type, NamedParameter[] parameters, Expression body, ILocation location, ComponentErrorHandler ceh)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (body == null) throw new ArgumentNullException(nameof(body));
            if (location == null) throw new ArgumentNullException(nameof(location));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            if (ConstantValue.BuiltInConstants.Contains(name))
            {
                ceh(string.Empty, "Cannot declare a function named \"" + name + "\".", Severity.Error, location);

                return false;
            }

            // Functions are compared only with other functions; variables, constants and datatypes
            // of the same name are not checked.
            if (functions.Exists(udfs2 => udfs2.Name == name))
            {
                ceh(string.Empty, "Redeclaration of function \"" + name + "\".", Severity.Error, location);

                return false;
            }

            functions.Add(new UserDefinedFunctionSymbol(name, type, parameters, body, location));

            return true;
        }

        public bool AddChildProcess(ProcessPrototype childProcess, ComponentErrorHandler ceh)
        {
            if (childProcess == null) throw new ArgumentNullException(nameof(childProcess));
            if (ceh == null) throw new ArgumentNullException(nameof(ceh));

            // Child names must be unique only among siblings. The other prototype's private fields
            // are readable here because it is the same class.
            if (childProcessPrototypes.Exists(p2 => p2.name == childProcess.name))
            {
                ceh(string.Empty, "Redeclaration of process \"" + childProcess.name + "\".", Severity.Error, childProcess.location);

                return false;
            }

            childProcessPrototypes.Add(childProcess);

            return true;
        }

        public void AddOption(PelrifenOption option)
        {
            options.Add(option);
        }

        public ProcessSymbol Construct(ProcessSymbol enclosingProcess, ComponentErrorHandler ceh)
        {
            // A missing behaviour is reported, naming the global process when there is no
            // enclosing prototype, and no symbol is built.
            if (behaviour == null)
            {
                string processString = (enclosingProcessPrototype == null) ? "the global process" : "process \"" + name + "\"";
                ceh(string.Empty, "Process behaviour missing for " + processString + ".", Severity.Error, location);

                return null;
            }

            // The lists are copied to arrays, so later Add calls on this prototype do not change
            // the arrays passed here.
            var process = new ProcessSymbol(name, enclosingProcess,
                                            actions.ToArray(), exceptions.ToArray(),
                                            constants.ToArray(), datatypes.ToArray(), parameters.ToArray(),
                                            variables.ToArray(), functions.ToArray(), initialValues.ToArray(),
                                            properties.ToArray(),
                                            null, behaviour,
                                            options.ToArray(), location);

            // Children are built after the parent symbol so that each receives it as its enclosing
            // process. A failed child yields null, and any null makes this result null too, so a
            // failure anywhere below reaches the root.
            process.ChildProcesses = childProcessPrototypes.SelectArray(cpp => cpp.Construct(process, ceh));
            if (process.ChildProcesses.Any(cp => cp == null))
            {
                return null;
            }

            return process;
        }

        public void AddDerivativeAssignments(List<Triple<VariableSymbol, Expression, ILocation>> derivativeAssignments)
        {
            // Requires a behaviour, which is then replaced. The list must be non-empty, because
            // Aggregate without a seed throws on an empty sequence.
            if (behaviour == null) throw new InvalidOperationException();

            // The resulting location covers all assignments, merged left to right.
            var location = derivativeAssignments.Select(da => da.Item3).Aggregate((loc1, loc2) => loc1.Merge(loc2));

            // Each triple of variable, expression and location becomes Equal(Derivative(variable),
            // expression), and the equations are left-folded with BooleanAnd. For x, y and z this
            // gives And(And(x-eq, y-eq), z-eq), with each And located at the merge of its two
            // operands.
            var invariant = new StaticInvariant(derivativeAssignments.Select(da => (Expression)new Equal(new Derivative(new VariableReference(da.Item1, da.Item1.Location), da.Item1.Location), da.Item2, da.Item3)).Aggregate((eq1, eq2) => new BooleanAnd(eq1, eq2, eq1.Location.Merge(eq2.Location))),
                                                new StopProcess(location), location);
            // The invariant runs in parallel with the old behaviour over an empty label array. The
            // field is written directly, which bypasses the set-once rule of Behaviour.
            behaviour = new Parallel(behaviour, invariant, new PelrifenEdgeLabel[0], location);
        }
    }
}

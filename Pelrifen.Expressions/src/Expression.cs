/*
 * Defines the abstract base of an expression tree, where every node carries a source location and
 * supports structural equality, child enumeration, validation, formatting and a cached
 * classification. The static Deserialize overloads turn serialized input into nodes. Booleans and
 * numbers become literal nodes. Strings become references to variables or constants, found through
 * lookup functions in the handler context. Structured objects are dispatched on their "constant",
 * "op", "distribution" or "name" entries. Subclasses supply Type, Equals, Children and the visitor
 * hooks, and Children drives the recursive walks behind Descendants, IsValid, IsConstant and
 * ExpressionClass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// The debugger shows the text produced by the private DebuggerDisplay property, which uses the
    /// default formatter; "nq" drops the surrounding quotes.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay, nq}")]
    public abstract class Expression : IEquatable<Expression>, ISourceElement, IPelrifenFormattable, ISerializable
    {
        #region Fields

        /// <summary>
        /// Set once in the constructor, which rejects null, so subclasses may read it directly
        /// without a null check.
        /// </summary>
        protected readonly ILocation location;

        /// <summary>
        /// Cache flag for expressionClass: 0 means not yet computed, and ComputeExpressionClass
        /// sets it to 1 after the first computation; it is never reset.
        /// </summary>
        private short expressionClassComputed = 0;
        /// <summary>
        /// Holds the combined class flags of this node and its subtree; meaningful only once
        /// expressionClassComputed is nonzero.
        /// </summary>
        private ExpressionClasses expressionClass;

        #endregion


        #region Serialization

        public abstract void GetObjectData(ISerializer serializer);
        public virtual Type SerializationType => null;
        /// <summary>
        /// Unless a subclass overrides this overload, calling it throws InvalidOperationException.
        /// </summary>
        public virtual object GetObjectData(ContextHandler handler) => throw new System.InvalidOperationException();

        /// <summary>
        /// Wraps a serialized boolean in a BooleanValue; the location pairs the "document-part"
        /// context value with the serialized position, and the direct cast throws
        /// InvalidCastException if that context value is some other type.
        /// </summary>
        public static Expression Deserialize(bool value, ContextHandler handler, Location location)
            => new BooleanValue(value,
                        new SerializationLocation((IDocumentPart)handler.GetContextValue("document-part"),
                        location));

        /// <summary>
        /// Converts a serialized decimal into a NumericValue, building the Rational from the
        /// decimal when possible.
        /// </summary>
        public static Expression Deserialize(decimal value, ContextHandler handler, Location location)
        {
            var documentPart = (IDocumentPart)handler.GetContextValue("document-part");

            Rational r;
            // If the exact decimal constructor throws OverflowException, the value is converted
            // through double instead, which can lose digits but still yields a number rather than
            // an error.
            try { r = new Rational(value); }
            catch (OverflowException) { r = new Rational((double)value); }
            return new NumericValue(r, new SerializationLocation(documentPart, location));
        }

        /// <summary>
        /// Unlike the decimal overload, there is no overflow fallback here; any exception from the
        /// Rational constructor propagates.
        /// </summary>
        public static Expression Deserialize(double value, ContextHandler handler, Location location)
        {
            var documentPart = (IDocumentPart)handler.GetContextValue("document-part");
            return new NumericValue(new Rational(value), new SerializationLocation(documentPart, location));
        }

        /// <summary>
        /// Resolves a serialized string as an identifier, using the "variable-lookup" and
        /// "constant-lookup" functions stored in the handler context; a lookup signals "not found"
        /// by returning null.
        /// </summary>
        public static Expression Deserialize(string value, ContextHandler handler, Location location)
        {
            var documentPart = (IDocumentPart)handler.GetContextValue("document-part");
            var variableLookup = (Func<string, VariableSymbol>)handler.GetContextValue("variable-lookup");
            var constantLookup = (Func<string, ConstantSymbol>)handler.GetContextValue("constant-lookup");

            var loc = new SerializationLocation(documentPart, location);
            // The syntax check runs before any lookup, so a malformed name is reported as "Invalid
            // identifier." instead of as an undefined name.
            if (!SerializationHelpers.IsIdentifier(value))
                throw new ErrorException(string.Empty, "Invalid identifier.", loc);

            // Variables are looked up first, and constants are consulted only when that returns
            // null, so a name defined as both resolves to the variable. For example, "x" found
            // only as a constant gives a ConstantReference, while a name found nowhere throws an
            // error quoting it.
            var v = variableLookup(value);
            if(v is null)
            {
                var c = constantLookup(value);
                if (c is null)
                    throw new ErrorException(string.Empty, $"Undefined variable or constant \"{value}\".", loc);
                else
                    return new ConstantReference(c, loc);
            }
            else
            {
                return new VariableReference(v, loc);
            }
        }

        /// <summary>
        /// Reads a structured expression, either delegating to a node type's own Deserialize or
        /// building the node through a factory lambda handed to a shared unary, binary or
        /// path-operator reader.
        /// </summary>
        public static Expression Deserialize(IDeserializer deserializer, Location location)
        {
            {
                // Points the error at the "op" attribute by pushing it onto the location path, so
                // the message refers to that attribute rather than to the whole expression.
                static Exception unknownOpException(string opString, IDeserializer deserializer, Location location)
                    => new ErrorException(string.Empty, $"Unsupported operator \"{opString}\" in expression.",
                        new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location.PushOnPath("op")));

                // Used when an "op" entry exists but TryGetString cannot read it as a string.
                static Exception opError(IDeserializer deserializer, Location location)
                    => new ErrorException(string.Empty, $"Error reading the \"op\" attribute.",
                        new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location.PushOnPath("op")));


                bool HasOp(IDeserializer deserializer) => deserializer.HasValue("op");
                bool TryGetOp(IDeserializer deserializer, out string opString) => deserializer.TryGetString("op", out opString);

                // The keys are tested in a fixed order: "constant", then "op", then
                // "distribution", then "name". The first one present decides, so an object
                // carrying both "constant" and "op" is read as a constant.
                if (deserializer.HasValue("constant"))
                    return ConstantValue.Deserialize(deserializer, location);
                else if (HasOp(deserializer))
                {
                    if (!TryGetOp(deserializer, out var opString))
                        throw opError(deserializer, location);

                    // Operator strings are matched exactly and case-sensitively. Many arithmetic
                    // and math operators become a FunctionCall on a FunctionSymbol rather than a
                    // dedicated node type. The factory lambdas receive operands that the shared
                    // readers have already deserialized.
                    switch (opString)
                    {
                        case "ite":
                            return Choice.Deserialize(deserializer, location);
                        case "∨":
                            // Each binary or unary case passes a factory lambda, a short string
                            // argument and a readable operator name to the shared reader, which
                            // reads the operands and calls the factory.
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new BooleanOr(left, right, loc), string.Empty, "disjunction");
                        case "∧":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new BooleanAnd(left, right, loc), string.Empty, "conjunction");
                        case "⇒":
                            // Implication is built through its Create method rather than a
                            // constructor, so that method decides which node is returned.
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => Implication.Create(left, right, loc), "n", "implication");
                        case "¬":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new BooleanNot(exp, loc), string.Empty, "negation");
                        case "=":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new Equal(left, right, loc), "n", "equality comparison");
                        case "≠":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new NotEqual(left, right, loc), "n", "inequality comparison");
                        case "<":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new LessThan(left, right, loc), string.Empty, "less-than comparison");
                        case "≤":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new LessThanOrEqual(left, right, loc), string.Empty, "less-or-equal comparison");
                        case ">":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new GreaterThan(left, right, loc), string.Empty, "greater-than comparison");
                        case "≥":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new GreaterThanOrEqual(left, right, loc), string.Empty, "greater-or-equal comparison");
                        case "+":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new Addition(left, right, loc), "n", "addition");
                        case "-":
                            // When the left operand compares equal to NumericValue.Zero, the
                            // result is a UnaryMinus of the right operand. For example, left 0 and
                            // right x gives -x, while left 1 gives Subtraction(1, x).
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => !NumericValue.Zero.Equals(left) ? new Subtraction(left, right, loc) : new UnaryMinus(right, loc), string.Empty, "subtraction");
                        case "*":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new Multiplication(left, right, loc), string.Empty, "multiplication");
                        case "%":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new Modulo(left, right, loc), string.Empty, "modulo operation");
                        case "/":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new Division(left, right, loc), string.Empty, "division");
                        case "pow":
                            // Left becomes the first argument and right the second, in both "pow"
                            // and "log".
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new FunctionCall(FunctionSymbol.Pow, new[] { left, right }, loc), "n", "exponentiation");
                        case "log":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new FunctionCall(FunctionSymbol.Log, new[] { left, right }, loc), string.Empty, "logarithm operation");
                        case "ceil":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Ceil, new[] { exp }, loc), string.Empty, "ceiling operation");
                        case "floor":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Floor, new[] { exp }, loc), string.Empty, "floor operation");
                        case "min":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new FunctionCall(FunctionSymbol.Min, new[] { left, right }, loc), string.Empty, "minimum operation");
                        case "max":
                            return BinaryOperator.Deserialize(deserializer, location, (left, right, loc) => new FunctionCall(FunctionSymbol.Max, new[] { left, right }, loc), string.Empty, "maximum operation");
                        case "abs":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Abs, new[] { exp }, loc), "n", "absolute value");
                        case "sgn":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Sign, new[] { exp }, loc), string.Empty, "sign operation");
                        case "trc":
                            // Truncation is represented by an IntegerCast node rather than by a
                            // FunctionCall.
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new IntegerCast(exp, loc), "n", "integer truncation");
                        case "der":
                            // Operators whose attributes go beyond plain operands are read by the
                            // node type's own Deserialize method.
                            return Derivative.Deserialize(deserializer, location);
                        case "nondet":
                            return Nondeterministic.Deserialize(deserializer, location);
                        case "aa":
                            return ArrayAccess.Deserialize(deserializer, location);
                        case "av":
                            return ArrayValue.Deserialize(deserializer, location);
                        case "ac":
                            return ArrayConstructor.Deserialize(deserializer, location);
                        case "da":
                            return DatatypeAccess.Deserialize(deserializer, location);
                        case "dv":
                            return DatatypeValue.Deserialize(deserializer, location);
                        case "oa":
                            return OptionAccess.Deserialize(deserializer, location);
                        case "ov":
                            // An option value wraps one operand; "empty" is handled separately by
                            // EmptyOption.
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new OptionValue(exp, loc), "n", "option value");
                        case "empty":
                            return EmptyOption.Deserialize(deserializer, location);
                        case "call":
                            return FunctionCall.Deserialize(deserializer, location);
                        case "sin":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Sin, new[] { exp }, loc), string.Empty, "sine operation");
                        case "cos":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Cos, new[] { exp }, loc), string.Empty, "cosine operation");
                        case "tan":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Tan, new[] { exp }, loc), string.Empty, "tangent operation");
                        case "asin":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Asin, new[] { exp }, loc), "n", "arcsine operation");
                        case "acos":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Acos, new[] { exp }, loc), "n", "arccosine operation");
                        case "atan":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Atan, new[] { exp }, loc), "n", "arctangent operation");
                        case "sinh":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Sinh, new[] { exp }, loc), string.Empty, "hyperbolic sine operation");
                        case "cosh":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Cosh, new[] { exp }, loc), string.Empty, "hyperbolic cosine operation");
                        case "tanh":
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new FunctionCall(FunctionSymbol.Tanh, new[] { exp }, loc), string.Empty, "hyperbolic tangent operation");
                        // Every case from here through "timelock" calls AssertPropertyExpression
                        // first, so these operators fail unless the context marks the current
                        // input as a property expression. The check runs before any operand is
                        // read, so the error points at this expression.
                        case "filter":
                            AssertPropertyExpression(deserializer, location);
                            return PropertyFilter.Deserialize(deserializer, location);
                        case "Pmin":
                            AssertPropertyExpression(deserializer, location);
                            // Pmin and Pmax each wrap one operand in a probability node.
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new MinimumProbabilityValue(exp, loc), string.Empty, "minimum probability value");
                        case "Pmax":
                            AssertPropertyExpression(deserializer, location);
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new MaximumProbabilityValue(exp, loc), string.Empty, "maximum probability value");
                        case "∀":
                            AssertPropertyExpression(deserializer, location);
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new ForAllPaths(exp, loc), string.Empty, "for-all-paths operator");
                        case "∃":
                            AssertPropertyExpression(deserializer, location);
                            return UnaryOperator.Deserialize(deserializer, location, (exp, loc) => new ExistsPath(exp, loc), string.Empty, "exists-path operator");
                        case "Emin":
                            AssertPropertyExpression(deserializer, location);
                            // Emin and Emax share ExpectedValue.Deserialize and differ only in the
                            // node built by the factory and the "minimum"/"maximum" word passed
                            // with it.
                            return ExpectedValue.Deserialize(deserializer, location, (expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, loc) => new MinimumExpectedValue(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, loc), "minimum");
                        case "Emax":
                            AssertPropertyExpression(deserializer, location);
                            return ExpectedValue.Deserialize(deserializer, location, (expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, loc) => new MaximumExpectedValue(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants, loc), "maximum");
                        case "Smin":
                            AssertPropertyExpression(deserializer, location);
                            // Smin and Smax follow the same pattern through
                            // SteadyStateValue.Deserialize.
                            return SteadyStateValue.Deserialize(deserializer, location, (expression, accumulation, loc) => new MinimumSteadyStateValue(expression, accumulation, loc), "minimum");
                        case "Smax":
                            AssertPropertyExpression(deserializer, location);
                            return SteadyStateValue.Deserialize(deserializer, location, (expression, accumulation, loc) => new MaximumSteadyStateValue(expression, accumulation, loc), "maximum");
                        case "U":
                            AssertPropertyExpression(deserializer, location);
                            // When the left operand compares equal to BooleanValue.True, "U"
                            // produces an Eventually on the right operand instead of an Until,
                            // with the same step, time and reward bounds. For example, true U goal
                            // is read as Eventually goal.
                            return BinaryPathOperator.Deserialize(deserializer, location, (left, right, stepBounds, timeBounds, rewardBounds, loc) => BooleanValue.True.Equals(left) ? new Eventually(right, stepBounds, timeBounds, rewardBounds, loc) : new Until(left, right, stepBounds, timeBounds, rewardBounds, loc), string.Empty, "until operator");
                        case "W":
                            AssertPropertyExpression(deserializer, location);
                            return BinaryPathOperator.Deserialize(deserializer, location, (left, right, stepBounds, timeBounds, rewardBounds, loc) => new WeakUntil(left, right, stepBounds, timeBounds, rewardBounds, loc), string.Empty, "weak until operator");
                        case "R":
                            AssertPropertyExpression(deserializer, location);
                            return BinaryPathOperator.Deserialize(deserializer, location, (left, right, stepBounds, timeBounds, rewardBounds, loc) => new Release(left, right, stepBounds, timeBounds, rewardBounds, loc), string.Empty, "release operator");
                        case "F":
                            AssertPropertyExpression(deserializer, location);
                            // F and G are unary path operators; their bounds are read by
                            // UnaryPathOperator.Deserialize and passed to the factory.
                            return UnaryPathOperator.Deserialize(deserializer, location, (exp, stepBounds, timeBounds, rewardBounds, loc) => new Eventually(exp, stepBounds, timeBounds, rewardBounds, loc), "n", "eventually operator");
                        case "G":
                            AssertPropertyExpression(deserializer, location);
                            return UnaryPathOperator.Deserialize(deserializer, location, (exp, stepBounds, timeBounds, rewardBounds, loc) => new Always(exp, stepBounds, timeBounds, rewardBounds, loc), "n", "always operator");
                        case "initial":
                            AssertPropertyExpression(deserializer, location);
                            // The state predicates "initial", "deadlock" and "timelock" have no
                            // operands, so only their location is built.
                            return new InitialStatePredicate(new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
                        case "deadlock":
                            AssertPropertyExpression(deserializer, location);
                            return new DeadlockStatePredicate(new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
                        case "timelock":
                            AssertPropertyExpression(deserializer, location);
                            return new TimelockStatePredicate(new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
                        default:
                            // Any unmatched operator string ends here with an error that quotes
                            // the string and points at the "op" attribute.
                            throw unknownOpException(opString, deserializer, location);

                    }
                }
                else if (deserializer.HasValue("distribution"))
                    return SamplingExpression.Deserialize(deserializer, location);
                else if (deserializer.HasValue("name"))
                    return NamedExpression.Deserialize(deserializer, location);                    
            }

            // Reached only when none of the four recognised keys is present; the error points at
            // the whole expression.
            throw new ErrorException(string.Empty, "Invalid expression.", 
                new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
        }

        /// <summary>
        /// Passes only when the "is-property-expression" context value exists and is true; a
        /// missing key and false both throw, and a present non-bool value fails the cast.
        /// </summary>
        private static void AssertPropertyExpression(IDeserializer deserializer, Location location)
        {
            if (!deserializer.HasContextValue("is-property-expression") || !(bool)deserializer.GetContextValue("is-property-expression"))
                throw new ErrorException(string.Empty, $"Property operators are not allowed outside of properties.",
                    new SerializationLocation((IDocumentPart)deserializer.GetContextValue("document-part"), location));
        }

        #endregion


        #region Constructors

        /// <summary>
        /// The null check guarantees that Location is never null on any constructed node.
        /// </summary>
        public Expression(ILocation location)
        {
            if (location is null)
                throw new ArgumentNullException(nameof(location));
            this.location = location;
        }

        #endregion


        #region Validation

        public abstract ValueSymbolType Type { get; }

        /// <summary>
        /// Structural equality implemented by each subclass; the sealed object.Equals below
        /// forwards here, so this overload receives null for any non-Expression argument.
        /// </summary>
        public abstract bool Equals(Expression element);

        /// <summary>
        /// By default a node is valid when all of its children are valid, so a leaf with no
        /// children is valid. All stops at the first invalid child, and later children are not
        /// checked or reported to eh.
        /// </summary>
        public virtual bool IsValid(ComponentErrorHandler eh)
        {
            return this.Children.All(child => child.IsValid(eh));
        }

        /// <summary>
        /// Type compatibility is tested one way, with expectedType.IsAssignableFrom(actualType). A
        /// mismatch throws IncompatibleTypesException instead of returning a result, aborting the
        /// caller.
        /// </summary>
        protected void CheckTypeEquivalence(ValueSymbolType expectedType, ValueSymbolType actualType, ILocation location)
        {
            if (!expectedType.IsAssignableFrom(actualType))
                throw new IncompatibleTypesException(expectedType, actualType, location);
        }

        #endregion


        #region Element properties

        public ILocation Location => this.location;

        /// <summary>
        /// Leaves keep this empty default; nodes with operands override it, and every recursive
        /// walk in this class goes through it.
        /// </summary>
        public virtual IEnumerable<Expression> Children
        {
            get { return Enumerable.Empty<Expression>(); }
        }

        /// <summary>
        /// Starts the walk with a null function set.
        /// </summary>
        public IEnumerable<Expression> Descendants => this.GetDescendants(null);

        /// <summary>
        /// Pre-order walk: the node itself first, then each child's subtree in Children order. For
        /// example, an Addition of a and b yields the Addition, then a, then b. The
        /// visitedFunctions set is only passed down here, for overrides to use.
        /// </summary>
        protected internal virtual IEnumerable<Expression> GetDescendants(HashSet<UserDefinedFunctionSymbol> visitedFunctions)
        {
            yield return this;

            foreach (var child in this.Children)
                foreach (var d in child.GetDescendants(visitedFunctions))
                    yield return d;
        }

        /// <summary>
        /// Collects the variable symbol of every VariableReference in the tree, with duplicates
        /// removed by Distinct.
        /// </summary>
        public IEnumerable<VariableSymbol> Variables => 
            this.Descendants.OfType<VariableReference>().Select(vr => vr.Variable).Distinct();

        #endregion


        #region Evaluation & Transformation

        /// <summary>
        /// Visitor hooks that each node type implements for itself, used by ExpressionComputation
        /// and ExpressionTransformer.
        /// </summary>
        protected internal abstract TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state);
        protected internal abstract Expression AcceptTraverse(ExpressionTransformer transformer);
        protected internal abstract Expression AcceptTransform(ExpressionTransformer transformer);

        #endregion


        #region Comparison

        /// <summary>
        /// Sealed so that object-based equality always goes through the typed Equals; the "as" cast
        /// turns any non-Expression into null.
        /// </summary>
        public sealed override bool Equals(object obj) => this.Equals(obj as Expression);

        #endregion


        #region Formatting

        private string DebuggerDisplay => this.Format();

        /// <summary>
        /// Uses ExpressionFormatter.Instance when no formatter is given, writes into a
        /// StringBuilder through StringBuilderTextStream and passes names on unchanged, even when
        /// null.
        /// </summary>
        public string Format(ExpressionFormatter formatter = null, UniqueNameSet names = null)
        {
            formatter = formatter ?? ExpressionFormatter.Instance;
            var output = new StringBuilder();
            formatter.Format(this, new StringBuilderTextStream(output), names);
            return output.ToString();
        }

        /// <summary>
        /// The interface members forward to Format with the default formatter.
        /// </summary>
        string IPelrifenFormattable.Format() => this.Format();
        string IPelrifenFormattable.Format(UniqueNameSet names) => this.Format(null, names);

        #endregion


        #region Analysis

        /// <summary>
        /// By default constant when all children are constant, so a node with no children counts as
        /// constant unless its type overrides this.
        /// </summary>
        public virtual bool IsConstant => this.Children.All(child => child.IsConstant);

        /// <summary>
        /// Returns the cached value when present; otherwise starts the computation with fresh,
        /// empty exclusion and function sets.
        /// </summary>
        public ExpressionClasses ExpressionClass
        {
            get {
                if (this.expressionClassComputed != 0)
                    return this.expressionClass;
                return this.ComputeExpressionClass(new HashSet<VariableSymbol>(), new HashSet<UserDefinedFunctionSymbol>());
            }
        }

        /// <summary>
        /// Combines this node's local class with every child's class using bitwise OR. For example,
        /// a local None with children classed A and B gives A | B. Each visited node caches its
        /// result, and a cached node returns it without reading the current excludeVariables or
        /// functionsSeen.
        /// </summary>
        internal ExpressionClasses ComputeExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            if (this.expressionClassComputed != 0)
                return this.expressionClass;

            this.expressionClass = this.Children.Aggregate(this.ComputeLocalExpressionClass(excludeVariables, functionsSeen), 
                (c, exp) => c | exp.ComputeExpressionClass(excludeVariables, functionsSeen));
            this.expressionClassComputed = 1;
            return this.expressionClass;
        }

        /// <summary>
        /// Leaves and other nodes contribute nothing by default; subclasses override this to add
        /// their own flags, and the two sets are passed in for their use.
        /// </summary>
        protected virtual ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.None;
        }

        #endregion
    }
}

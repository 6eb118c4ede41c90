/*
 * Defines the filter node of property expressions and an extension that tests the
 * property-operator flag. The filter applies one function (min, max, sum, avg, count, ∀, ∃,
 * argmin, argmax or values) to a values expression over the states picked out by a bool states
 * expression. A PropertyFilter is built either directly or by Deserialize, which reads the "fun",
 * "values" and "states" attributes and reports each missing or bad one. FunctionToString and
 * TryParseFunction convert between functions and their serialized names, and Type and IsValid
 * derive the result type and the allowed operand types from the function.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
    public static class PropertyExtensions
    {
        /// <summary>
        /// Every bit of ContainsPropertyOperator must be set in the expression's class; a partial
        /// overlap is not enough.
        /// </summary>
        public static bool ContainsPropertyOperator(this Expression expression)
        {
            return (expression.ExpressionClass & ExpressionClasses.ContainsPropertyOperator) == ExpressionClasses.ContainsPropertyOperator;
        }
    }

    public sealed class PropertyFilter : Expression
    {
        /// <summary>
        /// Set once in the constructor. values and states are never null, while function is stored
        /// without a range check.
        /// </summary>
        private readonly FilterFunction function;
        private readonly Expression values;
        private readonly Expression states;

        public PropertyFilter(FilterFunction function, Expression values, Expression states, ILocation location)
            : base(location)
        {
            if (values == null)
                throw new ArgumentNullException("values");
            if (states == null)
                throw new ArgumentNullException("states");
            this.function = function;
            this.values = values;
            this.states = states;
        }

        /// <summary>
        /// The function is written by its text name, so the output parses back through
        /// TryParseFunction in Deserialize.
        /// </summary>
        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "filter");
            serializer.AddValue("fun", FunctionToString(function));
            serializer.AddValue("values", values);
            serializer.AddValue("states", states);
        }

        /// <summary>
        /// Each attribute is checked in a fixed order. A missing attribute is reported at the
        /// filter itself. Read and parse errors are reported at the attribute's own path, and null
        /// values are rejected last. The caller must already have set the "document-part" context
        /// value.
        /// </summary>
        internal static PropertyFilter Deserialize(IDeserializer deserializer, Serialization.Location location)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var loc = new SerializationLocation(documentPart, location);

            string fun;
            if (!deserializer.HasValue("fun"))
                throw new ErrorException(string.Empty, "A property filter must have a \"fun\" attribute.", loc);
            if (!deserializer.TryGetString("fun", out fun))
                throw new ErrorException(string.Empty, "Error reading the \"fun\" attribute of a property filter.", new SerializationLocation(documentPart, location.PushOnPath("fun")));
            
            FilterFunction funEnum;
            // The name must match exactly, so text such as "Min" or "exists" is rejected here.
            if (!TryParseFunction(fun, out funEnum))
                throw new ErrorException(string.Empty, "Invalid value for the \"fun\" attribute of a property filter.", new SerializationLocation(documentPart, location.PushOnPath("fun")));

            Expression values;
            if (!deserializer.HasValue("values"))
                throw new ErrorException(string.Empty, "A property filter must have a \"values\" attribute.", loc);
            if (!deserializer.TryGetValue<Expression>("values", out values))
                throw new ErrorException(string.Empty, "Error reading the \"values\" attribute of a property filter.", new SerializationLocation(documentPart, location.PushOnPath("values")));
            if (values == null)
                throw new ErrorException(string.Empty, "The \"values\" attribute of a property filter must not be null.", new SerializationLocation(documentPart, location.PushOnPath("values")));

            Expression states;
            if (!deserializer.HasValue("states"))
                throw new ErrorException(string.Empty, "A property filter must have a \"states\" attribute.", loc);
            if (!deserializer.TryGetValue<Expression>("states", out states))
                throw new ErrorException(string.Empty, "Error reading the \"states\" attribute of a property filter.", new SerializationLocation(documentPart, location.PushOnPath("states")));
            if (states == null)
                throw new ErrorException(string.Empty, "The \"states\" attribute of a property filter must not be null.", new SerializationLocation(documentPart, location.PushOnPath("states")));
            
            return new PropertyFilter(funEnum, values, states, loc);
        }

        /// <summary>
        /// Yields values first, then states.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get { yield return values; yield return states; }
        }

        public override bool IsConstant
        {
            get { return false; }
        }

        /// <summary>
        /// Every filter flags itself as containing a property operator, whatever its operands are.
        /// </summary>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        /// <summary>
        /// The result type follows the function. min, max, sum and avg give real, count gives
        /// integer, and ∀ and ∃ give bool. For argmin, argmax and values the getter throws
        /// NotSupportedException, so Type must not be read for them. A function outside the named
        /// members throws InvalidOperationException.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                switch (function)
                {
                    case FilterFunction.Min:
                    case FilterFunction.Max:
                    case FilterFunction.Sum:
                    case FilterFunction.Avg:
                        return RealType.Instance;
                    case FilterFunction.Count:
                        return IntegerType.Instance;
                    case FilterFunction.ForAll:
                    case FilterFunction.Exists:
                        return BooleanType.Instance;
                    case FilterFunction.ArgMin:
                    case FilterFunction.ArgMax:
                    case FilterFunction.Values:
                        throw new NotSupportedException();
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Operand types are checked only after base validation passes. Each mismatch is reported
        /// through eh, and all of them are reported before false is returned.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var baseValid = base.IsValid(eh);
            bool thisValid = true;

            if (baseValid)
            {
                // the condition expression always must be a bool
                if (!BooleanType.Instance.IsAssignableFrom(states.Type))
                {
                    eh.Invoke(string.Empty, "Type error: expected \"bool\", found \"" + states.Type.ToString() + "\".", Severity.Error, states.Location);
                    thisValid = false;
                }

                // check the type of the filter clauses
                switch (function)
                {
                    case FilterFunction.Min:
                    case FilterFunction.Max:
                    case FilterFunction.Sum:
                    case FilterFunction.Avg:
                    case FilterFunction.ArgMin:
                    case FilterFunction.ArgMax:
                        // For example, sum over a bool values expression fails here with expected
                        // "real".
                        if (!RealType.Instance.IsAssignableFrom(values.Type))
                        {
                            eh.Invoke(string.Empty, "Type error: expected \"real\", found \"" + values.Type.ToString() + "\".", Severity.Error, values.Location);
                            thisValid = false;
                        }
                        break;
                    case FilterFunction.Count:
                    case FilterFunction.ForAll:
                    case FilterFunction.Exists:
                        // count, ∀ and ∃ need a bool values expression that is evaluated per
                        // selected state.
                        if (!BooleanType.Instance.IsAssignableFrom(values.Type))
                        {
                            eh.Invoke(string.Empty, "Type error: expected \"bool\", found \"" + values.Type.ToString() + "\".", Severity.Error, values.Location);
                            thisValid = false;
                        }
                        break;
                    case FilterFunction.Values:
                        // values accepts either type and reports an error only when the type fits
                        // neither bool nor real.
                        if (!BooleanType.Instance.IsAssignableFrom(values.Type) && !RealType.Instance.IsAssignableFrom(values.Type))
                        {
                            eh.Invoke(string.Empty, "Type error: expected \"bool\" or \"real\", found \"" + values.Type.ToString() + "\".", Severity.Error, values.Location);
                            thisValid = false;
                        }
                        break;
                    default:
                        // Reached only for a function value outside the enum's named members.
                        throw new InvalidOperationException();
                }
            }
            
            return baseValid && thisValid;
        }

        public override int GetHashCode()
        {
            // Mixes in the same three fields that Equals compares: the seed plus the function's
            // hash, then times 31 plus values, then times 31 plus states. The location takes no
            // part.
            var result = -770317911 + function.GetHashCode();
            result = result * 31 + values.GetHashCode();
            result = result * 31 + states.GetHashCode();
            return result;
        }

        public override bool Equals(Expression element)
        {
            // The reference check skips the field comparisons. null, or any other type, fails the
            // cast and gives false.
            if (this == element)
                return true;
            var other = element as PropertyFilter;
            return other != null && function == other.function && values.Equals(other.values) && states.Equals(other.states);
        }

        public FilterFunction Function
        {
            get { return function; }
        }

        public Expression Values
        {
            get { return values; }
        }

        public Expression States
        {
            get { return states; }
        }

        /// <summary>
        /// Shows only the function and not the operands, e.g. "filter(∃)".
        /// </summary>
        public override string ToString()
        {
            return "filter(" + FunctionToString(function) + ")";
        }

        /// <summary>
        /// Inverse of TryParseFunction for every named FilterFunction member. ∀ and ∃ are written
        /// as those symbols, not as words.
        /// </summary>
        public static string FunctionToString(FilterFunction function)
        {
            switch (function)
            {
                case FilterFunction.Min:
                    return "min";
                case FilterFunction.Max:
                    return "max";
                case FilterFunction.Sum:
                    return "sum";
                case FilterFunction.Avg:
                    return "avg";
                case FilterFunction.Count:
                    return "count";
                case FilterFunction.ForAll:
                    return "∀";
                case FilterFunction.Exists:
                    return "∃";
                case FilterFunction.ArgMin:
                    return "argmin";
                case FilterFunction.ArgMax:
                    return "argmax";
                case FilterFunction.Values:
                    return "values";
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Matches case-sensitively against exactly the names FunctionToString produces. When
        /// nothing matches, the out value is set to Min but false is returned, so callers must
        /// check the result before using the value.
        /// </summary>
        public static bool TryParseFunction(string str, out FilterFunction function)
        {
            switch (str)
            {
                case "min":
                    function = FilterFunction.Min;
                    return true;
                case "max":
                    function = FilterFunction.Max;
                    return true;
                case "sum":
                    function = FilterFunction.Sum;
                    return true;
                case "avg":
                    function = FilterFunction.Avg;
                    return true;
                case "count":
                    function = FilterFunction.Count;
                    return true;
                case "∀":
                    function = FilterFunction.ForAll;
                    return true;
                case "∃":
                    function = FilterFunction.Exists;
                    return true;
                case "argmin":
                    function = FilterFunction.ArgMin;
                    return true;
                case "argmax":
                    function = FilterFunction.ArgMax;
                    return true;
                case "values":
                    function = FilterFunction.Values;
                    return true;
                default:
                    function = FilterFunction.Min;
                    return false;
            }
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for
        /// PropertyFilter.
        /// </summary>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}

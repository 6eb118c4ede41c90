/*
 * Models a call of a built-in or user-defined function on an array of argument expressions as one
 * expression node. GetObjectData writes sqrt and exp as "pow" operations, writes other built-ins
 * as a unary or binary op, and writes user-defined functions as a "call" whose name comes from a
 * serializer context delegate. Deserialize reads only the "call" form back, resolving the name
 * through a "function-lookup" context delegate. GetDescendants, CollectVariables and
 * ComputeLocalExpressionClass step into a user-defined function's body and share a set of visited
 * functions, so each body is entered once per traversal even when functions call each other. Type
 * and IsValid derive the result type and check arity and argument types from the function symbol's
 * declared parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents a function call.
    /// </summary>
    public sealed class FunctionCall : Expression
    {
        /// <summary>
        /// The called symbol; the constructor guarantees it is non-null and never a
        /// ProbabilityDistributionSymbol.
        /// </summary>
        readonly FunctionSymbol function;
        /// <summary>
        /// Argument expressions in call order; the array reference passed to the constructor is
        /// kept and handed out as is by Children and Parameters.
        /// </summary>
        readonly Expression[] parameters;

        /// <summary>
        /// The argument count is not compared with the function's parameter count here; IsValid
        /// reports that mismatch instead.
        /// </summary>
        public FunctionCall(FunctionSymbol function, Expression[] parameters, ILocation location)
            : base(location)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            if (function is ProbabilityDistributionSymbol)
                throw new ArgumentException("Function calls cannot be used with probability distributions.");

            this.function = function;
            this.parameters = parameters;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // Sqrt is written as x pow 0.5, with the exponent as the decimal literal 0.5m.
            if (function == FunctionSymbol.Sqrt)
            {
                serializer.AddValue("op", "pow");
                serializer.AddValue("left", parameters[0]);
                serializer.AddValue("right", 0.5m);
            }
            else if (function == FunctionSymbol.Exp)
            {
                serializer.AddValue("op", "pow");
                // Exp is written as a power whose base is the string "e" and whose exponent is the
                // single argument.
                serializer.AddValue("left", "e");
                serializer.AddValue("right", parameters[0]);
            }
            else if (!(function is UserDefinedFunctionSymbol udf))
            {
                // Sign is exported as "sgn"; every other built-in uses the symbol's own name as
                // the operator.
                var functionName = function == FunctionSymbol.Sign ? "sgn" : function.Name;
                serializer.AddValue("op", functionName);
                // The layout follows the symbol's declared parameter count, not the argument
                // array: one parameter gives "exp", any other count writes only the first two
                // arguments as "left" and "right".
                if (function.Parameters.Length == 1)
                {
                    serializer.AddValue("exp", parameters[0]);
                }
                else
                {
                    serializer.AddValue("left", parameters[0]);
                    serializer.AddValue("right", parameters[1]);
                }
            }
            else
            {
                serializer.AddValue("op", "call");
                // The "function-names" context value must be a delegate mapping the user-defined
                // symbol to its exported name.
                serializer.AddValue("function", ((Func<UserDefinedFunctionSymbol, string>)serializer.GetContextValue("function-names"))(udf));
                serializer.AddValue("args", parameters);
            }
        }
        internal static FunctionCall Deserialize(IDeserializer deserializer, Serialization.Location location)
        {
            // Needs the "document-part" and "function-lookup" context values; parLocation is used
            // for errors about the call as a whole, and field errors point at the "function" or
            // "args" subpath.
            var parDocumentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var parLocation = new SerializationLocation(parDocumentPart, location);

            var parFunctionLookup = (Func<string, Serialization.Location, UserDefinedFunctionSymbol>)deserializer.GetContextValue("function-lookup");

            if (!deserializer.HasValue("function"))
                throw new ErrorException(string.Empty, "A function call must have a \"function\" attribute.", parLocation);
            if (!deserializer.TryGetString("function", out var parFunction))
                throw new ErrorException(string.Empty, "Error reading the \"function\" attribute of a function call.", new SerializationLocation(parDocumentPart, location.PushOnPath("function")));
            if (!SerializationHelpers.IsIdentifier(parFunction))
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(parDocumentPart, location.PushOnPath("function")));
            // The lookup receives the raw serialization location; if it returned null, the
            // constructor would reject it with ArgumentNullException.
            var parFunctionSymbol = parFunctionLookup(parFunction, location);

            if (!deserializer.HasValue("args"))
                throw new ErrorException(string.Empty, "A function call must have an \"args\" attribute.", parLocation);
            if (!deserializer.TryGetValue<Expression[]>("args", out var parArgs))
                throw new ErrorException(string.Empty, "Error reading the \"args\" attribute of a function call.", new SerializationLocation(parDocumentPart, location.PushOnPath("args")));
            // A null array and null elements are rejected here, but the argument count is left for
            // IsValid to check.
            if (parArgs == null)
                throw new ErrorException(string.Empty, "The \"args\" attribute of a function call must not be null.", new SerializationLocation(parDocumentPart, location.PushOnPath("args")));
            if (parArgs.Any(ae => ae is null))
                throw new ErrorException(string.Empty, "The \"args\" attribute of a function call must not contain null.", new SerializationLocation(parDocumentPart, location.PushOnPath("args")));

            return new FunctionCall(parFunctionSymbol, parArgs, parLocation);
        }

        /// <summary>
        /// Combines two expressions e1 and e2 into the expression max(e1, e2).
        /// No static type check is performed.
        /// </summary>
        public static Expression CombineMax(Expression e1, Expression e2, ILocation? location = null)
        {
            // With no location given, the merged locations of both operands are used.
            location ??= e1.Location.Merge(e2.Location);

            // Two numeric literals are folded, for example 3 and 5 give the literal 5; on equal
            // values the second operand's value is taken. Anything else becomes a max call without
            // type checks.
            if ((e1 is NumericValue e1m) && (e2 is NumericValue e2m))
            {
                return new NumericValue(e1m.Value > e2m.Value ? e1m.Value : e2m.Value, location);
            }

            return new FunctionCall(FunctionSymbol.Max, new Expression[] { e1, e2 }, location);
        }

        /// <summary>
        /// Combines two expressions e1 and e2 into the expression min(e1, e2).
        /// No static type check is performed.
        /// </summary>
        public static Expression CombineMin(Expression e1, Expression e2, ILocation? location = null)
        {
            // Same folding as CombineMax with the comparison reversed, for example 3 and 5 give 3.
            location ??= e1.Location.Merge(e2.Location);

            if ((e1 is NumericValue e1m) && (e2 is NumericValue e2m))
            {
                return new NumericValue(e1m.Value < e2m.Value ? e1m.Value : e2m.Value, location);
            }

            return new FunctionCall(FunctionSymbol.Min, new Expression[] { e1, e2 }, location);
        }

        public override IEnumerable<Expression> Children => parameters;
        /// <summary>
        /// The body of a user-defined function is yielded before this call's own descendants. The
        /// visited set is created lazily and passed down, so a recursive function f yields its body
        /// once; the inner call to f finds f already in the set and yields only its own
        /// descendants.
        /// </summary>
        protected internal override IEnumerable<Expression> GetDescendants(HashSet<UserDefinedFunctionSymbol>? visitedFunctions)
        {
            if (function is UserDefinedFunctionSymbol udf)
            {
                visitedFunctions ??= new HashSet<UserDefinedFunctionSymbol>();
                if (visitedFunctions.Add(udf))
                {
                    foreach (var item in udf.Body.GetDescendants(visitedFunctions))
                        yield return item;
                }
            }
            foreach (var item in base.GetDescendants(visitedFunctions))
                yield return item;
        }
        protected internal override void CollectVariables(HashSet<VariableSymbol> variables, ref HashSet<UserDefinedFunctionSymbol>? visitedFunctions)
        {
            // The argument variables are collected first; the set is passed by ref so that one
            // created here reaches the caller and later siblings.
            base.CollectVariables(variables, ref visitedFunctions);

            if (function is UserDefinedFunctionSymbol udf)
            {
                visitedFunctions ??= new HashSet<UserDefinedFunctionSymbol>();
                if (visitedFunctions.Add(udf))
                {
                    udf.Body.CollectVariables(variables, ref visitedFunctions);
                }
            }
        }
        /// <summary>
        /// A call to a user-defined function is never constant, whatever its arguments are.
        /// </summary>
        public override bool IsConstant => !(function is UserDefinedFunctionSymbol) && base.IsConstant;
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            // Every call is marked ContainsFunctionCall; a user-defined call also adds its body's
            // class the first time the function is seen.
            ExpressionClasses parRet = ExpressionClasses.ContainsFunctionCall;
            if (function is UserDefinedFunctionSymbol udf)
            {
                parRet |= ExpressionClasses.ContainsUserDefinedFunctionCall;
                if (!functionsSeen.Contains(udf))
                {
                    // The function is marked seen before its body is computed, so a recursive call
                    // stops here instead of looping.
                    functionsSeen.Add(udf);
                    // The function's parameter variables are excluded only in a copy, leaving the
                    // caller's exclusion set unchanged.
                    var parExcludeVariables = new HashSet<VariableSymbol>(excludeVariables);
                    parExcludeVariables.UnionWith(udf.Parameters.Select(p => p.Variable));
                    parRet |= udf.Body.ComputeExpressionClass(parExcludeVariables, functionsSeen);
                }
            }
            return parRet;
        }
        public override ValueSymbolType Type
        {
            get
            {
                if (function == FunctionSymbol.Max || function == FunctionSymbol.Min)
                {
                    // Max and min are int only when both arguments are assignable to int; for
                    // example max(int, real) is real.
                    if (!IntegerType.Instance.IsAssignableFrom(parameters[0].Type) || !IntegerType.Instance.IsAssignableFrom(parameters[1].Type))
                        return RealType.Instance;
                    return IntegerType.Instance;
                }
                else if (function == FunctionSymbol.Abs)
                {
                    if (!IntegerType.Instance.IsAssignableFrom(parameters[0].Type))
                        return RealType.Instance;
                    return IntegerType.Instance;
                }
                // All other functions use their declared result type.
                return function.Type;
            }
        }
        public override bool IsValid(ComponentErrorHandler eh)
        {
            // Argument types are checked only when the base validation passed and the count
            // matches, so indexing stays in range; every mismatching argument is reported through
            // eh, not just the first.
            var validType = base.IsValid(eh);

            var valid = true;
            if (parameters.Length != function.Parameters.Length)
            {
                eh(string.Empty, "Wrong number of parameters in function call: Expected " + function.Parameters.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", found " + parameters.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".", Severity.Error, Location);
                valid = false;
            }
            if (validType && valid)
            {
                for (int i = 0; i < parameters.Length; ++i)
                {
                    if (!function.Parameters[i].Type.IsAssignableFrom(parameters[i].Type))
                    {
                        eh(string.Empty, "Type error: expected \"" + function.Parameters[i].Type.ToString() + "\", found \"" + parameters[i].Type.ToString() + "\".", Severity.Error, parameters[i].Location);
                        valid = false;
                    }
                }
            }
            return validType && valid;
        }

        public override int GetHashCode()
        {
            // Seeded with the function's hash, then each argument is folded in order with factor
            // 31, so argument order affects the result, as it does in Equals.
            int result = 988398564;
            result += function.GetHashCode();
            foreach (var item in parameters)
            {
                result = result * 31 + item.GetHashCode();
            }
            return result;
        }
        public override bool Equals(Expression? element)
        {
            if (element == this)
                return true;
            if (!(element is FunctionCall fc))
                return false;

            // Equal means the same function symbol by == and pairwise equal arguments in the same
            // order.
            return function == fc.function && parameters.SequenceEqual(fc.parameters);
        }

        /// <summary>
        /// The function that is called.
        /// </summary>
        public FunctionSymbol Function => function;
        /// <summary>
        /// The arguments to the function.
        /// </summary>
        public Expression[] Parameters => parameters;

        /// <summary>
        /// Only the function name is shown; the arguments are left out.
        /// </summary>
        public override string ToString() => function.Name;

        /// <summary>
        /// Double dispatch: each visitor entry point calls the FunctionCall overload of the
        /// computation or transformer.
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

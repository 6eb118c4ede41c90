using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A function call.
    /// </summary>
    public sealed class FunctionCall : Expression
    {
        #region Fields
        /// <summary>
        /// Never null; the constructor rejects a null function, and a probability distribution
        /// symbol is never stored here.
        /// </summary>
        private readonly FunctionSymbol function;
        /// <summary>
        /// The array is stored as passed, not copied, so a caller that keeps the reference can
        /// still change the arguments after construction.
        /// </summary>
        private readonly Expression[] parameters;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new function call.
        /// </summary>
        /// <param name="function">The function that is called.</param>
        /// <param name="parameters">The function's parameter expressions.</param>
        /// <param name="location">The textual location of this element.</param>
        public FunctionCall(FunctionSymbol function, Expression[] parameters, ILocation location) : base(location)
        {
            if ( function == null )
                throw new ArgumentNullException("function");
            if ( parameters == null )
                throw new ArgumentNullException("parameters");

            // Distributions are refused here, so every FunctionCall names an ordinary built-in or
            // a user-defined function.
            if ( function is ProbabilityDistributionSymbol )
                throw new ArgumentException("Function calls cannot be used with probability distributions.");

            this.function = function;
            this.parameters = parameters;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Reads data from a serializer a prepares serialization of an object.
        /// </summary>
        /// <param name="serializer">The serializer that receives the object data.</param>
        public override void GetObjectData(ISerializer serializer)
        {
            // The interchange format is given sqrt(x) as pow(x, 0.5), so the built-in Sqrt symbol
            // is written with no operator of its own.
            if ( this.function == FunctionSymbol.Sqrt )
            {
                serializer.AddValue("op", "pow");
                serializer.AddValue("left", this.parameters[0]);
                serializer.AddValue("right", 0.5m);
            }
            else if ( this.function == FunctionSymbol.Exp )
            {
                // exp(x) is written as pow("e", x); the left operand is the named constant "e",
                // not an expression node.
                serializer.AddValue("op", "pow");
                serializer.AddValue("left", "e");
                serializer.AddValue("right", this.parameters[0]);
            }
            else if ( !(this.function is UserDefinedFunctionSymbol customFunction) )
            {
                // Map the symbol to a valid Jani identifier, even if the symbol's name might contain invalid characters.
                string janiName = this.function == FunctionSymbol.Sign ? "sgn" : this.function.Name;

                serializer.AddValue("op", janiName);

                // Built-ins with one declared parameter use the "exp" key and those with two use
                // "left" and "right". Arity comes from the symbol, so a call with too few
                // arguments throws here unless IsValid rejected it first.
                if ( this.function.Parameters.Length == 1 )
                {
                    serializer.AddValue("exp", this.parameters[0]);
                }
                else
                {
                    serializer.AddValue("left", this.parameters[0]);
                    serializer.AddValue("right", this.parameters[1]);
                }
            }
            else
            {
                serializer.AddValue("op", "call");
                // The writer must supply a "function-names" context value that maps each
                // user-defined symbol to its written name; without it this cast fails.
                serializer.AddValue("function", ((Func<UserDefinedFunctionSymbol, string>)serializer.GetContextValue("function-names"))(customFunction));
                serializer.AddValue("args", this.parameters);
            }
        }

        /// <summary>
        /// Reads a "call" node: the name is checked as an identifier and resolved through the
        /// "function-lookup" context before the args are read, so a bad name is reported before any
        /// arguments.
        /// </summary>
        internal new static FunctionCall Deserialize(IDeserializer deserializer, Location location)
        {
            var context = (IDocumentPart)deserializer.GetContextValue("document-part");
            var default_loc = new SerializationLocation(context, location);
            var function_lookup = (Func<string, Location, UserDefinedFunctionSymbol>)deserializer.GetContextValue("function-lookup");

            if ( !deserializer.HasValue("function") )
                throw new ErrorException(string.Empty, "A function call must have a \"function\" attribute.", default_loc);

            if ( !deserializer.TryGetString("function", out var function_name) )
                throw new ErrorException(string.Empty, "Error reading the \"function\" attribute of a function call.", new SerializationLocation(context, location.PushOnPath("function")));

            if ( !SerializationHelpers.IsIdentifier(function_name) )
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(context, location.PushOnPath("function")));

            // The lookup receives the node location so it can report an unknown name itself. Arity
            // is not checked here and is left to IsValid.
            var function = function_lookup(function_name, location);

            if ( !deserializer.HasValue("args") )
                throw new ErrorException(string.Empty, "A function call must have an \"args\" attribute.", default_loc);

            if ( !deserializer.TryGetValue("args", out Expression[] args) )
                throw new ErrorException(string.Empty, "Error reading the \"args\" attribute of a function call.", new SerializationLocation(context, location.PushOnPath("args")));
            if ( args == null )
                throw new ErrorException(string.Empty, "The \"args\" attribute of a function call must not be null.", new SerializationLocation(context, location.PushOnPath("args")));
            // Null entries are rejected here, so later code can dereference every argument without
            // a check.
            if ( args.Any(ae => ae == null) )
                throw new ErrorException(string.Empty, "The \"args\" attribute of a function call must not contain null.", new SerializationLocation(context, location.PushOnPath("args")));

            return new FunctionCall(function, args, default_loc);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the subelements of this expression.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                return this.parameters;
            }
        }

        /// <summary>
        /// Gets all descendants of this expression, including this expression.
        /// </summary>
        /// <param name="visitedPoints">The points that were previously visited or <c>null</c>.</param>
        /// <returns>All descendants of this expression.</returns>
        protected internal override IEnumerable<Expression> GetDescendants(HashSet<UserDefinedFunctionSymbol> visitedPoints)
        {
            // The body of a user-defined function is listed once per walk, before the call node
            // and its arguments. The shared set stops recursive functions from looping forever.
            if ( this.function is UserDefinedFunctionSymbol userDefinedFunction )
            {
                // This branch makes sure that user-defined functions are visited once only.
                if ( visitedPoints == null )
                    visitedPoints = new HashSet<UserDefinedFunctionSymbol>();

                // HashSet.Add returns false for a function already in the set, so a second call to
                // the same function, including a recursive one, adds nothing.
                if ( visitedPoints.Add(userDefinedFunction) )
                {
                    foreach ( var exp in userDefinedFunction.Body.GetDescendants(visitedPoints) )
                        yield return exp;
                }
            }

            foreach ( var exp in base.GetDescendants(visitedPoints) )
                yield return exp;
        }

        /// <summary>
        /// Gets whether this expression is constant as defined by the overriding classes.
        /// </summary>
        public override bool IsConstant
        {
            get
            {
                // A call to a user-defined function never counts as constant, even when every
                // argument is constant.
                return !(this.function is UserDefinedFunctionSymbol) && base.IsConstant;
            }
        }

        /// <summary>
        /// Calculates the expression class of this expression without considering the expression class of any subelement.
        /// </summary>
        /// <param name="excludeVariables">A reference to a set of variables to exclude from the expression class calculation or <c>null</c>.</param>
        /// <param name="functionsSeen">A reference to a set of functions that have been visited (to break recursion loops).</param>
        /// <returns>The expression class of this expression ignoring all subelements.</returns>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            var result = ExpressionClasses.ContainsFunctionCall;

            if ( this.function is UserDefinedFunctionSymbol userDefinedFunction )
            {
                result |= ExpressionClasses.ContainsUserDefinedFunctionCall;
                // The function is marked as seen before its body is classified, so a recursive
                // call inside the body ends at this check and does not recurse again.
                if ( !functionsSeen.Contains(userDefinedFunction) )
                {
                    // This branch catches function calls and traverses the function,
                    // whose resulting expression class is added to the current one.
                    // To avoid infinite loops, the function is added to the visited functions
                    // before its expression class is computed.
                    functionsSeen.Add(userDefinedFunction);
                    // The function's own parameters are excluded only while classifying its body.
                    // A fresh set leaves the caller's set untouched.
                    var newExcludeVariables = excludeVariables == null ? new HashSet<VariableSymbol>() : new HashSet<VariableSymbol>(excludeVariables);
                    newExcludeVariables.UnionWith(userDefinedFunction.Parameters.Select(p => p.Variable));
                    result |= userDefinedFunction.Body.ComputeExpressionClass(newExcludeVariables, functionsSeen);
                }
            }

            return result;
        }
        #endregion

        #region Type
        /// <summary>
        /// Gets the type of this expression.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                // Max, Min and Abs are typed from their arguments: int when every argument is
                // assignable to int, real otherwise. For example, max(1, 2.5) is real. This reads
                // parameters 0 and 1 without a length check.
                if ( this.function == FunctionSymbol.Max || this.function == FunctionSymbol.Min )
                {
                    if ( !IntegerType.Instance.IsAssignableFrom(this.parameters[0].Type) || !IntegerType.Instance.IsAssignableFrom(this.parameters[1].Type) )
                        return RealType.Instance;
                    else
                        return IntegerType.Instance;
                }
                else if ( this.function == FunctionSymbol.Abs )
                {
                    if ( !IntegerType.Instance.IsAssignableFrom(this.parameters[0].Type) )
                        return RealType.Instance;
                    else
                        return IntegerType.Instance;
                }
                else
                {
                    return this.function.Type;
                }
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validates this element.
        /// </summary>
        /// <param name="eh">A component error handler that collects errors during validation.</param>
        /// <returns><c>true</c> if this element is valid; otherwise, <c>false</c>.</returns>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool success = base.IsValid(eh);
            bool types_ok = true;

            // When the counts differ, the per-argument type checks are skipped, because indexing
            // by the declared parameters could run past the array.
            if ( this.parameters.Length != this.function.Parameters.Length )
            {
                eh(string.Empty, "Wrong number of parameters in function call: Expected " + this.function.Parameters.Length.ToString(CultureInfo.InvariantCulture) + ", found " + this.parameters.Length.ToString(CultureInfo.InvariantCulture) + ".", Severity.Error, this.Location);
                types_ok = false;
            }

            if ( success && types_ok )
            {
                for ( int i = 0; i < this.parameters.Length; i++ )
                {
                    if ( !this.function.Parameters[i].Type.IsAssignableFrom(this.parameters[i].Type) )
                    {
                        eh(string.Empty, "Type error: expected \"" + this.function.Parameters[i].Type.ToString() + "\", found \"" + this.parameters[i].Type.ToString() + "\".", Severity.Error, this.parameters[i].Location);
                        types_ok = false;
                    }
                }
            }

            // The non-short-circuit & makes sure both flags are combined after every check has
            // run.
            return success & types_ok;
        }
        #endregion

        #region Comparisons and Hash Code
        /// <summary>
        /// Gets a hash code for this object.
        /// </summary>
        /// <returns>A hash code for this object.</returns>
        public override int GetHashCode()
        {
            // The order of the arguments changes the hash: each step is h*31 + hash, so (a, b) and
            // (b, a) differ in general, just as SequenceEqual does.
            int hashCode = 988398564;

            hashCode += this.function.GetHashCode();

            foreach ( var exp in this.parameters )
                hashCode = hashCode * 31 + exp.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            if ( (object)element == this )
                return true;

            // Symbols are compared by reference, and the arguments are compared in order with
            // their own Equals.
            return (element is FunctionCall func) && this.function == func.function 
                && this.parameters.SequenceEqual(func.parameters);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the function.
        /// </summary>
        public FunctionSymbol Function
        {
            get
            {
                return this.function;
            }
        }

        /// <summary>
        /// Gets the function parameters.
        /// </summary>
        public Expression[] Parameters
        {
            get
            {
                return this.parameters;
            }
        }

        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            // Only the function name is returned; the arguments are not printed.
            return this.function.Name;
        }
        #endregion

        #region Expression Computation/Visiting
        /// <summary>
        /// Accepts the expression computation with no expression transformation.
        /// </summary>
        /// <typeparam name="TState">The state type of the expression computation.</typeparam>
        /// <typeparam name="TResult">The result type of the expression computation.</typeparam>
        /// <param name="computation">The expression computation.</param>
        /// <param name="state">An arbitrary value that is passed on to all node computation operations.</param>
        /// <returns>The computation result at the root of the expression.</returns>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        /// <summary>
        /// Accepts an expression transformer for a bottom-up transformation of the expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accepts an expression transformer for a naive but fast transformation of this expression.
        /// </summary>
        /// <param name="transformer">The expression transformer.</param>
        /// <returns>The transformed expression.</returns>
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
        #endregion
    }
}

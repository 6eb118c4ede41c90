using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A nondeterministic selection.
    /// </summary>
    public sealed class Nondeterministic : Expression
    {
        #region Fields
        /// <summary>
        /// The bound variable is local to this selection. The constraint is read with this variable
        /// in scope.
        /// </summary>
        private readonly VariableReference variable;
        private readonly Expression constraint;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new nondeterministic selection.
        /// </summary>
        /// <param name="variable">The variable to use.</param>
        /// <param name="constraint">The constraint.</param>
        /// <param name="location">The textual location of this element.</param>
        public Nondeterministic(VariableReference variable, Expression constraint, ILocation location = null) : base(location ?? variable.Location.Merge(constraint.Location))
        {
            if ( variable == null )
                throw new ArgumentNullException("variable");
            if ( constraint == null )
                throw new ArgumentNullException("constraint");

            this.variable = variable;
            this.constraint = constraint;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Reads data from a serializer a prepares serialization of an object.
        /// </summary>
        /// <param name="serializer">The serializer that receives the object data.</param>
        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "nondet");

            // A clone is used so that names reserved while the bound variable is written do not
            // leak into the writer's shared set.
            var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();

            using ( serializer.PushContextValue("variable-names", (Func<VariableSymbol, string>)(sym => variableNamesSet.GetName(sym, sym.Name))) )
            {
                serializer.AddValue("var", this.variable);
                serializer.AddValue("exp", this.constraint);
            }
        }

        internal new static Nondeterministic Deserialize(IDeserializer deserializer, Location location)
        {
            var context = (IDocumentPart)deserializer.GetContextValue("document-part");
            var default_loc = new SerializationLocation(context, location);

            if ( !deserializer.HasValue("var") )
                throw new ErrorException(string.Empty, "A nondeterministic selection must have a \"var\" attribute.", default_loc);

            var identifier_loc = new SerializationLocation(context, location.PushOnPath("var"));

            if ( !deserializer.TryGetString("var", out string identifier) )
                throw new ErrorException(string.Empty, "Error reading the \"var\" attribute of a nondeterministic selection.", identifier_loc);
            if ( !SerializationHelpers.IsIdentifier(identifier) )
                throw new ErrorException(string.Empty, "Invalid identifier.", identifier_loc);

            // The bound variable is always created fresh as a real-typed symbol, matching the Type
            // and IsValid of this node.
            var variable = new VariableReference(new VariableSymbol(identifier, RealType.Instance, false, identifier_loc), identifier_loc);

            // new never yields null, so this check never throws.
            if ( variable == null )
                throw new ErrorException(string.Empty, "Invalid value for the \"var\" attribute of a nondeterministic selection.", identifier_loc);

            if ( !deserializer.HasValue("exp") )
                throw new ErrorException(string.Empty, "A nondeterministic selection must have a \"exp\" attribute.", default_loc);

            var outerVariableLookup = (Func<string, VariableSymbol>)deserializer.GetContextValue("variable-lookup");
            Expression exp;

            // Inside "exp", the bound name shadows any outer variable of the same name; all other
            // names go to the outer lookup.
            Func<string, VariableSymbol> variableLookup =
                s => s == variable.Variable.Name ? variable.Variable : outerVariableLookup(s);

            // The scope is pushed only while "exp" is read, so it ends with the using block, even
            // when an error is thrown.
            using ( deserializer.PushContextValue("variable-lookup", variableLookup) )
            {
                if ( !deserializer.TryGetValue("exp", out exp) )
                    throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a nondeterministic selection.", new SerializationLocation(context, location.PushOnPath("exp")));
                if ( exp == null )
                    throw new ErrorException(string.Empty, "The \"exp\" attribute of a nondeterministic selection must not be null.", new SerializationLocation(context, location.PushOnPath("exp")));
            }

            return new Nondeterministic(variable, exp, default_loc);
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
                yield return this.variable;
                yield return this.constraint;
            }
        }

        /// <summary>
        /// Gets whether this expression is constant as defined by the overriding classes.
        /// </summary>
        public override bool IsConstant
        {
            get
            {
                // Never constant, because the value is chosen freely on each evaluation.
                return false;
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
            return ExpressionClasses.ContainsNondeterminism;
        }

        /// <summary>
        /// Returns <c>true</c> if this selections is a closed or open interval selection (x &gt;= lb and x &lt;= ub and ...).
        /// </summary>
        /// <param name="interval">Receives the interval.</param>
        /// <returns><c>true</c> if this selection is an interval selection; otherwise <c>false</c>.</returns>
        public bool IsInterval(out ExpressionInterval interval)
        {
            // The accepted shapes are one comparison, or an And of exactly two comparisons. Deeper
            // And chains return false.
            interval = new ExpressionInterval();

            bool hasLB = false;
            bool hasUB = false;

            // Unpack comparisons.

            var comparisons = new Comparison[2];
            var binary = constraint as BooleanAnd;

            if ( binary == null )
                comparisons[0] = constraint as Comparison;
            else
            {
                comparisons[0] = binary.Left as Comparison;
                comparisons[1] = binary.Right as Comparison;

                if ( comparisons[1] == null )
                    return false;
            }

            if ( comparisons[0] == null )
                return false;

            // Process comparisons.

            for ( int i = 0; i < comparisons.Length; i++ )
            {
                var comparison = comparisons[i];

                if ( comparison != null )
                {
                    // When the variable is on the right, the comparison is flipped, so 3 < x
                    // becomes x > 3. If neither side is the variable, the Equals check below
                    // fails.
                    var left = comparison.Left as VariableReference;

                    if ( !variable.Equals(left) )
                    {
                        comparison = comparison.Flip();
                        left = comparison.Left as VariableReference;
                    }

                    // Comparisons must be on this exact variable; a bound of x on another variable
                    // does not count.
                    if ( !variable.Equals(left) )
                        return false;

                    // Each bound may be set only once. Equal fixes both bounds, so x == c yields
                    // [c, c], and any second comparison then fails.
                    switch ( comparison.Operator )
                    {
                        case ComparisonOperator.GreaterThan:
                            if ( hasLB )
                                return false;
                            interval = new ExpressionInterval(comparison.Right, false, interval.Upper, interval.IsUpperInclusive);
                            hasLB = true;
                            break;

                        case ComparisonOperator.GreaterThanOrEqual:
                            if ( hasLB )
                                return false;
                            interval = new ExpressionInterval(comparison.Right, true, interval.Upper, interval.IsUpperInclusive);
                            hasLB = true;
                            break;

                        case ComparisonOperator.LessThan:
                            if ( hasUB )
                                return false;
                            interval = new ExpressionInterval(interval.Lower, interval.IsLowerInclusive, comparison.Right, false);
                            hasUB = true;
                            break;

                        case ComparisonOperator.LessThanOrEqual:
                            if ( hasUB )
                                return false;
                            interval = new ExpressionInterval(interval.Lower, interval.IsLowerInclusive, comparison.Right, true);
                            hasUB = true;
                            break;

                        case ComparisonOperator.Equal:
                            if ( hasLB || hasUB )
                                return false;
                            interval = new ExpressionInterval(comparison.Right, true, comparison.Right, true);
                            hasLB = hasUB = true;
                            break;

                        default:
                            return false;
                    }
                }
            }

            // A side with no comparison keeps the default of a new ExpressionInterval, so x >= 0
            // alone succeeds with only a lower bound.
            return true;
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
                return RealType.Instance;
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

            if ( success )
            {
                // Both types are checked only once the children are valid.
                if ( !RealType.Instance.IsAssignableFrom(this.variable.Type) )
                {
                    eh(string.Empty, "Type error: expected \"real\", found \"" + this.variable.Type.ToString() + "\".", Severity.Error, this.variable.Location);
                    types_ok = false;
                }

                if ( !BooleanType.Instance.IsAssignableFrom(this.constraint.Type) )
                {
                    eh(string.Empty, "Type error: expected \"bool\", found \"" + this.constraint.Type.ToString() + "\".", Severity.Error, this.constraint.Location);
                    types_ok = false;
                }
            }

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
            // The bound variable is part of the hash, so two selections that differ only in their
            // variable's identity may be unequal.
            return (-392618376 + this.variable.GetHashCode()) * 31 + this.constraint.GetHashCode();
        }

        /// <summary>
        /// Determines equality to a specified expression.
        /// </summary>
        /// <param name="element">Any expression.</param>
        /// <returns><c>true</c> if this expression is the same as the specified expression; otherwise, <c>false</c>.</returns>
        public override bool Equals(Expression element)
        {
            if ( (object)this == element )
                return true;

            return (element is Nondeterministic nd) && this.variable.Equals(nd.variable) && this.constraint.Equals(nd.constraint);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the variable.
        /// </summary>
        public VariableReference Variable
        {
            get
            {
                return this.variable;
            }
        }

        /// <summary>
        /// Gets the constraint.
        /// </summary>
        public Expression Constraint
        {
            get
            {
                return this.constraint;
            }
        }


        /// <summary>
        /// Gets a string representation of this object.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            return "any";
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

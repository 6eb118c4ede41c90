/*
 * Models choosing any value for a real variable that satisfies a Boolean constraint, as an
 * expression of real type whose expression class is always nondeterministic. It serializes as op
 * "nondet" with the variable and the constraint. Deserialize rebuilds it and gives the constraint
 * a variable lookup that resolves the bound name to the new symbol. IsInterval recognizes
 * constraints made of one or two comparisons against the variable and turns them into an
 * ExpressionInterval. The Accept methods dispatch to the overloads for this node type on a
 * computation or transformer.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents a nondeterministic selection.
    /// </summary>
    public sealed class Nondeterministic : Expression
    {
        readonly VariableReference variable;
        readonly Expression constraint;

        /// <summary>
        /// When no location is given, the node spans from the variable's location to the
        /// constraint's.
        /// </summary>
        public Nondeterministic(VariableReference variable, Expression constraint, ILocation? location = null)
            : base(location ?? variable.Location.Merge(constraint.Location))
        {
            ArgumentNullException.ThrowIfNull(variable);
            ArgumentNullException.ThrowIfNull(constraint);

            this.variable = variable;
            this.constraint = constraint;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "nondet");
            // Names come from a clone of the context's "variable-names-set", so names handed out
            // while writing this node leave the outer set as it was.
            var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();
            // The pushed "variable-names" function is active only until the using block ends, so
            // it covers exactly the var and exp values written inside it.
            using (serializer.PushContextValue("variable-names", (Func<VariableSymbol, string>)(sym => variableNamesSet.GetName(sym, sym.Name))))
            {
                serializer.AddValue("var", variable);
                serializer.AddValue("exp", constraint);
            }
        }
        internal static Nondeterministic Deserialize(IDeserializer deserializer, Serialization.Location location)
        {
            // Every error location pairs the document part taken from the context with the path
            // inside the serialized data.
            var parDocumentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var parLocation = new SerializationLocation(parDocumentPart, location);

            if (!deserializer.HasValue("var"))
                throw new ErrorException(string.Empty, "A nondeterministic selection must have a \"var\" attribute.", parLocation);
            var parVarLocation = new SerializationLocation(parDocumentPart, location.PushOnPath("var"));
            if (!deserializer.TryGetString("var", out var parVar))
                throw new ErrorException(string.Empty, "Error reading the \"var\" attribute of a nondeterministic selection.", parVarLocation);
            if (!SerializationHelpers.IsIdentifier(parVar))
                throw new ErrorException(string.Empty, "Invalid identifier.", parVarLocation);
            // The bound variable is always created as a real-typed symbol at the location of the
            // "var" attribute.
            var parVariable = new VariableReference(new VariableSymbol(parVar, RealType.Instance, false, false, parVarLocation), parVarLocation);

            if (!deserializer.HasValue("exp"))
                throw new ErrorException(string.Empty, "A nondeterministic selection must have a \"exp\" attribute.", parLocation);
            var parOuterVariableLookup = (Func<string, VariableSymbol>)deserializer.GetContextValue("variable-lookup");
            Expression parExpression;
            // A name equal to the bound variable resolves to the new symbol and shadows any outer
            // variable of the same name. Every other name falls through to the outer lookup.
            Func<string, VariableSymbol> parVariableLookup = s => s == parVariable.Variable.Name ? parVariable.Variable : parOuterVariableLookup(s);
            // The lookup must be pushed before "exp" is read, because the constraint refers to the
            // bound variable by name. It is popped again when the using block ends.
            using (deserializer.PushContextValue("variable-lookup", parVariableLookup))
            {
                if (!deserializer.TryGetValue("exp", out parExpression))
                    throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a nondeterministic selection.", new SerializationLocation(parDocumentPart, location.PushOnPath("exp")));
                // A present but null "exp" is rejected separately from a read failure, with its
                // own message.
                if (parExpression == null)
                    throw new ErrorException(string.Empty, "The \"exp\" attribute of a nondeterministic selection must not be null.", new SerializationLocation(parDocumentPart, location.PushOnPath("exp")));
            }

            // The node gets the location of the whole selection rather than a merge of its parts.
            return new Nondeterministic(parVariable, parExpression, parLocation);
        }
        /// <summary>
        /// The variable reference is yielded before the constraint.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return variable;
                yield return constraint;
            }
        }
        public override bool IsConstant => false;
        /// <summary>
        /// Reported as nondeterministic whatever the variable or constraint contain. The exclusion
        /// sets are not consulted.
        /// </summary>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsNondeterminism;
        }

        /// <summary>
        /// Returns true and fills interval when the constraint is one comparison, or a BooleanAnd
        /// of two, each with the variable on one side and a greater, less or equal operator. For
        /// example, x &gt;= 0 &amp;&amp; x &lt; 5 gives lower 0 inclusive and upper 5 exclusive,
        /// and x = 3 gives [3, 3]. Any other shape returns false.
        /// </summary>
        public bool IsInterval(out ExpressionInterval interval)
        {
            // A side that no comparison sets keeps the value it has in the default
            // ExpressionInterval.
            interval = default;
            var gotLower = false;
            var gotUpper = false;

            var comparisons = new Comparison?[2];
            if (constraint is BooleanAnd ba)
            {
                // Both sides of a BooleanAnd must be comparisons. A missing right one returns
                // here; a missing left one is caught by the check below.
                comparisons[0] = ba.Left as Comparison;
                comparisons[1] = ba.Right as Comparison;
                if (comparisons[1] is null)
                    return false;
            }
            else
            {
                comparisons[0] = constraint as Comparison;
            }
            if (comparisons[0] is null)
                return false;

            // In the single-comparison case the second slot stays null and is skipped.
            for (int i = 0; i < comparisons.Length; ++i)
                if (comparisons[i] is not null)
                {
                    var vr = comparisons[i]!.Left as VariableReference;
                    // If the variable is not on the left, the comparison is flipped and its left
                    // side is checked again, so a variable on the right is accepted too. If the
                    // variable is on neither side, the method returns false.
                    if (!variable.Equals(vr))
                    {
                        comparisons[i] = comparisons[i]!.Flip();
                        vr = comparisons[i]!.Left as VariableReference;
                    }

                    if (!variable.Equals(vr))
                        return false;

                    switch (comparisons[i]!.Operator)
                    {
                        case ComparisonOperator.GreaterThan:
                            // Each side may be set only once, so two lower bounds such as x > 1 &&
                            // x >= 2 return false rather than choosing the tighter one.
                            if (gotLower)
                                return false;
                            // Only the lower half is replaced. The upper bound and its flag are
                            // carried over from whatever has been set so far.
                            interval = new ExpressionInterval(comparisons[i]!.Right, false, interval.Upper, interval.IsUpperInclusive);
                            gotLower = true;
                            break;
                        case ComparisonOperator.GreaterThanOrEqual:
                            if (gotLower)
                                return false;
                            interval = new ExpressionInterval(comparisons[i]!.Right, true, interval.Upper, interval.IsUpperInclusive);
                            gotLower = true;
                            break;
                        case ComparisonOperator.LessThan:
                            if (gotUpper)
                                return false;
                            // Only the upper half is replaced, and the lower bound set so far is
                            // kept.
                            interval = new ExpressionInterval(interval.Lower, interval.IsLowerInclusive, comparisons[i]!.Right, false);
                            gotUpper = true;
                            break;
                        case ComparisonOperator.LessThanOrEqual:
                            if (gotUpper)
                                return false;
                            interval = new ExpressionInterval(interval.Lower, interval.IsLowerInclusive, comparisons[i]!.Right, true);
                            gotUpper = true;
                            break;
                        case ComparisonOperator.Equal:
                            // Equality fixes both bounds to the same inclusive value, so it cannot
                            // be combined with any other comparison.
                            if (gotLower || gotUpper)
                                return false;
                            interval = new ExpressionInterval(comparisons[i]!.Right, true, comparisons[i]!.Right, true);
                            gotLower = true;
                            gotUpper = true;
                            break;
                        default:
                            // Any other operator means the constraint is not an interval.
                            return false;
                    }
                }
            return true;
        }
        public override ValueSymbolType Type => RealType.Instance;
        public override bool IsValid(ComponentErrorHandler eh)
        {
            // The type checks run only when the base checks pass. Errors are reported through eh,
            // and the result is false if either part fails.
            var commonValid = base.IsValid(eh);

            var valid = true;
            if (commonValid)
            {
                // The variable must be assignable to real and the constraint to bool. Each
                // mismatch is reported on its own, so both can be reported in one call.
                if (!RealType.Instance.IsAssignableFrom(variable.Type))
                {
                    eh(string.Empty, "Type error: expected \"real\", found \"" + variable.Type.ToString() + "\".", Severity.Error, variable.Location);
                    valid = false;
                }
                if (!BooleanType.Instance.IsAssignableFrom(constraint.Type))
                {
                    eh(string.Empty, "Type error: expected \"bool\", found \"" + constraint.Type.ToString() + "\".", Severity.Error, constraint.Location);
                    valid = false;
                }
            }

            return commonValid && valid;
        }

        public override int GetHashCode()
        {
            // Combines the hashes of the variable and the constraint, the same two fields that
            // Equals compares.
            int result = -392618376 + variable.GetHashCode();
            result = result * 31 + constraint.GetHashCode();
            return result;
        }
        public override bool Equals(Expression? element)
        {
            // A reference match returns at once. Otherwise two selections are equal when their
            // variables and constraints are equal.
            if (this == element)
                return true;
            if (!(element is Nondeterministic a))
                return false;

            return variable.Equals(a.variable) && constraint.Equals(a.constraint);
        }
        /// <summary>
        /// The state variable the expression assigns to.
        /// </summary>
        public VariableReference Variable => variable;
        /// <summary>
        /// The constraint given for the state variable.
        /// </summary>
        public Expression Constraint => constraint;

        /// <summary>
        /// Prints only "any", without the variable or the constraint.
        /// </summary>
        public override string ToString() => "any";

        /// <summary>
        /// Each Accept method calls the Nondeterministic overload on the computation or
        /// transformer, so visitors can handle this node type specifically.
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

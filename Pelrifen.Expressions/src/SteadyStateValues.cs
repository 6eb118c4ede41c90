/*
 * Represents long-run average values of a numeric expression, either maximized ("Smax") or
 * minimized ("Smin"), accumulated over steps, time and/or exits. SteadyStateValue holds the
 * expression and the RewardAccumulations flags and handles serialization, validation, hashing and
 * equality. The two sealed subclasses add the operator name, a hash seed and visitor dispatch.
 * Both share Deserialize: each passes a constructor delegate and a word for error messages, and
 * Deserialize reads "exp" and "accumulate". It turns a bool exp into a 1/0 choice and picks a
 * default accumulation when none is given.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
    public abstract class SteadyStateValue : Expression
    {
        /// <summary>
        /// Both fields are fixed at construction. expression is the averaged quantity, and
        /// accumulation is a flag set drawn from Steps, Time and Exit.
        /// </summary>
        protected readonly Expression expression;
        protected readonly RewardAccumulations accumulation;

        /// <summary>
        /// This name is written as "op" by GetObjectData, e.g. "Smax".
        /// </summary>
        protected abstract string JaniOperator
        {
            get;
        }

        /// <summary>
        /// Without an explicit location, the node takes the expression's location.
        /// </summary>
        protected SteadyStateValue(Expression expression, RewardAccumulations accumulation, ILocation location)
            : base(location ?? expression.Location)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");
            this.expression = expression;
            this.accumulation = accumulation;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", JaniOperator);
            serializer.AddValue("exp", expression);
            // Flags are written in the fixed order steps, time, exit. For example, Steps|Exit
            // gives ["steps","exit"], and None gives an empty list, which Deserialize rejects.
            List<string> acc = new List<string>(3);
            if ((accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
                acc.Add("steps");
            if ((accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
                acc.Add("time");
            if ((accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit)
                acc.Add("exit");
            serializer.AddValue("accumulate", acc);
        }

        /// <summary>
        /// The constructor delegate builds the concrete subclass, and maxMin is used only in error
        /// text, so the same routine serves both Smax and Smin.
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Serialization.Location location, Func<Expression, RewardAccumulations, ILocation, Expression> constructor, string maxMin)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var loc = new SerializationLocation(documentPart, location);

            Expression expr;

            // "is-property-expression" is false only while exp is read; the using block ends that
            // context value afterwards.
            using (deserializer.PushContextValue("is-property-expression", false))
            {
                if (!deserializer.HasValue("exp"))
                    throw new ErrorException(string.Empty, "A " + maxMin + " long-run average value must have an \"exp\" attribute.", loc);
                if (!deserializer.TryGetValue<Expression>("exp", out expr))
                    throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a " + maxMin + " long-run average value.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
                if (expr == null)
                    throw new ErrorException(string.Empty, "The \"exp\" attribute of a " + maxMin + " long-run average value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("exp")));    
            }

            RewardAccumulations accumulate;
            // Without "accumulate", the default depends on exp's type. A bool exp "up" becomes (up
            // ? 1 : 0) accumulated on Time, while a numeric exp is accumulated on Steps.
            if (!deserializer.HasValue("accumulate"))
            {
                // default
                if (BooleanType.Instance.IsAssignableFrom(expr.Type))
                {
                    // for bool expressions, transform to (expr ? 1 : 0) and accumulate on time
                    expr = new Choice(expr, new NumericValue(1, expr.Location), new NumericValue(0, expr.Location), expr.Location);
                    accumulate = RewardAccumulations.Time;
                }
                else
                {
                    accumulate = RewardAccumulations.Steps;
                }
            }
            else
            {
                // transform bool expression 'expr' to '(expr ? 1 : 0)'
                if (BooleanType.Instance.IsAssignableFrom(expr.Type))
                    expr = new Choice(expr, new NumericValue(1, expr.Location), new NumericValue(0, expr.Location), expr.Location);

                string[] acc;
                if (!deserializer.TryGetValue<string[]>("accumulate", out acc))
                    throw new ErrorException(string.Empty, "Error reading the \"accumulate\" attribute of a " + maxMin + " long-run average value.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                if (acc == null)
                    throw new ErrorException(string.Empty, "The \"accumulate\" attribute of a " + maxMin + " long-run average value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                // An empty array is rejected here; it would otherwise leave the flags at None.
                if (acc.Length == 0)
                    throw new ErrorException(string.Empty, "The \"accumulate\" attribute of a long-run average value must not be an empty array.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                
                // Names are ORed in, so duplicates do no harm: ["time","time"] gives Time and
                // ["steps","exit"] gives Steps|Exit. An unknown name is reported at the path of
                // its index.
                accumulate = RewardAccumulations.None;
                for (int i = 0; i < acc.Length; ++i)
                {
                    if (acc[i] == "steps")
                        accumulate |= RewardAccumulations.Steps;
                    else if (acc[i] == "time")
                        accumulate |= RewardAccumulations.Time;
                    else if (acc[i] == "exit")
                        accumulate |= RewardAccumulations.Exit;
                    else
                        throw new ErrorException(string.Empty, "Invalid element \"" + acc[i] + "\" in the \"accumulate\" attribute of a " + maxMin + " long-run average value.", new SerializationLocation(documentPart, location.PushOnPath("accumulate").PushOnPath(i)));
                }
            }

            // The already converted exp and the parsed flags go to the subclass constructor along
            // with the location.
            return constructor(expr, accumulate, loc);
        }

        public override IEnumerable<Expression> Children
        {
            // The single child is read through the Expression property, which returns the
            // expression field.
            get { yield return Expression; }
        }

        public override bool IsConstant
        {
            get { return false; }
        }

        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override ValueSymbolType Type
        {
            get { return RealType.Instance; }
        }

        /// <summary>
        /// The accumulation check runs even when base validation fails. The numeric-type and
        /// property-operator checks on expression run only when base validation passes. Every
        /// failure is reported before false is returned.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var baseValid = base.IsValid(eh);
            bool thisValid = true;

            // accumulation of steps, time, exit
            if (accumulation == RewardAccumulations.None || (accumulation & ~(RewardAccumulations.Steps | RewardAccumulations.Time | RewardAccumulations.Exit)) != 0)
            {
                eh.Invoke(string.Empty, "Invalid reward accumulation conditions in long-run average value.", Severity.Error, Location);
                thisValid = false;
            }

            if (baseValid)
            {
                // the expression to accumulate has to be numeric
                if (!expression.Type.IsNumeric)
                {
                    eh.Invoke(string.Empty, "Type error: expected numeric type, found \"" + expression.Type.ToString() + "\".", Severity.Error, expression.Location);
                    thisValid = false;
                }

                // the expression to accumulate may not contain property operators
                if (expression.ContainsPropertyOperator())
                {
                    eh.Invoke(string.Empty, "The reward expression of a long-run average value must not contain property operators.", Severity.Error, expression.Location);
                    thisValid = false;
                }
            }

            return baseValid && thisValid;
        }

        /// <summary>
        /// The accumulation flags are not mixed into the hash, though Equals below does compare
        /// them.
        /// </summary>
        protected virtual int GetHashCode(int result)
        {
            result = result * 31 + expression.GetHashCode();
            return result;
        }

        protected bool Equals(SteadyStateValue other)
        {
            // null, as produced by a failed cast in a subclass Equals, gives false. Otherwise both
            // the accumulation and the expression must match.
            return
                other != null &&
                accumulation == other.accumulation &&
                expression.Equals(other.expression);
        }

        public Expression Expression
        {
            get { return expression; }
        }

        public RewardAccumulations Accumulation
        {
            get { return accumulation; }
        }
    }

    /// <summary>
    /// The maximizing long-run average; it adds only the operator name, the seed and dispatch to
    /// SteadyStateValue.
    /// </summary>
    public sealed class MaximumSteadyStateValue : SteadyStateValue
    {
        public MaximumSteadyStateValue(Expression expression, RewardAccumulations accumulation, ILocation location = null)
            : base(expression, accumulation, location)
        {
        }

        protected override string JaniOperator
        {
            get
            {
                return "Smax";
            }
        }

        public override int GetHashCode()
        {
            // The hash is this seed times 31 plus the expression's hash. The seed differs from
            // MinimumSteadyStateValue's, so the kind is an input to the hash.
            return base.GetHashCode(698902295);
        }

        public override bool Equals(Expression element)
        {
            // A MinimumSteadyStateValue, or any other type, becomes null and compares unequal even
            // when its expression and flags match.
            return Equals(element as MaximumSteadyStateValue);
        }

        public override string ToString()
        {
            return "Smax";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for
        /// MaximumSteadyStateValue.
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

    /// <summary>
    /// The minimizing long-run average; it adds only the operator name, the seed and dispatch to
    /// SteadyStateValue.
    /// </summary>
    public sealed class MinimumSteadyStateValue : SteadyStateValue
    {
        public MinimumSteadyStateValue(Expression expression, RewardAccumulations accumulation, ILocation location = null)
            : base(expression, accumulation, location)
        {
        }

        protected override string JaniOperator
        {
            get
            {
                return "Smin";
            }
        }

        public override int GetHashCode()
        {
            // The seed differs from MaximumSteadyStateValue's, so the kind is an input to the
            // hash.
            return base.GetHashCode(-158142433);
        }

        public override bool Equals(Expression element)
        {
            // A MaximumSteadyStateValue, or any other type, becomes null and compares unequal even
            // when its expression and flags match.
            return Equals(element as MinimumSteadyStateValue);
        }

        public override string ToString()
        {
            return "Smin";
        }

        /// <summary>
        /// Double dispatch: the static type of this selects the Compute overload for
        /// MinimumSteadyStateValue.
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

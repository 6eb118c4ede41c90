/*
 * Expression node that draws a value from a probability distribution, given the distribution
 * symbol and its argument expressions. It is never constant, marks itself as containing sampling,
 * and takes its type from the distribution. Validation checks the argument count and, when the
 * base checks pass, each argument's type and that no argument samples. Equality and hashing
 * combine the distribution with the ordered arguments, and visitors and transformers dispatch
 * through the Accept methods.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed partial class SamplingExpression : Expression
    {
        private readonly ProbabilityDistributionSymbol distribution;
        private readonly Expression[] parameters;

        public SamplingExpression(ProbabilityDistributionSymbol distribution, Expression[] parameters, ILocation location) : base(location)
        {
            if (distribution == null)
                throw new System.ArgumentNullException("distribution");
            if (parameters == null)
                throw new System.ArgumentNullException("parameters");

            this.distribution = distribution;
            this.parameters = parameters;
        }

        public override System.Collections.Generic.IEnumerable<Expression> Children => parameters;

        public override bool IsConstant => false;

        /// <summary>
        /// Only this node's own class is returned here; the arguments' classes are not examined in
        /// this method.
        /// </summary>
        protected override ExpressionClasses ComputeLocalExpressionClass(System.Collections.Generic.HashSet<VariableSymbol> excludeVariables, System.Collections.Generic.HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsSampling;
        }

        public override ValueSymbolType Type => distribution.Type;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool result = base.IsValid(eh);

            bool ok = true;
            // The count error is reported even when the base checks failed.
            if (parameters.Length != distribution.Parameters.Length)
            {
                eh(string.Empty, "Incorrect number of parameters for \"" + distribution.Name + "\" distribution: expected " + distribution.Parameters.Length.ToString(CultureInfo.InvariantCulture) + ", found " + parameters.Length.ToString(CultureInfo.InvariantCulture) + ".", Severity.Error, this.Location);
                ok = false;
            }

            if (result)
            {
                // The loop stops at the shorter of the two lengths, so a count mismatch cannot
                // index out of range. For example, with 2 declared parameters and 3 arguments,
                // only the first 2 arguments are type-checked and the count error covers the
                // third.
                for (int i = 0; i < parameters.Length && i < distribution.Parameters.Length; ++i)
                {
                    if (!distribution.Parameters[i].Type.IsAssignableFrom(parameters[i].Type))
                    {
                        eh(string.Empty, "Type error: expected \"" + distribution.Parameters[i].Type.ToString() + "\", found \"" + parameters[i].Type.ToString() + "\".", Severity.Error, parameters[i].Location);
                        ok = false;
                    }
                    // Nested sampling is detected by testing the ContainsSampling bit of the
                    // argument's ExpressionClass.
                    if ((parameters[i].ExpressionClass & ExpressionClasses.ContainsSampling) == ExpressionClasses.ContainsSampling)
                    {
                        eh(string.Empty, "The parameters of a probability distribution must not contain probability distribution sampling expressions.", Severity.Error, parameters[i].Location);
                        ok = false;
                    }
                }
            }

            return result && ok;
        }

        public override int GetHashCode()
        {
            // With no arguments the hash is this seed plus the distribution's hash. Each argument
            // then multiplies the running value by 31 and adds its own hash, so the order of
            // arguments changes the result.
            int hashCode = -969259547;
            hashCode = hashCode + this.distribution.GetHashCode();
            foreach (var p in parameters)
                hashCode = hashCode * 31 + p.GetHashCode();
            return hashCode;
        }

        public override bool Equals(Expression element)
        {
            if (element == this)
                return true;

            var element2 = element as SamplingExpression;
            // Distributions are compared with ==, and arguments element by element in order.
            return element2 != null && this.distribution == element2.distribution && this.parameters.SequenceEqual(element2.parameters);
        }

        public ProbabilityDistributionSymbol Distribution => distribution;

        public Expression[] Parameters => parameters;

        /// <summary>
        /// Only the distribution name is printed, not the arguments.
        /// </summary>
        public override string ToString()
        {
            return distribution.Name;
        }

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

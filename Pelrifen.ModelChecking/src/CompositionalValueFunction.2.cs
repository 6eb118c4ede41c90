/*
 * Gives each composed state a real value by evaluating a Boolean formula over literals, where each
 * literal reads a number that was precomputed for one component's local state. A subclass fills a
 * [component][literal][local state] table in its Prepare and hands it to Compile, which builds and
 * compiles one expression-tree delegate. GetValue then runs that delegate with this instance as
 * its data argument. The delegate reads the componentStates and values fields by name through
 * reflection. Compile can run only once per instance.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Pelrifen.ModelChecking
{
    abstract class CompositionalValueFunction<T> : ValueFunction<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Indexed by component. The compiled delegate finds this field by its name through
        /// reflection, so renaming it breaks Compile at run time.
        /// </summary>
        protected readonly SmallStateSet<T>[] componentStates;
        protected readonly SmallStateSpace[] componentStateSpaces;

        protected readonly ComponentisedExpression expression;

        /// <summary>
        /// Laid out as values[component][literal][local state index]. Only literals owned by that
        /// component, or shared ones (owner -1), get an array; the other slots stay null.
        /// </summary>
        double[][][] values;
        /// <summary>
        /// Stays null until Compile succeeds; Compile uses a non-null value to reject a second
        /// call.
        /// </summary>
        ValueFunction valueFunction;

        public CompositionalValueFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression)
        {
            if (componentStates == null)
            {
                throw new ArgumentNullException("componentStates");
            }
            if (componentStateSpaces == null)
            {
                throw new ArgumentNullException("componentStateSpaces");
            }
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            this.componentStates = componentStates;
            this.componentStateSpaces = componentStateSpaces;

            this.expression = expression;
        }

        /// <summary>
        /// Precondition: values must be fully populated for every literal that GetComponentLiterals
        /// yields, because the compiled tree indexes those arrays directly.
        /// </summary>
        protected void Compile(Network<T> network, double[][][] values)
        {
            if (network == null)
            {
                throw new ArgumentNullException("network");
            }
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            if (valueFunction != null)
            {
                // This usually happens because Prepare has been called multiple times.
                throw new InvalidOperationException();
            }

            // Must be stored before the delegate runs, since the tree reads this field and not the
            // captured argument.
            this.values = values;

            ParameterExpression stateRefParam = Expression.Parameter(typeof(T).MakeByRefType(), "state");
            ParameterExpression dataParam = Expression.Parameter(typeof(CompositionalValueFunction<T>), "data");

            // The formula's Compile receives a callback that turns each literal index into an
            // expression, and the result becomes the lambda body over (ref state, data).
            valueFunction = Expression.Lambda<ValueFunction>(
                expression.Formula.Compile(literalIndex =>
                {
                    // Builds values[c][literalIndex][componentStates[c].Lookup(ref state)], which
                    // maps the global state to component c's local index and reads that
                    // precomputed entry.
                    Expression GetComponentLiteral(int componentIndex)
                    {
                        // Data field: componentStates[i].Lookup(ref state)
                        ConstantExpression indexExpr = Expression.Constant(componentIndex, typeof(int));
                        MethodCallExpression valueExpr = Expression.Call(
                            Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalValueFunction<T>).GetField("componentStates", BindingFlags.Instance | BindingFlags.NonPublic)), indexExpr),
                            typeof(SmallStateSet<T>).GetMethod("Lookup", new Type[] { typeof(T).MakeByRefType() }),
                            stateRefParam);

                        // Data field: values[i][l][componentStates[i].Lookup(ref state)]
                        return Expression.ArrayAccess(Expression.ArrayAccess(Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalValueFunction<T>).GetField("values", BindingFlags.Instance | BindingFlags.NonPublic)), indexExpr), Expression.Constant(literalIndex, typeof(int))), valueExpr);
                    }

                    // Owner -1 marks a literal shared by all components, and its value is the sum
                    // over components. Example: with 3 components it becomes values[0][l][s0] +
                    // values[1][l][s1] + values[2][l][s2].
                    if (expression.LiteralOwners[literalIndex] == -1)
                    {
                        Expression expr = null;

                        for (int i = 0; i < values.Length; i++)
                        {
                            expr = expr == null ? GetComponentLiteral(i) : Expression.AddChecked(expr, GetComponentLiteral(i));
                        }

                        return expr;
                    }
                    else
                    {
                        return GetComponentLiteral(expression.LiteralOwners[literalIndex]);
                    }
                }),
                stateRefParam, dataParam).Compile();
        }

        /// <summary>
        /// Only valid after Compile. Before that, valueFunction is null and the call throws.
        /// </summary>
        public override double GetValue(ref T state)
        {
            return valueFunction(ref state, this);
        }

        /// <summary>
        /// Yields in ascending order every literal that component i must supply: those it owns plus
        /// all shared ones (owner -1). Subclasses allocate and fill exactly these slots.
        /// </summary>
        protected IEnumerable<int> GetComponentLiterals(int i)
        {
            for (int l = 0; l < expression.LiteralOwners.Length; l++)
            {
                if (expression.LiteralOwners[l] == i || expression.LiteralOwners[l] == -1)
                {
                    yield return l;
                }
            }
        }

        /// <summary>
        /// The instance is passed in explicitly, so the compiled tree can stay free of captured
        /// constants and read the fields through this parameter.
        /// </summary>
        private delegate double ValueFunction(ref T state, CompositionalValueFunction<T> data);
    }
}

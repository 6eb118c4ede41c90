using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{

	/// <summary>
	/// A value function with separately generated components and a way to plug them together into one global value function.
	/// </summary>
	/// <typeparam name="T">The state space type used.</typeparam>
	internal abstract class CompositionalValueFunction<T> : ValueFunction<T> where T : struct, IState<T>
	{

		protected readonly SmallStateSet<T>[] componentStates;
		protected readonly SmallStateSpace[] componentStateSpaces;
		protected readonly ComponentisedExpression expression;

		/// <summary>
		/// Indexed by component, then literal, then component state index. A literal with owner -1
		/// is shared and is summed over all components.
		/// </summary>
		private double[][][] values;
		private ValueFunction valueFunction;


		public CompositionalValueFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression)
		{
			if (componentStates == null)
				throw new ArgumentNullException(nameof(componentStates));
			if (componentStateSpaces == null)
				throw new ArgumentNullException(nameof(componentStateSpaces));
			if (expression == null)
				throw new ArgumentNullException(nameof(expression));

			this.componentStates = componentStates;
			this.componentStateSpaces = componentStateSpaces;
			this.expression = expression;
		}


		/// <summary>
		/// Special method for compiling this value function with given data at the end of the Prepare call.
		/// </summary>
		/// <param name="network">The network explored in this analysis.</param>
		/// <param name="values">Array indexed with component, then literal, then state index, containing value of the component's literal at any of its states.</param>
		protected void Compile(Network<T> network, double[][][] values)
		{
			if (network == null)
				throw new ArgumentNullException(nameof(network));
			if (values == null)
				throw new ArgumentNullException(nameof(values));
			// Compile may run only once per instance.
			if (this.valueFunction != null)
				throw new InvalidOperationException();
			// Stored before compiling because the compiled delegate reads this field through the
			// data parameter on every call.
			this.values = values;

			// make expression
			ParameterExpression stateRefParam = Expression.Parameter(typeof(T).MakeByRefType(), "state");
			ParameterExpression dataParam = Expression.Parameter(typeof(CompositionalValueFunction<T>), "data");

			Expression GetComponentValue(int literalIndex, int componentIndex)
			{
				// Maps the global state to this component's own state index via Lookup on its
				// state set.
				ConstantExpression indexConstant = Expression.Constant(componentIndex, typeof(int));
				// Fields are found by name through reflection, so renaming componentStates or
				// values makes Compile throw at run time.
				MethodCallExpression indexExpr = Expression.Call(
					Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalValueFunction<T>).GetField("componentStates", BindingFlags.NonPublic | BindingFlags.Instance)), indexConstant),
					typeof(SmallStateSet<T>).GetMethod("Lookup", new[] { typeof(T).MakeByRefType() }),
					stateRefParam
				);
				return Expression.ArrayAccess(
					Expression.ArrayAccess(
						Expression.ArrayAccess(Expression.Field(dataParam, typeof(CompositionalValueFunction<T>).GetField("values", BindingFlags.NonPublic | BindingFlags.Instance)), indexConstant),
						Expression.Constant(literalIndex, typeof(int))
					),
					indexExpr
				);
			}

			LambdaExpression lambda = Expression.Lambda<ValueFunction>(expression.Formula.Compile(i =>
			{
				// A shared literal adds up its value over every component, in component order.
				if (expression.LiteralOwners[i] == -1)
				{
					Expression result = null;
					for (int j = 0; j < values.Length; ++j)
						result = result == null ? GetComponentValue(i, j) : Expression.AddChecked(result, GetComponentValue(i, j));
					return result;
				}
				else
					return GetComponentValue(i, expression.LiteralOwners[i]);
			}), stateRefParam, dataParam);

			// compile and store
			this.valueFunction = (ValueFunction)lambda.Compile();
		}


		/// <summary>
		/// Valid only after Compile. Before that valueFunction is null and the call throws.
		/// </summary>
		public override double GetValue(ref T state)
		{
			return valueFunction(ref state, this);
		}


		/// <summary>
		/// Yields the literals owned by component i plus the shared ones with owner -1, in
		/// ascending index order.
		/// </summary>
		protected IEnumerable<int> GetComponentLiterals(int i)
		{
			for (int j = 0; j < expression.LiteralOwners.Length; ++j)
				if (expression.LiteralOwners[j] == i || expression.LiteralOwners[j] == -1)
					yield return j;
		}


		private delegate double ValueFunction(ref T state, CompositionalValueFunction<T> data);

	}

}

using System;
using Pelrifen.Exploration.Formulas;
using Formulas = Pelrifen.Exploration.Formulas;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// Watches a Boolean formula over the continuous state during integration. Its switching
	/// function is a signed distance, positive where the formula holds and negative where it does
	/// not (a &lt;= b gives b - a, conjunction the minimum, disjunction the maximum), so the
	/// integrator stops where the formula changes its value.
	/// </summary>
	internal sealed class FormulaDistanceEventHandler : org.apache.commons.math3.ode.events.EventHandler
	{
		private bool eventOccurred;

		public FormulaDistanceEventHandler(Formula formula)
		{
			Formula = formula ?? throw new ArgumentNullException(nameof(formula));
		}

		public Formula Formula { get; }

		/// <summary>Whether the last event found was the formula turning false.</summary>
		public bool GoingFromTrueToFalse { get; private set; }

		/// <summary>
		/// Whether the last integration stopped at this formula's event, with the given state on
		/// the far side of it.
		/// </summary>
		public bool CheckEventOccurred(double[] continuousState)
		{
			if (!eventOccurred)
				return false;
			double distance = Distance(Formula, continuousState);
			return GoingFromTrueToFalse ? distance <= 0 : distance >= 0;
		}

		void org.apache.commons.math3.ode.events.EventHandler.init(double t0, double[] y0, double t)
		{
			eventOccurred = false;
		}

		double org.apache.commons.math3.ode.events.EventHandler.g(double t, double[] y) => Distance(Formula, y);

		org.apache.commons.math3.ode.events.EventHandler.Action org.apache.commons.math3.ode.events.EventHandler.eventOccurred(double t, double[] y, bool increasing)
		{
			eventOccurred = true;
			GoingFromTrueToFalse = !increasing;
			return org.apache.commons.math3.ode.events.EventHandler.Action.STOP;
		}

		void org.apache.commons.math3.ode.events.EventHandler.resetState(double t, double[] y) { }

		private static double Distance(Formula formula, double[] y)
		{
			if (Formulas.Boolean.True.Equals(formula))
				return 1;
			if (Formulas.Boolean.False.Equals(formula))
				return -1;
			if (formula is Operation op)
			{
				switch (op.Operator)
				{
					case Operator.And:
						return Math.Min(Distance(op.Operands[0], y), Distance(op.Operands[1], y));
					case Operator.Or:
						return Math.Max(Distance(op.Operands[0], y), Distance(op.Operands[1], y));
					case Operator.Not:
						return -Distance(op.Operands[0], y);
					case Operator.Lt:
					case Operator.Lte:
						return NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[1], y) - NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[0], y);
					case Operator.Gt:
					case Operator.Gte:
						return NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[0], y) - NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[1], y);
					case Operator.Eq:
					case Operator.Neq:
						if (NonlinearSHASimulationRunHelpers.IsBoolean(op.Operands[0]) || NonlinearSHASimulationRunHelpers.IsBoolean(op.Operands[1]))
							break;
						double difference = Math.Abs(NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[0], y) - NonlinearSHASimulationRunHelpers.EvaluateNumeric(op.Operands[1], y));
						return op.Operator == Operator.Eq ? -difference : difference;
				}
			}
			// Other Boolean formulas have no distance: only their value counts.
			return NonlinearSHASimulationRunHelpers.EvaluateBoolean(formula, y) ? 1 : -1;
		}
	}
}

// Stand-in for Apache Commons Math 3, org.apache.commons.math3.ode, .ode.sampling and .ode.events:
// the differential equation, integrator, step handler and event handler interfaces and the
// integration loop shared by all integrators (step handlers, event location). Not the Apache code.
using org.apache.commons.math3.analysis.solvers;
using org.apache.commons.math3.ode.events;
using org.apache.commons.math3.ode.sampling;
using EventHandler = org.apache.commons.math3.ode.events.EventHandler;

namespace org.apache.commons.math3.ode
{
	/// <summary>dy/dt = f(t, y).</summary>
	public interface FirstOrderDifferentialEquations
	{
		int getDimension();

		void computeDerivatives(double t, double[] y, double[] yDot);
	}

	public interface FirstOrderIntegrator
	{
		/// <summary>
		/// Integrates from (t0, y0) towards t, writes the final state into y and returns the time
		/// reached: t, or the time of an event whose handler asked to stop.
		/// </summary>
		double integrate(FirstOrderDifferentialEquations equations, double t0, double[] y0, double t, double[] y);

		void addStepHandler(StepHandler handler);

		void clearStepHandlers();

		void addEventHandler(EventHandler handler, double maxCheckInterval, double convergence, int maxIterationCount, UnivariateSolver solver);

		void clearEventHandlers();
	}

	/// <summary>
	/// The loop of all integrators: a subclass computes one step (and the state anywhere inside
	/// it); this class calls the step handlers and locates events.
	/// </summary>
	public abstract class AbstractIntegrator : FirstOrderIntegrator
	{
		private readonly List<StepHandler> stepHandlers = new List<StepHandler>();
		private readonly List<EventState> eventStates = new List<EventState>();
		private FirstOrderDifferentialEquations equations;
		private int evaluations;

		public void addStepHandler(StepHandler handler) => stepHandlers.Add(handler);

		public void clearStepHandlers() => stepHandlers.Clear();

		public void addEventHandler(EventHandler handler, double maxCheckInterval, double convergence, int maxIterationCount, UnivariateSolver solver)
			=> eventStates.Add(new EventState(handler, maxCheckInterval, convergence, maxIterationCount, solver));

		public void clearEventHandlers() => eventStates.Clear();

		public int getEvaluations() => evaluations;

		protected internal void Derivatives(double t, double[] y, double[] yDot)
		{
			evaluations++;
			equations.computeDerivatives(t, y, yDot);
		}

		/// <summary>Prepares a new integration (history of multistep methods, first step size).</summary>
		protected virtual void Start(double t0, double[] y0, double t) { }

		/// <summary>
		/// Takes one step from (t, y) of at most maxH (and exactly maxH when mustReachEnd); returns
		/// the step taken and writes the new state into yNext.
		/// </summary>
		protected abstract double Step(double t, double[] y, double maxH, double[] yNext);

		/// <summary>The state at time tau inside the last step [t, t + h] from (t, y).</summary>
		protected abstract void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result);

		public double integrate(FirstOrderDifferentialEquations equations, double t0, double[] y0, double t, double[] y)
		{
			int n = equations.getDimension();
			if (y0.Length != n || y.Length != n)
				throw new ArgumentException("dimension mismatch");
			if (!(t >= t0))
				throw new ArgumentException("only forward integration is supported");
			this.equations = equations;
			evaluations = 0;

			double[] current = (double[])y0.Clone();
			double[] next = new double[n];
			foreach (var handler in stepHandlers)
				handler.init(t0, (double[])current.Clone(), t);
			foreach (var es in eventStates)
				es.Init(t0, current, t);
			Start(t0, current, t);

			double tCurrent = t0;
			var interpolator = new Interpolator(this);
			while (tCurrent < t)
			{
				double h = Step(tCurrent, current, t - tCurrent, next);
				double tNext = tCurrent + h;
				if (t - tNext <= (Math.BitIncrement(Math.Abs(t)) - Math.Abs(t)) * 4)
					tNext = t;
				interpolator.Set(tCurrent, current, h, next);

				// The earliest event in this step ends it.
				EventState first = null;
				double tEvent = double.PositiveInfinity;
				foreach (var es in eventStates)
				{
					double te = es.FindEvent(interpolator, tCurrent, tNext);
					if (te < tEvent)
					{
						tEvent = te;
						first = es;
					}
				}

				if (first != null)
				{
					interpolator.setInterpolatedTime(tEvent);
					double[] yEvent = interpolator.getInterpolatedState();
					interpolator.Truncate(tEvent);
					var action = first.Trigger(tEvent, yEvent);
					bool stop = action == EventHandler.Action.STOP;
					foreach (var handler in stepHandlers)
						handler.handleStep(interpolator, stop);
					if (action == EventHandler.Action.RESET_STATE)
						first.handler.resetState(tEvent, yEvent);
					foreach (var es in eventStates)
						es.Init(tEvent, yEvent, t);
					tCurrent = tEvent;
					Array.Copy(yEvent, current, n);
					if (stop)
						break;
					if (action == EventHandler.Action.RESET_STATE || action == EventHandler.Action.RESET_DERIVATIVES)
						Start(tCurrent, current, t);
					continue;
				}

				interpolator.setInterpolatedTime(tNext);
				bool isLast = tNext >= t;
				foreach (var handler in stepHandlers)
					handler.handleStep(interpolator, isLast);
				foreach (var es in eventStates)
					es.StepAccepted(tNext, next);
				tCurrent = tNext;
				Array.Copy(next, current, n);
			}

			Array.Copy(current, y, n);
			return tCurrent;
		}

		/// <summary>The state inside the last step, computed by the integrator's own method.</summary>
		private sealed class Interpolator : StepInterpolator
		{
			private readonly AbstractIntegrator integrator;
			private double t0, h, tEnd, tInterpolated;
			private double[] y0, y1;

			public Interpolator(AbstractIntegrator integrator) { this.integrator = integrator; }

			public void Set(double t0, double[] y0, double h, double[] y1)
			{
				this.t0 = t0;
				this.y0 = (double[])y0.Clone();
				this.h = h;
				this.y1 = (double[])y1.Clone();
				tEnd = tInterpolated = t0 + h;
			}

			public void Truncate(double t) => tEnd = t;

			public double getPreviousTime() => t0;

			public double getCurrentTime() => tEnd;

			public double getInterpolatedTime() => tInterpolated;

			public void setInterpolatedTime(double time) => tInterpolated = time;

			public double[] getInterpolatedState()
			{
				if (tInterpolated == t0)
					return (double[])y0.Clone();
				if (tInterpolated == t0 + h)
					return (double[])y1.Clone();
				var result = new double[y0.Length];
				integrator.StateInStep(t0, y0, h, y1, tInterpolated, result);
				return result;
			}
		}

		/// <summary>Sign watching and root location for one event handler.</summary>
		private sealed class EventState
		{
			public readonly EventHandler handler;
			private readonly double maxCheckInterval, convergence;
			private readonly int maxIterationCount;
			private readonly UnivariateSolver solver;
			private double tLast, gLast;

			public EventState(EventHandler handler, double maxCheckInterval, double convergence, int maxIterationCount, UnivariateSolver solver)
			{
				this.handler = handler;
				this.maxCheckInterval = Math.Abs(maxCheckInterval);
				this.convergence = Math.Abs(convergence);
				this.maxIterationCount = maxIterationCount;
				this.solver = solver;
			}

			public void Init(double t0, double[] y0, double t)
			{
				handler.init(t0, y0, t);
				tLast = t0;
				gLast = handler.g(t0, y0);
			}

			public void StepAccepted(double t, double[] y)
			{
				tLast = t;
				gLast = handler.g(t, y);
			}

			/// <summary>
			/// The time of the first sign change of g in (ta, tb], or +infinity. g is sampled at
			/// most maxCheckInterval apart; a zero at the start takes the sign that follows it.
			/// </summary>
			public double FindEvent(Interpolator interpolator, double ta, double tb)
			{
				int n = maxCheckInterval > 0 && !double.IsInfinity(maxCheckInterval)
					? (int)Math.Min(1_000_000, Math.Max(1, Math.Ceiling((tb - ta) / maxCheckInterval)))
					: 1;
				double h = (tb - ta) / n;
				double tPrev = ta, gPrev = gLast;
				for (int i = 1; i <= n; i++)
				{
					double tI = i == n ? tb : ta + i * h;
					double gI = G(interpolator, tI);
					if (gPrev == 0)
					{
						// Start exactly on the surface: the sign after it counts, no event.
						gPrev = gI;
						tPrev = tI;
						continue;
					}
					if (gI != 0 && Math.Sign(gI) == Math.Sign(gPrev))
					{
						tPrev = tI;
						gPrev = gI;
						continue;
					}
					double gA = gPrev;
					double root = gI == 0 ? tI : solver.solve(maxIterationCount, x => G(interpolator, x), tPrev, tI, tPrev + 0.5 * (tI - tPrev));
					root = Math.Clamp(root, tPrev, tI);
					// The event time is taken on the far side of the surface, so that the next
					// integration starting there does not find the same crossing again.
					double gRoot = G(interpolator, root);
					while (root < tI && (gRoot == 0 ? false : Math.Sign(gRoot) == Math.Sign(gA)))
					{
						root = Math.Min(tI, root + Math.Max(convergence, (Math.BitIncrement(Math.Abs(root)) - Math.Abs(root))));
						gRoot = G(interpolator, root);
					}
					if (Math.Sign(gRoot) == Math.Sign(gA) && gRoot != 0)
						root = tI;
					return root;
				}
				return double.PositiveInfinity;
			}

			private double G(Interpolator interpolator, double t)
			{
				interpolator.setInterpolatedTime(t);
				return handler.g(t, interpolator.getInterpolatedState());
			}

			public EventHandler.Action Trigger(double t, double[] y)
			{
				bool increasing = handler.g(t, y) >= gLast;
				return handler.eventOccurred(t, y, increasing);
			}
		}
	}
}

namespace org.apache.commons.math3.ode.sampling
{
	public interface StepInterpolator
	{
		double getPreviousTime();

		double getCurrentTime();

		double getInterpolatedTime();

		void setInterpolatedTime(double time);

		double[] getInterpolatedState();
	}

	public interface StepHandler
	{
		void init(double t0, double[] y0, double t);

		void handleStep(StepInterpolator interpolator, bool isLast);
	}
}

namespace org.apache.commons.math3.ode.events
{
	/// <summary>
	/// An event is a sign change of the switching function g along the trajectory.
	/// </summary>
	public interface EventHandler
	{
		public enum Action
		{
			STOP,
			RESET_STATE,
			RESET_DERIVATIVES,
			CONTINUE,
		}

		void init(double t0, double[] y0, double t);

		double g(double t, double[] y);

		/// <param name="increasing">Whether g goes from negative to positive.</param>
		Action eventOccurred(double t, double[] y, bool increasing);

		void resetState(double t, double[] y);
	}
}

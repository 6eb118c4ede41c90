// Stand-in for Apache Commons Math 3, org.apache.commons.math3.ode.nonstiff: the fixed-step
// Runge-Kutta integrators (Euler, Midpoint, ClassicalRungeKutta, Gill, ThreeEighthes, Luther), the
// adaptive ones (DormandPrince54, HighamHall54, DormandPrince853, GraggBulirschStoer, AdamsBashforth,
// AdamsMoulton) and AdaptiveStepsizeIntegrator, with their constructors and getMaxStep/getMinStep.
// Written from the methods' published coefficients; not the Apache code. Adams integration of the
// interpolating polynomial hands on to MathNet.Numerics' Gauss-Legendre rule.
using MathNet.Numerics.Integration;

namespace org.apache.commons.math3.ode.nonstiff
{
	/// <summary>Explicit Runge-Kutta with a fixed step given by a Butcher tableau.</summary>
	public abstract class RungeKuttaIntegrator : AbstractIntegrator
	{
		private readonly double[] c;
		private readonly double[][] a;
		private readonly double[] b;
		private readonly double step;

		protected RungeKuttaIntegrator(double[] c, double[][] a, double[] b, double step)
		{
			this.c = c;
			this.a = a;
			this.b = b;
			this.step = Math.Abs(step);
		}

		protected override double Step(double t, double[] y, double maxH, double[] yNext)
		{
			double h = Math.Min(step, maxH);
			ButcherStep(this, c, a, b, t, y, h, yNext);
			return h;
		}

		/// <summary>
		/// Apache's integrators answer points inside a step through a step interpolator; this stub
		/// instead reruns the whole tableau from t with length tau - t, at the cost of a full set
		/// of derivative evaluations per query.
		/// </summary>
		protected override void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result)
			=> ButcherStep(this, c, a, b, t, y, tau - t, result);

		/// <summary>One step of the tableau; stage k uses c[k-1] and a[k-1].</summary>
		internal static double[][] ButcherStep(AbstractIntegrator integrator, double[] c, double[][] a, double[] b, double t, double[] y, double h, double[] result)
		{
			int n = y.Length, stages = b.Length;
			var k = new double[stages][];
			var yTmp = new double[n];
			k[0] = new double[n];
			integrator.Derivatives(t, y, k[0]);
			for (int s = 1; s < stages; s++)
			{
				for (int i = 0; i < n; i++)
				{
					double sum = 0;
					for (int l = 0; l < s; l++)
						sum += a[s - 1][l] * k[l][i];
					yTmp[i] = y[i] + h * sum;
				}
				k[s] = new double[n];
				integrator.Derivatives(t + c[s - 1] * h, yTmp, k[s]);
			}
			for (int i = 0; i < n; i++)
			{
				double sum = 0;
				for (int s = 0; s < stages; s++)
					sum += b[s] * k[s][i];
				result[i] = y[i] + h * sum;
			}
			return k;
		}
	}

	public class EulerIntegrator : RungeKuttaIntegrator
	{
		public EulerIntegrator(double step) : base([], [], [1.0], step) { }
	}

	public class MidpointIntegrator : RungeKuttaIntegrator
	{
		public MidpointIntegrator(double step) : base([0.5], [[0.5]], [0.0, 1.0], step) { }
	}

	public class ClassicalRungeKuttaIntegrator : RungeKuttaIntegrator
	{
		public ClassicalRungeKuttaIntegrator(double step)
			: base([0.5, 0.5, 1.0], [[0.5], [0.0, 0.5], [0.0, 0.0, 1.0]], [1.0 / 6.0, 1.0 / 3.0, 1.0 / 3.0, 1.0 / 6.0], step) { }
	}

	public class GillIntegrator : RungeKuttaIntegrator
	{
		private static readonly double Sqrt2 = Math.Sqrt(2.0);

		public GillIntegrator(double step)
			: base([0.5, 0.5, 1.0],
				[[0.5], [(Sqrt2 - 1.0) / 2.0, (2.0 - Sqrt2) / 2.0], [0.0, -Sqrt2 / 2.0, (2.0 + Sqrt2) / 2.0]],
				[1.0 / 6.0, (2.0 - Sqrt2) / 6.0, (2.0 + Sqrt2) / 6.0, 1.0 / 6.0], step) { }
	}

	public class ThreeEighthesIntegrator : RungeKuttaIntegrator
	{
		public ThreeEighthesIntegrator(double step)
			: base([1.0 / 3.0, 2.0 / 3.0, 1.0], [[1.0 / 3.0], [-1.0 / 3.0, 1.0], [1.0, -1.0, 1.0]], [1.0 / 8.0, 3.0 / 8.0, 3.0 / 8.0, 1.0 / 8.0], step) { }
	}

	/// <summary>Luther's sixth-order, seven-stage method.</summary>
	public class LutherIntegrator : RungeKuttaIntegrator
	{
		private static readonly double Q = Math.Sqrt(21.0);

		public LutherIntegrator(double step)
			: base([1.0, 0.5, 2.0 / 3.0, (7.0 - Q) / 14.0, (7.0 + Q) / 14.0, 1.0],
				[
					[1.0],
					[3.0 / 8.0, 1.0 / 8.0],
					[8.0 / 27.0, 2.0 / 27.0, 8.0 / 27.0],
					[(-21.0 + 9.0 * Q) / 392.0, (-56.0 + 8.0 * Q) / 392.0, (336.0 - 48.0 * Q) / 392.0, (-63.0 + 3.0 * Q) / 392.0],
					[(-1155.0 - 255.0 * Q) / 1960.0, (-280.0 - 40.0 * Q) / 1960.0, (0.0 - 320.0 * Q) / 1960.0, (63.0 + 363.0 * Q) / 1960.0, (2352.0 + 392.0 * Q) / 1960.0],
					[(330.0 + 105.0 * Q) / 180.0, (120.0 + 0.0 * Q) / 180.0, (-200.0 + 280.0 * Q) / 180.0, (126.0 - 189.0 * Q) / 180.0, (-686.0 - 126.0 * Q) / 180.0, (490.0 - 70.0 * Q) / 180.0],
				],
				[1.0 / 20.0, 0.0, 16.0 / 45.0, 0.0, 49.0 / 180.0, 49.0 / 180.0, 1.0 / 20.0], step) { }
	}

	/// <summary>
	/// Step size control on a scaled error norm: a step is accepted when the norm is at most 1.
	/// </summary>
	public abstract class AdaptiveStepsizeIntegrator : AbstractIntegrator
	{
		private readonly double minStep, maxStep, absTol, relTol;
		private double nextStep;

		protected AdaptiveStepsizeIntegrator(double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
		{
			this.minStep = Math.Abs(minStep);
			this.maxStep = Math.Abs(maxStep);
			absTol = scalAbsoluteTolerance;
			relTol = scalRelativeTolerance;
		}

		public double getMinStep() => minStep;

		public double getMaxStep() => maxStep;

		/// <summary>The order that the error estimate scales with.</summary>
		protected abstract int ErrorOrder { get; }

		/// <summary>Tries a step of length h; writes the result and returns the scaled error norm.</summary>
		protected abstract double TryStep(double t, double[] y, double h, double[] yNext);

		/// <summary>Called once a step has been accepted.</summary>
		protected virtual void Accepted(double t, double[] y, double h, double[] yNext) { }

		protected override void Start(double t0, double[] y0, double t)
		{
			// Initial step from the scale of the state and of its derivative (Hairer, Norsett, Wanner).
			var f0 = new double[y0.Length];
			Derivatives(t0, y0, f0);
			double d0 = 0, d1 = 0;
			for (int i = 0; i < y0.Length; i++)
			{
				double sc = absTol + relTol * Math.Abs(y0[i]);
				d0 += y0[i] / sc * (y0[i] / sc);
				d1 += f0[i] / sc * (f0[i] / sc);
			}
			d0 = Math.Sqrt(d0 / Math.Max(1, y0.Length));
			d1 = Math.Sqrt(d1 / Math.Max(1, y0.Length));
			// Apache's initializeStep goes on to refine this first guess with a trial Euler step
			// and an estimate of the second derivative before clamping; this stub keeps the first
			// guess.
			double h = d0 < 1e-5 || d1 < 1e-5 ? 1e-6 : 0.01 * d0 / d1;
			nextStep = Math.Clamp(h, minStep, maxStep);
		}

		protected double ErrorNorm(double[] y, double[] yNext, double[] error)
		{
			double sum = 0;
			for (int i = 0; i < y.Length; i++)
			{
				double sc = absTol + relTol * Math.Max(Math.Abs(y[i]), Math.Abs(yNext[i]));
				double r = error[i] / sc;
				sum += r * r;
			}
			return Math.Sqrt(sum / Math.Max(1, y.Length));
		}

		protected override double Step(double t, double[] y, double maxH, double[] yNext)
		{
			double h = Math.Min(nextStep, maxH);
			while (true)
			{
				double error = TryStep(t, y, h, yNext);
				if (error <= 1.0)
				{
					Accepted(t, y, h, yNext);
					// Growth per accepted step is capped at 5 here; Apache's embedded Runge-Kutta
					// integrators use 0.9, 0.2 and 10 as default safety factor, minimal reduction
					// and maximal growth.
					double factor = error == 0 ? 5.0 : Math.Clamp(0.9 * Math.Pow(error, -1.0 / ErrorOrder), 0.2, 5.0);
					// A last step shortened to reach the end says nothing about the next one.
					if (h < maxH || h >= nextStep)
						nextStep = Math.Clamp(h * factor, minStep, maxStep);
					return h;
				}
				double hNew = h * Math.Max(0.2, 0.9 * Math.Pow(error, -1.0 / ErrorOrder));
				if (hNew < minStep)
				{
					if (h <= minStep)
						throw new InvalidOperationException($"minimal step size ({minStep}) reached, integration needs {hNew}");
					hNew = minStep;
				}
				h = Math.Min(hNew, maxH);
			}
		}
	}

	/// <summary>Embedded Runge-Kutta pair: b gives the solution, e the error estimate.</summary>
	public abstract class EmbeddedRungeKuttaIntegrator : AdaptiveStepsizeIntegrator
	{
		private readonly double[] c, b, e;
		private readonly double[][] a;
		private readonly int order;

		protected EmbeddedRungeKuttaIntegrator(double[] c, double[][] a, double[] b, double[] e, int order,
			double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base(minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance)
		{
			this.c = c;
			this.a = a;
			this.b = b;
			this.e = e;
			this.order = order;
		}

		protected override int ErrorOrder => order;

		protected override double TryStep(double t, double[] y, double h, double[] yNext)
		{
			var k = RungeKuttaIntegrator.ButcherStep(this, c, a, b, t, y, h, yNext);
			var error = new double[y.Length];
			for (int i = 0; i < y.Length; i++)
			{
				double sum = 0;
				for (int s = 0; s < e.Length; s++)
					sum += e[s] * k[s][i];
				error[i] = h * sum;
			}
			return ErrorNorm(y, yNext, error);
		}

		protected override void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result)
			=> RungeKuttaIntegrator.ButcherStep(this, c, a, b, t, y, tau - t, result);
	}

	/// <summary>Dormand-Prince 5(4): 7 stages, the 7th evaluated at the new point.</summary>
	public class DormandPrince54Integrator : EmbeddedRungeKuttaIntegrator
	{
		public DormandPrince54Integrator(double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base([1.0 / 5.0, 3.0 / 10.0, 4.0 / 5.0, 8.0 / 9.0, 1.0, 1.0],
				[
					[1.0 / 5.0],
					[3.0 / 40.0, 9.0 / 40.0],
					[44.0 / 45.0, -56.0 / 15.0, 32.0 / 9.0],
					[19372.0 / 6561.0, -25360.0 / 2187.0, 64448.0 / 6561.0, -212.0 / 729.0],
					[9017.0 / 3168.0, -355.0 / 33.0, 46732.0 / 5247.0, 49.0 / 176.0, -5103.0 / 18656.0],
					[35.0 / 384.0, 0.0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0],
				],
				[35.0 / 384.0, 0.0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0, 0.0],
				[71.0 / 57600.0, 0.0, -71.0 / 16695.0, 71.0 / 1920.0, -17253.0 / 339200.0, 22.0 / 525.0, -1.0 / 40.0],
				5, minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance) { }
	}

	/// <summary>Higham and Hall 5(4).</summary>
	public class HighamHall54Integrator : EmbeddedRungeKuttaIntegrator
	{
		public HighamHall54Integrator(double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base([2.0 / 9.0, 1.0 / 3.0, 1.0 / 2.0, 3.0 / 5.0, 1.0, 1.0],
				[
					[2.0 / 9.0],
					[1.0 / 12.0, 1.0 / 4.0],
					[1.0 / 8.0, 0.0, 3.0 / 8.0],
					[91.0 / 500.0, -27.0 / 100.0, 78.0 / 125.0, 8.0 / 125.0],
					[-11.0 / 20.0, 27.0 / 20.0, 12.0 / 5.0, -36.0 / 5.0, 5.0],
					[1.0 / 12.0, 0.0, 27.0 / 32.0, -4.0 / 3.0, 125.0 / 96.0, 5.0 / 48.0],
				],
				[1.0 / 12.0, 0.0, 27.0 / 32.0, -4.0 / 3.0, 125.0 / 96.0, 5.0 / 48.0, 0.0],
				[-1.0 / 20.0, 0.0, 81.0 / 160.0, -6.0 / 5.0, 25.0 / 32.0, 1.0 / 16.0, -1.0 / 10.0],
				5, minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance) { }
	}

	/// <summary>
	/// Dormand-Prince 8(5,3). Its 12-stage coefficient set is not part of this stand-in, so it
	/// refuses to be built rather than integrate with another method under its name.
	/// </summary>
	public class DormandPrince853Integrator : AdaptiveStepsizeIntegrator
	{
		public DormandPrince853Integrator(double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base(minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance)
			=> throw new NotSupportedException("The Dormand-Prince 8(5,3) integrator is not available in the Commons Math stand-in; use DormandPrince54, HighamHall54 or GraggBulirschStoer.");

		protected override int ErrorOrder => 8;

		protected override double TryStep(double t, double[] y, double h, double[] yNext) => throw new NotSupportedException();

		protected override void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result) => throw new NotSupportedException();
	}

	/// <summary>
	/// Gragg-Bulirsch-Stoer: modified midpoint steps with 2, 4, 6, ... substeps, extrapolated to
	/// zero substep length (Aitken-Neville in h^2); the last two columns give the error.
	/// </summary>
	public class GraggBulirschStoerIntegrator : AdaptiveStepsizeIntegrator
	{
		private const int Columns = 5;

		public GraggBulirschStoerIntegrator(double minStep, double maxStep, double absTolerance, double relTolerance)
			: base(minStep, maxStep, absTolerance, relTolerance) { }

		protected override int ErrorOrder => 2 * Columns - 1;

		private double[] Extrapolate(double t, double[] y, double h, out double[] lower)
		{
			int n = y.Length;
			double[][] previous = null, current = null;
			for (int j = 0; j < Columns; j++)
			{
				current = new double[j + 1][];
				// Substep counts here are 2, 4, 6, 8 and 10 over a fixed five columns; Apache uses
				// the counts 2, 6, 10, ... and changes the number of columns from step to step.
				current[0] = ModifiedMidpoint(t, y, h, 2 * (j + 1));
				for (int k = 1; k <= j; k++)
				{
					double ratio = (double)(j + 1) / (j + 1 - k);
					double den = ratio * ratio - 1.0;
					current[k] = new double[n];
					for (int m = 0; m < n; m++)
						current[k][m] = current[k - 1][m] + (current[k - 1][m] - previous[k - 1][m]) / den;
				}
				previous = current;
			}
			lower = current[Columns - 2];
			return current[Columns - 1];
		}

		private double[] ModifiedMidpoint(double t, double[] y, double h, int substeps)
		{
			int n = y.Length;
			double hs = h / substeps;
			var z0 = (double[])y.Clone();
			var f = new double[n];
			Derivatives(t, z0, f);
			var z1 = new double[n];
			for (int i = 0; i < n; i++)
				z1[i] = z0[i] + hs * f[i];
			for (int s = 1; s < substeps; s++)
			{
				Derivatives(t + s * hs, z1, f);
				for (int i = 0; i < n; i++)
				{
					double z2 = z0[i] + 2 * hs * f[i];
					z0[i] = z1[i];
					z1[i] = z2;
				}
			}
			Derivatives(t + h, z1, f);
			var result = new double[n];
			for (int i = 0; i < n; i++)
				result[i] = 0.5 * (z1[i] + z0[i] + hs * f[i]);
			return result;
		}

		protected override double TryStep(double t, double[] y, double h, double[] yNext)
		{
			var best = Extrapolate(t, y, h, out var lower);
			var error = new double[y.Length];
			for (int i = 0; i < y.Length; i++)
			{
				yNext[i] = best[i];
				error[i] = best[i] - lower[i];
			}
			return ErrorNorm(y, yNext, error);
		}

		protected override void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result)
			=> Array.Copy(Extrapolate(t, y, tau - t, out _), result, y.Length);
	}

	/// <summary>
	/// Variable-step Adams methods: the derivative is interpolated through the last points, the
	/// interpolating polynomial integrated over the step. The predictor (Bashforth) uses nSteps
	/// past points, the corrector (Moulton) adds the predicted one; their difference is the error.
	/// </summary>
	public abstract class AdamsIntegrator : AdaptiveStepsizeIntegrator
	{
		private readonly int nSteps;
		private readonly bool corrected;
		private readonly List<double> times = new List<double>();
		private readonly List<double[]> derivatives = new List<double[]>();

		protected AdamsIntegrator(int nSteps, bool corrected, double minStep, double maxStep, double absTol, double relTol)
			: base(minStep, maxStep, absTol, relTol)
		{
			// Apache's Adams integrators reject fewer than two steps; this stub accepts one.
			if (nSteps < 1)
				throw new ArgumentOutOfRangeException(nameof(nSteps));
			this.nSteps = nSteps;
			this.corrected = corrected;
		}

		protected override int ErrorOrder => Math.Max(1, Math.Min(nSteps, times.Count));

		protected override void Start(double t0, double[] y0, double t)
		{
			base.Start(t0, y0, t);
			times.Clear();
			derivatives.Clear();
			var f0 = new double[y0.Length];
			Derivatives(t0, y0, f0);
			// Apache fills the first points of the history with a starter integrator; here the
			// history starts from this single point, so the first steps run at lower order, the
			// very first with one past point only.
			times.Add(t0);
			derivatives.Add(f0);
		}

		/// <summary>y + integral over [t, t + h] of the polynomial through the given points.</summary>
		private static void Integrate(double[] y, double t, double h, List<double> ts, List<double[]> fs, double[] result)
		{
			int k = ts.Count;
			var weights = new double[k];
			for (int j = 0; j < k; j++)
			{
				int jj = j;
				weights[j] = k == 1 ? h : GaussLegendreRule.Integrate(s =>
				{
					double l = 1.0;
					for (int m = 0; m < k; m++)
						if (m != jj)
							l *= (s - ts[m]) / (ts[jj] - ts[m]);
					return l;
				}, t, t + h, Math.Max(2, k));
			}
			for (int i = 0; i < y.Length; i++)
			{
				double sum = 0;
				for (int j = 0; j < k; j++)
					sum += weights[j] * fs[j][i];
				result[i] = y[i] + sum;
			}
		}

		protected override double TryStep(double t, double[] y, double h, double[] yNext)
		{
			int n = y.Length;
			int k = Math.Min(nSteps, times.Count);
			var ts = times.GetRange(times.Count - k, k);
			var fs = derivatives.GetRange(derivatives.Count - k, k);
			var predicted = new double[n];
			Integrate(y, t, h, ts, fs, predicted);
			var fPredicted = new double[n];
			Derivatives(t + h, predicted, fPredicted);
			// The corrector uses the predicted point and the same number of past points.
			var tc = new List<double>(ts) { t + h };
			var fc = new List<double[]>(fs) { fPredicted };
			var correctedState = new double[n];
			Integrate(y, t, h, tc, fc, correctedState);
			var error = new double[n];
			for (int i = 0; i < n; i++)
			{
				yNext[i] = corrected ? correctedState[i] : predicted[i];
				error[i] = correctedState[i] - predicted[i];
			}
			return ErrorNorm(y, yNext, error);
		}

		protected override void Accepted(double t, double[] y, double h, double[] yNext)
		{
			var f = new double[y.Length];
			Derivatives(t + h, yNext, f);
			times.Add(t + h);
			derivatives.Add(f);
			if (times.Count > nSteps + 1)
			{
				times.RemoveAt(0);
				derivatives.RemoveAt(0);
			}
		}

		/// <summary>
		/// Apache answers points inside an Adams step with a Nordsieck interpolator; this stub
		/// rebuilds the state from both step ends instead, evaluating the two end derivatives anew
		/// on each call.
		/// </summary>
		protected override void StateInStep(double t, double[] y, double h, double[] yNext, double tau, double[] result)
		{
			// Cubic Hermite through both ends of the step and their derivatives.
			var f0 = new double[y.Length];
			var f1 = new double[y.Length];
			Derivatives(t, y, f0);
			Derivatives(t + h, yNext, f1);
			double s = (tau - t) / h, s2 = s * s, s3 = s2 * s;
			double h00 = 2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s, h01 = -2 * s3 + 3 * s2, h11 = s3 - s2;
			for (int i = 0; i < y.Length; i++)
				result[i] = h00 * y[i] + h10 * h * f0[i] + h01 * yNext[i] + h11 * h * f1[i];
		}
	}

	public class AdamsBashforthIntegrator : AdamsIntegrator
	{
		public AdamsBashforthIntegrator(int nSteps, double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base(nSteps, false, minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance) { }
	}

	public class AdamsMoultonIntegrator : AdamsIntegrator
	{
		public AdamsMoultonIntegrator(int nSteps, double minStep, double maxStep, double scalAbsoluteTolerance, double scalRelativeTolerance)
			: base(nSteps, true, minStep, maxStep, scalAbsoluteTolerance, scalRelativeTolerance) { }
	}
}

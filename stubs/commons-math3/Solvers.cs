// Stand-in for Apache Commons Math 3, org.apache.commons.math3.analysis.solvers (and
// org.apache.commons.math3.analysis.UnivariateFunction): the univariate root solvers that
// Pelrifen.Simulation builds, with their constructors (relative, absolute[, function value
// accuracy[, maximal order]]) and solve. Bisection, Brent and Secant hand on to MathNet.Numerics'
// RootFinding; the others are written here. Not the Apache code.
using MathNet.Numerics.RootFinding;

namespace org.apache.commons.math3.analysis
{
	/// <summary>
	/// Apache declares UnivariateFunction as an interface with a value method; here it is a
	/// delegate, so a lambda or method group is passed and called directly.
	/// </summary>
	public delegate double UnivariateFunction(double x);
}

namespace org.apache.commons.math3.analysis.solvers
{
	/// <summary>
	/// The Apache interface also has getEvaluations, getMaxEvaluations and a solve from a start
	/// value alone; this stub has none of them.
	/// </summary>
	public interface UnivariateSolver
	{
		/// <summary>A root of f in [min, max] (whose ends have f of opposite signs), from startValue.</summary>
		double solve(int maxEval, UnivariateFunction f, double min, double max, double startValue);

		double solve(int maxEval, UnivariateFunction f, double min, double max);

		double getRelativeAccuracy();

		double getAbsoluteAccuracy();

		double getFunctionValueAccuracy();
	}

	public abstract class BaseUnivariateSolver : UnivariateSolver
	{
		protected const double DefaultFunctionValueAccuracy = 1e-15;
		private readonly double relativeAccuracy, absoluteAccuracy, functionValueAccuracy;

		protected BaseUnivariateSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy)
		{
			this.relativeAccuracy = relativeAccuracy;
			this.absoluteAccuracy = absoluteAccuracy;
			this.functionValueAccuracy = functionValueAccuracy;
		}

		public double getRelativeAccuracy() => relativeAccuracy;

		public double getAbsoluteAccuracy() => absoluteAccuracy;

		public double getFunctionValueAccuracy() => functionValueAccuracy;

		/// <summary>The x tolerance at x.</summary>
		protected double Tolerance(double x) => Math.Max(relativeAccuracy * Math.Abs(x), absoluteAccuracy);

		public double solve(int maxEval, UnivariateFunction f, double min, double max) => solve(maxEval, f, min, max, min + 0.5 * (max - min));

		public double solve(int maxEval, UnivariateFunction f, double min, double max, double startValue)
		{
			// A bad interval, or ends whose values share a sign, throws ArgumentException here,
			// where Apache throws NumberIsTooLargeException and NoBracketingException.
			if (!(min < max))
				throw new ArgumentException($"endpoints do not specify an interval: [{min}, {max}]");
			double fMin = f(min);
			if (Math.Abs(fMin) <= functionValueAccuracy)
				return min;
			double fMax = f(max);
			if (Math.Abs(fMax) <= functionValueAccuracy)
				return max;
			if (Math.Sign(fMin) == Math.Sign(fMax))
				throw new ArgumentException($"function values at endpoints do not have different signs: [{min}, {max}]");
			// A maxEval of zero or less lifts the limit here, while in Apache the first evaluation
			// would already exceed such a count.
			return DoSolve(maxEval <= 0 ? int.MaxValue : maxEval, f, min, fMin, max, fMax, Math.Clamp(startValue, min, max));
		}

		protected abstract double DoSolve(int maxEval, UnivariateFunction f, double a, double fa, double b, double fb, double start);

		/// <summary>
		/// Running out of evaluations throws InvalidOperationException, not Apache's
		/// TooManyEvaluationsException.
		/// </summary>
		protected static Exception TooManyEvaluations(int maxEval) => new InvalidOperationException($"illegal state: maximal count ({maxEval}) exceeded: evaluations");
	}

	public class BisectionSolver : BaseUnivariateSolver
	{
		public BisectionSolver(double relativeAccuracy, double absoluteAccuracy) : base(relativeAccuracy, absoluteAccuracy, DefaultFunctionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double a, double fa, double b, double fb, double start)
		{
			double accuracy = Tolerance(0.5 * (a + b));
			// The MathNet search is capped at 100000 iterations and gets one tolerance computed
			// from the original midpoint; any failed search, whatever its cause, is reported as
			// too many evaluations.
			if (!Bisection.TryFindRoot(x => f(x), a, b, accuracy, Math.Min(maxEval, 100_000), out double root))
				throw TooManyEvaluations(maxEval);
			return root;
		}
	}

	public class BrentSolver : BaseUnivariateSolver
	{
		public BrentSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy) : base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double a, double fa, double b, double fb, double start)
		{
			if (!Brent.TryFindRoot(x => f(x), a, b, Tolerance(0.5 * (a + b)), Math.Min(maxEval, 100_000), out double root))
				throw TooManyEvaluations(maxEval);
			return root;
		}
	}

	/// <summary>
	/// Brent's bracketing with inverse interpolation. The maximal order is kept for callers; the
	/// interpolation is that of Brent's method (at most quadratic).
	/// </summary>
	public class BracketingNthOrderBrentSolver : BrentSolver
	{
		private readonly int maximalOrder;

		public BracketingNthOrderBrentSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy, int maximalOrder)
			: base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy)
		{
			// Apache throws NumberIsTooSmallException for an order below 2.
			if (maximalOrder < 2)
				throw new ArgumentOutOfRangeException(nameof(maximalOrder));
			this.maximalOrder = maximalOrder;
		}

		public int getMaximalOrder() => maximalOrder;
	}

	/// <summary>Secant steps kept inside the bracket (falling back to bisection when they leave it).</summary>
	public class SecantSolver : BaseUnivariateSolver
	{
		public SecantSolver(double relativeAccuracy, double absoluteAccuracy) : base(relativeAccuracy, absoluteAccuracy, DefaultFunctionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double a, double fa, double b, double fb, double start)
		{
			if (Secant.TryFindRoot(x => f(x), a, b, a, b, Tolerance(0.5 * (a + b)), Math.Min(maxEval, 100_000), out double root) && root >= a && root <= b)
				return root;
			if (!Bisection.TryFindRoot(x => f(x), a, b, Tolerance(0.5 * (a + b)), Math.Min(maxEval, 100_000), out root))
				throw TooManyEvaluations(maxEval);
			return root;
		}
	}

	/// <summary>Regula falsi and its Illinois and Pegasus variants, which scale the retained end value.</summary>
	public abstract class BaseSecantSolver : BaseUnivariateSolver
	{
		protected enum Method { RegulaFalsi, Illinois, Pegasus }

		private readonly Method method;

		protected BaseSecantSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy, Method method)
			: base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy)
		{
			this.method = method;
		}

		protected override double DoSolve(int maxEval, UnivariateFunction f, double x0, double f0, double x1, double f1, double start)
		{
			for (int evaluations = 2; ; evaluations++)
			{
				if (evaluations > maxEval)
					throw TooManyEvaluations(maxEval);
				double x = x1 - f1 * (x1 - x0) / (f1 - f0);
				double fx = f(x);
				if (Math.Abs(fx) <= getFunctionValueAccuracy())
					return x;
				if (Math.Sign(f1) != Math.Sign(fx))
				{
					// The root is between x1 and x: x1 becomes the retained end.
					x0 = x1;
					f0 = f1;
				}
				else
				{
					switch (method)
					{
						case Method.Illinois:
							f0 *= 0.5;
							break;
						case Method.Pegasus:
							f0 *= f1 / (f1 + fx);
							break;
						// Apache's regula falsi throws ConvergenceException when stuck like this;
						// this stub returns the stalled x as the root.
						case Method.RegulaFalsi:
							// Plain regula falsi can stall with x equal to x1; then it is done.
							if (x == x1)
								return x;
							break;
					}
				}
				x1 = x;
				f1 = fx;
				if (Math.Abs(x1 - x0) < Tolerance(x1))
					return x1;
			}
		}
	}

	public class RegulaFalsiSolver : BaseSecantSolver
	{
		public RegulaFalsiSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy)
			: base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy, Method.RegulaFalsi) { }
	}

	public class IllinoisSolver : BaseSecantSolver
	{
		public IllinoisSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy)
			: base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy, Method.Illinois) { }
	}

	public class PegasusSolver : BaseSecantSolver
	{
		public PegasusSolver(double relativeAccuracy, double absoluteAccuracy, double functionValueAccuracy)
			: base(relativeAccuracy, absoluteAccuracy, functionValueAccuracy, Method.Pegasus) { }
	}

	/// <summary>Ridders' method: exponential fitting through the bracket ends and midpoint.</summary>
	public class RiddersSolver : BaseUnivariateSolver
	{
		public RiddersSolver(double relativeAccuracy, double absoluteAccuracy) : base(relativeAccuracy, absoluteAccuracy, DefaultFunctionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double x1, double y1, double x2, double y2, double start)
		{
			double oldX = double.PositiveInfinity;
			for (int evaluations = 2; ; evaluations += 2)
			{
				if (evaluations > maxEval)
					throw TooManyEvaluations(maxEval);
				double x3 = 0.5 * (x1 + x2);
				double y3 = f(x3);
				if (Math.Abs(y3) <= getFunctionValueAccuracy())
					return x3;
				double delta = 1 - y1 * y2 / (y3 * y3);
				double correction = Math.Sign(y2) * Math.Sign(y3) * (x3 - x1) / Math.Sqrt(delta);
				double x = x3 - correction;
				double y = f(x);
				if (Math.Abs(x - oldX) <= Tolerance(x) || Math.Abs(y) <= getFunctionValueAccuracy())
					return x;
				if (correction > 0)
				{
					if (Math.Sign(y1) + Math.Sign(y) == 0) { x2 = x; y2 = y; }
					else { x1 = x; x2 = x3; y1 = y; y2 = y3; }
				}
				else
				{
					if (Math.Sign(y2) + Math.Sign(y) == 0) { x1 = x; y1 = y; }
					else { x1 = x3; x2 = x; y1 = y3; y2 = y; }
				}
				oldX = x;
			}
		}
	}

	/// <summary>Muller's method: the root of the parabola through three points, kept inside the bracket.</summary>
	public class MullerSolver : BaseUnivariateSolver
	{
		public MullerSolver(double relativeAccuracy, double absoluteAccuracy) : base(relativeAccuracy, absoluteAccuracy, DefaultFunctionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double x0, double y0, double x2, double y2, double start)
		{
			double x1 = start, y1 = f(x1);
			if (Math.Abs(y1) <= getFunctionValueAccuracy())
				return x1;
			double oldX = double.PositiveInfinity;
			for (int evaluations = 3; ; evaluations++)
			{
				if (evaluations > maxEval)
					throw TooManyEvaluations(maxEval);
				double d01 = (y1 - y0) / (x1 - x0);
				double d12 = (y2 - y1) / (x2 - x1);
				double d012 = (d12 - d01) / (x2 - x0);
				double c1 = d01 + (x1 - x0) * d012;
				double delta = c1 * c1 - 4 * y1 * d012;
				double xPlus = x1 + (-2.0 * y1) / (c1 + Math.Sqrt(Math.Max(0, delta)));
				double xMinus = x1 + (-2.0 * y1) / (c1 - Math.Sqrt(Math.Max(0, delta)));
				double x = xPlus >= x0 && xPlus <= x2 ? xPlus : xMinus;
				if (!(x >= x0 && x <= x2) || double.IsNaN(x))
					x = 0.5 * (x0 + x2);
				double y = f(x);
				if (Math.Abs(x - oldX) <= Tolerance(x) || Math.Abs(y) <= getFunctionValueAccuracy())
					return x;
				// Keep the bracket [x0, x2] around the root with x1 = x inside it.
				if (x < x1)
				{
					if (Math.Sign(y0) != Math.Sign(y)) { x2 = x1; y2 = y1; }
					else { x0 = x; y0 = y; x = x1; y = y1; }
				}
				else
				{
					if (Math.Sign(y2) != Math.Sign(y)) { x0 = x1; y0 = y1; }
					else { x2 = x; y2 = y; x = x1; y = y1; }
				}
				if (Math.Sign(y0) == Math.Sign(y))
				{
					x0 = x;
					y0 = y;
					x = 0.5 * (x0 + x2);
					y = f(x);
				}
				x1 = x;
				y1 = y;
				oldX = x;
				if (x2 - x0 <= Tolerance(x1))
					return x1;
			}
		}
	}

	/// <summary>Muller's method started from the interval ends, without keeping a bracket.</summary>
	public class MullerSolver2 : BaseUnivariateSolver
	{
		public MullerSolver2(double relativeAccuracy, double absoluteAccuracy) : base(relativeAccuracy, absoluteAccuracy, DefaultFunctionValueAccuracy) { }

		protected override double DoSolve(int maxEval, UnivariateFunction f, double x0, double y0, double x1, double y1, double start)
		{
			double x2 = 0.5 * (x0 + x1), y2 = f(x2);
			double oldX = double.PositiveInfinity;
			for (int evaluations = 3; ; evaluations++)
			{
				if (evaluations > maxEval)
					throw TooManyEvaluations(maxEval);
				double q = (x2 - x1) / (x1 - x0);
				double a = q * (y2 - (1 + q) * y1 + q * y0);
				double b = (2 * q + 1) * y2 - (1 + q) * (1 + q) * y1 + q * q * y0;
				double c = (1 + q) * y2;
				double delta = b * b - 4 * a * c;
				double denominator;
				if (delta >= 0)
				{
					double dPlus = b + Math.Sqrt(delta), dMinus = b - Math.Sqrt(delta);
					denominator = Math.Abs(dPlus) > Math.Abs(dMinus) ? dPlus : dMinus;
				}
				else
					denominator = Math.Sqrt(b * b - delta);
				double x = denominator != 0 ? x2 - 2 * c * (x2 - x1) / denominator : x2 + 0.5 * (x2 - x1);
				if (double.IsNaN(x) || double.IsInfinity(x))
					x = x2 + 0.5 * (x2 - x1);
				double y = f(x);
				if (Math.Abs(x - oldX) <= Tolerance(x) || Math.Abs(y) <= getFunctionValueAccuracy())
					return x;
				x0 = x1; y0 = y1;
				x1 = x2; y1 = y2;
				x2 = x; y2 = y;
				oldX = x;
			}
		}
	}
}

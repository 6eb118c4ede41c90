/*
 * Computes erf, erfc and the scaled erfcx through one routine, calcErf, which picks a rational
 * approximation by the size of |x| and takes a Mode saying which of the three results to return.
 * For |x| up to THRESHOLD it evaluates erf directly and derives the other two from it, returning
 * early. Above that it evaluates the complement of |x|, scaled or not. A final switch then maps
 * that value to erf and handles negative arguments through the functions' symmetries.
 */
using System;
using System.Linq;

namespace Pelrifen {
	/// <summary>
	/// Calculation of the error function and related functions.
	/// </summary>
	public static class NormalCDF {
		/// <summary>
		/// Holds 1/√π, the leading term of the large-argument expansion.
		/// </summary>
		private static readonly double PI_SQRT = 1 / Math.Sqrt(Math.PI);
		private static readonly double THRESHOLD = 0.46875;

		#region Constants used by erf, erfc and erfcx calculations

		private static readonly double X_MIN = double.Epsilon;
		private static readonly double X_INF = double.MaxValue;
		private static readonly double X_NEG = -9.38241396824444;

		private static readonly double X_SMALL = 1.1102230246251565e-16;
		private static readonly double X_BIG = 9.194;
		/// <summary>
		/// Above X_HUGE, scaled results on the far range use just PI_SQRT / |x| without the series.
		/// </summary>
		private static readonly double X_HUGE = 1 / (2 * Math.Sqrt(X_SMALL));
		private static readonly double X_MAX = Math.Min(X_INF, 1 / (Math.Sqrt(Math.PI) * X_MIN));

		/// <summary>
		/// These are coefficient tables for the three ranges: A/B for |x| ≤ THRESHOLD, C/D up to 4,
		/// E/F beyond. Each pair is consumed by a Horner-style loop whose numerator starts from the
		/// last entry of A, C or E.
		/// </summary>
		private static readonly double[] ERF_A = { 3.16112374387056560, 113.864154151050156, 377.485237685302021, 3209.37758913846947, .185777706184603153 };
		private static readonly double[] ERF_B = { 23.6012909523441209, 244.024637934444173, 1282.61652607737228, 2844.23683343917062 };
		private static readonly double[] ERF_C = { 0.564188496988670089, 8.88314979438837594,
													66.1191906371416295, 298.635138197400131,
													881.95222124176909, 1712.04761263407058, 2051.07837782607147,
													1230.33935479799725, 2.15311535474403846e-8 };
		private static readonly double[] ERF_D = { 15.7449261107098347, 117.693950891312499,
													537.181101862009858, 1621.38957456669019, 3290.79923573345962,
													4362.61909014324716, 3439.36767414372164, 1230.33935480374942 };
		private static readonly double[] ERF_E = { 0.305326634961232344, 0.360344899949804439,
													0.125781726111229246, 0.0160837851487422766, 6.58749161529837803e-4,
													0.0163153871373020978 };
		private static readonly double[] ERF_F = { 2.56852019228982242, 1.87295284992346047,
													0.527905102951428412, 0.0605183413124413191, 0.00233520497626869185 };

		#endregion

		private enum Mode { DEFAULT = 0, COMPLEMENT, SCALED }

		private static double calcErf(double x, Mode mode) {
			double result = 0;
			double absX = Math.Abs(x);

			if (absX <= THRESHOLD) {
				// Approximation on (-0.46875, 0.46875)

				double tmp = 0;
				// Below X_SMALL the square stays zero, so the ratio reduces to x * A[3] / B[3].
				if (absX > X_SMALL) {
					tmp = absX * absX;
				}

				double tmp1 = ERF_A[4] * tmp;
				double tmp2 = tmp;

				// Numerator and denominator are built together by Horner's rule in x²; the
				// denominator starts from x² itself, giving it a leading coefficient of 1.
				for (int i = 0; i < 3; i++) {
					tmp1 = (tmp1 + ERF_A[i]) * tmp;
					tmp2 = (tmp2 + ERF_B[i]) * tmp;
				}

				result = x * (tmp1 + ERF_A[3])/(tmp2 + ERF_B[3]);
				// The small range returns its final value here: 1 - erf for erfc, that times
				// e^(x²) for erfcx. The sign switch below is never reached from this branch.
				if (mode != Mode.DEFAULT) {
					result = 1 - result;
				}
				if (mode == Mode.SCALED) {
					result = Math.Exp(tmp) * result;
				}
				return result;

			} else if (absX <= 4.0) {
				// Approximation on (0.46875, 4) (erfc() and erfcx() only)

				double tmp1 = ERF_C[8] * absX;
				double tmp2 = absX;

				for (int i = 0; i < 7; i++) {
					tmp1 = (tmp1 + ERF_C[i]) * absX;
					tmp2 = (tmp2 + ERF_D[i]) * absX;
				}

				result = (tmp1 + ERF_C[7])/(tmp2 + ERF_D[7]);
				// The ratio is the scaled value; for erf and erfc it is multiplied by e^(-x²).
				// That factor is computed as e^(-xNum²)·e^(-del), with xNum = |x| rounded to a
				// multiple of 1/16 and del = x² - xNum², e.g. |x| = 1.3 gives xNum = 1.3125 and
				// del = -0.03265625.
				if (mode != Mode.SCALED) {
					double xNum = Math.Round(absX * 16) / 16;
					double del = (absX - xNum) * (absX + xNum);

					result = Math.Exp(-xNum * xNum) * Math.Exp(-del) * result;
				}

			} else {
				// Approximation on (4, inoo) (erfc() and erfcx() only)

				result = 0;
				// Outside this condition result stays 0: for erf and erfc once |x| reaches X_BIG,
				// for erfcx once it reaches X_MAX.
				if (absX < X_BIG || (mode == Mode.SCALED && absX < X_MAX)) {
					// Only erfcx can reach this branch with |x| ≥ X_BIG, and beyond X_HUGE it
					// keeps just the leading term 1/(√π|x|).
					if (absX >= X_BIG && absX >= X_HUGE) {
						result = PI_SQRT / absX;

					} else {
						double tmp, tmp1, tmp2;
						// The E/F ratio is a series in 1/x², subtracted from 1/√π and divided by
						// |x| to give the scaled complement.
						tmp = 1 / (absX*absX);
						tmp1 = ERF_E[5] * tmp;
						tmp2 = tmp;

						for (int i = 0; i < 4; i++) {
							tmp1 = (tmp1 + ERF_E[i]) * tmp;
							tmp2 = (tmp2 + ERF_F[i]) * tmp;
						}

						result = tmp * (tmp1 + ERF_E[4])/(tmp2 + ERF_F[4]);
						result = (PI_SQRT - result) / absX;

						if (mode != Mode.SCALED) {
							double xNum = Math.Round(absX * 16) / 16;
							double del = (absX - xNum) * (absX + xNum);

							result = Math.Exp(-xNum * xNum) * Math.Exp(-del) * result;
						}
					}
				}
			}

			switch (mode) {
				case Mode.DEFAULT:
					// Reached only for |x| above THRESHOLD, where result holds erfc(|x|); erf is 1
					// minus it, written as (0.5 - r) + 0.5, then given the sign of x.
					result = (0.5 - result) + 0.5;

					if (x < 0) result = -result;
					break;

				case Mode.COMPLEMENT:
					// Uses erfc(-x) = 2 - erfc(x).
					if (x < 0) result = 2 - result;
					break;

				default:
					// Below X_NEG the value is replaced by X_INF. Otherwise erfcx(x) = 2e^(x²) -
					// erfcx(|x|), with e^(x²) split into xNum and del as above.
					if (x < 0) {
						if (x < X_NEG) {
							result = X_INF;
						} else {
							double xNum = Math.Round(x * 16) / 16;
							double del = (x - xNum) * (x + xNum);

							double scale = Math.Exp(xNum * xNum) * Math.Exp(del);
							result = scale + scale - result;
						}
					}
					break;
			}

			return result;
		}

		/// <summary>
		/// The error function.
		/// </summary>
		public static double erf(double x) {
			return calcErf(x, Mode.DEFAULT);
		}

		/// <summary>
		/// The complement error function.
		/// </summary>
		public static double erfc(double x) {
			return calcErf(x, Mode.COMPLEMENT);
		}

		/// <summary>
		/// The scaled complement error function.
		/// </summary>
		/// <param name="x">The value to be evaluated.</param>
		public static double erfcx(double x) {
			return calcErf(x, Mode.SCALED);
		}
	}
}

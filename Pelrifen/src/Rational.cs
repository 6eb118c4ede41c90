/*
 * Represents a number either as an exact fraction of two 64-bit integers or, when that cannot be
 * kept, as a double stored bit for bit in the numerator. Arithmetic first tries the exact fraction
 * under checked arithmetic. On overflow it falls back to doubles through Value, so results become
 * approximate instead of throwing. Comparison, equality and conversions branch on IsPrecise in the
 * same way. Values are written through BinaryWriter, the project's own serializer contract and the
 * standard ISerializable contract, and RationalTypeConverter exposes the type to component-model
 * conversions.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using M = System.Math;
using D = Pelrifen.Serialization;
using System.IO;

namespace Pelrifen {
	// Note that all object methods, and casting to and from most primitive types, are expected to behave exactly the same as a System.Double.
	// Aside from accuracy, there should be little difference between a Rational and Double in most situations (which is why there are
	// implicit casts, etc.). Rational numbers are an exact representation of base 10 values.
	
	[Serializable]
	[TypeConverter(typeof(RationalTypeConverter))]
	public struct Rational : IComparable, IComparable<Rational>, IEquatable<Rational>, ISerializable, D.ISerializable {
		readonly long numerator;	// A denominator of 0 indicates a non-precise rational. A non-precise
		readonly long denominator;	// rational is treated as if the numerator is a Int64 containing a Double bit value.

		/// <summary>
		/// Stores both parts as given, with no reduction or sign change. A zero denominator here
		/// makes an approximate value from raw double bits, which is how Deserialize rebuilds
		/// either kind; the flag is never read.
		/// </summary>
		public Rational(long numerator, long denominator, bool doNotReduce) {
			this.numerator = numerator;
			this.denominator = denominator;
		}

		/// <summary>
		/// Moves any sign onto the numerator and divides out the GCD, so 6/-4 becomes -6/4 and then
		/// -3/2, and 0/5 becomes 0/1. Checked negation throws OverflowException for long.MinValue.
		/// </summary>
		public Rational(long numerator, long denominator) {
			if (denominator == 0) {
				throw new DivideByZeroException();
			}

			if (denominator < 0) {
				numerator = checked(0 - numerator);
				denominator = checked(0 - denominator);
			}

			// The denominator is nonzero here, so the GCD is positive and both divisions are
			// defined.
			long gcd = GCD(numerator, denominator);
			this.numerator = numerator / gcd;
			this.denominator = denominator / gcd;
		}
		
		/// <summary>
		/// Both come from the integer constructor, so they are 0/1 and 1/1.
		/// </summary>
		public static readonly Rational Zero = new Rational(0L);
		public static readonly Rational One = new Rational(1L);

		public Rational(long integerValue) {
			this.numerator = integerValue;
			this.denominator = 1;
		}

		/// <summary>
		/// Accepts only decimals whose 96-bit mantissa fits in 63 bits; anything larger throws
		/// OverflowException. A scale above 18 also overflows the checked power-of-ten loop below.
		/// </summary>
		public Rational(decimal decimalValue) {
			int[] bits = decimal.GetBits(decimalValue);
			
			if (bits[2] != 0 || bits[1] < 0)
				throw new OverflowException();
			
			// Joins the middle and low words of the mantissa; the uint cast stops the low word's
			// top bit from sign-extending.
			numerator = ((long)bits[1] << 32) + (uint)bits[0];
			if ((bits[3] & 0x80000000) != 0)
				numerator = -numerator;
			denominator = 1;
			// bits[3] holds the sign in its top bit and the power-of-ten scale in bits 16 to 23.
			// Example: 1.50m has mantissa 150 and scale 2, so 150/100, then 15/10 after the loop.
			// Any remaining common factor is then removed (15/10 becomes 3/2), and zero ends as 0/1.
			for (int i = (bits[3] >> 16) & 0xFF; i > 0; --i)
				denominator = checked(denominator * 10);

			// Simplify since .net doesn't use fractions.
			while (numerator % 10 == 0 && denominator % 10 == 0) {
				numerator /= 10;
				denominator /= 10;
			}

			long gcd = GCD(numerator, denominator);
			numerator /= gcd;
			denominator /= gcd;
		}

		/// <summary>
		/// Keeps the double's exact bits in the numerator with denominator 0, which marks the value
		/// as approximate. NaN and infinities throw ArgumentException.
		/// </summary>
		public Rational(double approximateValue) {
			if (double.IsInfinity(approximateValue) || double.IsNaN(approximateValue)) {
				throw new ArgumentException("Not a rational number.");
			}

			numerator = BitConverter.DoubleToInt64Bits(approximateValue);
			denominator = 0;
		}

		#region Serialization

		/// <summary>
		/// Writes the two raw fields in the order Deserialize reads them back, so approximate
		/// values round-trip through the same bits.
		/// </summary>
		public void Serialize(BinaryWriter writer) {
			writer.Write(numerator);
			writer.Write(denominator);
		}

		public static Rational Deserialize(BinaryReader reader) {
			// Uses the non-reducing constructor, so stored parts, including a zero denominator,
			// come back unchanged.
			return new Rational(reader.ReadInt64(), reader.ReadInt64(), true);
		}

		// Pelrifen.Serialization.ISerializable
		
		Type D.ISerializable.SerializationType {
			// Precise values report null and approximate ones report double. The two GetObjectData
			// overloads below each throw for the other kind, so this property decides which one
			// applies.
			get {
				return IsPrecise ? null : typeof(double);
			}
		}

		/// <summary>
		/// Reads num and den without reduction, so the pair written by GetObjectData(ISerializer)
		/// is restored exactly.
		/// </summary>
		public Rational(D.IDeserializer deserializer, D.Location location) {
			numerator = deserializer.GetInt64("num");
			denominator = deserializer.GetInt64("den");
		}
		
		void D.ISerializable.GetObjectData(D.ISerializer serializer) {
			if (!IsPrecise) {
				throw new InvalidOperationException();
			}
			
			serializer.AddValue("num", numerator);
			serializer.AddValue("den", denominator);
		}

		/// <summary>
		/// Rebuilds an approximate value from the double. It does not try to recover an exact
		/// fraction the way FromExactFloatingPointValue does.
		/// </summary>
		public static Rational Deserialize(double value, D.ContextHandler handler, D.Location location) {
			return new Rational(value);
		}
		
		object D.ISerializable.GetObjectData(D.ContextHandler handler) {
			if (IsPrecise) {
				throw new InvalidOperationException();
			}

			return DoubleValue;
		}
		
		// System.Runtime.Serialization
		
		Rational(SerializationInfo info, StreamingContext context) {
			// Reads the same Num and Den names that GetObjectData writes and stores them without
			// reduction, so approximate values keep their zero denominator.
			denominator = info.GetInt64("Den");
			numerator = info.GetInt64("Num");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("Num", numerator);
			info.AddValue("Den", denominator);
		}

		#endregion

		/// <summary>
		/// Depends on reduction: an unreduced 4/2 built by the non-reducing constructor is not
		/// reported as an integer.
		/// </summary>
		public bool IsInteger {
			get {
				return IsPrecise && denominator == 1;
			}
		}

		public bool IsPrecise {
			get {
				return denominator != 0;
			}
		}

		/// <summary>
		/// A precise value is divided as doubles, so 1/3 becomes the nearest double to a third and
		/// very large parts lose digits.
		/// </summary>
		public double Value {
			get {
				if (!IsPrecise)
					return DoubleValue;
					
				return (double)numerator / (double)denominator;
			}
		}

		/// <summary>
		/// Reinterprets the numerator's bits as a double. The result is meaningful only when the
		/// denominator is 0, so callers check IsPrecise first.
		/// </summary>
		double DoubleValue {
			get {
				return BitConverter.Int64BitsToDouble(numerator);
			}
		}

		public long Numerator {
			get {
				return numerator;
			}
		}

		public long Denominator {
			get {
				return denominator;
			}
		}

		public static Rational FromExactFloatingPointValue(double approximateValue, bool fallbackToApproximateRepresentation = false) {
			long bits = BitConverter.DoubleToInt64Bits(approximateValue);
			var negative = (bits & long.MinValue) != 0;
			// Splits the IEEE 754 bits into sign, 11-bit biased exponent and 52-bit fraction.
			int exp = (int)((bits >> 52) & 0x7ff);
			long fraction = bits & 0x000fffffffffffffL;

			// Subnormals (stored exponent 0) use exponent 1 with no hidden bit; normal numbers get
			// the hidden leading 1 at bit 52.
			if (exp == 0) exp++;
			else fraction |= 0x0010000000000000L;

			// Both signed zeros end here as 0/1.
			if (fraction == 0)
				return new Rational(0);
			
			// 1075 is the bias 1023 plus the 52 fraction bits, so the value is fraction * 2^exp.
			// Trailing zero bits are shifted out: 0.75 starts as 3*2^51 with exp -53 and ends as 3
			// with exp -2, which gives 3/4.
			exp -= 1075;
			while ((fraction & 1) == 0) {
				fraction >>= 1;
				++exp;
			}

			// Positive exponents go into the numerator and negative ones into the denominator. No
			// reduction is needed, because the fraction is odd after the shift loop and the
			// denominator is a power of two. An OverflowException is rethrown unless
			// fallbackToApproximateRepresentation is set.
			try {
				long Scale = exp > 0 ? Utilities.Pow(2, exp) : 1;
				if (negative) Scale = -Scale;
				
				Scale = checked(Scale * fraction);
				
				return new Rational(Scale, exp < 0 ? Utilities.Pow(2, -exp) : 1, true);
			} catch (OverflowException) when (fallbackToApproximateRepresentation) {
				return new Rational(approximateValue);
			}
		}

		/// <summary>
		/// Cross-multiplies and reduces, so 1/2 + 1/3 gives (3 + 2)/6 = 5/6. An overflow is
		/// swallowed and the sum is done in doubles, which makes the result approximate.
		/// </summary>
		public static Rational operator +(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try {
					return new Rational(checked(a.Numerator * b.Denominator + b.Numerator * a.Denominator), checked(a.Denominator * b.Denominator));
				} catch (OverflowException) {
				}
			}

			return new Rational(a.Value + b.Value);
		}

		/// <summary>
		/// Reuses negation and addition, so subtraction inherits both of their fallbacks.
		/// </summary>
		public static Rational operator -(Rational a, Rational b) {
			return a + -b;
		}

		/// <summary>
		/// Multiplies straight across, then the constructor reduces: 2/3 * 3/4 = 6/12 = 1/2.
		/// </summary>
		public static Rational operator *(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try {
					return new Rational(checked(a.Numerator * b.Numerator), checked(a.Denominator * b.Denominator));
				} catch (OverflowException) {
				}
			}

			return new Rational(a.Value * b.Value);
		}

		public static Rational operator /(long a, Rational b) {
			if (b.IsPrecise) {
				// Swapping the parts of a positive fraction in lowest terms keeps it in lowest
				// terms, so 1 / b skips the GCD.
				if (a == 1 && b.Numerator > 0) {
					return new Rational(b.Denominator, b.Numerator, true);
				}

				try {
					// The reducing constructor moves any sign to the top. A precise zero b throws
					// DivideByZeroException here, and that exception is not caught.
					return new Rational(checked(a * b.Denominator), b.Numerator);
				} catch (OverflowException) {
				}
			}
			
			return new Rational(a / b.Value);
		}

		public static Rational operator /(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try {
					// Multiplies by the reciprocal: 1/2 ÷ 3/4 = 4/6 = 2/3. A negative divisor
					// gives a negative denominator, which the constructor flips, and a precise
					// zero divisor throws DivideByZeroException.
					return new Rational(checked(a.Numerator * b.Denominator), checked(a.Denominator * b.Numerator));
				} catch (OverflowException) {
				}
			}

			return new Rational(a.Value / b.Value);
		}

		public static Rational operator ++(Rational a) {
			if (a.IsPrecise) {
				try {
					// Adds one denominator to the numerator, so 3/4 becomes 7/4, which stays
					// reduced.
					return new Rational(checked(a.Numerator + a.Denominator), a.Denominator);
				} catch (OverflowException) {
				}
			}
			
			return new Rational(a.Value + 1.0);
		}

		public static Rational operator --(Rational a) {
			if (a.IsPrecise) {
				try {
					return new Rational(checked(a.Numerator - a.Denominator), a.Denominator);
				} catch (OverflowException) {
				}
			}
			
			return new Rational(a.Value - 1.0);
		}

		public static Rational operator -(Rational a) {
			// long.MinValue has no positive counterpart in a long, so that case is negated as a
			// double.
			if (a.IsPrecise && a.Numerator != long.MinValue) {
				return new Rational(-a.Numerator, a.Denominator);
			} else {
				return new Rational(-a.Value);
			}
		}

		/// <summary>
		/// Compares two fractions without multiplying across. It compares integer parts and, when
		/// they tie, compares the reciprocals of the remainders with the sides swapped, like a
		/// continued-fraction expansion. It relies on positive denominators, which the reducing
		/// constructor guarantees.
		/// </summary>
		static int Compare(Rational num1, Rational num2) {
			if (num1.IsPrecise && num2.IsPrecise) {
				// With equal denominators the numerators order the values directly, which also
				// covers equal values.
				if (num1.Denominator == num2.Denominator) {
					return num1.Numerator.CompareTo(num2.Numerator);
				}

				// Two negatives are compared as their negations with the sides swapped, since -a <
				// -b exactly when b < a. Mixed signs are decided at once.
				if (num1.Numerator < 0 && num2.Numerator < 0) {
					var negated1 = num1;
					num1 = new Rational(checked(0 - num2.Numerator), num2.Denominator, true);
					num2 = new Rational(checked(0 - negated1.Numerator), negated1.Denominator, true);
				} else if (num1.Numerator < 0 && num2.Numerator >= 0) {
					return -1;
				} else if (num1.Numerator >= 0 && num2.Numerator < 0) {
					return 1;
				}
				
				// Example with 7/5 and 10/7: integer parts 1 and 1 tie and the remainders are 2
				// and 3. The next round compares 7/3 with 5/2, integer parts 2 and 2 tie, and both
				// remainders are 1. The last round compares 2/1 with 3/1 and returns -1, so 7/5 <
				// 10/7.
				while (true) {
					long leftIntPart = num1.Numerator / num1.Denominator;
					long rightIntPart = num2.Numerator / num2.Denominator;
					int leftRightIntResult = leftIntPart.CompareTo(rightIntPart);
					
					if (leftRightIntResult != 0) {
						return leftRightIntResult;
					}

					long leftFracPart = num1.Numerator % num1.Denominator;
					long rightFracPart = num2.Numerator % num2.Denominator;

					// A zero remainder on the left means its fractional part is 0, which is
					// smaller unless the right side is also whole.
					if (leftFracPart == 0) {
						if (rightFracPart != 0) return -1;
						return 0;
					}

					if (rightFracPart == 0) {
						return 1;
					}

					// A smaller remainder has a larger reciprocal, which is why each side's
					// reciprocal moves to the other side.
					var denomtmp = num2.Denominator;

					num2 = new Rational(num1.Denominator, leftFracPart, true);
					num1 = new Rational(denomtmp, rightFracPart, true);
				}
			} else {
				// If either side is approximate, both are compared as doubles.
				return num1.Value.CompareTo(num2.Value);
			}
		}

		#region Comparison and Equality
		
		public int CompareTo(Rational other) {
			return Compare(this, other);
		}

		/// <summary>
		/// Any non-Rational argument, including null, throws instead of returning a sign.
		/// </summary>
		int IComparable.CompareTo(object obj) {
			if (obj is Rational) {
				return Compare(this, (Rational)obj);
			} else {
				throw new ArgumentException("Object is not of type Rational", "obj");
			}
		}

		public static bool operator <(Rational a, Rational b) {
			return Compare(a, b) < 0;
		}

		public static bool operator <=(Rational a, Rational b) {
			return Compare(a, b) <= 0;
		}

		public static bool operator >(Rational a, Rational b) {
			return Compare(a, b) > 0;
		}

		public static bool operator >=(Rational a, Rational b) {
			return Compare(a, b) >= 0;
		}

		#endregion

		#region Operators

		public static explicit operator float(Rational r) {
			return (float)r.Value;
		}

		public static explicit operator double(Rational r) {
			return r.Value;
		}

		/// <summary>
		/// Precise values divide in decimal, so 1/3 is rounded at decimal's precision rather than a
		/// double's. Approximate values use the double-to-decimal cast, which throws
		/// OverflowException when the magnitude is out of range.
		/// </summary>
		public static explicit operator decimal(Rational r) {
			if (!r.IsPrecise) {
				return (decimal)r.DoubleValue;
			}

			return (decimal)r.numerator / (decimal)r.denominator;
		}
		
		/// <summary>
		/// The integer casts truncate toward zero like the double casts, so -7/2 becomes -3. The
		/// long quotient is then narrowed to the target type.
		/// </summary>
		public static explicit operator short(Rational r) {
			if (!r.IsPrecise) {
				return (short)r.DoubleValue;
			} else if (r.denominator != 1) {
				return (short)(r.numerator / r.denominator);
			} else {
				return (short)r.numerator;
			}
		}

		public static explicit operator int(Rational r) {
			if (!r.IsPrecise) {
				return (int)r.DoubleValue;
			} else if (r.denominator != 1) {
				return (int)(r.numerator / r.denominator);
			} else {
				return (int)r.numerator;
			}
		}

		public static explicit operator long(Rational r) {
			if (!r.IsPrecise) {
				return (long)r.DoubleValue;
			} else if (r.denominator != 1) {
				return r.numerator / r.denominator;
			} else {
				return r.numerator;
			}
		}

		/// <summary>
		/// Implicit conversion from int and long always gives a precise whole number, which lets
		/// Abs, Sign and Pow use literals such as 0 and 1.
		/// </summary>
		public static implicit operator Rational(int i) {
			return new Rational(i, 1);
		}
		
		public static implicit operator Rational(long i) {
			return new Rational(i, 1);
		}

		/// <summary>
		/// Conversion from double is explicit and keeps the approximate bits;
		/// FromExactFloatingPointValue gives an exact fraction instead.
		/// </summary>
		public static explicit operator Rational(double d) {
			return new Rational(d);
		}

		public static explicit operator Rational(decimal d) {
			return new Rational(d);
		}
		
		#endregion

		#region Precise Routines

		// Greatest common divisor routine.
		static long GCD(long a, long b) {
			// Works on absolute values, so the result is never negative, GCD(0, n) is |n| and
			// GCD(0, 0) is 0. GCD(12, -18) runs (12, 18), (18, 12), (12, 6), (6, 0) and returns 6.
			if (a < 0) {
				a = checked(0 - a);
			}

			while (b < 0) {
				b = checked(0 - b);
			}

			while (b != 0) {
				long c = a % b;
				a = b;
				b = c;
			}

			return a;
		}

		// Creates a textual representation of the number using full precision, and notation compatible with Parse().
		public override string ToString() {
			return ToString(NumberFormatInfo.InvariantInfo, true, true);
		}
		
		public string ToString(IFormatProvider provider, bool fallbackToFractionalRepresentation = true, bool formatIntegersAsDecimals = true) {
			// Whole values print with a separator and 0 when formatIntegersAsDecimals is set, so
			// 5/1 prints as 5.0. A denominator that divides 1,000,000 exactly prints as a decimal,
			// so 3/8 prints as 0.375. Other fractions print as n/d, or through the double when
			// fractional output is turned off.
			NumberFormatInfo format = (NumberFormatInfo)provider.GetFormat(typeof(NumberFormatInfo));

			if (IsPrecise) {
				if (denominator == 1) {
					return numerator.ToString(format) + (formatIntegersAsDecimals ? format.NumberDecimalSeparator + "0" : string.Empty);
				} else if ((1000000 / denominator) * denominator == 1000000) {
					return ToDecimal(1000000, format);
				} else if (fallbackToFractionalRepresentation) {
					return numerator.ToString(format) + "/" + denominator.ToString(format);
				} else {
					return ((double)this).ToString(provider);
				}
			} else {
				return DoubleValue.ToString(format);
			}
		}

		// Note: This will not work if the denominator is 0 (that is - non-precise Rational).
		string ToDecimal(int length, NumberFormatInfo format) {
			// digits counts the zeros in length, which is 6 for 1,000,000. For 3/8 the scaled
			// numerator is 375000, padded to 0375000, split as 0.375000 and trimmed to 0.375.
			int digits = length.ToString().Length - 1;
			bool negative = (numerator < 0 && denominator > 0) || (numerator > 0 && denominator < 0);
			
			string number = M.Abs((decimal)numerator * (length / denominator)).ToString(format).PadLeft(digits + 1, '0');
			number = ((negative ? format.NegativeSign : "") + number.Insert(number.Length - digits, format.NumberDecimalSeparator)).TrimEnd('0');
			
			// Trimming a whole value such as 2.000000 leaves 2. with nothing after the separator,
			// so a 0 is added back.
			if (number.EndsWith(format.NumberDecimalSeparator)) {
				number += "0";
			}

			return number;
		}

		public static bool TryParse(string str, out Rational result) {
			return TryParse(str, NumberFormatInfo.InvariantInfo, out result);
		}

		public static bool TryParse(string str, IFormatProvider provider, out Rational result) {
			// The out parameter must be set before the try, and any exception from Parse,
			// including one for null or overflow, leaves 0/1 and returns false.
			result = new Rational(0, 1);

			try {
				result = Parse(str, provider);
				return true;
			} catch {
				return false;
			}
		}
		
		public static Rational Parse(string str) {
			return Parse(str, NumberFormatInfo.InvariantInfo);
		}

		public static Rational Parse(string str, IFormatProvider provider) {
			if (str == null) {
				throw new ArgumentNullException("str");
			}

			// Accepts n/d with optional signs, or an integer or decimal using the provider's
			// separator, followed by an optional E or e exponent.
			NumberFormatInfo format = (NumberFormatInfo)provider.GetFormat(typeof(NumberFormatInfo));
			
			str = str.Trim();

			int slash = str.IndexOf('/');

			if (slash != -1) {
				// Goes through the reducing constructor, so 6/-4 parses as -3/2 and 1/0 throws
				// DivideByZeroException.
				return new Rational(long.Parse(str.Substring(0, slash), NumberStyles.AllowLeadingSign, provider), long.Parse(str.Substring(slash + 1), NumberStyles.AllowLeadingSign, provider));
			}

			// For exponent e, a non-negative e multiplies the numerator through denominatorSign by
			// Utilities.Pow(10, e). A negative e puts Utilities.Pow(10, -e) into denominator.
			long denominatorSign = 1;
			long denominator = 1;
			int exponent = str.IndexOf('E');

			if (exponent == -1) {
				exponent = str.IndexOf('e');
			}

			if (exponent != -1) {
				int exponentPart = int.Parse(str.Substring(exponent + 1, str.Length - (exponent + 1)), NumberStyles.AllowLeadingSign, provider);
				
				if (exponentPart >= 0) {
					denominatorSign = Utilities.Pow(10, exponentPart);
				} else {
					denominator = Utilities.Pow(10, -exponentPart);
				}

				str = str.Substring(0, exponent);
			}

			int decimalPlaces = str.IndexOf(format.NumberDecimalSeparator);
			
			if (decimalPlaces == -1) {
				return checked(new Rational((long.Parse(str, provider)) * denominatorSign, denominator));
			} else {
				int decimalNumberLength = format.NumberDecimalSeparator.Length;
				// Trailing zeros are dropped before the split, so 12.50 and 12.5 give the same
				// digits. Joining the parts lets -0.5 parse as -05 over a power of ten, then
				// reduce.
				str = str.TrimEnd('0');
				string nonDecimalPart = str.Substring(0, decimalPlaces);
				string decimalPart = str.Substring(decimalPlaces + decimalNumberLength, str.Length - decimalPlaces - decimalNumberLength);

				// The checked context makes a product too large for a long throw
				// OverflowException, which TryParse turns into false.
				return checked(new Rational((long.Parse(nonDecimalPart + decimalPart, NumberStyles.AllowLeadingSign, provider)) * denominatorSign, Utilities.Pow(10, decimalPart.Length) * denominator));
			}
		}
		
		public static bool operator ==(Rational r1, Rational r2) {
			// Comparing the parts matches numeric equality only when both fractions are reduced.
			// With an approximate side, both are compared as doubles, so the two are equal only
			// when their doubles match exactly.
			if (r1.IsPrecise && r2.IsPrecise) {
				return (r1.numerator == r2.numerator && r1.denominator == r2.denominator)
					|| (r1.numerator == 0 && r2.numerator == 0);	// Any two zero values are equal, whatever their denominators.
			} else {
				return r1.Value == r2.Value;
			}
		}

		public static bool operator !=(Rational r1, Rational r2) {
			return !(r1 == r2);
		}

		public bool Equals(Rational other) {
			return this == other;
		}

		public override bool Equals(object obj) {
			return obj is Rational && this == (Rational)obj;
		}

		public override int GetHashCode() {
			// Hashes the double value, so an approximate value and a precise one that compare
			// equal get the same hash. value == 0 holds for both signed zeros, so each hashes to
			// 0.
			double value = Value;
			return value == 0 ? 0 : value.GetHashCode();
		}

		#endregion

		#region Functions

		public static Rational Max(Rational r1, Rational r2) {
			// On a tie both Max and Min return r1.
			return r1 < r2 ? r2 : r1;
		}

		public static Rational Min(Rational r1, Rational r2) {
			return r1 > r2 ? r2 : r1;
		}

		public static Rational Abs(Rational r) {
			return r < 0 ? -r : r;
		}

		public static long Ceil(Rational r) {
			if (r.IsPrecise) {
				// The long cast truncates toward zero. Non-whole values step up by one only when
				// positive, so 7/2 goes from 3 to 4, while -7/2 stays at -3.
				long intPart = (long)r;

				if (r.Numerator % r.Denominator == 0)
					return intPart;	// r was a whole number.
				
				if (!(r.Numerator < 0 ^ r.Denominator < 0)) {
					return checked(intPart + 1);	// A fraction was the rest of the rational (a negative means that this is reversed).
				}
				
				return intPart;
			} else {
				return (long)M.Ceiling(r.DoubleValue);
			}
		}

		public static long Floor(Rational r) {
			if (r.IsPrecise) {
				// Non-whole negative values step down by one, so -7/2 goes from -3 to -4, while
				// 7/2 stays at 3.
				long intPart = (long)r;

				if (r.Numerator % r.Denominator == 0)
					return intPart;	// r was a whole number.
				
				if (!(r.Numerator < 0 ^ r.Denominator < 0)) {
					return intPart;	// A fraction was the rest of the rational (a negative means that this is reversed).
				}

				return checked(intPart - 1);
			} else {
				return (long)M.Floor(r.DoubleValue);
			}
		}

		public static int Sign(Rational r) {
			if (r.IsPrecise) {
				// Precise values compare with 0 through operator ==, so any zero fraction has sign
				// 0; approximate ones use Math.Sign on the double.
				return r == 0 ? 0 : (r > 0 ? 1 : -1);
			} else {
				return M.Sign(r.DoubleValue);
			}
		}

		public static Rational Pow(Rational value, long exponent) {
			if (value.IsPrecise) {
				// Multiplies |exponent| times, reducing and falling back to doubles on overflow at
				// each step. A negative exponent takes the reciprocal at the end, so (2/3)^-2 goes
				// 4/9 and then 9/4. Exponent 0 gives 1 even for a zero base, and a zero base with
				// a negative exponent throws DivideByZeroException.
				Rational ret = 1;

				for (long i = 0; i < (exponent < 0 ? -exponent : exponent); i++) {
					ret *= value;
				}

				return exponent < 0 ? 1L / ret : ret;
			} else {
				return new Rational(M.Pow(value.DoubleValue, exponent));
			}
		}

		public static Rational Pow(Rational value, Rational exponent) {
			// The result is exact only for a precise base and a reduced whole exponent. Anything
			// else, such as raising to 1/2, goes through Math.Pow and is approximate.
			if (value.IsPrecise && exponent.IsInteger) {
				return Pow(value, exponent.numerator);
			} else {
				return new Rational(M.Pow(value.Value, exponent.Value));
			}
		}

		#endregion
	}

	/// <summary>
	/// Converts between Rational and int, long, float, double and string for component-model code.
	/// Strings are parsed with the invariant culture whatever culture is passed, and conversion to
	/// string uses Rational.ToString.
	/// </summary>
	public sealed class RationalTypeConverter : TypeConverter {
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
			return sourceType == typeof(int) || sourceType == typeof(long) || sourceType == typeof(string) || sourceType == typeof(float) || sourceType == typeof(double);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			return destinationType == typeof(int) || destinationType == typeof(long) || destinationType == typeof(string) || destinationType == typeof(float) || destinationType == typeof(double);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			var sourceType = value.GetType();
			
			// int and long become exact fractions, while float and double keep approximate bits.
			if (sourceType == typeof(int)) {
				return new Rational((long)(int)value, 1);
			} else if (sourceType == typeof(long)) {
				return new Rational((long)value, 1);
			} else if (sourceType == typeof(float)) {
				return (Rational)(double)(float)value;
			} else if (sourceType == typeof(double)) {
				return (Rational)(double)value;
			} else if (sourceType == typeof(string)) {
				return Rational.Parse(value as string);
			} else {
				throw new NotSupportedException();
			}
		}
		
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			if (destinationType == typeof(int)) {
				// Unboxes value as a Rational first, so any other object type throws
				// InvalidCastException.
				return (int)(Rational)value;
			} else if (destinationType == typeof(long)) {
				return (long)(Rational)value;
			} else if (destinationType == typeof(float)) {
				return (float)(double)(Rational)value;
			} else if (destinationType == typeof(double)) {
				return (double)(Rational)value;
			} else if (destinationType == typeof(string)) {
				return value.ToString();
			} else {
				throw new NotSupportedException();
			}
		}

		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context) {
			return false;
		}

		public override bool GetPropertiesSupported(ITypeDescriptorContext context) {
			return false;
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
			return false;
		}

		public override bool IsValid(ITypeDescriptorContext context, object value) {
			// Only precise Rationals count as valid; approximate ones and all other types do not.
			return value is Rational && ((Rational)value).Denominator != 0;
		}
	}
}

/*
 * Holds a rational number as a fraction of two longs reduced by GCD, or, when exactness is lost,
 * as a plain double marked by a zero denominator (IsPrecise false). Arithmetic and comparisons
 * first try checked long arithmetic on precise operands and fall back to the double Value on
 * overflow. new Rational(double) turns integer-valued results back into exact fractions. Equality,
 * hashing, conversions and formatting each branch on IsPrecise. Serialization goes through the
 * Pelrifen serializer (num/den, or a bare double for imprecise values), .NET ISerializable, or a
 * raw BinaryWriter layout.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using Pelrifen.Serialization;

namespace Pelrifen {
	[Serializable]
	[TypeConverter(typeof(RationalTypeConverter))]
	public struct Rational : IComparable, IComparable<Rational>, IEquatable<Rational>, System.Runtime.Serialization.ISerializable, Pelrifen.Serialization.ISerializable {
		private long numerator;
		private long denominator;
		/// <summary>
		/// Meaningful only when denominator is 0; precise values keep NaN here.
		/// </summary>
		private double doubleValue;

		public long Numerator {
			get { return numerator; }
		}

		public long Denominator {
			get { return denominator; }
		}

		public double Value {
			// Precise values are divided here on each call; imprecise ones return the stored
			// double.
			get { return (IsPrecise ? ((double)numerator) / denominator : doubleValue); }
		}

		/// <summary>
		/// Initializes a new instance of the Rational structure from a rational number numerator and denominator.
		/// </summary>
		/// <remarks>
		/// Note that the Rational struct does not preserve common divisors of the numerator and denominator. For
		/// example, 6/9 and 2/3 store the exact same internal state. This is important because equality compares
		/// the stored numerator and denominator. If this struct simply saved the numbers you feed it, then the
		/// arguments (6, 9) would not compare equal to (2, 3).
		/// </remarks>
		public Rational(long numerator, long denominator) {
			if (denominator == 0) {
				throw new DivideByZeroException();
			}

			// GCD keeps the sign that C#'s remainder gives, so the stored sign can land on either
			// part. GCD(6, -9) is -3, so 6/-9 is stored as -2/3, while a zero numerator always
			// reduces to 0/1.
			var gcd = GCD(numerator, denominator);
			this.numerator = numerator / gcd;
			this.denominator = denominator / gcd;
			doubleValue = double.NaN;
		}

		public Rational(long integerValue) {
			this.numerator = integerValue;
			this.denominator = 1;
			this.doubleValue = double.NaN;
		}

		public Rational(decimal decimalValue) {
			int[] bits = decimal.GetBits(decimalValue);
			// The 96-bit mantissa must fit in 63 bits: a nonzero high word or a set top bit in the
			// middle word throws OverflowException.
			if (bits[2] != 0 || bits[1] < 0) {
				throw new OverflowException();
			}

			numerator = ((long)(uint)(bits[2] & 0x80000000)) << 32
				| ((long)(uint)bits[1]) << 32
				| (uint)bits[0];
			// The sign is bit 31 and the scale is bits 16-23 of the flags word. The checked loop
			// builds 10^scale, so a scale above 18 throws OverflowException.
			if ((bits[3] & 0x80000000) != 0) {
				numerator = -numerator;
			}

			denominator = 1L;
			for (int i = (bits[3] & 0x00FF0000) >> 16; i > 0; i--) {
				denominator = checked(denominator * 10);
			}

			doubleValue = double.NaN;

			// Shared factors of ten are removed first: 1.50m has mantissa 150 and scale 2, so
			// 150/100 becomes 15/10, which the GCD then reduces to 3/2.
			while (numerator % 10 == 0 && denominator % 10 == 0) {
				numerator /= 10;
				denominator /= 10;
			}
			var gcd = GCD(numerator, denominator);
			numerator /= gcd;
			denominator /= gcd;
		}

		public Rational(double approximateValue) {
			if (double.IsInfinity(approximateValue) || double.IsNaN(approximateValue)) {
				throw new ArgumentException("Not a rational number.");
			}

			// Only integer-valued doubles become exact n/1. Anything else, even a binary fraction
			// such as 0.5, is kept as an imprecise double with numerator and denominator 0.
			if ((long)approximateValue == approximateValue) {
				// I.e double only has integer value
				numerator = (long)approximateValue;
				denominator = 1;
				doubleValue = double.NaN;
			} else {
				numerator = 0;
				denominator = 0;
				doubleValue = approximateValue;
			}
		}
		
		//
		// Serialization:
		//
		public Rational(IDeserializer deserializer, Location location){
			// Values from the Pelrifen deserializer are taken as written, without GCD reduction.
			numerator = deserializer.GetInt64("num");
			denominator = deserializer.GetInt64("den");
			doubleValue = double.NaN;
		}
		
		public void Serialize(BinaryWriter writer)
		{
			// Writes all three fields in a fixed order, which Deserialize(BinaryReader) reads back
			// unchanged.
			writer.Write(numerator);
			writer.Write(denominator);
			writer.Write(doubleValue);
		}
		
		public static Rational Deserialize(BinaryReader reader)
		{
			Rational result = new Rational();
			result.numerator = reader.ReadInt64();
			result.denominator = reader.ReadInt64();
			result.doubleValue = reader.ReadDouble();
			return result;
		}
		
		public static Rational Deserialize(double value, ContextHandler handler, Location location){
			return new Rational(value);
		}
		
		/// <summary>
		/// Returns null for precise values and double otherwise, matching the two GetObjectData
		/// overloads below. Each overload throws InvalidOperationException for the other kind.
		/// </summary>
		Type Pelrifen.Serialization.ISerializable.SerializationType {
			get {
				return IsPrecise ? null : typeof(double);
			}
		}

		void Pelrifen.Serialization.ISerializable.GetObjectData(Pelrifen.Serialization.ISerializer serializer) {
			if (!IsPrecise) {
				throw new InvalidOperationException();
			}

			serializer.AddValue("num", numerator);
			serializer.AddValue("den", denominator);
		}

		object Pelrifen.Serialization.ISerializable.GetObjectData(Pelrifen.Serialization.ContextHandler handler) {
			if (IsPrecise) {
				throw new InvalidOperationException();
			}
			return doubleValue;
		}

		public bool IsInteger {
			// Zero counts as an integer whatever its denominator.
			get { return IsPrecise && (denominator == 1 || numerator == 0); }
		}

		public bool IsPrecise {
			get { return denominator != 0; }
		}

		private Rational(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) {
			// .NET serialization round-trips all three fields under Num, Den and Dbl, including
			// the double of an imprecise value.
			numerator = info.GetInt64("Num");
			denominator = info.GetInt64("Den");
			doubleValue = info.GetDouble("Dbl");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("Num", numerator);
			info.AddValue("Den", denominator);
			info.AddValue("Dbl", doubleValue);
		}

		public static Rational operator +(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					// Cross-multiplies over the product of the denominators, e.g. 1/2 + 1/3 gives
					// 5/6. An OverflowException from either checked product falls through to
					// adding the doubles.
					long sumNumerator = checked(a.Numerator * b.Denominator + b.Numerator * a.Denominator);
					long sumDenominator = checked(a.Denominator * b.Denominator);
					return new Rational(sumNumerator, sumDenominator);
				}catch(OverflowException){ /* no op */ }
			}
			return new Rational(a.Value + b.Value);
		}

		public static Rational operator -(Rational a, Rational b) {
			// Binary minus reuses + with the negated operand, so it shares that overflow fallback.
			return a + (-b);
		}

		public static Rational operator *(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					long productNumerator = checked(a.Numerator * b.Numerator);
					long productDenominator = checked(a.Denominator * b.Denominator);
					return new Rational(productNumerator, productDenominator);
				}catch(OverflowException){ /* no op */ }
			}
			
			return new Rational(a.Value * b.Value);
		}

		public static Rational operator /(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					long divNum = checked(a.Numerator * b.Denominator);
					// A precise zero divisor makes the new denominator 0, so the constructor
					// throws DivideByZeroException, which this catch does not handle. A zero
					// divisor on the double path yields an infinite double, which new
					// Rational(double) rejects with ArgumentException.
					long divdenom = checked(a.Denominator * b.Numerator);
					return new Rational(divNum, divdenom);
				}catch(OverflowException){ /* no op */ }
			}
			return new Rational(a.Value / b.Value);
		}

		public static Rational operator ++(Rational a) {
			if (a.IsPrecise) {
				try{
					// Adding the denominator to the numerator adds one, e.g. 3/4 becomes 7/4; --
					// subtracts it the same way.
					long num = checked(a.Numerator + a.Denominator);
					return new Rational(num, a.Denominator);
				}catch(OverflowException){ /* no op */ }
			}
			return new Rational(a.Value + 1);
		}

		public static Rational operator --(Rational a) {
			if (a.IsPrecise) {
				try{
					long num = checked(a.Numerator - a.Denominator);
					return new Rational(num, a.Denominator);
				}catch(OverflowException){ /* no op */ }
			}
			return new Rational(a.Value - 1);
		}

		public static Rational operator -(Rational a) {
			// long.MinValue cannot be negated in a long, so that numerator takes the double path.
			return (a.IsPrecise && a.Numerator != long.MinValue) ? new Rational(-a.Numerator, a.Denominator) : new Rational(-a.Value);
		}

		public int CompareTo(Rational other) {
			// Built on < and >, so it inherits their double fallback when cross products overflow.
			if (this < other) {
				return -1;
			} else if (this > other) {
				return 1;
			} else {
				return 0;
			}
		}

		int IComparable.CompareTo(object obj) {
			if (!(obj is Rational)) throw new ArgumentException("Object is not of type Rational");
			return this.CompareTo((Rational)obj);
		}

		public static bool operator <(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					// Cross-multiplying by both denominators keeps the order only when their
					// product is positive; with opposite signs the comparison is flipped. <=, >
					// and >= use the same scheme and the same overflow fallback to Value.
					if ((a.Denominator > 0 && b.Denominator > 0) || (a.Denominator < 0 && b.Denominator < 0)) {
						return checked(a.Numerator * b.Denominator < b.Numerator * a.Denominator);
					} else {
						return checked(a.Numerator * b.Denominator > b.Numerator * a.Denominator);
					}
				}catch(OverflowException){ /* no op */ }
			}

			return a.Value < b.Value;
		}

		public static bool operator <=(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) { 
				try{
					if ((a.Denominator > 0 && b.Denominator > 0) || (a.Denominator < 0 && b.Denominator < 0)) {
						return checked(a.Numerator * b.Denominator <= b.Numerator * a.Denominator);
					} else {
						return checked(a.Numerator * b.Denominator >= b.Numerator * a.Denominator);
					}
				}catch(OverflowException){ /* no op */ }
			}
			return a.Value <= b.Value;
		}

		public static bool operator >(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					if ((a.Denominator > 0 && b.Denominator > 0) || (a.Denominator < 0 && b.Denominator < 0)) {
						return checked(a.Numerator * b.Denominator > b.Numerator * a.Denominator);
					} else {
						return checked(a.Numerator * b.Denominator < b.Numerator * a.Denominator);
					}
				}catch(OverflowException){ /* no op */ }
			}

			return a.Value > b.Value;
		}

		public static bool operator >=(Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try{
					if ((a.Denominator > 0 && b.Denominator > 0) || (a.Denominator < 0 && b.Denominator < 0)) {
						return checked(a.Numerator * b.Denominator >= b.Numerator * a.Denominator);
					} else {
						return checked(a.Numerator * b.Denominator <= b.Numerator * a.Denominator);
					}
				}catch(OverflowException){ /* no op */ }
			}

			return a.Value >= b.Value;
		}
		
		public static explicit operator float(Rational r) {
			return (float)r.Value;
		}

		public static explicit operator double(Rational r) {
			return r.Value;
		}

		public static explicit operator decimal(Rational r) {
			// An imprecise value has denominator 0, so its stored double is converted instead.
			if (!r.IsPrecise) {
				return (decimal)r.doubleValue;
			}
			return (decimal)r.numerator / (decimal)r.denominator;
		}

		public static explicit operator short(Rational r) {
			if (!r.IsPrecise) {
				return (short)r.doubleValue;
			}
			// Integer division truncates toward zero, e.g. -7/2 gives -3, as in the int and long
			// casts; Floor and Ceil adjust from this.
			return r.denominator == 1 ? ((short)r.numerator) : (short)(r.numerator / r.denominator);
		}

		public static explicit operator int(Rational r) {
			if (!r.IsPrecise) {
				return (int)r.doubleValue;
			}
			return r.denominator == 1 ? ((int)r.numerator) : (int)(r.numerator / r.denominator);
		}

		public static explicit operator long(Rational r) {
			if (!r.IsPrecise) {
				return (long)r.doubleValue;
			}
			return r.denominator == 1 ? r.numerator : r.numerator / r.denominator;
		}
		
		public static implicit operator Rational(int i) {
			return new Rational((long)i, 1L);
		}
		
		public static implicit operator Rational(long i) {
			return new Rational(i, 1L);
		}
		
		public static explicit operator Rational(double d) {
			return new Rational(d);
		}

		public static explicit operator Rational(decimal d) {
			return new Rational(d);
		}

		#region Private members

		/// <summary>
		/// Euclid's algorithm with C#'s truncating %, whose remainder takes the dividend's sign, so
		/// the result may be negative; GCD(0, b) returns b.
		/// </summary>
		private static long GCD(long a, long b) {
			while (b != 0) {
				var temp = a % b;
				a = b;
				b = temp;
			}
			return a;
		}

		#endregion

		#region Serialization
		public override string ToString() {
			return ToString(NumberFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Formats a Rational according to the specified formatting provider.
		/// </summary>
		/// <param name="provider">Supplies the number format to use.</param>
		/// <param name="fallbackToFractionalRepresentation">
		/// When numerical division would lose precision then, if this parameter is true, express the Rational as a fraction,
		/// otherwise fall back to imprecise floating point division.
		/// </param>
		/// <param name="formatIntegersAsDecimals">When serializing an integer, should it be formatted as 4 or 4.0.</param>
		/// <returns>The string equivalent of the Rational.</returns>
		public string ToString(IFormatProvider provider, bool fallbackToFractionalRepresentation = true, bool formatIntegersAsDecimals = true) {
			var format = (NumberFormatInfo)provider.GetFormat(typeof(NumberFormatInfo));

			if (IsPrecise) {
				// First check if denominator is 1, and return just the numerator.
				if (denominator == 1) {
					// An integer prints as its numerator plus the separator and "0" unless
					// formatIntegersAsDecimals is false. Next, a denominator that divides 10^6
					// gets an exact expansion of at most six places; a larger one makes 1000000 /
					// denominator 0 and fails that test. Otherwise the value prints as n/d or as a
					// double.
					return numerator.ToString(format) + (formatIntegersAsDecimals ? format.NumberDecimalSeparator + "0" : string.Empty);
				} else if (1000000 / denominator * denominator == 1000000) {
					// Second check if we can represent this as a decimal number:
					return ToDecimal(1000000, format);

				} else if (fallbackToFractionalRepresentation) {
					return numerator.ToString(format) + "/" + denominator.ToString(format);

				} else {
					return ((double)this).ToString(provider);
				}
			} else {
				return doubleValue.ToString(format);
			}
		}

		/// <summary>
		/// Scales the fraction to six places. For 3/8, 3 * 125000 = 375000 is padded to "0375000"
		/// and gets the separator six places from the end, "0.375000". Trailing zeros are then
		/// trimmed to "0.375".
		/// </summary>
		private string ToDecimal(int length, NumberFormatInfo format) {
			int decimalLength = length.ToString().Length - 1;

			// The sign is taken from both parts because the denominator may be negative; the
			// digits use the absolute value.
			bool isNegative = (numerator < 0 && denominator > 0 || numerator > 0 && denominator < 0);
			string decimalStr = Math.Abs((decimal)numerator * (length / denominator)).ToString(format).PadLeft(decimalLength + 1, '0');

			decimalStr = (isNegative ? format.NegativeSign : "") + decimalStr.Insert(decimalStr.Length - decimalLength, format.NumberDecimalSeparator);
			decimalStr = decimalStr.TrimEnd('0');
			if (decimalStr.EndsWith(format.NumberDecimalSeparator)) {
				decimalStr += "0"; // To avoid a trailing "."
			}
			return decimalStr;
		}

		public static bool TryParse(string str, out Rational result) {
			return TryParse(str, NumberFormatInfo.InvariantInfo, out result);
		}

		public static bool TryParse(string str, IFormatProvider provider, out Rational result) {
			// Any exception from Parse, including format, overflow and division by zero, gives
			// false with result left at zero.
			result = new Rational(0, 1);

			try {
				result = Parse(str, provider);
			} catch {
				return false;
			}

			return true;
		}

		public static Rational Parse(string str) {
			return Parse(str, NumberFormatInfo.InvariantInfo);
		}

		public static Rational Parse(string str, IFormatProvider provider) {
			if (str == null) throw new ArgumentNullException("str");

			var format = (NumberFormatInfo)provider.GetFormat(typeof(NumberFormatInfo));
			str = str.Trim();
			int slash = str.IndexOf('/');
			if (slash >= 0) {
				// Both sides of a slash parse as longs and are reduced by the constructor, e.g.
				// "6/9" gives 2/3; "1/0" throws DivideByZeroException.
				return new Rational(long.Parse(str.Substring(0, slash), provider), long.Parse(str.Substring(slash + 1), provider));
			}
			int decimalLocation = str.IndexOf(format.NumberDecimalSeparator);
			int decimalMarkLength = format.NumberDecimalSeparator.Length;

			if (decimalLocation < 0) {
				// We have an integer
				return new Rational(long.Parse(str, provider), 1L);
			} else {
				// Trailing zeros are dropped before splitting. The remaining digits are joined and
				// placed over Utilities.Pow(10, fractional digit count): "-2.50" becomes "-2.5",
				// then digits "-25" over Pow(10, 1).
				str = str.TrimEnd('0');
				string integerStr = str.Substring(0, decimalLocation);
				string fractionalStr = str.Substring(decimalLocation + decimalMarkLength, str.Length - decimalLocation - decimalMarkLength);

				return new Rational(
					long.Parse(integerStr + fractionalStr, provider),
					Utilities.Pow(10L, (long)fractionalStr.Length));
			}
		}
		#endregion

		public static bool operator ==(Rational r1, Rational r2) {
			// Precise values are equal when their stored pairs match or both numerators are zero;
			// if either is imprecise, the doubles are compared.
			if (r1.IsPrecise && r2.IsPrecise) {
				return (r1.numerator == r2.numerator && r1.denominator == r2.denominator) ||
					r1.numerator == 0 && r2.numerator == 0;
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
			return (obj is Rational) ? (this == (Rational)obj) : false;
		}

		/// <summary>
		/// Both branches hash the double value, so a precise and an imprecise value that compare
		/// equal through the double path share a hash.
		/// </summary>
		public override int GetHashCode() {
			int prime = 31;
			int result = 1;

			if (IsPrecise) {
				result = prime * result + Value.GetHashCode();
			} else {
				result = prime * result + doubleValue.GetHashCode();
			}

			return result;
		}

		public static Rational Max(Rational r1, Rational r2) {
			return r1 < r2 ? r2 : r1;
		}

		public static Rational Min(Rational r1, Rational r2) {
			return r1 > r2 ? r2 : r1;
		}

		public static Rational Abs(Rational r) {
			// Comparison with 0 uses the implicit int conversion.
			return r < 0 ? -r : r;
		}

		public static long Ceil(Rational r) {
			if (r.IsPrecise) {
				// (long)r truncates toward zero, so only a non-integer value needs the sign-based
				// step. -7/2 gives n = -3, so Ceil returns -3 and Floor returns -4, while 7/2
				// gives Ceil 4.
				long n = (long)r;
				long remainder = r.Numerator % r.Denominator;
				if (remainder == 0) return n;
				// XOR of the two signs tells whether the value is negative, since either part may
				// carry the minus sign.
				bool sign = r.Numerator < 0 ^ r.Denominator < 0;
				return sign ? n : n + 1;
			} else {
				return (long)Math.Ceiling(r.doubleValue);
			}
		}

		public static long Floor(Rational r) {
			if (r.IsPrecise) {
				long n = (long)r;
				long remainder = r.Numerator % r.Denominator;
				if (remainder == 0) return n;
				bool sign = r.Numerator < 0 ^ r.Denominator < 0;
				return sign ? n - 1 : n;
			} else {
				return (long)Math.Floor(r.doubleValue);
			}
		}

		public static int Sign(Rational r) {
			if (r.IsPrecise) {
				return r == 0 ? 0 : r > 0 ? 1 : -1;
			} else {
				return Math.Sign(r.doubleValue);
			}
		}

		public static Rational Pow(Rational value, long exponent) {
			if(value.IsPrecise) {
				// Multiplies |exponent| times, so exponent 0 returns 1. A negative exponent
				// inverts the product, which throws DivideByZeroException for a zero base.
				Rational result = 1;
				for (long i = 0; i < (exponent < 0 ? -exponent : exponent); i++) {
					result *= value;
				}

				if (exponent < 0) {
					return 1 / result;
				}
				return result;
			} else {
				return new Rational(Math.Pow(value.doubleValue, exponent));
			}
		}

		public static Rational Pow(Rational value, Rational exponent) {
			// Only a precise base with an integer exponent stays exact; anything else goes through
			// Math.Pow. A NaN or infinite outcome, e.g. a negative base with a fractional
			// exponent, makes new Rational(double) throw ArgumentException.
			if (value.IsPrecise && exponent.IsInteger) {
				return Pow(value, exponent.numerator);
			}
			return new Rational(Math.Pow(value.Value, exponent.Value));
		}
	}
}

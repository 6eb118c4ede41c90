using System;
using System.Globalization;
#if Decimal
using Real = System.Decimal;
#else
using Real = System.Double;
#endif

namespace Pelrifen
{
   /// <summary>
   /// Represents an interval of real numbers.
   /// </summary>
   public struct Interval
   {
      public Real Lower;
      public Real Upper;

      /// <summary>
      /// Constructs an interval containing the specified value.
      /// </summary>
      /// <param name="value">The value.</param>
      public Interval(Real value)
      {
         this.Lower = value;
         this.Upper = value;
      }

      /// <summary>
      /// Constructs an interval covering the specified range.
      /// </summary>
      /// <param name="lower">Lower bound.</param>
      /// <param name="upper">Upper bound.</param>
      public Interval(Real lower, Real upper)
      {
         this.Lower = lower;
         this.Upper = upper;
      }

      /// <summary>
      /// Compute the central point of the interval.
      /// </summary>
      public Real Center
      {
         get
         {
            return (Lower + Upper) * 0.5;
         }
      }

      /// <summary>
      /// Computes the sum of two intervals.
      /// </summary>
      /// <param name="i1">Interval 1.</param>
      /// <param name="i2">Interval 2.</param>
      /// <returns>Sum of the intervals.</returns>
      public static Interval operator +(Interval i1, Interval i2)
      {
         return new Interval(i1.Lower + i2.Lower, i1.Upper + i2.Upper);
      }

      /// <summary>
      /// Computes the sum of the specified interval and a constant.
      /// </summary>
      /// <param name="i">Interval.</param>
      /// <param name="v">Constant.</param>
      /// <returns>Sum of the intervals.</returns>
      public static Interval operator +(Interval i, Real v)
      {
         return new Interval(i.Lower + v, i.Upper + v);
      }

      /// <summary>
      /// Computes the sum of the specified interval and a constant.
      /// </summary>
      /// <param name="v">Constant.</param>
      /// <param name="i">Interval.</param>
      /// <returns>Sum of the intervals.</returns>
      public static Interval operator +(Real v, Interval i)
      {
         return new Interval(v + i.Lower, v + i.Upper);
      }

      /// <summary>
      /// Computes the product of an interval and a constant.
      /// </summary>
      /// <param name="v">The constant.</param>
      /// <param name="i">The interval.</param>
      /// <returns>Product of the constant and the interval.</returns>
      public static Interval operator *(Real v, Interval i)
      {
         return new Interval(v * i.Lower, v * i.Upper);
      }

      /// <summary>
      /// Computes the product of an interval and a constant.
      /// </summary>
      /// <param name="i">The interval.</param>
      /// <param name="v">The constant.</param>
      /// <returns>Product of the interval and the constant.</returns>
      public static Interval operator *(Interval i, Real v)
      {
         return new Interval(i.Lower * v, i.Upper * v);
      }

      /// <summary>
      /// Compares two intervals for equality (required for setting dictionary entries).
      /// </summary>
      /// <param name="i1">Interval 1.</param>
      /// <param name="i2">Interval 2.</param>
      /// <returns>True if the intervals are equal, false otherwise.</returns>
      public static bool operator ==(Interval i1, Interval i2)
      {
         // no double equality comparison possible here since NaN == NaN fails
         return i1.Lower == i2.Lower && i1.Upper == i2.Upper;
      }

      /// <summary>
      /// Compares two intervals for inequality (required for setting dictionary entries).
      /// </summary>
      /// <param name="i1">Interval 1.</param>
      /// <param name="i2">Interval 2.</param>
      /// <returns>True if the intervals are not equal, false otherwise.</returns>
      public static bool operator !=(Interval i1, Interval i2)
      {
         // no double equality comparison possible here since NaN == NaN fails
         return i1.Lower != i2.Lower || !(i1.Upper == i2.Upper);
      }

      /// <summary>
      /// Converts the interval into a string.
      /// </summary>
      /// <returns>String representation of the interval.</returns>
      public override string ToString()
      {
         return ToString(CultureInfo.CurrentCulture);
      }

      public override int GetHashCode()
      {
         return Lower.GetHashCode() * 31 + Upper.GetHashCode();
      }

      public override bool Equals(object obj)
      {
         if (obj is Interval i2)
            return this == i2; // use ==
         return false;
      }

      public string ToString(IFormatProvider formatProvider)
      {
         return "[" + Lower.ToString(formatProvider) + ", " + Upper.ToString(formatProvider) + "]";
      }
   }
}

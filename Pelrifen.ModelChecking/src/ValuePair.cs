using System;
using System.Globalization;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Represents a pair of double values.
    /// </summary>
    public struct ValuePair
    {
        /// <summary>
        /// Gets or sets the first value of the pair.
        /// </summary>
        public double X;

        /// <summary>
        /// Gets or sets the second value of the pair.
        /// </summary>
        public double Y;

        /// <summary>
        /// Initializes a new instance of the ValuePair struct.
        /// </summary>
        public ValuePair(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Compares two ValuePair structures for equality.
        /// </summary>
        /// <param name="i1">The first value pair.</param>
        /// <param name="i2">The second value pair.</param>
        /// <returns>true if the two value pairs have the same values, false otherwise.</returns>
        public static bool operator ==(ValuePair i1, ValuePair i2)
        {
            // Uses double comparison, so a pair containing NaN is not equal to itself, and 0.0
            // equals -0.0.
            return i1.X == i2.X && i1.Y == i2.Y;
        }

        /// <summary>
        /// Compares two ValuePair structures for inequality.
        /// </summary>
        /// <param name="i1">The first value pair.</param>
        /// <param name="i2">The second value pair.</param>
        /// <returns>true if the two value pairs have different values, false otherwise.</returns>
        public static bool operator !=(ValuePair i1, ValuePair i2)
        {
            return i1.X != i2.X || i1.Y != i2.Y;
        }

        /// <summary>
        /// Converts the pair to a string, using the current culture.
        /// </summary>
        /// <returns>The string representation of the value pair.</returns>
        public override string ToString()
        {
            // The decimal separator depends on the culture. Where it is a comma, (1.5, 2) prints
            // "(1,5, 2)". Use ToString(CultureInfo.InvariantCulture) for stable text.
            return ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Computes the hash code of the pair.
        /// </summary>
        /// <returns>The hash code of the instance.</returns>
        public override int GetHashCode()
        {
            // Order matters: (1, 2) and (2, 1) generally hash differently.
            return X.GetHashCode() * 31 + Y.GetHashCode();
        }

        /// <summary>
        /// Determines whether a specified object is equal to the current instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current instance.</param>
        /// <returns>true if the specified object is equal to the current instance, otherwise false.</returns>
        public override bool Equals(object obj)
        {
            // Only a boxed ValuePair can be equal. Any other type, or null, gives false, and NaN
            // follows the rule of ==.
            if (obj is ValuePair)
            {
                var pair = (ValuePair)obj;
                return this == pair;
            }

            return false;
        }

        /// <summary>
        /// Converts the value pair to a string, using the specified format provider.
        /// </summary>
        /// <returns>The string representation of the value pair.</returns>
        public string ToString(IFormatProvider formatProvider)
        {
            return "(" + X.ToString(formatProvider) + ", " + Y.ToString(formatProvider) + ")";
        }
    }
}

using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an expression interval.
	/// </summary>
	public struct ExpressionInterval : IEquatable<ExpressionInterval>, ISerializable
	{
		/// <summary>
		/// Represents the real line; that is, all possible values.
		/// </summary>
		public static readonly ExpressionInterval RealLine = new ExpressionInterval(null, false, null, false);
		
		/// <summary>
		/// Invariant: an inclusive flag is true only when its bound is non-null. A null bound
		/// stands for an infinite end.
		/// </summary>
		private bool isLowerInclusive, isUpperInclusive;
		private Expression lower, upper;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ExpressionInterval"/> struct with the given singleton value.
		/// </summary>
		/// <param name="singletonValue">The singleton value.</param>
		public ExpressionInterval(Expression singletonValue)
		{
			// A singleton is the closed interval [v, v], so both bounds hold the same expression
			// and both are inclusive.
			lower = singletonValue;
			isLowerInclusive = true;
			upper = singletonValue;
			isUpperInclusive = true;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ExpressionInterval"/> struct with the given bounds.
		/// </summary>
		/// <param name="lower">The lower bound of the interval. If <c>null</c>, negative infinity is assumed.</param>
		/// <param name="isLowerInclusive">If <c>true</c>, <see cref="Lower"/> is inclusive.</param>
		/// <param name="upper">The upper bound of the interval. If <c>null</c>, positive infinity is assumed.</param>
		/// <param name="isUpperInclusive">If <c>true</c>, <see cref="Upper"/> is inclusive.</param>
		public ExpressionInterval(Expression lower, bool isLowerInclusive, Expression upper, bool isUpperInclusive)
		{
			// An infinite end cannot be inclusive. This rule makes the default struct equal to
			// RealLine and lets GetHashCode skip the flags of null bounds.
			if ((lower == null && isLowerInclusive) || (upper == null && isUpperInclusive))
				throw new ArgumentException();
			
			this.lower = lower;
			this.isLowerInclusive = isLowerInclusive;
			this.upper = upper;
			this.isUpperInclusive = isUpperInclusive;
		}
		
		/// <summary>
		/// Initializes a new instance of <see cref="ExpressionInterval"/> from its serialized form.
		/// </summary>
		/// <param name="deserializer">The serialized form.</param>
		/// <param name="location">The location of the serialized form.</param>
		public ExpressionInterval(IDeserializer deserializer, Location location)
		{
			// Used only to build the error locations in the messages below.
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");

			if (deserializer.HasValue("lower"))
			{
				if (!deserializer.TryGetValue<Expression>("lower", out lower))
					throw new ErrorException(string.Empty, "Error reading the \"lower\" attribute of an interval.", new SerializationLocation(documentPart, location.PushOnPath("lower")));
				if (lower == null)
					throw new ErrorException(string.Empty, "The \"lower\" attribute of an interval must not be null.", new SerializationLocation(documentPart, location.PushOnPath("lower")));

				if (deserializer.HasValue("lower-exclusive"))
				{
					// The format stores exclusivity, so the flag is read into the inclusive field
					// and negated below. A missing attribute means inclusive.
					if (!deserializer.TryGetBoolean("lower-exclusive", out isLowerInclusive))
						throw new ErrorException(string.Empty, "Error reading the \"lower-exclusive\" attribute of an interval.", new SerializationLocation(documentPart, location.PushOnPath("lower-exclusive")));
					isLowerInclusive = !isLowerInclusive;
				}
				else
					isLowerInclusive = true;
			}
			else
			{
				// With no bound there is nothing to be exclusive. The end is infinite and stored
				// as not inclusive, keeping the invariant.
				if (deserializer.HasValue("lower-exclusive"))
					throw new ErrorException(string.Empty, "An interval must not have a \"lower-exclusive\" attribute if it does not have a \"lower\" attribute.", new SerializationLocation(documentPart, location.PushOnPath("lower-exclusive")));
				
				lower = null;
				isLowerInclusive = false;
			}

			if (deserializer.HasValue("upper"))
			{
				if (!deserializer.TryGetValue<Expression>("upper", out upper))
					throw new ErrorException(string.Empty, "Error reading the \"upper\" attribute of an interval.", new SerializationLocation(documentPart, location.PushOnPath("upper")));
				if (upper == null)
					throw new ErrorException(string.Empty, "The \"upper\" attribute of an interval must not be null.", new SerializationLocation(documentPart, location.PushOnPath("upper")));
				
				if (deserializer.HasValue("upper-exclusive"))
				{
					if (!deserializer.TryGetBoolean("upper-exclusive", out isUpperInclusive))
						throw new ErrorException(string.Empty, "Error reading the \"upper-exclusive\" attribute of an interval.", new SerializationLocation(documentPart, location.PushOnPath("upper-exclusive")));
					isUpperInclusive = !isUpperInclusive;
				}
				else
					isUpperInclusive = true;
			}
			else
			{
				if (deserializer.HasValue("upper-exclusive"))
					throw new ErrorException(string.Empty, "An interval must not have an \"upper-exclusive\" attribute if it does not have an \"upper\" attribute.", new SerializationLocation(documentPart, location.PushOnPath("upper-exclusive")));
				
				upper = null;
				isUpperInclusive = false;
			}
		}
		
		/// <inheritdoc />
		public Type SerializationType
		{
			get { return null; }
		}
		
		/// <inheritdoc />
		public object GetObjectData(ContextHandler handler)
		{
			// This struct is written only through the ISerializer overload; this form is not
			// supported.
			throw new InvalidOperationException();
		}

		/// <inheritdoc />
		public void GetObjectData(ISerializer serializer)
		{
			// This mirrors the deserializer. A bound and its flag are written only when the bound
			// exists, and the flag only when it is true, so [x, +∞) is written as just "lower".
			if (lower != null)
			{
				serializer.AddValue("lower", lower);
				if (!isLowerInclusive)
					serializer.AddValue("lower-exclusive", true);
			}

			if (upper != null)
			{
				serializer.AddValue("upper", upper);
				if (!isUpperInclusive)
					serializer.AddValue("upper-exclusive", true);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a singleton.
		/// </summary>
		public bool IsSingleton
		{
			// Example: [x, x] is a singleton, while (x, x] and [x, +∞) are not.
			get { return isLowerInclusive && isUpperInclusive && lower != null && lower.Equals(upper); }
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance is an expression interval containing all possible values; that is, both <see cref="Lower"/> and <see cref="Upper"/> are <c>null</c>.
		/// </summary>
		public bool IsRealLine
		{
			get { return lower == null && upper == null; }
		}
		
		/// <summary>
		/// Gets a value indicating whether this instance represents the constant zero towards infinity.
		/// </summary>
		public bool IsConstantZeroToInfinity
		{
			// True only for [0, +∞); (0, +∞) and [0, 5] do not qualify.
			get { return Expressions.NumericValue.Zero.Equals(lower) && isLowerInclusive && upper == null; }
		}
		
		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Inclusivity is mixed in only for a non-null bound. That is enough because a null
			// bound is never inclusive, which keeps the hash consistent with Equals.
			int result = 0x1948CA6F;
			if (lower != null)
			{
				result = result * 31 + lower.GetHashCode();
				if (isLowerInclusive)
					result = result * 31 + 0x38DDFF26;
			}
			if (upper != null)
			{
				result = result * 31 + upper.GetHashCode();
				if (isUpperInclusive)
					result = result * 31 + 0x338188AE;
			}
			return result;
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			return obj is ExpressionInterval && Equals((ExpressionInterval)obj);
		}
		
		/// <inheritdoc/>
		public bool Equals(ExpressionInterval other)
		{
			// Bounds match if both are null or the same reference, or if Expression equality
			// holds. Both flags must match too.
			return isLowerInclusive == other.isLowerInclusive && isUpperInclusive == other.isUpperInclusive && ((lower as object) == (other.lower as object) || (lower != null && lower.Equals(other.lower))) && ((upper as object) == (other.upper as object) || upper != null && upper.Equals(other.upper));
		}

		/// <summary>
		/// Gets the lower bound of the value range, if any.
		/// </summary>
		public Expression Lower
		{
			get { return lower; }
		}

		/// <summary>
		/// Gets the upper bound of the value range, if any.
		/// </summary>
		public Expression Upper
		{
			get { return upper; }
		}

		/// <summary>
		/// Gets a value indicating whether the lower bound, if any, is inclusive.
		/// </summary>
		public bool IsLowerInclusive
		{
			get { return isLowerInclusive; }
		}

		/// <summary>
		/// Gets a value indicating whether the upper bound, if any, is inclusive.
		/// </summary>
		public bool IsUpperInclusive
		{
			get { return isUpperInclusive; }
		}
		
		/// <inheritdoc/>
		public override string ToString()
		{
			if (IsSingleton)
				return lower.Format();
			// Example: a null lower bound with an inclusive upper bound 5 formats as "(-∞, 5]".
			return (isLowerInclusive ? '[' : '(') + (lower?.Format() ?? "-∞") + ", " + (upper?.Format() ?? "+∞") + (isUpperInclusive ? ']' : ')');
		}
	}
}

using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// A generic binary operator.
	/// </summary>
	public abstract class BinaryOperator : Expression
	{
		/// <summary>
		/// The left operand.
		/// </summary>
		protected readonly Expression left;
		/// <summary>
		/// The right operand.
		/// </summary>
		protected readonly Expression right;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="BinaryOperator"/> class.
		/// </summary>
		/// <param name="left">The left operand.</param>
		/// <param name="right">The right operand.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		protected BinaryOperator(Expression left, Expression right, ILocation location)
			: base(location ?? left.Location.Merge(right.Location))
		{
			if (left == null)
				throw new ArgumentNullException("left");
			if (right == null)
				throw new ArgumentNullException("right");
			
			this.left = left;
			this.right = right;
		}
		
		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			// The concrete operator's symbol is written as "op" so the reader can pick the right
			// subclass.
			serializer.AddValue("op", JaniOperator);
			serializer.AddValue("left", left);
			serializer.AddValue("right", right);
		}

		/// <summary>
		/// The constructor delegate builds the concrete operator. n and name only shape the error
		/// text, with n appended to "A". Example: n = "n" and name = "addition" give "An addition
		/// must have a "left" attribute.".
		/// </summary>
		internal static Expression Deserialize(IDeserializer deserializer, Location location, Func<Expression, Expression, ILocation, Expression> constructor, string n, string name)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sourceLocation = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("left"))
				throw new ErrorException(string.Empty, "A" + n + " " + name + " must have a \"left\" attribute.", sourceLocation);
			if (!deserializer.TryGetValue<Expression>("left", out var left))
				throw new ErrorException(string.Empty, "Error reading the \"left\" attribute of a" + n + " " + name + ".", new SerializationLocation(documentPart, location.PushOnPath("left")));
			if (left == null)
				throw new ErrorException(string.Empty, "The \"left\" attribute of a" + n + " " + name + " must not be null.", new SerializationLocation(documentPart, location.PushOnPath("left")));

			if (!deserializer.HasValue("right"))
				throw new ErrorException(string.Empty, "A" + n + " " + name + " must have a \"right\" attribute.", sourceLocation);
			if (!deserializer.TryGetValue<Expression>("right", out var right))
				throw new ErrorException(string.Empty, "Error reading the \"right\" attribute of a" + n + " " + name + ".", new SerializationLocation(documentPart, location.PushOnPath("right")));
			if (right == null)
				throw new ErrorException(string.Empty, "The \"right\" attribute of a" + n + " " + name + " must not be null.", new SerializationLocation(documentPart, location.PushOnPath("right")));
			
			return constructor(left, right, sourceLocation);
		}
		
		/// <inheritdoc/>
		public sealed override IEnumerable<Expression> Children
		{
			get
			{
				// Left comes before right. This order is fixed for every binary operator because
				// the property is sealed.
				yield return left;
				yield return right;
			}
		}

		/// <summary>
		/// Gets the operator represented by this instance.
		/// </summary>
		protected abstract string JaniOperator { get; }
		
		/// <summary>
		/// Gets a value indicating whether this instance represents a commutative operation.
		/// </summary>
		public abstract bool IsCommutative { get; }

		/// <summary>
		/// Gets the hash code of this instance, using the given initial result value.
		/// </summary>
		/// <param name="result">The initial result value.</param>
		/// <returns>The hash code of this instance.</returns>
		protected int GetHashCode(int result)
		{
			// The hash depends on position, so swapping the operands usually changes it, matching
			// Equals.
			result = result * 31 + left.GetHashCode();
			result = result * 31 + right.GetHashCode();
			return result;
		}

		/// <summary>
		/// Checks whether this instance is equal to the given binary operator.
		/// </summary>
		/// <param name="other">The binary operator.</param>
		/// <returns><c>true</c> if this instance is equal to the given binary operator, <c>false</c> otherwise.</returns>
		protected bool Equals(BinaryOperator other)
		{
			// The operator kind is not compared. Subclasses pass only instances of their own type,
			// as Addition.Equals does.
			return other != null && left.Equals(other.left) && right.Equals(other.right);
		}
		
		/// <summary>
		/// Gets the left operand.
		/// </summary>
		public Expression Left
		{
			get { return left; }
		}
		
		/// <summary>
		/// Gets the right operand.
		/// </summary>
		public Expression Right
		{
			get { return right; }
		}
	}
}

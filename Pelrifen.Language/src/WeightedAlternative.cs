using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// Describes a branch in a probabilistic choice comprising weight, assignments and the result behaviour.
	/// </summary>
	public sealed class WeightedAlternative : IEquatable<WeightedAlternative>, ISourceElement
	{
		private readonly Expression weight;
		private readonly Assignment[] assignments;
		private readonly Construct behaviour;
		private readonly ILocation location;

		public WeightedAlternative(Expression weight, Assignment[] assignments, Construct behaviour, ILocation location)
		{
			// Location is checked first; all four arguments are required.
			if (location == null)
				throw new ArgumentNullException("location");
			if (weight == null)
				throw new ArgumentNullException("weight");
			if (assignments == null)
				throw new ArgumentNullException("assignments");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			this.weight = weight;
			// The assignments array is stored without copying.
			this.assignments = assignments;
			this.behaviour = behaviour;
			this.location = location;
		}

		/// <summary>
		/// Gets the weight of the alternative. The sum of all weights within this probabilistic choice must equal one.
		/// </summary>
		/// <value>The expression producing the numeric value.</value>
		public Expression Weight
		{
			get { return weight; }
		}

		/// <summary>
		/// Gets the assignments associated with this branch.
		/// </summary>
		/// <value>The assignments.</value>
		public Assignment[] Assignments
		{
			get { return this.assignments; }
		}

		/// <summary>
		/// Gets the resulting behaviour of following this branch.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return this.behaviour; }
		}

		public ILocation Location
		{
			get { return this.location; }
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as WeightedAlternative);
		}

		public bool Equals(WeightedAlternative other)
		{
			// Test references in case both are actually equal
			if (other == this)
				return true;
			// Else test types, hashcodes and general structure
			if (other == null || other.GetHashCode() != this.GetHashCode())
				return false;

			// Assignment order is ignored, matching the unordered bag hash of the assignments.
			return other.weight.Equals(this.weight) && Equality.UnsequencedEquals(other.assignments, this.assignments) && other.behaviour.Equals(this.behaviour);
		}

		/// <summary>
		/// Not cached; this is recomputed on every call, including inside Equals.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked {
				int hash1 = this.weight.GetHashCode();
				int hash2 = Hashing.GetHashCodeUnorderedBag(this.assignments);
				int hash3 = this.behaviour.GetHashCode();

				// For example, hashes h1, h2 and h3 combine as ((93846716 + h1) * 31 + h2) * 31 +
				// h3. The unchecked block lets overflow wrap.
				return ((93846716 + hash1) * 31 + hash2) * 31 + hash3;
			}
		}
	}
}

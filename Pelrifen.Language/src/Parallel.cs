using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// Behaviour comprising two parallel operands. Does not occur in the syntax, but is only an intermediate construct resulting from operator rules.
	/// </summary>
	public sealed class Parallel : Construct
	{
		/// <summary>
		/// The first sub-behaviour.
		/// </summary>
		private readonly Construct firstBehaviour;
		/// <summary>
		/// The second sub-behaviour.
		/// </summary>
		private readonly Construct secondBehaviour;
		// Computing the intersection of alphabets is pretty expensive, thus, we cache the values.
		private bool? isSharedAlphabet;
		/// <summary>
		/// Null until given to the constructor or computed on first read of
		/// SynchronizationAlphabet.
		/// </summary>
		private PelrifenEdgeLabel[] synchronizationAlphabet;
		/// <summary>
		/// Initializes a new instance of the <see cref="Parallel"/> class.
		/// </summary>
		/// <param name="behaviour1">The first sub-behaviour.</param>
		/// <param name="behaviour2">The second sub-behaviour.</param>
		public Parallel(Construct behaviour1, Construct behaviour2, ILocation location)
			: base(location)
		{
			if (behaviour1 == null)
				throw new ArgumentNullException("behaviour1");
			if (behaviour2 == null)
				throw new ArgumentNullException("behaviour2");
			firstBehaviour = behaviour1;
			secondBehaviour = behaviour2;
			synchronizationAlphabet = null;
			// Without an explicit alphabet, the synchronization alphabet becomes the intersection
			// of both alphabets, so it is known to be the shared one.
			isSharedAlphabet = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Parallel"/> class.
		/// </summary>
		/// <param name="behaviour1">The first sub-behaviour.</param>
		/// <param name="behaviour2">The second sub-behaviour.</param>
		/// <param name="syncAlphabet">The synchronization alphabet &#8714; A&#8321; &#8745; A&#8322;.</param>
		public Parallel(Construct behaviour1, Construct behaviour2, PelrifenEdgeLabel[] syncAlphabet, ILocation location)
			: base(location)
		{
			if (behaviour1 == null)
				throw new ArgumentNullException("behaviour1");
			if (behaviour2 == null)
				throw new ArgumentNullException("behaviour2");
			if (syncAlphabet == null)
				throw new ArgumentNullException("syncAlphabet");

			firstBehaviour = behaviour1;
			secondBehaviour = behaviour2;
			synchronizationAlphabet = syncAlphabet;
			// With an explicit alphabet, whether it is the shared alphabet is decided lazily on
			// first read.
			isSharedAlphabet = null;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			get { yield return firstBehaviour; yield return secondBehaviour; }
		}

		/// <summary>
		/// Gets the first operand.
		/// </summary>
		/// <value>The first operand.</value>
		public Construct FirstBehaviour
		{
			get { return firstBehaviour; }
		}

		/// <summary>
		/// Gets the second operand.
		/// </summary>
		/// <value>The second operand.</value>
		public Construct SecondBehaviour
		{
			get { return secondBehaviour; }
		}

		/// <summary>
		/// Gets the synchronization alphabet in case of synchronous communication. The intersection of the alphabets of both operands is cached for further user.
		/// </summary>
		/// <value>The alphabet.</value>
		public PelrifenEdgeLabel[] SynchronizationAlphabet
		{
			// The first read computes the intersection, which forces edge label computation in
			// both operands. The result is then cached.
			get { return synchronizationAlphabet ?? (synchronizationAlphabet = firstBehaviour.Alphabet.Intersect(secondBehaviour.Alphabet).ToArray()); }
		}

		/// <summary>
		/// Gets a value indicating whether an alphabet has already be determined. The value equals <c>true</c> if <see cref="SynchronizationAlphabet"/> has been enumerated before.
		/// </summary>
		/// <value><c>true</c> if the binary command has been enumerated once; otherwise <c>false</c>.</value>
		internal bool HasSynchronisationAlphabet
		{
			// True when an alphabet was passed to the constructor, or after
			// SynchronizationAlphabet has been read once.
			get { return synchronizationAlphabet != null; }
		}

		/// <summary>
		/// Gets a value indicating whether the synchronization alphabet is the shared alphabet.
		/// </summary>
		/// <value><c>true</c> if the synchronization alphabet is the shared alphabet; otherwise, <c>false</c>.</value>
		public bool SynchronizationAlphabetIsSharedAlphabet
		{
			get
			{
				// Reached only after the explicit-alphabet constructor, so synchronizationAlphabet
				// is non-null here. The result is true only if every label occurs in both
				// alphabets and every common label occurs in the synchronization alphabet.
				if (isSharedAlphabet == null)
					isSharedAlphabet = synchronizationAlphabet.All(act =>
						firstBehaviour.Alphabet.Contains(act) && secondBehaviour.Alphabet.Contains(act))
						&& firstBehaviour.Alphabet.Intersect(secondBehaviour.Alphabet).All(act => synchronizationAlphabet.Contains(act));
				return (bool)isSharedAlphabet;
			}
		}

		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			// The first operand's assignments come before the second's.
			return firstBehaviour.GetAssignments(index).Concat(secondBehaviour.GetAssignments(index));
		}

		public override string ToString()
		{
			return "||";
		}

		public override string GetName()
		{
			string name1 = firstBehaviour.GetName();
			string name2 = secondBehaviour.GetName();

			// Names are joined with ", ". The result is null only when neither operand has a name.
			if (name1 != null) {
				if (name2 != null)
					return name1 + ", " + name2;
				return name1;
			}
			return name2;
		}

		public override bool Equals(Construct element)
		{
			// Test references in case both are actually equal
			if (element == this)
				return true;
			// Else test types, hashcodes and general structure
			if (element == null || element.GetHashCode() != this.GetHashCode())
				return false;

			var par = element as Parallel;
			if (par != null)
				if ((par.firstBehaviour.Equals(firstBehaviour) && par.secondBehaviour.Equals(secondBehaviour)) || (par.secondBehaviour.Equals(firstBehaviour) && par.firstBehaviour.Equals(secondBehaviour)))
					return Equality.UnsequencedEquals(par.SynchronizationAlphabet, SynchronizationAlphabet);
			return false;
		}

		protected override int GetSyntaxHashCodeValue()
		{
			int prefix = GetType().GetHashCode() * Prime;
			// An unordered bag hash gives swapped operands the same hash, as Equals requires.
			int constructsHash = Hashing.GetHashCodeUnorderedBag(firstBehaviour, secondBehaviour);
			// Reading SynchronizationAlphabet here may compute and cache it, so hashing can
			// trigger edge label computation.
			int syncAlphaHash = Hashing.GetHashCodeUnorderedSet(SynchronizationAlphabet);

			return Hashing.CombineHashCodes(prefix, constructsHash, syncAlphaHash);
		}

		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}

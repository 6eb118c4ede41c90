/*
 * Composes two behaviours in parallel with a synchronisation alphabet. The alphabet is either
 * given explicitly or derived on demand as the intersection of the two children's alphabets. Two
 * cached fields carry this state: synchronizationAlphabet, filled by the explicit constructor or
 * on the first read of SynchronizationAlphabet, and isSharedAlphabet, which records whether the
 * alphabet equals that intersection. Equality and hashing ignore which child comes first and
 * compare alphabets without regard to order. Reading the alphabet triggers alphabet computation,
 * and so edge-label refinement, in both children.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class Parallel : Construct
    {
        private readonly Construct firstBehaviour;
        private readonly Construct secondBehaviour;
        /// <summary>
        /// True when no alphabet was given, because the derived alphabet is the intersection by
        /// definition. When an alphabet is given, it stays null until first computed.
        /// </summary>
        private bool? isSharedAlphabet;
        private PelrifenEdgeLabel[] synchronizationAlphabet;

        public Parallel(Construct behaviour1, Construct behaviour2, ILocation location)
            : base(location)
        {
            if (behaviour1 == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour1));
            }

            if (behaviour2 == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour2));
            }

            this.firstBehaviour = behaviour1;
            this.secondBehaviour = behaviour2;
            // Left null so that the first read of SynchronizationAlphabet derives and caches the
            // intersection.
            this.synchronizationAlphabet = null;
            this.isSharedAlphabet = true;
        }

        public Parallel(Construct behaviour1, Construct behaviour2, PelrifenEdgeLabel[] syncAlphabet, ILocation location)
            : base(location)
        {
            if (behaviour1 == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour1));
            }

            if (behaviour2 == null)
            {
                throw new System.ArgumentNullException(nameof(behaviour2));
            }

            if (syncAlphabet == null)
            {
                throw new System.ArgumentNullException(nameof(syncAlphabet));
            }

            this.firstBehaviour = behaviour1;
            this.secondBehaviour = behaviour2;
            this.synchronizationAlphabet = syncAlphabet;
            this.isSharedAlphabet = null;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return this.firstBehaviour;
                yield return this.secondBehaviour;
            }
        }

        public Construct FirstBehaviour
        {
            get { return this.firstBehaviour; }
        }

        public Construct SecondBehaviour
        {
            get { return this.secondBehaviour; }
        }

        public PelrifenEdgeLabel[] SynchronizationAlphabet
        {
            get
            {
                // Computed and stored on first read. For example, alphabets {a, b} and {b, c} give
                // [b]. Internal labels never take part, because Alphabet excludes them.
                return this.synchronizationAlphabet ??= this.firstBehaviour.Alphabet.Intersect(this.secondBehaviour.Alphabet).ToArray();
            }
        }

        internal bool HasSynchronisationAlphabet
        {
            get
            {
                // Also becomes true on a Parallel built without an alphabet once
                // SynchronizationAlphabet has been read, because that read stores the derived
                // array. GetHashCode performs such a read.
                return this.synchronizationAlphabet != null;
            }
        }

        public bool SynchronizationAlphabetIsSharedAlphabet
        {
            get
            {
                // Since computation on whether alphabet is shared is expensive, it is lazy evaluated and cached
                if (!this.isSharedAlphabet.HasValue)
                {
                    // True only if every listed action is in both alphabets and every common
                    // action is listed.
                    this.isSharedAlphabet = this.synchronizationAlphabet.All(
                                    act => this.firstBehaviour.Alphabet.Contains(act) && this.secondBehaviour.Alphabet.Contains(act))
                                    && this.firstBehaviour.Alphabet.Intersect(this.secondBehaviour.Alphabet).All(act => this.synchronizationAlphabet.Contains(act));
                }

                // The computation is reached only for a Parallel built with an explicit alphabet,
                // because the other constructor sets the flag to true and leaves the array null.
                // With child alphabets {a, b} and {b, c}, a given alphabet [b] yields true and [a,
                // b] yields false, since a is missing from the second alphabet.
                return this.isSharedAlphabet.Value;
            }
        }

        /// <summary>
        /// The first behaviour's assignments come before the second's, each at the same index.
        /// </summary>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.firstBehaviour.GetAssignments(index).Concat(
                this.secondBehaviour.GetAssignments(index));

        public override string ToString()
        {
            return "||";
        }

        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }

        public override bool Equals(Construct element)
        {
            if (element == this)
            {
                return true;
            }

            if (element == null || element.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            if (element is Parallel p)
            {
                // Children may match in either order, so a || b equals b || a when their
                // synchronisation alphabets hold the same labels in any order.
                if ((p.firstBehaviour.Equals(this.firstBehaviour) && p.secondBehaviour.Equals(this.secondBehaviour))
                || (p.secondBehaviour.Equals(this.firstBehaviour) && p.firstBehaviour.Equals(this.secondBehaviour)))
                {
                    return Equality.UnsequencedEquals(p.SynchronizationAlphabet, this.SynchronizationAlphabet);
                }
            }

            return false;
        }

        protected override int GetSyntaxHashCodeValue()
        {
            // Hashes the two behaviours as an unordered bag and the alphabet as an unordered set,
            // to agree with the swap-tolerant comparison in Equals.
            int typeHash = this.GetType().GetHashCode() * Prime;

            int childHash =
                Hashing.GetHashCodeUnorderedBag(this.firstBehaviour, this.secondBehaviour);

            int syncHash =
                Hashing.GetHashCodeUnorderedSet(this.SynchronizationAlphabet);

            return Hashing.CombineHashCodes(typeHash, childHash, syncHash);
        }
    }
}

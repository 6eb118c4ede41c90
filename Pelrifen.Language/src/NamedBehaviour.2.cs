using System;
using System.Collections.Generic;

using Pelrifen.Modularity;

using Pelrifen.Expressions;

namespace Pelrifen.Language {
    /// <summary>
    /// A named behaviour.
    /// </summary>
    public sealed class NamedBehaviour : Construct {
        private readonly String name;
        private readonly Construct behaviour;

        /// <summary>
        /// Creates a named behaviour container.
        /// </summary>
        /// <param name="name">The name of the behaviour.</param>
        /// <param name="behaviour">The behaviour to name.</param>
        /// <param name="location">The location of the new named behaviour.</param>
        public NamedBehaviour(String name, Construct behaviour, ILocation location)
            : base(location) {
            // Both arguments are required because Equals, GetHashCode and ToString dereference
            // them without further null checks.
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            if (behaviour == null) {
                throw new ArgumentNullException("behaviour");
            }
            this.name = name;
            this.behaviour = behaviour;
        }

        /// <summary>
        /// Gets the sequence of child constructs of this construct.
        /// </summary>
        public override IEnumerable<Construct> Children {
            get {
                // The wrapped behaviour is the only child, so traversals reach it through this
                // node.
                yield return this.behaviour;
            }
        }

        /// <summary>
        /// Gets the name of this behaviour.
        /// </summary>
        public String Name {
            get {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the behaviour of this named behaviour.
        /// </summary>
        public Construct Behaviour {
            get {
                return this.behaviour;
            }
        }

        /// <summary>
        /// Retrieves the assignments contained in this behaviour.
        /// </summary>
        /// <param name="index">
        /// The index value to use to make the assignments variables unique.
        /// </param>
        /// <returns>
        /// The sequence of assignments inside this behaviour.
        /// </returns>
        public override IEnumerable<Assignment> GetAssignments(Int32 index = 0) {
            // Naming adds no assignments of its own; the index passes unchanged so variable
            // numbering matches that of the unnamed behaviour.
            return this.behaviour.GetAssignments(index);
        }

        /// <summary>
        /// Returns a string that represents the current named behaviour.
        /// </summary>
        /// <returns>
        /// A string that represents the current named behaviour.
        /// </returns>
        public override String ToString() {
            // Used for display only; equality and hashing do not depend on this text, so changing
            // the separator affects output but not comparisons.
            return this.name + ": " + this.behaviour.ToString();
        }

        /// <summary>
        /// Returns the name of the construct.
        /// </summary>
        /// <returns>The name of the construct.</returns>
        public override String GetName() {
            // A null child name means the behaviour has no name of its own, so only this name is
            // returned; otherwise both are joined, e.g. "P" with child "Q" gives "P, Q".
            String childName = this.behaviour.GetName();
            if (childName == null) {
                return this.name;
            }
            return this.name + ", " + childName;
        }

        /// <summary>
        /// Gets the hash code value for this object.
        /// </summary>
        /// <returns>
        /// The hash code value of this object.
        /// </returns>
        public override Int32 GetHashCode() {
            // Combines both fields that Equals compares, so equal named behaviours always hash
            // alike. Arithmetic wraps silently on overflow in the default unchecked context, which
            // is fine for a hash.
            return (-39056296 + this.name.GetHashCode()) * 31 +
                this.behaviour.GetHashCode();
        }

        /// <summary>
        /// Determines whether the current object is equal to the given construct.
        /// </summary>
        /// <param name="element">The construct to compare for equality.</param>
        /// <returns>
        /// True if the current object is equal to the given construct;
        /// otherwise false.
        /// </returns>
        public override Boolean Equals(Construct element) {
            if (Object.ReferenceEquals(element, this)) {
                return true;
            }
            NamedBehaviour namedBehaviour = element as NamedBehaviour;
            // Two named behaviours are equal only when the names match by ordinal string equality
            // and the wrapped behaviours are equal by their own Equals; location takes no part.
            return namedBehaviour != null && this.name == namedBehaviour.name &&
                this.behaviour.Equals(namedBehaviour.behaviour);
        }

        /// <summary>
        /// A syntax element accepts a syntax tree traversal.
        /// </summary>
        /// <param name="transformer">The syntax tree transformation.</param>
        /// <returns>
        /// The result of the transformation.
        /// </returns>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer) {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// A syntax element accepts a syntax tree transformation.
        /// </summary>
        /// <param name="transformer">The syntax tree transformation.</param>
        /// <returns>
        /// The result of the transformation.
        /// </returns>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer) {
            return transformer.Transform(this);
        }
    }
}

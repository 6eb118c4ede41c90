using Pelrifen.Exploration;

using System;

namespace Pelrifen.StateSpace {
    /// <summary>
    ///   Compares two references to <see cref="IState" /> objects for equality.
    /// </summary>
    public sealed class DefaultStateEqualityComparer<T> : IRefEqualityComparer<T> where T : struct, IState<T> {
        /// <summary>
        ///   Initializes a new instance of the <see cref="DefaultStateEqualityComparer{T}" />.
        /// </summary>
        private DefaultStateEqualityComparer () { }

        /// <inheritdoc />
        public bool Equals (ref T x, ref T y) => x.Equals(ref y);

        /// <inheritdoc />
        public int GetHashCode (ref T obj) => obj.GetHashCode();

        /// <summary>
        ///   Gets the only instance of the comparer.
        /// </summary>
        public static IRefEqualityComparer<T> Instance = new DefaultStateEqualityComparer<T>();
    }
}

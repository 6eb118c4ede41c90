namespace Pelrifen.StateSpace
{
    /// <summary>
    /// Acts like a <see cref="System.Collections.Generic.IEqualityComparer{T}"/>, wherein any 
    /// GetHash() or Equals() references can safely be reassigned.
    /// </summary>
    public interface IRefEqualityComparer<T>
    {
        /// <summary>
        /// Takes the value by reference so large structs are not copied.
        /// </summary>
        int GetHashCode(ref T obj);

        /// <summary>
        /// A second hash, independent of GetHashCode, to tell apart states whose first hashes collide.
        /// </summary>
        int GetAlternativeHashCode(ref T obj);

        bool Equals(ref T x, ref T y);
    }
}

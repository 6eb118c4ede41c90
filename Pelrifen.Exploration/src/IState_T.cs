/*
 * Adds typed copy, equality and ordering to IState for struct states, passing the other state by
 * reference, optionally under a projection.
 */
using System;

namespace Pelrifen.Exploration
{
    public interface IState<T> : IState, IEquatable<T>, IComparable<T> where T : struct
    {
        void CopyTo(out T targetState);
        void CopyTo(ref T targetState, int projection);

        bool Equals(ref T otherState);
        bool Equals(ref T otherState, int projection);

        int CompareTo(ref T otherState);
        int CompareTo(ref T otherState, int projection);
    }
}

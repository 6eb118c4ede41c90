/*
 * Strongly typed state contract for struct states, adding copying and equality checks that can be
 * limited to a projection.
 */
using System;

namespace Pelrifen.Exploration {
    public interface IState<T> : IState, IEquatable<T> where T : struct {
        void CopyTo(out T targetState);
        void CopyTo(ref T targetState, int projection);
        /// <summary>
        /// Taking the struct by ref avoids copying it for each comparison.
        /// </summary>
        bool Equals(ref T otherState);
        bool Equals(ref T otherState, int projection);
    }
}

/*
 * Two ref-based comparers for state structs: one forwards equality and both hash codes to the
 * state's overloads that take a projection number, the other to the state's own parameterless
 * overloads through one shared instance.
 */
using System;
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace
{
    public sealed class ProjectionEqualityComparer<T> : IRefEqualityComparer<T> where T : struct, IState<T>
    {
        private readonly int projection;

        public ProjectionEqualityComparer(int projection)
        {
            this.projection = projection;
        }

        /// <summary>
        /// States are compared only as far as the projection selects, so states equal here must
        /// also hash alike under the same projection.
        /// </summary>
        public bool Equals(ref T x, ref T y)
        {
            return x.Equals(ref y, projection);
        }

        public int GetHashCode(ref T obj)
        {
            return obj.GetHashCode(projection);
        }

        public int GetAlternativeHashCode(ref T obj)
        {
            return obj.GetAlternativeHashCode(projection);
        }

        public int Projection => projection;
    }

    public sealed class DefaultStateEqualityComparer<T> : IRefEqualityComparer<T> where T : struct, IState<T>
    {
        public static readonly IRefEqualityComparer<T> Instance = new DefaultStateEqualityComparer<T>();

        private DefaultStateEqualityComparer() { }

        public bool Equals(ref T x, ref T y)
        {
            return x.Equals(ref y);
        }

        public int GetHashCode(ref T obj)
        {
            return obj.GetHashCode();
        }

        public int GetAlternativeHashCode(ref T obj)
        {
            return obj.GetAlternativeHashCode();
        }
    }
}

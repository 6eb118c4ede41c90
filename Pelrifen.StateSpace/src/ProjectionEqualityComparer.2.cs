/*
 * Compares states by passing the stored projection number to the state's own Equals, so the state
 * type decides which parts of a state count.
 */
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace
{
    public sealed partial class ProjectionEqualityComparer<T> : IRefEqualityComparer<T>
        where T : struct, IState<T>
    {
        private readonly int projection;

        public ProjectionEqualityComparer(int projection)
        {
            this.projection = projection;
        }

        public bool Equals(ref T x, ref T y)
        {
            return x.Equals(ref y, projection);
        }

        public int Projection => projection;
    }
}

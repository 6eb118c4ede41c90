/*
 * Abstract base that requires an alternative hash code and a way to mark instances shared.
 */
namespace Pelrifen.Exploration.Compiled
{
    public abstract class DatatypeBase
    {
        protected DatatypeBase()
        {
        }

        public abstract int GetAlternativeHashCode();
        public abstract void MarkAsShared();
    }
}

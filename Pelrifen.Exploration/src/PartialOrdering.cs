/*
 * Outcome of a partial-order comparison, which can also be incomparable.
 */
namespace Pelrifen.Exploration
{
    public enum PartialOrdering
    {
        Equal,
        Subset,
        Superset,
        Incomparable
    }
}

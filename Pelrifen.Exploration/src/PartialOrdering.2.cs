/*
 * Result of comparing two items under a partial order, where some pairs are incomparable.
 */
namespace Pelrifen.Exploration {
    public enum PartialOrdering {
        Equal,
        Subset,
        Superset,
        Incomparable
    }
}

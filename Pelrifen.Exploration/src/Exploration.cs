/*
 * Byte-backed enums for how exploration treats time and sampling; None is the default (zero) value
 * of each.
 */
namespace Pelrifen.Exploration {
    public enum ExplorationTimeType : byte {
        None,
        Real,
        Symbolic,
        Regions,
        Zones
    }
    public enum ExplorationSamplingType : byte {
        None,
        Concrete
    }
}

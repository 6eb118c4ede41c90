/*
 * Byte-sized choice of resolving nondeterminism toward the maximum or the minimum.
 */
namespace Pelrifen.Expressions;

public enum NondeterminismResolution : byte {
    Maximum,
    Minimum,
}

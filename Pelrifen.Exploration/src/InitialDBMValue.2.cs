/*
 * Choice of starting value for a DBM; Zero is the default value.
 */
namespace Pelrifen.Exploration {
    public enum InitialDBMValue {
        Zero,
        PositiveUniversal
    }
}

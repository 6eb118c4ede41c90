/*
 * Chooses whether a new DBM starts as zero or positive universal.
 */
namespace Pelrifen.Exploration
{
    public enum InitialDBMValue
    {
        Zero,
        PositiveUniversal
    }
}

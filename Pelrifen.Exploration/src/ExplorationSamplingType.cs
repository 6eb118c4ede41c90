/*
 * Two sampling modes for exploration: none, or concrete sampling.
 */
namespace Pelrifen.Exploration
{
    public enum ExplorationSamplingType : byte
    {
        None,
        Concrete
    }
}

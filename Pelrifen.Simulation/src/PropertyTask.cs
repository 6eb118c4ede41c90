/*
 * Callback that takes one BatchResult and returns a boolean.
 */
namespace Pelrifen.Simulation {
    internal delegate bool PropertyTask(BatchResult result);
}

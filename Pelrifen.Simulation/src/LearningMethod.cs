/*
 * Learning choice per job; None is member 0, the default, and WorkerJob sends it as one byte.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum LearningMethod : byte {
        [Description("No learning (default)")]
        None,
        [Description("Q-learning")]
        QLearning,
    }
}

using Pelrifen.Analysis;
using Pelrifen.Modularity;
using Pelrifen.Numeric;
using System.Diagnostics.CodeAnalysis;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Common (internal) superclass of all property run evaluator states.
    /// </summary>
    internal class PropertyRunEvaluatorState
    {
        /// <summary>
        /// Creates a copy of this object.
        /// </summary>
        /// <returns>An independent object holding the same state as this one, which may be freely modified.</returns>
        public virtual PropertyRunEvaluatorState Clone() => this;
    }
}

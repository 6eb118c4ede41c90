using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Options for an edge's label format.
    /// </summary>
    [Flags]
    public enum EdgeLabelFormat
    {
        /// <summary>
        /// Show only the label.
        /// </summary>
        LabelOnly = 0,
        /// <summary>
        /// Additionally show the rate of a Markovian edge.
        /// </summary>
        ShowRate = 1,
        /// <summary>
        /// Additionally show the guard condition of an edge.
        /// </summary>
        ShowGuard = 2,
        /// <summary>
        /// Don't show Boolean True as the guard condition.
        /// </summary>
        HideDefaultGuard = 4,
        /// <summary>
        /// Equivalent to <c>ShowRate | ShowGuard</c>.
        /// </summary>
        Default = ShowRate | ShowGuard
    }
}

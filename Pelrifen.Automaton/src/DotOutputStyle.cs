using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A flags-style enumeration of DOT language output
    /// styles for model elements.
    /// </summary>
    [Flags]
    public enum DotOutputStyle
    {
        /// <summary>
        /// All of the options below.
        /// </summary>
        Default = 31,
        /// <summary>
        /// Show the location's label.
        /// </summary>
        LocationsShowLabel = 0x01,
        /// <summary>
        /// Show the location's time progress condition.
        /// </summary>
        LocationsShowTimeProgressCondition = 0x02,
        /// <summary>
        /// Show the location's transient values.
        /// </summary>
        LocationsShowTransientValues = 0x04,
        /// <summary>
        /// Show an edge's rate.
        /// </summary>
        EdgesShowRate = 0x08,
        /// <summary>
        /// Show an edge's guard.
        /// </summary>
        EdgesShowGuard = 0x10,
    }
}

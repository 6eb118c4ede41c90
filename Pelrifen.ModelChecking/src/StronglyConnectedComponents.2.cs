using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;

using State = Pelrifen.StateSpace.State;
using Transition = Pelrifen.StateSpace.Transition;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Provides an operation for computing the strongly connected components of a state space.
    /// </summary>
    /// <remarks>
    /// Based on pseudocode from <a href="https://en.wikipedia.org/w/index.php?title=Tarjan%27s_algorithm&oldid=1135486587">Wikipedia</a>.
    /// </remarks>
    /// <seealso cref="SccReduction"/>
    public static class StronglyConnectedComponents
    {
        /// <summary>
        /// Starting capacity for the explicit Tarjan stack, which lets deep state spaces avoid
        /// recursion.
        /// </summary>
        private const long InitialStackSize = 256;

        /// <summary>
        /// Adds properties for strongly connected components calculation to the solver configuration.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <param name="sccStatesKey">The state space data set that receives the strongly connected components.</param>
        /// <param name="sccStartIndicesKey">The state space data set that receives the first index of each strongly connected component.</param>
        /// <param name="reportSccCount">Whether to report the number of strongly connected components during execution.</param>
        /// <returns>The configuration object for the solver.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="task"/> is <see langword="null"/>.</exception>
        public static StronglyConnectedComponentsConfiguration AddStronglyConnectedComponents(this PropertyAnalysisTask task, string sccStatesKey, string sccStartIndicesKey, bool reportSccCount = false)
        {
            ArgumentNullException.ThrowIfNull(task);

            StronglyConnectedComponentsConfiguration config = new StronglyConnectedComponentsConfiguration(sccStatesKey, sccStartIndicesKey, reportSccCount);
            task.AddConfiguration("Strongly connected components", config);
            return config;
        }

        /// <summary>
        /// Gets the configuration object for the strongly connected components calculation.
        /// </summary>
        /// <param name="task">The property analysis task.</param>
        /// <returns>The configuration object for the solver, or <see langword="null"/> if strongly connected components calculation is not enabled.</returns>
        public static StronglyConnectedComponentsConfiguration GetStronglyConnectedComponents(this PropertyAnalysisTask task) => (StronglyConnectedComponentsConfiguration)task.GetConfiguration("Strongly connected components");

        /// <summary>
        /// Tarjan bookkeeping for each state. HasIndex tells "not yet visited" apart from index 0.
        /// </summary>
        private struct StateInfo
        {
            public long Index;
            public long LowLink;
            public bool HasIndex;
            public bool IsOnStack;
        }

        /// <summary>
        /// The configuration for the <see cref="StronglyConnectedComponents"/> solver.
        /// </summary>
        public sealed class StronglyConnectedComponentsConfiguration
        {
            /// <summary>
            /// Gets the name of the state space data set that receives the strongly connected components.
            /// </summary>
            public string SccStatesKey { get; }

            /// <summary>
            /// Gets the name of the state space data set that receives the first index of each strongly connected component.
            /// </summary>
            public string SccStartIndicesKey { get; }

            /// <summary>
            /// Gets a value indicating whether the computed SCCs appear in a topologically sorted order.
            /// </summary>
            public bool IsTopologicallySorted { get; internal set; }

            /// <summary>
            /// Gets a value indicating whether to report the number of strongly connected components during execution.
            /// </summary>
            public bool ReportSccCount { get; }

            /// <summary>
            /// The value -1 marks the count as not yet computed, so a real count must be zero or
            /// more.
            /// </summary>
            private long sccCount = -1;

            public StronglyConnectedComponentsConfiguration(string sccStatesKey, string sccStartIndicesKey, bool reportSccCount)
            {
                ArgumentNullException.ThrowIfNull(sccStatesKey);
                ArgumentNullException.ThrowIfNull(sccStartIndicesKey);

                this.SccStatesKey = sccStatesKey;
                this.SccStartIndicesKey = sccStartIndicesKey;
                this.ReportSccCount = reportSccCount;
            }

            /// <summary>
            /// Gets the number of strongly connected components in the state space. Available after the model checking operation has finished.
            /// </summary>
            /// <exception cref="InvalidOperationException">
            /// The number of strongly connected components has not been computed yet. See <see cref="ReportSccCount"/>.
            /// </exception>
            public long SccCount
            {
                // Reading the count before it has been set throws, so nobody can mistake -1 for a
                // result.
                get
                {
                    if (this.sccCount == -1)
                    {
                        throw new InvalidOperationException();
                    }

                    return this.sccCount;
                }
                // The count can be set only once; a second assignment throws, so results from one
                // run are never overwritten.
                set
                {
                    if (this.sccCount != -1)
                    {
                        throw new InvalidOperationException();
                    }

                    this.sccCount = value;
                }
            }
        }
    }
}

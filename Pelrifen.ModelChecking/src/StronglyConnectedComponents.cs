/*
 * Defines the settings for strongly connected component analysis, along with extension methods
 * that register them on a property analysis task and fetch them back under a shared key. Besides
 * the key of the SCC states and a reporting flag, the configuration holds a topological-sort flag
 * that only this assembly may set. It also holds a component count that must be written exactly
 * once before it can be read.
 */
using Pelrifen.StateSpace;
using System;

namespace Pelrifen.ModelChecking
{
    public static partial class StronglyConnectedComponents
    {
        public sealed class StronglyConnectedComponentsConfiguration
        {
            public string SccStatesKey { get; }
            /// <summary>
            /// Key of the atomic proposition marking, by position in SCC order, the first state of
            /// each component.
            /// </summary>
            public string SccStartIndicesKey => SccStatesKey + " start indices";
            public bool IsTopologicallySorted { get; internal set; }
            public bool ReportSccCount { get; }

            /// <summary>
            /// -1 marks the count as unset: reading it then throws, and a second write also throws,
            /// so a stored count is never overwritten.
            /// </summary>
            long sccCount = -1;

            public StronglyConnectedComponentsConfiguration(string sccStatesKey, bool reportSccCount)
            {
                SccStatesKey = sccStatesKey;
                ReportSccCount = reportSccCount;
            }

            public long SccCount
            {
                get
                {
                    if (sccCount == -1)
                    {
                        throw new InvalidOperationException();
                    }
                    return sccCount;
                }
                set
                {
                    if (sccCount != -1)
                    {
                        throw new InvalidOperationException();
                    }
                    sccCount = value;
                }
            }
        }

        private struct StateInfo
        {
            public long Index;
            public long LowLink;
            public bool HasIndex;
            public bool IsOnStack;
        }

        const long InitialStackSize = 256;

        public static StronglyConnectedComponentsConfiguration AddStronglyConnectedComponents(this PropertyAnalysisTask task, string sccStatesKey, bool reportSccCount = false)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            StronglyConnectedComponentsConfiguration result = new StronglyConnectedComponentsConfiguration(sccStatesKey, reportSccCount);
            task.AddConfiguration("Strongly connected components", result);
            return result;
        }

        /// <summary>
        /// Uses the same key string as AddStronglyConnectedComponents, so the two must be changed
        /// together.
        /// </summary>
        public static StronglyConnectedComponentsConfiguration GetStronglyConnectedComponents(this PropertyAnalysisTask task)
        {
            return (StronglyConnectedComponentsConfiguration)task.GetConfiguration("Strongly connected components");
        }
    }
}

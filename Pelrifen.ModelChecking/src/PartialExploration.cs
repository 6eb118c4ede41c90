/*
 * Shared constants and option classes for partial state-space exploration. The proposition indices
 * select the target, avoid and unexplored bitmaps used by PartialExploration<T>.
 */
using System;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.StateSpace;
using System.IO;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using MathNet.Numerics.Distributions;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking
{
    public static class PartialExploration
    {
        /// <summary>
        /// The three indices must stay distinct, since each selects its own per-state bitmap in the
        /// state space.
        /// </summary>
        public const int TargetProposition = 1;
        public const int AvoidProposition = 0;
        public const int UnexploredProposition = 2;

        public sealed class Diagnostics
        {
            public TimeSpan Time;
            public double Rate;
            public long PeakMemory;
            public long FinalMemory;
        }        

        /// <summary>
        /// Simulation runs default to a minimum of 100 runs and at most 10000 steps each. A maximum
        /// run length of 0 removes the step cap.
        /// </summary>
        public sealed class Configuration
        {
            public bool CollectDiagnostics;
            public int SimulationMinRunCount = 100;
            public int SimulationMaxRunLength = 10000;
            public bool FixDeadlocks;
            public bool IgnoreDeadlocks;
            public bool UseDtmcSemantics;
            public DirectoryInfo StorageLocation;
        }
    }
}

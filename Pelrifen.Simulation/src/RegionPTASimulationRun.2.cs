using System;
using System.Threading;
using Pelrifen.Exploration;
using Pelrifen.Expressions;

namespace Pelrifen.Simulation
{
    //cannot support sampling instructions in locations, since regions have no distributions (would have to create a concrete valuation for the region, but we could also only support degenerate distributions)
    internal sealed class RegionPTASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Sampling is not supported in region-based PTA runs. This generator carries the message
        /// that explains why.
        /// </summary>
        private readonly Random electricRandom = new ElectricRandom("Sampling from probability distributions is not supported in PTA models (using regions).");


        /// <summary>
        /// All arguments go unchanged to the base class. This class differs only in RunType.
        /// </summary>
        public RegionPTASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int? schedulerId, Scheduler scheduler, Resolver resolver, Random rng, IObserver observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
            : base(network, propertyEvaluators, jumpExpressions, schedulerId, scheduler, resolver, rng, observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
        {
        }

        public override string RunType => "PTA (using regions)";
    }
}

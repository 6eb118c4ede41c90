/*
 * Estimates a property with the RESTART splitting technique, driven by an importance function.
 * PerformRun starts one run, first steps through the transient phase for long-run-average
 * properties, and then calls Restart at level 0. Restart splits the current state into as many
 * trajectories as that level's splitting factor and recurses one level up whenever a trajectory
 * climbs above its level. Each value a trajectory yields is divided by GetWeight's product of
 * splitting factors and summed into result, which PerformRun returns, divided by the total
 * evaluation time for long-run-average properties.
 */
namespace Pelrifen.Simulation
{
    using System;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using Pelrifen.Exploration;
    using Pelrifen.Simulation.LongRunAverageValueProperty;

    /// <summary>
    /// Runs simulations using the RESTART technique.
    /// </summary>
    /// <typeparam name="T">The type of the state of the model to be simulated.</typeparam>
    internal sealed class RestartRunManager<T> : RunManager<T>
        where T : struct, IState<T>
    {
        private const int MaxPrecomputedWeights = 32;

        private readonly ImportanceFunction<T> importanceFunction;
        private readonly PropertyRunEvaluator<T> propertyEvaluator;
        private readonly int prolongation;
        private readonly LongRunAverageValueRunEvaluator<T>? lraPropertyEvaluator;
        /// <summary>
        /// Entry i holds the product of the splitting factors of levels 0 through i; for example,
        /// factors 2, 3, 4 give 2, 6, 24.
        /// </summary>
        private readonly long[] levelFactors;  // Only keep track of 32 levels. Higher levels use Math.Pow to compute their weight,
                                               // which is possibly less precise but such high importance level values are also
                                               // unlikely to be reached anyway.

        private double result;

        /// <summary>
        /// Initializes a new <see cref="RestartRunManager{T}"/> instance.
        /// </summary>
        /// <param name="run">The simulation run to use.</param>
        /// <param name="importanceFunction">The importance function to apply.</param>
        /// <param name="propertyEvaluator">A property evaluator to use for evaluating ended runs.</param>
        /// <param name="prolongation">The number of importance levels below the importance
        /// level of a restart run at which to terminate that run. May be 0.</param>
        /// <param name="collectDiagnostics">
        /// Whether to collect diagnostics of the run manager.
        /// </param>
        public RestartRunManager(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T> propertyEvaluator, int prolongation, bool collectDiagnostics)
            : base(run, collectDiagnostics)
        {
            ArgumentNullException.ThrowIfNull(importanceFunction);
            ArgumentNullException.ThrowIfNull(propertyEvaluator);
            ArgumentOutOfRangeException.ThrowIfNegative(prolongation);

            this.importanceFunction = importanceFunction;
            this.propertyEvaluator = propertyEvaluator;
            this.prolongation = prolongation;
            this.lraPropertyEvaluator = propertyEvaluator as LongRunAverageValueRunEvaluator<T>;

            this.levelFactors = new long[Math.Min(MaxPrecomputedWeights, importanceFunction.TargetLevel + 1)];
            this.levelFactors[0] = importanceFunction.Splits[0];
            for (int i = 1; i < Math.Min(MaxPrecomputedWeights, this.levelFactors.Length); i++)
            {
                this.levelFactors[i] = this.levelFactors[i - 1] * importanceFunction.GetSplittingFactor(i);
            }
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">
        /// A simulation step failed during the run.
        /// </exception>
        public override double[] PerformRun()
        {
            this.result = 0.0;
            this.Run.Start();

            // If the initial state already ends the run, its value is returned with no splitting
            // or weighting.
            if (this.Run.IsDone)
            {
                return new double[] { this.propertyEvaluator.CurrentValue };
            }

            if (this.lraPropertyEvaluator is not null)
            {
                // The transient phase is simulated without any splitting.
                while (this.lraPropertyEvaluator.IsTransient && !this.Run.IsDone)
                {
                    this.Run.Step();
                }

                if (this.Run.IsDone)
                {
                    return new double[] { this.lraPropertyEvaluator.CurrentValue };
                }

                // Reward gathered during the transient phase is discarded, so only what follows it
                // is counted.
                this.lraPropertyEvaluator.Reset();
            }

            this.Restart(0, this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State));

            return new double[] { this.result / (this.lraPropertyEvaluator is null ? 1.0 : this.lraPropertyEvaluator.TotalEvaluationTime) };
        }

        private void Restart(int restartLevel, int actualLevel)
        {
            // This level's splitting factor is the number of trajectories started from the current
            // state.
            int split = this.importanceFunction.GetSplittingFactor(restartLevel);
            int importanceLevel = actualLevel;

            var state = this.Run.CurrentState;
            while (split-- > 0)
            {
                actualLevel = importanceLevel;   // Restore level for next run

                // All but the last trajectory start from clones. The last one reuses the state
                // object itself, so after the loop the caller continues from wherever that
                // trajectory stopped.
                this.Run.CurrentState = split == 0 ? state : state.Clone();

                while (true)
                {
                    // Restart upward in hierarchy if necessary
                    if (restartLevel < actualLevel)
                    {
                        // A trajectory above this level is split again one level higher. When the
                        // nested call returns without the run being done, its last trajectory has
                        // dropped back, and the level is re-read from that state.
                        this.Restart(restartLevel + 1, actualLevel);
                        if (this.Run.IsDone)
                        {
                            break;
                        }

                        actualLevel = this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State);
                    }
                    else
                    {
                        this.Run.Step();
                        if (this.Run.IsDone)
                        {
                            if (this.lraPropertyEvaluator is null)
                            {
                                double value = this.propertyEvaluator.CurrentValue;
                                if (value == 0.0)
                                {
                                    break;
                                }

                                // The value is weighted by this trajectory's restart level; for
                                // example, value 1 at level 2 with factors 2, 3, 4 adds 1/24.
                                this.result += this.GetWeight(restartLevel, value);
                            }
                            else
                            {
                                // For long-run-average properties, the reward gathered so far is
                                // added with this trajectory's weight, and the evaluator is reset
                                // when the run ends.
                                double reward = this.lraPropertyEvaluator.CurrentReward;
                                if (reward != 0.0)
                                {
                                    this.result += this.GetWeight(restartLevel, reward);
                                }

                                this.lraPropertyEvaluator.Reset();
                            }

                            break;
                        }

                        actualLevel = this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State);

                        // Whenever the importance level differs from the restart level, the reward
                        // collected so far is added with this trajectory's weight and reset, so
                        // each stretch is counted once.
                        if (this.lraPropertyEvaluator is not null && restartLevel != actualLevel)
                        {
                            double reward = this.lraPropertyEvaluator.CurrentReward;
                            if (reward != 0.0)
                            {
                                this.result += this.GetWeight(restartLevel, reward);
                            }

                            this.lraPropertyEvaluator.Reset();
                        }

                        // Restart upward in hierarchy if necessary
                        if (restartLevel < actualLevel)
                        {
                            this.Restart(restartLevel + 1, actualLevel);
                            if (this.Run.IsDone)
                            {
                                break;
                            }

                            actualLevel = this.importanceFunction.GetImportanceLevel(ref this.Run.CurrentState.State);
                        }
                        else
                        {
                            // Falling back to level 0 ends every retrial, whatever the
                            // prolongation.
                            if (actualLevel == 0 && restartLevel != 0)
                            {
                                break;
                            }

                            // A retrial also ends once it falls more than prolongation levels
                            // below its restart level; for example, with restartLevel 3 and
                            // prolongation 1 it ends at level 1 or lower.
                            if (actualLevel < restartLevel - this.prolongation)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double GetWeight(int level, double value)
        {
            // Apply weights for levels without precomputed weights
            for (; level >= MaxPrecomputedWeights; level--)
            {
                // Each level from MaxPrecomputedWeights upward divides by its own splitting
                // factor, and the loop stops at the last precomputed entry.
                value /= this.importanceFunction.GetSplittingFactor(level);
            }

            return value / this.levelFactors[level];
        }

        /// <inheritdoc />
        public override double AverageRunLength => double.NaN;

        /// <inheritdoc />
        public override string RunType => this.Run.RunType + " / RESTART" + (this.prolongation == 0 ? string.Empty : "-P" + this.prolongation.ToString(CultureInfo.InvariantCulture));
    }
}

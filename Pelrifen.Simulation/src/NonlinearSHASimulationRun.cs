/*
 * Simulates runs of a network whose continuous variables follow non-linear flows. Time is advanced
 * by numerical ODE integration from Apache Commons Math, and a root-finding solver locates where
 * guards, the invariant and property constraints change truth value. The constructor turns
 * comma-separated key=value specs into an integrator and a solver, and optionally sets up tabular
 * Q-learning. Run calls Start and then Step until the run state reports done. Each Step reuses or
 * builds per-discrete-state info, integrates forward while recording when each guard holds and
 * when property constraints fire, lets the scheduler pick a delay and the resolver or Q-table pick
 * a transition, then replays property delays, applies updates and jumps. OnEnd feeds the run's
 * outcome back into the Q-table along the recorded learning path.
 */
using System.Runtime.InteropServices;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Formulas = Pelrifen.Exploration.Formulas;
using Pelrifen.Schedulers;
using Pelrifen.StateSpace;
using org.apache.commons.math3.analysis.solvers;
using org.apache.commons.math3.ode;
using org.apache.commons.math3.ode.events;
using org.apache.commons.math3.ode.nonstiff;
using org.apache.commons.math3.ode.sampling;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// Simulation run for networks with non-linear continuous dynamics. T is a value type, so
	/// discrete states are copied into seenStates and passed by ref throughout.
	/// </summary>
	internal sealed class NonlinearSHASimulationRun<T>
		: SimulationRun<T>
		where T : struct, IState<T>
	{
		/// <summary>
		/// Expression indices that InitialiseStateInfo turns into per-state event handlers; their
		/// crossings during integration become property points.
		/// </summary>
		private readonly int[] propertyConstraints;
		private readonly Scheduler scheduler;
		private readonly Resolver resolver;
		private readonly WatchedRandom watchedRng;
		private readonly StrategyObserver<T> strategyObserver;

		/// <summary>
		/// Event times, relative to the start of the current step, at which a property constraint
		/// fired, each with a cloned continuous state. The integration loop fills them in time
		/// order and PerformPropertyDelays consumes them; Run clears them after each Step.
		/// </summary>
		private readonly RefList<ConstraintPoint> propertyPoints = new RefList<ConstraintPoint>(2);
		/// <summary>
		/// One entry per time span, relative to the step start, in which a transition guard holds.
		/// A guard that turns true, false and true again yields two entries with the same Index.
		/// </summary>
		private readonly RefList<ConstraintInterval> guardIntervals = new RefList<ConstraintInterval>(2);
		/// <summary>
		/// Maps guard index n to the position in guardIntervals of its still-open interval, or -1
		/// if it has none. The exploit branch reuses it to map transition index to candidate
		/// interval. It is only ever grown, to the largest transition count seen.
		/// </summary>
		private int[] lastTransitionConstraints;
		/// <summary>
		/// Typed view of CurrentState, so Step can take refs into its fields without casting.
		/// </summary>
		private NonlinearSHASimulationRunState rs;

		private readonly bool UseLearning;
		private readonly bool UseNonPropheticScheduling;
		private readonly double InitialLearningRate;
		private readonly double FinalLearningRate;
		private readonly double LearningGamma;
		private readonly double InitialGreedyEpsilon;
		private readonly double FinalGreedyEpsilon;
		private readonly int DiscretisationFactor;
		private readonly double IntegrationInfinity;
		/// <summary>
		/// Set to false only when learning asks to minimise; OnEnd then negates the outcome before
		/// updating Q-values.
		/// </summary>
		private readonly bool ComputeMax = true;
		/// <summary>
		/// NaN means "not given"; the constructor then derives it as 1/1024 of the minimum or fixed
		/// step. Step uses it as a short probe horizon to test whether time can progress at all.
		/// </summary>
		private readonly double IntegrationEpsilon = double.NaN;
		private readonly FirstOrderIntegrator integrator;
		private readonly IntegrationObserver<T> integrationObserver;
		private readonly UnivariateSolver solver;
		private readonly double solverAbsoluteAccuracy;
		private readonly double solverMaxStep;
		/// <summary>
		/// Default int.MaxValue sets no practical iteration cap for event root finding unless
		/// max-iters is given.
		/// </summary>
		private readonly int solverMaxIterations = int.MaxValue;
		/// <summary>
		/// While true, new Q-table rows are added, exploration can happen and decisions are
		/// recorded in currentLearningPath.
		/// </summary>
		internal bool isInLearningPhase;
		/// <summary>
		/// Together with totalLearningRuns, gives the fraction of runs left, which interpolates
		/// epsilon and the learning rate.
		/// </summary>
		internal int remainingLearningRuns;
		internal readonly int totalLearningRuns;
		/// <summary>
		/// Q-values keyed by discrete state index plus discretised continuous values. Each row has
		/// one slot per transition of that discrete state.
		/// </summary>
		private readonly Dictionary<DiscretisedState, double[]> qTable = new Dictionary<DiscretisedState, double[]>();
		/// <summary>
		/// Discretised state and chosen transition index for each learned decision, in visit order.
		/// OnEnd walks it backwards and clears it.
		/// </summary>
		private readonly List<(DiscretisedState, int)> currentLearningPath = new List<(DiscretisedState, int)>();
		/// <summary>
		/// Interns discrete states, giving each a stable index into seenStateInfos across steps and
		/// runs when learning is on.
		/// </summary>
		private readonly SmallStateSet<T> seenStates = new SmallStateSet<T>();
		/// <summary>
		/// Number of clocks plus continuous variables. Both kinds share one vector and are located
		/// through the network's symbolic index arrays.
		/// </summary>
		private readonly int continuousDimension;
		private readonly string[] continuousVariableNames;
		/// <summary>
		/// Cached initial valuation. It is set to null after use when it holds sampled values, so
		/// the next run parses and draws again.
		/// </summary>
		private double[] continuousInitialState;
		/// <summary>
		/// Scratch vector for integration results and post-update values. It is swapped with
		/// rs.ContinuousState after a delay or jump, so no vector is allocated per step.
		/// </summary>
		private double[] continuousTempState;

		/// <summary>
		/// Guards, flows and invariant per discrete state. With learning it is indexed by the
		/// seenStates index and doubles when full; without learning, slot 0 is rebuilt on every
		/// step.
		/// </summary>
		private StateInfo[] seenStateInfos;

		/// <summary>
		/// Parses both specs with case-insensitive keys and invariant-culture numbers, builds the
		/// integrator and solver, then copies the learning settings. Any malformed pair, unknown
		/// key, non-positive value, or parameter that does not fit the chosen method throws
		/// ExplorationException.
		/// </summary>
		public NonlinearSHASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int[] propertyConstraints,
            NonlinearIntegrationMethod integrationMethod, string integrationSpec, RootFindingMethod rootFindingMethod, string rootFindingSpec,
			LearningConfiguration learningConfig, Scheduler scheduler, Resolver resolver, Random rng, IObserver<T> observer, StrategyObserver<T> strategyObserver,
			int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
			: base(network, propertyEvaluators, jumpExpressions, null, rng, observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
		{
			this.propertyConstraints = propertyConstraints;
			this.scheduler = scheduler;
			this.resolver = resolver;
			this.watchedRng = new WatchedRandom(rng);
			this.strategyObserver = strategyObserver;

			// The step handler is created only for observers that want intermediate delays; every
			// later use checks it for null.
			if (observer != null && observer.ObserveIntermediateDelays)
				this.integrationObserver = new IntegrationObserver<T>(observer);

			// setup non-linear integration and root finding

			continuousDimension = network.SymbolicClockVariableIndices.Length + network.SymbolicContinuousVariableIndices.Length;
			// Allocated once and then recycled by swapping with the run state's vector.
			continuousTempState = new double[continuousDimension];

			double? IntegrationInfinity_ = null;
			int? IntegrationPreviousSteps_ = null;
			double? IntegrationStep_ = null;
			// Defaults for the adaptive integrators, used when the spec omits min-step, max-step,
			// abs-error or rel-error.
			double IntegrationMinStep = 1e-6;
			double IntegrationMaxStep = 1;
			double IntegrationAbsoluteTolerance = 1e-6;
			double IntegrationRelativeTolerance = 1e-14;

			if (!string.IsNullOrEmpty(integrationSpec))
			{
				// For example, "infinity=100, step=0.1" yields two trimmed pairs; empty pieces
				// from doubled commas are dropped.
				foreach (string param in integrationSpec.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
				{
					string[] param1val1 = param.Split('=', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

					// A piece such as "step", "step=" (the empty value is removed) or "a=b=c" does
					// not split into exactly two parts and is rejected.
					if (param1val1.Length != 2)
						throw new ExplorationException("Invalid integration parameters.", null);
					// Examples: "infinity=100" , "step=0.1"
					string val = param1val1[1].ToLowerInvariant();

					switch (param1val1[0].ToLowerInvariant())
					{
						case "infinity":
							if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double infinity_) && infinity_ > 0)
								IntegrationInfinity_ = infinity_;
							else
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "epsilon":
							// out writes straight into the readonly field, which a constructor is
							// allowed to assign.
							if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out IntegrationEpsilon) || IntegrationEpsilon <= 0)
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "prev-steps":
							if (int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int prevSteps_) && prevSteps_ > 0)
								IntegrationPreviousSteps_ = prevSteps_;
							else
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "step":
							if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double step_) && step_ > 0)
								IntegrationStep_ = step_;
							else
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "min-step":
							if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out IntegrationMinStep) || IntegrationMinStep <= 0)
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "max-step":
							if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out IntegrationMaxStep) || IntegrationMaxStep <= 0)
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "abs-error":
							if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out IntegrationAbsoluteTolerance) || IntegrationAbsoluteTolerance <= 0)
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						case "rel-error":
							if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out IntegrationRelativeTolerance) || IntegrationRelativeTolerance <= 0)
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
							break;

						default:
							throw new ExplorationException("Invalid integration parameters: Unknown parameter \"" + param1val1[0] + "\".", null);
					}
				}
			}

			// infinity has no default. It bounds every integration call in Step, and reaching it
			// is treated as an unbounded delay.
			if (IntegrationInfinity_ == null)
				throw new ExplorationException("Invalid integration parameters: Missing value for parameter \"infinity\".", null);
			IntegrationInfinity = (double) IntegrationInfinity_;

			{
				// The multistep Adams methods require prev-steps, and every other method rejects
				// it.
				switch (integrationMethod)
				{
					case NonlinearIntegrationMethod.AdamsBashforth:
					case NonlinearIntegrationMethod.AdamsMoulton:
					{
						if (IntegrationPreviousSteps_ == null)
							throw new ExplorationException($"Invalid integration parameters: Missing value for parameter \"prev-steps\" of the {integrationMethod} integrator.", null);
						break;
					}

					default:
					{
						if (IntegrationPreviousSteps_ != null)
							throw new ExplorationException($"Invalid integration parameters: Parameter \"prev-steps\" cannot be used with the {integrationMethod} integrator.", null);
						break;
					}
				}

				// Adaptive methods reject step and default epsilon to min-step/1024. Fixed-step
				// methods need step and default epsilon to step/1024; for example, step=0.1 gives
				// about 9.77e-5.
				switch (integrationMethod)
				{
					case NonlinearIntegrationMethod.AdamsBashforth:
					case NonlinearIntegrationMethod.AdamsMoulton:
					case NonlinearIntegrationMethod.DormandPrince54:
					case NonlinearIntegrationMethod.DormandPrince853:
					case NonlinearIntegrationMethod.GraggBulirschStoer:
					case NonlinearIntegrationMethod.HighamHall54:
					{
						if (IntegrationStep_ != null)
							throw new ExplorationException($"Invalid integration parameters: Parameter \"step\" cannot be used with the {integrationMethod} integrator.", null);
						if (double.IsNaN(IntegrationEpsilon))
							IntegrationEpsilon = IntegrationMinStep * 0.0009765625;
						break;
					}

					case NonlinearIntegrationMethod.ClassicalRungeKutta:
					case NonlinearIntegrationMethod.Euler:
					case NonlinearIntegrationMethod.Gill:
					case NonlinearIntegrationMethod.Luther:
					case NonlinearIntegrationMethod.Midpoint:
					case NonlinearIntegrationMethod.ThreeEighths:
					{
						if (IntegrationStep_ == null)
							throw new ExplorationException($"Invalid integration parameters: Missing value for parameter \"step\" of the {integrationMethod} integrator.", null);
						if (double.IsNaN(IntegrationEpsilon))
							IntegrationEpsilon = (double) IntegrationStep_ * 0.0009765625;
						break;
					}

					// Reached only if the enum gains a member that none of the cases above list.
					default:
						throw new InvalidOperationException();
				}

				// The nullable casts here do not throw, because the switches above made prev-steps
				// or step mandatory for exactly the methods that read them.
				switch (integrationMethod)
				{
					case NonlinearIntegrationMethod.AdamsBashforth:
						integrator = new AdamsBashforthIntegrator((int) IntegrationPreviousSteps_, IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.AdamsMoulton:
						integrator = new AdamsMoultonIntegrator((int) IntegrationPreviousSteps_, IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.ClassicalRungeKutta:
						integrator = new ClassicalRungeKuttaIntegrator((double) IntegrationStep_);
						break;
					case NonlinearIntegrationMethod.DormandPrince54:
						integrator = new DormandPrince54Integrator(IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.DormandPrince853:
						integrator = new DormandPrince853Integrator(IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.Euler:
						integrator = new EulerIntegrator((double) IntegrationStep_);
						break;
					case NonlinearIntegrationMethod.Gill:
						integrator = new GillIntegrator((double) IntegrationStep_);
						break;
					case NonlinearIntegrationMethod.GraggBulirschStoer:
						integrator = new GraggBulirschStoerIntegrator(IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.HighamHall54:
						integrator = new HighamHall54Integrator(IntegrationMinStep, IntegrationMaxStep, IntegrationAbsoluteTolerance, IntegrationRelativeTolerance);
						break;
					case NonlinearIntegrationMethod.Luther:
						integrator = new LutherIntegrator((double) IntegrationStep_);
						break;
					case NonlinearIntegrationMethod.Midpoint:
						integrator = new MidpointIntegrator((double) IntegrationStep_);
						break;
					case NonlinearIntegrationMethod.ThreeEighths:
						integrator = new ThreeEighthesIntegrator((double) IntegrationStep_);
						break;
					default:
						throw new InvalidOperationException();
				}
			}

			// Default values for root finding:
			int solverMaxOrder_ = 5;
			// Root-finding defaults. Max order is read only by the bracketing nth-order Brent
			// solver, and the function value accuracy only by the solvers whose constructors take
			// it.
			double solverRelativeAccuracy_ = 1e-14;
			double solverAbsoluteAccuracy_ = 1e-6;
			double solverFunctionValueAccuracy = 1e-15;
			double? solverMaxStep_ = null;

            if (!string.IsNullOrEmpty(rootFindingSpec))
            {
                // Uses the same key=value format as the integration spec, for example
                // "max-order=10, max-iters=500".
                foreach (string param in rootFindingSpec.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
                {
                    string[] param1val1 = param.Split('=', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

                    if (param1val1.Length != 2)
                        throw new ExplorationException("Invalid root finding parameters.", null);
                    // Examples: "max-order=10" , "max-iters=500"
                    string val = param1val1[1].ToLowerInvariant();

                    switch (param1val1[0].ToLowerInvariant())
                    {
                        case "max-order":
                            // max-order must exceed 1. The empty block keeps the value that out
                            // has already stored.
                            if (int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out solverMaxOrder_) && solverMaxOrder_ > 1)
							{ }
                            else
                                throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
                            break;

                        case "rel-acc":
							if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out solverRelativeAccuracy_) && solverRelativeAccuracy_ > 0)
							{ }
							else
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
                            break;

                        case "abs-acc":
							if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out solverAbsoluteAccuracy_) && solverAbsoluteAccuracy_ > 0)
							{ }
							else
								throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
                            break;

                        case "max-step":
							if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double step_) && step_ > 0)
							{
								solverMaxStep_ = step_;
							}
                            else
                                throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
                            break;

                        case "max-iters":
							// Writes the field directly, replacing its int.MaxValue default.
							if (int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out solverMaxIterations) && solverMaxIterations > 0)
							{ }
                            else
                                throw new ExplorationException($"Invalid integration parameters: Unsupported value \"{val}\" for parameter \"{param1val1[0]}\".", null);
                            break;

                        default:
                            throw new ExplorationException("Invalid integration parameters: Unknown parameter \"" + param1val1[0] + "\".", null);
					}
				}
			}
			
			// Without max-step, the event-check interval follows the integrator: its maximum step
			// for adaptive integrators, or otherwise the fixed step, which the checks above
			// guarantee is set.
			if (solverMaxStep_ == null)
			{
				if (integrator is AdaptiveStepsizeIntegrator integrator_)
					solverMaxStep = integrator_.getMaxStep();
				else
					solverMaxStep = (double) IntegrationStep_!;
			}
			else
				solverMaxStep = (double) solverMaxStep_;
            
            // Selects the root finder that the integrator's event handling uses to locate zero
            // crossings of guard, invariant and property formulas.
            switch (rootFindingMethod)
            {
				case RootFindingMethod.Bisection:
					solver = new BisectionSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_
						);
					break;
                case RootFindingMethod.BracketingNthOrderBrent:
                    solver = new BracketingNthOrderBrentSolver(
							solverRelativeAccuracy_,
							solverAbsoluteAccuracy_,
							solverFunctionValueAccuracy,
							solverMaxOrder_
						);
					break;
				case RootFindingMethod.Brent:
					solver = new BrentSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_,
						solverFunctionValueAccuracy
						);
					break;
				case RootFindingMethod.Illinois:
					solver = new IllinoisSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_,
						solverFunctionValueAccuracy
						);
					break;
				case RootFindingMethod.Muller:
					solver = new MullerSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_
						);
					break;
				case RootFindingMethod.Muller2:
					solver = new MullerSolver2(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_
						);
					break;
				case RootFindingMethod.Pegasus:
					solver = new PegasusSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_,
						solverFunctionValueAccuracy
						);
					break;
				case RootFindingMethod.RegulaFalsi:
					solver = new RegulaFalsiSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_,
						solverFunctionValueAccuracy
						);
					break;
				case RootFindingMethod.Ridders:
					solver = new RiddersSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_
						);
					break;
				case RootFindingMethod.Secant:
					solver = new SecantSolver(
						solverRelativeAccuracy_,
						solverAbsoluteAccuracy_
						);
					break;
				default:
					throw new InvalidOperationException();
			}
			// Kept as a field because addEventHandler needs it as its convergence threshold; the
			// other accuracies live only inside the solver.
			solverAbsoluteAccuracy = solverAbsoluteAccuracy_;


			// setup learning

			if (learningConfig != null)
			{
				// Learning also turns on state interning in Step, and every run starts in the
				// learning phase with the full episode budget.
				UseLearning = isInLearningPhase = true;
				ComputeMax = learningConfig.Optimisation == LearningOptimisation.Maximise;
				UseNonPropheticScheduling = learningConfig.UseNonPropheticScheduling;
				totalLearningRuns = remainingLearningRuns = learningConfig.Episodes;
				InitialLearningRate = learningConfig.InitialLearningRate;
				// Initial and Final values are the end points of a linear interpolation over the
				// fraction of learning runs left, used in Step and OnEnd.
				FinalLearningRate = learningConfig.InitialLearningRate;
				LearningGamma = learningConfig.DiscountingFactor;
				InitialGreedyEpsilon = learningConfig.InitialGreedyEpsilon;
				FinalGreedyEpsilon = learningConfig.InitialGreedyEpsilon;
				// Multiplier applied before truncation in Discretise; for example, factor 10 maps
				// 0.37 to 3.
				DiscretisationFactor = learningConfig.ContinuousDiscretisationFactor;
			}

			// Learning needs one slot per distinct discrete state, starting at 64 and doubling.
			// Without learning, one slot is reused.
			this.seenStateInfos = new StateInfo[UseLearning ? 64 : 1];

			// setup continuous state vector

			this.continuousVariableNames = new string[continuousDimension];
			// Each name is placed at its variable's index in the combined vector, the same index
			// that formula Variables use.
			for (int i = 0; i < network.SymbolicClockVariableIndices.Length; ++i)
				continuousVariableNames[network.SymbolicClockVariableIndices[i]] = network.SymbolicClockVariableNames[i];
			for (int i = 0; i < network.SymbolicContinuousVariableIndices.Length; ++i)
				continuousVariableNames[network.SymbolicContinuousVariableIndices[i]] = network.SymbolicContinuousVariableNames[i];
		}

		public override string RunType => "Non-linear SHA";



        /// <summary>
        /// Builds a fresh run state with its own continuous vector and property evaluator states.
        /// The initial valuation is parsed only once from the conjunctive clauses of the symbolic
        /// initial states. Each clause must be var = number, or var = an exponential, uniform or
        /// normal draw with number-literal arguments.
        /// </summary>
        protected override RunState<T> ConstructRunState()
		{
			// Set only while parsing. A cached valuation never holds draws, because valuations
			// with draws are not cached.
			bool containsRandomSyntax = false;
			if (continuousInitialState == null)
			{
				continuousInitialState = new double[continuousDimension];
				bool[] isInitialised = new bool[continuousInitialState.Length];
				foreach (Formula f in network.GetSymbolicInitialStates().GetConjunctiveClauses())
				{
					if (f is Operation op && op.Operator == Operator.Eq &&
						op.Operands[0] is Variable var)
					{
						// A variable assigned by two clauses is rejected rather than overwritten.
						if (isInitialised[var.Index])
							throw new ExplorationException("Unsupported initial values for variable \"" + continuousVariableNames[var.Index] + "\".", null);
						
						if (op.Operands[1] is Number num)
							continuousInitialState[var.Index] = (double) num.Value;
						else if (op.Operands[1] is Operation op2)
						{
							if (op2.Operator == Operator.SampleExp && op2.Operands[0] is Number rate)
							{
								// Draws from the run's rng, so the initial value is reproducible
								// from the seed.
								continuousInitialState[var.Index] = MathNet.Numerics.Distributions.Exponential.Sample(rng, (double) rate.Value);
								containsRandomSyntax = true;
							}
							else if (op2.Operator == Operator.SampleUni && op2.Operands[0] is Number min && op2.Operands[1] is Number max)
							{
								continuousInitialState[var.Index] = MathNet.Numerics.Distributions.ContinuousUniform.Sample(rng, (double) min.Value, (double) max.Value);
								containsRandomSyntax = true;
							}
							else if (op2.Operator == Operator.DistNormal && op2.Operands[0] is Number mean && op2.Operands[1] is Number sd)
							{
								continuousInitialState[var.Index] = MathNet.Numerics.Distributions.Normal.Sample(rng, (double) mean.Value, (double) sd.Value);
								containsRandomSyntax = true;
							}
							else
								throw new ExplorationException("Unsupported initial value for variable \"" + continuousVariableNames[var.Index] + "\".", null);
						}
						isInitialised[var.Index] = true;
					}
					else
						throw new ExplorationException("Unsupported initial value for a continuous variable.", null);
				}
				
				// Clocks not mentioned in any clause stay 0 and count as initialised; an explicit
				// non-zero clock value throws.
				for (int i = 0; i < network.SymbolicClockVariableIndices.Length; ++i)
				{
					if (continuousInitialState[network.SymbolicClockVariableIndices[i]] != 0)
						throw new ExplorationException("Non-zero initial value specified for clock \"" + network.SymbolicClockVariableNames[i] + "\".", null);

					isInitialised[network.SymbolicClockVariableIndices[i]] = true;
				}

				// Every non-clock variable must be assigned by some clause.
				for (int i = 0; i < isInitialised.Length; ++i)
					if (!isInitialised[i])
						throw new ExplorationException("Initial value missing for continuous variable \"" + continuousVariableNames[i] + "\".", null);
			}

			double[] continuousState;
			// A valuation with draws is handed to the run and the cache is cleared, forcing a new
			// draw next run. A fixed valuation is copied so that integration never alters the
			// cache.
			if (containsRandomSyntax)
			{
				continuousState = continuousInitialState;
				continuousInitialState = null;
			}
			else
			{
				continuousState = new double[continuousInitialState.Length];
				Array.Copy(continuousInitialState, continuousState, continuousInitialState.Length);
			}

			return new NonlinearSHASimulationRunState()
			{
				ContinuousState = continuousState,
				propertyEvaluatorStates = Array.ConvertAll(propertyEvaluators, pe => pe.ConstructState())
			};
		}

		protected override Random SamplingRng => rng;

		/// <summary>
		/// The setter casts, so assigning a run state of another type throws InvalidCastException;
		/// it also notifies listeners through OnCurrentStateChanged.
		/// </summary>
		public override RunState<T> CurrentState
		{
			get => rs;
			set
			{
				rs = (NonlinearSHASimulationRunState) value;
				OnCurrentStateChanged(rs);
			}
		}

		/// <summary>
		/// The run state must exist before the discrete initial state is written into rs.State.
		/// OnStart sees the Initial predicate, and a run that is already done ends at once.
		/// </summary>
		public override void Start()
		{
			CurrentState = ConstructRunState();
			rs.sp = StatePredicates.Initial;
			network.GetInitialState(SamplingRng, out rs.State);
			OnStart(ref rs.State, rs.ContinuousState, rs.sp);

			if (CurrentState.IsDone)
				OnEnd(ref rs.State, rs.sp);
		}

		/// <summary>
		/// The scratch lists are cleared after every Step because their times are relative to that
		/// step's start.
		/// </summary>
		public override void Run()
		{
			Start();
			while (!rs.IsDone)
			{
				Step();
				propertyPoints.Clear();
				guardIntervals.Clear();
			}
		}

		/// <summary>
		/// Performs one delay followed by one jump. Guards true at time 0 open intervals at 0. If
		/// time may pass, integration runs from event to event, closing and opening guard intervals
		/// and recording property points. It stops when the invariant event fires, the horizon is
		/// reached, or, under ASAP, a guard holds. Then either a deadlock ends the run, or a delay
		/// and transition are chosen and applied.
		/// </summary>
		public override void Step()
		{
			// These are refs into rs, so writes through them update the run state directly.
			ref T currentState = ref rs.State;
			ref T nextState = ref rs.NextState;
			double[] continuousState = rs.ContinuousState;
			ref StatePredicates sp = ref rs.sp;

			int currentStateIndex;
			// The state is interned, and only a newly added state gets its info built; revisits
			// reuse its handlers and flows.
			if (UseLearning)
			{
				ref T stateRef = ref seenStates.ReserveNext();
				currentState.CopyTo(out stateRef);
				if (seenStates.AddNext(out currentStateIndex))
				{
					if (seenStateInfos.Length <= currentStateIndex)
						Array.Resize(ref seenStateInfos, seenStateInfos.Length * 2);

					InitialiseStateInfo(ref currentState, ref seenStateInfos[currentStateIndex]);
				}
			}
			else
			{
				// Without interning, slot 0 is rebuilt from the current discrete state on every
				// step.
				currentStateIndex = 0;

				InitialiseStateInfo(ref currentState, ref seenStateInfos[currentStateIndex]);
			}

			ref StateInfo currentStateInfo = ref seenStateInfos[currentStateIndex];

			// Resets only this state's guard count of entries, since the array may be longer from
			// states with more transitions.
			Array.Fill(lastTransitionConstraints, -1, 0, currentStateInfo.TransitionGuards.Length);


			// A guard already true at delay 0 opens an interval [0, ∞) that holds the current
			// continuous state.
			int numTrueGuards = 0;
			for (int n = 0; n < currentStateInfo.TransitionGuards.Length; ++n)
			{
				if (NonlinearSHASimulationRunHelpers.EvaluateBoolean(currentStateInfo.TransitionGuards[n].Formula, continuousState))
				{
					lastTransitionConstraints[n] = guardIntervals.Count;
					guardIntervals.Add(new ConstraintInterval(0, double.PositiveInfinity, continuousState, n));
					++numTrueGuards;
				}
			}

			FormulaDistanceEventHandler timeProgressCondition = currentStateInfo.TimeProgressCondition;
			double deltaT = 0;
			// ASAP with a guard already enabled takes delay 0 and skips integration entirely.
			if (scheduler != Scheduler.ASAP || numTrueGuards == 0)
			{
				if (NonlinearSHASimulationRunHelpers.EvaluateBoolean(timeProgressCondition.Formula, continuousState))
				{
					// can delay

					// can't use at this point: currentStateInfo.Integrator.integrate(continuousState, deltaT, continuousTempState);
					integrator.integrate(currentStateInfo.Flows, 0, continuousState, IntegrationEpsilon, continuousTempState);

					// The probe integrates only up to IntegrationEpsilon. If the invariant already
					// fails there, time cannot progress and every open interval is closed at 0 in
					// the else branch.
					if (NonlinearSHASimulationRunHelpers.EvaluateBoolean(timeProgressCondition.Formula, continuousTempState))
					{
						// The integrator is shared by all states, so handlers are attached for
						// this delay only and removed at LoopExit.
						if (this.integrationObserver != null)
							integrator.addStepHandler(integrationObserver);
						// Constant Boolean formulas never change value, so they are not registered
						// as events.
						foreach (FormulaDistanceEventHandler handler in currentStateInfo.PropertyConstraints)
							if (! (handler.Formula is Formulas.Boolean))
								integrator.addEventHandler(handler, solverMaxStep, solverAbsoluteAccuracy, solverMaxIterations, solver);
						foreach (FormulaDistanceEventHandler handler in currentStateInfo.TransitionGuards)
						{
							if (handler.Formula is Formulas.Boolean)
							{ }
							else
								integrator.addEventHandler(handler, solverMaxStep, solverAbsoluteAccuracy, solverMaxIterations, solver);
						}
						if (!(timeProgressCondition.Formula is Formulas.Boolean))
							integrator.addEventHandler(timeProgressCondition, solverMaxStep, solverAbsoluteAccuracy, solverMaxIterations, solver);
						this.integrationObserver?.Start(deltaT);

						// One clone of the integrator output per stop time, shared by every
						// property point and interval recorded at that time. A clone is needed
						// because the next integrate call overwrites continuousTempState.
						double[] tempTempState = null;
						do
						{
							// Each call resumes from the previous stop time and state. It returns
							// the time actually reached, which is below IntegrationInfinity when
							// an event handler stops integration.
							deltaT = integrator.integrate(currentStateInfo.Flows, deltaT, deltaT == 0 ? continuousState : continuousTempState,
								IntegrationInfinity, continuousTempState);
							tempTempState = null;

							// Reaching the horizon counts as unbounded time. Open intervals keep
							// End = ∞, and the closing loop below is skipped.
							if (deltaT >= IntegrationInfinity)
							{
								deltaT = double.PositiveInfinity;
								goto LoopExit;
							}

							for (int n = 0; n < currentStateInfo.PropertyConstraints.Length; ++n)
							{
								// Each firing property constraint adds a point at the current
								// time, in the order the loop finds them.
								if (currentStateInfo.PropertyConstraints[n].CheckEventOccurred(continuousTempState))
								{
									tempTempState ??= (double[]) continuousTempState.Clone();

									propertyPoints.Add(new ConstraintPoint(deltaT, tempTempState, n));
								}
							}

							for (int n = 0; n < currentStateInfo.TransitionGuards.Length; ++n)
							{
								FormulaDistanceEventHandler handler = currentStateInfo.TransitionGuards[n];
								if (handler.CheckEventOccurred(continuousTempState))
								{
									// The guard stopped holding, so its open interval is closed at
									// the current time and the guard no longer has an open
									// interval.
									if (handler.GoingFromTrueToFalse)
									{
										ref ConstraintInterval ci = ref guardIntervals[lastTransitionConstraints[n]];
										// ALAP will use the interval's end, so the interval stores
										// the state there and is marked as an end state for
										// GetContinuousStateAt.
										if (scheduler == Scheduler.ALAP)
										{
											tempTempState ??= (double[]) continuousTempState.Clone();

											ci.ContinuousState = tempTempState;
											ci.ContinuousStateIsAtStart = false;
										}
										ci.End = deltaT;
										lastTransitionConstraints[n] = -1;
									}
									else
									{
										// Other schedulers use an interval's start state. Under
										// ALAP the new interval keeps whatever clone exists at
										// this time, possibly null, until it is closed.
										if (scheduler != Scheduler.ALAP)
											tempTempState ??= (double[]) continuousTempState.Clone();

										lastTransitionConstraints[n] = guardIntervals.Count;
										guardIntervals.Add(new ConstraintInterval(deltaT, double.PositiveInfinity, tempTempState, n));
										++numTrueGuards;
									}
								}
							}
						}
						while (!timeProgressCondition.CheckEventOccurred(continuousTempState) && (scheduler != Scheduler.ASAP || numTrueGuards == 0));

						// After the loop stops at the invariant event or, under ASAP, at an
						// enabled guard, every still-open interval is closed at the stop time;
						// under ALAP it also gets the state reached there.
						for (int n = 0; n < currentStateInfo.TransitionGuards.Length; ++n)
						{
							if (lastTransitionConstraints[n] != -1)
							{
								ref ConstraintInterval ci = ref guardIntervals[lastTransitionConstraints[n]];
								if (scheduler == Scheduler.ALAP)
								{
									tempTempState ??= (double[]) continuousTempState.Clone();

									ci.ContinuousState = tempTempState;
									ci.ContinuousStateIsAtStart = false;
								}
								ci.End = deltaT;
							}
						}

						LoopExit:
						integrator.clearStepHandlers();
						// Runs on both the normal exit and the horizon exit, so no handler leaks
						// into the next step or into another discrete state.
						integrator.clearEventHandlers();
					}
					else
					{
						// Time cannot progress past the probe, so every interval open at 0 becomes
						// the point [0, 0] and the successor continuous state equals the current
						// one.
						foreach (ref ConstraintInterval ci in guardIntervals.AsSpan())
							ci.End = 0;

						Array.Copy(continuousState, continuousTempState, continuousDimension);
					}
				}
				else
				{
					// The invariant is false now: no delay is possible, intervals collapse to [0,
					// 0] and the state is copied unchanged.
					foreach (ref ConstraintInterval ci in guardIntervals.AsSpan())
						ci.End = 0;

					Array.Copy(continuousState, continuousTempState, continuousDimension);
				}
			}
			else
			{
				// ASAP with an enabled guard: zero delay, so intervals collapse to [0, 0] and the
				// state is copied unchanged.
				foreach (ref ConstraintInterval ci in guardIntervals.AsSpan())
					ci.End = 0;

				Array.Copy(continuousState, continuousTempState, continuousDimension);
			}

			// No guard held at any explored time, so the run ends in a deadlock.
			if (numTrueGuards == 0)
			{
				// Time deadlock

				sp |= StatePredicates.Deadlock;

				// deltaT is positive only when integration ran; it may be ∞ when the horizon was
				// reached.
				if (deltaT > 0)
				{
					// Earlier property constraints may have been satisfied.

					(double, double[]) lastPropertyConstraint = PerformPropertyDelays(ref currentState, continuousState, deltaT, ref sp, true);

					if (rs.IsDone)
					{
						// Maximum run length exceeded.
						integrationObserver?.Write(ref currentState, lastPropertyConstraint.Item1);
						OnEnd(ref currentState, continuousState, sp);
						return;
					}

					// Item1 is the time of the last processed property point. Any remainder of the
					// delay after that point is reported as one more delay step.
					if (lastPropertyConstraint.Item1 < deltaT)
					{
						// A property constraint has been satisfied (continuousState = lastPropertyConstraint.Item2; deltaT = lastPropertyConstraint.Item1).

						// There may have been an overlapping property satisfaction delay (not starting from the state which this delay did).
						// However, as these delays are of some form [t, t'), we can assume that the earlier delay will not be satisfied.

						integrationObserver?.Write(ref currentState, deltaT); // Intermediate state observer should see intermediate state before property observers.
						// Only the part of the delay after the last property point is passed; for
						// example, deltaT 5 with a last point at 3 reports 2.
						OnBeforeDelay(ref currentState, lastPropertyConstraint.Item2, sp, deltaT - lastPropertyConstraint.Item1, true);
						sp = sp & ~StatePredicates.RestartIntermediate;

						// continuousState = successor state
						(rs.ContinuousState, continuousTempState) = (continuousTempState, continuousState); // continuousState = property satisfaction state.
						continuousState = rs.ContinuousState; // continuousState = successor of property satisfaction delay.

						OnAfterDelay(ref currentState, continuousState, ref sp, deltaT - lastPropertyConstraint.Item1, true, false, integrationObserver != null);
					}
				}

				// A finite deltaT means integration stopped at the invariant boundary with no
				// guard enabled, so the deadlock is also flagged as a timelock. An unbounded delay
				// only sets Deadlock.
				if (!double.IsPositiveInfinity(deltaT))
					// Delay witness vanished.
					sp |= StatePredicates.DeadlockAndTimelock;

				OnEnd(ref currentState, continuousState, sp);
				return;
			}
			else
			{
				bool isNonProbabilistic;

				// Candidate intervals for the jump are the index range first..last in
				// guardIntervals after the scheduler's sorting; -1 means none chosen yet.
				double selectedDelay = double.NegativeInfinity;
				int firstSelectedConstraintInterval = -1;
				int lastSelectedConstraintInterval = -1;
				
				// Select transition (i.e. the set of constraints to select from.)

				if (scheduler == Scheduler.ASAP)
				{
					// ASAP takes every recorded interval as a candidate, with the delay set to the
					// Start of the first one in the list.
					for (int n = 0; n < guardIntervals.Count; ++n)
					{
						ref ConstraintInterval ci = ref guardIntervals[n];
						if (firstSelectedConstraintInterval == -1)
						{
							firstSelectedConstraintInterval = lastSelectedConstraintInterval = n;
							selectedDelay = ci.Start;
						}
						else
							lastSelectedConstraintInterval = n;
					}
					isNonProbabilistic = true;
				}
				else if (scheduler == Scheduler.ALAP)
				{
					// Ordered by End through a less-than predicate, then scanned from the back.
					// The latest end becomes the delay, and every interval sharing it is a
					// candidate; a latest end of ∞ throws.
					guardIntervals.Sort((ref ConstraintInterval ci1, ref ConstraintInterval ci2) => ci1.End < ci2.End);

					for (int n = guardIntervals.Count - 1; n >= 0; --n)
					{
						ref ConstraintInterval ci = ref guardIntervals[n];
						if (firstSelectedConstraintInterval == -1)
						{
							if (double.IsPositiveInfinity(ci.End))
								throw new ExplorationException("The ALAP scheduler encountered an unbounded time constraint.", null);
							firstSelectedConstraintInterval = lastSelectedConstraintInterval = n;
							selectedDelay = ci.End;
						}
						else
						{
							if (ci.End != selectedDelay)
								break;
							lastSelectedConstraintInterval = n;
						}
					}
					isNonProbabilistic = true;
				}
				else if (scheduler == Scheduler.Uniform)
				{
					// Select the maximal constraint interval containing some delay.
					DoubleIntervalSet guardIntervalUnionSet = new DoubleIntervalSet(DoubleInterval.Empty);

					// Each interval is closed at Start and at End unless End is ∞. For example,
					// [0,2] and [1,3] merge into [0,3], while [0,1] and [2,3] stay separate.
					foreach (ref ConstraintInterval ci in guardIntervals.AsSpan())
						guardIntervalUnionSet.UnionWith(new DoubleInterval(
							new DoubleLowerBound(ci.Start, true),
							new DoubleUpperBound(ci.End, !double.IsPositiveInfinity(ci.End))));

					// For a singleton union the delay is its lower bound, with no draw, so the
					// step stays non-probabilistic.
					if (guardIntervalUnionSet.IsSingleton)
					{
						// No uniform distribution involved.
						isNonProbabilistic = true;
						selectedDelay = guardIntervalUnionSet.FirstInterval.LowerBound.Value;
					}
					else
					{
						isNonProbabilistic = false;
						DoubleLowerBound lowerBound = guardIntervalUnionSet.FirstInterval.LowerBound;
						DoubleUpperBound upperBound = guardIntervalUnionSet.LastInterval.UpperBound;

						if (double.IsPositiveInfinity(upperBound.Value))
							throw new ExplorationException("The uniform scheduler encountered an unbounded time constraint.", null);

						// Rejection sampling over the span from the first lower bound to the last
						// upper bound. For a union [0,1] ∪ [2,3], any draw in (1,2) is redrawn.
						do
						{
							selectedDelay = rng.NextDouble() * (upperBound.Value - lowerBound.Value) + lowerBound.Value;
						}
						while (!guardIntervalUnionSet.Contains(selectedDelay));
					}

					// deltaT is chosen.

					// Now we want to select all positively-labelled transitions that contain deltaT.

					guardIntervals.Sort((ref ConstraintInterval ci1, ref ConstraintInterval ci2) =>
						(ci1.End < selectedDelay ? -1 : ci1.Start > selectedDelay ? 1 : 0) < (ci2.End < selectedDelay ? -1 : ci2.Start > selectedDelay ? 1 : 0));

					// The sort key is -1 for intervals ending before the delay, 0 for those
					// containing it and 1 for those starting after it. Scanning from the back
					// skips the 1s, collects the contiguous 0s and stops at the first -1.
					for (int n = guardIntervals.Count - 1; n >= 0; --n)
					{
						ref ConstraintInterval ci = ref guardIntervals[n];
						if (ci.Start <= selectedDelay && ci.End >= selectedDelay)
						{
							if (firstSelectedConstraintInterval == -1)
								firstSelectedConstraintInterval = n;
							lastSelectedConstraintInterval = n;
						}
						else
						{
							if (firstSelectedConstraintInterval != -1)
								break;
						}
					}
				}
				else if (scheduler == Scheduler.Strict)
				{
					// Strict requires every interval to be a single point and all points to be
					// equal. Otherwise the transitions and delays involved are reported as
					// temporal nondeterminism.
					selectedDelay = guardIntervals[0].Start;

					for (int n = 0; n < guardIntervals.Count; ++n)
					{
						ref ConstraintInterval ci = ref guardIntervals[n];
						if (ci.Start != ci.End)
							throw new TemporalNondeterminismException(
								network.GetSynchronisingEdgeLabels(ref currentState, new[] { currentStateInfo.Transitions[ci.Index] }),
								new DoubleIntervalSet(new DoubleInterval(
									new DoubleLowerBound(ci.Start, true),
									new DoubleUpperBound(ci.End, !double.IsPositiveInfinity(ci.End)))));

						if (ci.Start != selectedDelay)
						{
							// The exception carries both conflicting delay points, for example {1}
							// ∪ {2}.
							DoubleIntervalSet conflictingDelays = new DoubleIntervalSet(new DoubleInterval(ci.Start));
							conflictingDelays.UnionWith(new DoubleInterval(selectedDelay));

							HashSet<Synchronisation> conflictingEdgeLabels = new HashSet<Synchronisation>();
							// Every transition up to and including position n is listed as part of
							// the conflict.
							for (int i = 0; i <= n; ++i)
								conflictingEdgeLabels.Add(currentStateInfo.Transitions[guardIntervals[i].Index]);

							throw new TemporalNondeterminismException(
								network.GetSynchronisingEdgeLabels(ref currentState, conflictingEdgeLabels.ToArray()),
								conflictingDelays);
						}
					}
					firstSelectedConstraintInterval = 0;
					lastSelectedConstraintInterval = guardIntervals.Count - 1;
					isNonProbabilistic = true;
				}
				else
					throw new NotImplementedException();

				int selectedConstraintInterval = -1;
				bool selectionIsNonProbabilistic;
				bool selectionInformsStrategy = false;

				// Select constraint (i.e. transition amongst the set of alternatives.)

    			if (firstSelectedConstraintInterval == lastSelectedConstraintInterval)
                {
                    // The choice of selected constraint is deterministic.

                    selectedConstraintInterval = firstSelectedConstraintInterval;
					// A single candidate involves no choice, so the choice adds nothing
					// probabilistic.
					selectionIsNonProbabilistic = true;
				}
				else
				{
					// The choice of selected constraint is nondeterministic.

					if (UseLearning)
					{
						// Use learning to resolve nondeterminism, if the discretised state is in the Q-table.

						DiscretisedState discretisedState = new DiscretisedState(currentStateIndex, Discretise(continuousState));
						// Transition index within this discrete state; it is what the Q-table row
						// and the learning path record.
						int selectedTransitionIndex;

						// For an unknown discretised state, learning adds a zeroed Q row; outside
						// learning nothing is stored. Either way a candidate is picked uniformly.
						if (!qTable.ContainsKey(discretisedState))
						{
							if (isInLearningPhase)
								// In the learning phase, we want to populate the Q-table.
								qTable.Add(discretisedState, new double[currentStateInfo.TransitionGuards.Length]);

							// .. and use a random policy.
							selectedConstraintInterval = rng.Next(firstSelectedConstraintInterval, lastSelectedConstraintInterval + 1);
							selectedTransitionIndex = guardIntervals[selectedConstraintInterval].Index;
						}
						else if (isInLearningPhase && rng.NextDouble() < FinalGreedyEpsilon + ((double) remainingLearningRuns / totalLearningRuns) * (InitialGreedyEpsilon - FinalGreedyEpsilon))
						{
							// explore
							selectedConstraintInterval = rng.Next(firstSelectedConstraintInterval, lastSelectedConstraintInterval + 1);
							// The explore branch is taken with probability epsilon, interpolated
							// by remaining runs. With initial 0.5, final 0.1 and 50 of 100 runs
							// left, epsilon is 0.1 + 0.5·0.4 = 0.3.
							selectedTransitionIndex = guardIntervals[selectedConstraintInterval].Index;
						}
						else
						{
							// exploit

							Array.Fill(lastTransitionConstraints, -1, 0, currentStateInfo.TransitionGuards.Length);
							// Marks which transition indices are candidates and at which interval;
							// non-candidates stay -1 and are skipped below.
							for (int n = firstSelectedConstraintInterval; n <= lastSelectedConstraintInterval; ++n)
								lastTransitionConstraints[guardIntervals[n].Index] = n;
							double[] qValues = qTable[discretisedState];
							selectedTransitionIndex = -1;
							double bestSoFar = double.NaN;
							for (int n = 0; n < currentStateInfo.TransitionGuards.Length; ++n)
							{
								if (lastTransitionConstraints[n] != -1)
								{
									// The first candidate seeds bestSoFar, and later ones replace
									// it only when strictly greater, so ties keep the lowest
									// transition index.
									if (selectedTransitionIndex == -1 || qValues[n] > bestSoFar)
									{
										selectedTransitionIndex = n;
										bestSoFar = qValues[n];
										selectedConstraintInterval = lastTransitionConstraints[n];
									}
								}
							}
							// Only greedy choices made after learning has ended are reported to
							// the strategy observer.
							selectionInformsStrategy = !isInLearningPhase;
						}

						// Every learning-phase decision is recorded, including random ones, so
						// OnEnd can propagate the outcome back along the path.
						if (isInLearningPhase)
							currentLearningPath.Add((discretisedState, selectedTransitionIndex));

						// A learning-phase choice counts as probabilistic whichever branch made
						// it.
						selectionIsNonProbabilistic = !isInLearningPhase;
					}
					else
					{
						// Otherwise, use other simulation resolution scheme.

						if (schedulerId != null)
							throw new NotImplementedException();

						// Picks each candidate interval with equal probability.
						if (resolver == Resolver.Uniform)
						{
							selectedConstraintInterval = rng.Next(firstSelectedConstraintInterval, lastSelectedConstraintInterval + 1);
							selectionIsNonProbabilistic = false;
						}
						else if (resolver == Resolver.Strict)
						{
							// The strict resolver reports all candidate transitions as structural
							// nondeterminism instead of choosing.
							HashSet<Synchronisation> syncs = new HashSet<Synchronisation>();
							for (int n = firstSelectedConstraintInterval; n <= lastSelectedConstraintInterval; ++n)
								syncs.Add(currentStateInfo.Transitions[guardIntervals[n].Index]);

							throw new StructuralNondeterminismException(network.GetSynchronisingEdgeLabels(ref currentState, syncs.ToArray()), null);
						}
						else
							throw new NotImplementedException();
					}
				}

				// Maps the chosen interval back to its transition through the interval's guard
				// index.
				Synchronisation selectedTransition = currentStateInfo.Transitions[guardIntervals[selectedConstraintInterval].Index];

				if (selectionInformsStrategy)
					strategyObserver?.OnDecision(ref currentState, selectedTransition, true, null);

				// For a positive delay, property points up to the delay are replayed first, then
				// the continuous state at the delay is obtained.
				if (selectedDelay > 0)
				{
					if (schedulerId != null)
						throw new NotImplementedException();

					(double, double[]) lastPropertyConstraint = PerformPropertyDelays(ref currentState, continuousState, selectedDelay, ref sp, isNonProbabilistic);

					if (rs.IsDone)
					{
						// Maximum run length exceeded.
						integrationObserver?.Write(ref currentState, lastPropertyConstraint.Item1);
						OnEnd(ref currentState, sp);
						return;
					}

					// Item1 below selectedDelay means a property point was replayed; the rest of
					// the delay is then reported from that point.
					if (lastPropertyConstraint.Item1 < selectedDelay)
					{
						// A property constraint has been satisfied (continuousState = lastPropertyConstraint.Item2; deltaT = lastPropertyConstraint.Item1).
						OnBeforeDelay(ref currentState, lastPropertyConstraint.Item2, sp, selectedDelay - lastPropertyConstraint.Item1, isNonProbabilistic);
						sp = sp & ~StatePredicates.RestartIntermediate;

						// continuousState = successor state
						if (selectedDelay == deltaT)
						{
							(rs.ContinuousState, continuousTempState) = (continuousTempState, continuousState); // continuousState = property satisfaction state.
							continuousState = rs.ContinuousState; // continuousState = successor of property satisfaction delay.
						}
						else
						{
							// Otherwise the chosen interval's stored state is used if it was taken
							// at exactly this delay. If not, integration restarts from the
							// interval's Start state up to the delay and writes the result in
							// place into that stored array; for example, a draw of 1.7 in [1,3]
							// integrates from 1 to 1.7.
							ref ConstraintInterval selectedConstraint = ref guardIntervals[selectedConstraintInterval];
							continuousState = selectedConstraint.GetContinuousStateAt(selectedDelay);
							if (continuousState == null)
							{
								continuousState = selectedConstraint.ContinuousState;
								if (this.integrationObserver != null)
									integrator.addStepHandler(integrationObserver);
								integrator.integrate(currentStateInfo.Flows, selectedConstraint.Start, continuousState, selectedDelay, continuousState);
								if (this.integrationObserver != null)
									integrator.clearStepHandlers();
							}
						}

						OnAfterDelay(ref currentState, continuousState, ref sp, selectedDelay - lastPropertyConstraint.Item1, isNonProbabilistic, false, integrationObserver != null);
					}

					// Reports the intermediate trajectory up to the full delay before the jump is
					// processed.
					this.integrationObserver?.Write(ref currentState, selectedDelay);

					if (rs.IsDone)
					{
						OnEnd(ref currentState, continuousState, sp);
						return;
					}

					// The delay's randomness has already been reported with the delay, so the flag
					// is reset and does not mark the jump itself as probabilistic.
					isNonProbabilistic = true;
				}

				// Resolves probabilistic branching per component, reading probability expressions
				// on the continuous state at the delay.
				int[] transitionTargets = RandomlySelectTargets(ref currentState, continuousState, selectedTransition, out bool transitionTargetsWereNonProbabilistic);

				if (schedulerId != null)
					throw new NotImplementedException();

				// watchedRng records whether any update or jump expression draws randomly; the
				// reset makes it count only this jump's draws.
				watchedRng.Reset();
				// Updates read the pre-jump state and write into a copy, so assignments do not see
				// each other; x := y and y := x swap the two values.
				Array.Copy(continuousState, continuousTempState, continuousState.Length);
				foreach (Update update in network.GetSymbolicUpdates(ref currentState, selectedTransition, transitionTargets))
				{
					// Only plain, non-indexed assignments are evaluated here.
					if (update.ExecutionIndex != 0)
						throw new ExplorationException("Indexed assignments are not yet supported.", null);

					continuousTempState[update.VariableIndex] = NonlinearSHASimulationRunHelpers.EvaluateNumeric(update.NewValue, continuousState, watchedRng);
				}
				network.Jump(ref currentState, selectedTransition, transitionTargets, watchedRng, jumpExpressions, jumpExpressionValues, out nextState);
				sp = sp & ~StatePredicates.RestartIntermediate;
				// The jump counts as non-probabilistic only if the transition choice, the target
				// choice, the update draws and the delay were all free of randomness.
				OnJump(ref currentState, continuousState, selectedTransition, ref nextState, continuousTempState, ref sp, jumpExpressionValues,
					selectionIsNonProbabilistic && transitionTargetsWereNonProbabilistic && !watchedRng.DidSample && isNonProbabilistic);
				rs.Jump();

				// continuousState = successor state
				(rs.ContinuousState, continuousTempState) = (continuousTempState, continuousState);
				// After the swap, the run state holds the post-jump valuation and the old vector
				// becomes next step's scratch.
				continuousState = rs.ContinuousState;

				if (rs.IsDone)
					OnEnd(ref nextState, continuousState, sp);
			}
		}

		/// <summary>
		/// Builds the event handlers and flows for one discrete state: one per property constraint,
		/// the invariant split into derivative equations and a plain invariant, and one NNF guard
		/// handler per transition.
		/// </summary>
		private void InitialiseStateInfo(ref T currentState, ref StateInfo currentStateInfo)
		{
			currentStateInfo.PropertyConstraints = propertyConstraints.Length == 0 ? Array.Empty<FormulaDistanceEventHandler>() : new FormulaDistanceEventHandler[propertyConstraints.Length];
			for (int n = 0; n < propertyConstraints.Length; ++n)
				currentStateInfo.PropertyConstraints[n] = new FormulaDistanceEventHandler(network.GetSymbolicExpressionValue(ref currentState, propertyConstraints[n]));

			Formulas.Formula timeProgressCondition = network.GetSymbolicInvariant(ref currentState).Optimize();
			var flows = new Formula[continuousDimension];
			// Clocks always have derivative 1, whatever the invariant says.
			foreach (int n in network.SymbolicClockVariableIndices)
				flows[n] = Number.One;
			Formulas.Formula invariant = null;
			// A False invariant freezes every non-clock variable at derivative 0 and stays the
			// time-progress condition, so the probe in Step fails and no delay happens.
			if (timeProgressCondition == Formulas.Boolean.False)
			{
				invariant = timeProgressCondition;
				foreach (int n in network.SymbolicContinuousVariableIndices)
					flows[n] = new Number(0);
			}
			else
			{
				foreach (Formulas.Formula conj in timeProgressCondition.GetConjunctiveClauses())
				{
					// Only clauses of the form der(x) = e, with e free of derivatives, define
					// flows. For example, der(v) = -9.81 sets v's flow, while v >= 0 joins the
					// invariant.
					if (conj is Formulas.Operation eq && eq.Operator == Operator.Eq &&
						eq.Operands[0] is Formulas.Operation der && der.Operator == Operator.Der &&
						der.Operands[0] is Formulas.Variable var &&
						!eq.Operands[1].Contains(Operator.Der))
						flows[var.Index] = eq.Operands[1];
					else
					{
						// A derivative anywhere else in a clause cannot be turned into a flow.
						if (conj.Contains(Operator.Der))
							throw new ExplorationException("Unsupported time progress condition.", null);
						else
							invariant = (invariant == null) ? conj : new Operation(Operator.And, invariant, conj);
					}
				}
				// With no plain clauses, the invariant is True and time may always progress.
				invariant = invariant?.Optimize() ?? Formulas.Boolean.True;
				// Every non-clock continuous variable needs a derivative clause in this state.
				for (int n = 0; n < network.SymbolicContinuousVariableIndices.Length; ++n)
					if (flows[network.SymbolicContinuousVariableIndices[n]] == null)
						throw new ExplorationException("No derivative specified for variable \"" + network.SymbolicContinuousVariableNames[n] + "\".", null);
			}
			currentStateInfo.Flows = new FlowsHandler(flows);
			currentStateInfo.TimeProgressCondition = new FormulaDistanceEventHandler(invariant);

			currentStateInfo.Transitions = network.GetTransitions(ref currentState, false);
			currentStateInfo.TransitionGuards = new FormulaDistanceEventHandler[currentStateInfo.Transitions.Length];
			for (int n = 0; n < currentStateInfo.TransitionGuards.Length; ++n)
				currentStateInfo.TransitionGuards[n] = new FormulaDistanceEventHandler(network.GetSymbolicGuard(ref currentState, currentStateInfo.Transitions[n]).ToNNF(false));

			// Grown only, so states with fewer transitions reuse a longer array.
			if (lastTransitionConstraints == null || lastTransitionConstraints.Length < currentStateInfo.Transitions.Length)
				lastTransitionConstraints = new int[currentStateInfo.Transitions.Length];
		}

		/// <summary>
		/// After the base handling, a learning run with recorded decisions updates the Q-table
		/// backwards along its path.
		/// </summary>
		protected override void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates)
		{
			base.OnEnd(ref state, continuousState, statePredicates);

			if (isInLearningPhase && currentLearningPath.Count != 0)
			{
				// learn

				double outcome = propertyEvaluators[0].CurrentValue;
				if (outcome == 0)
					outcome = -1;
				if (!ComputeMax)
					outcome = -outcome;
				// Learning rate interpolated by the fraction of runs left, in the same way as
				// epsilon in Step.
				double currentLearningRate = FinalLearningRate + ((double) remainingLearningRuns / totalLearningRuns) * (InitialLearningRate - FinalLearningRate);

				for (int i = currentLearningPath.Count - 1; i >= 0; --i)
				{
					(DiscretisedState discretisedState, int transitionInterval) = currentLearningPath[i];

					if (i == currentLearningPath.Count - 1)
					{
						// The last decision moves toward the outcome; with rate 0.5, Q 0 and
						// outcome 1, it becomes 0.5.
						qTable[discretisedState][transitionInterval] += currentLearningRate * (outcome - qTable[discretisedState][transitionInterval]);
					}
					else
					{
						DiscretisedState nextState = currentLearningPath[i + 1].Item1;
						// Earlier decisions move toward gamma times the best Q in the next
						// recorded state's row. That row exists because every state recorded
						// during learning either was already in the table or was added when first
						// met.
						qTable[discretisedState][transitionInterval] += currentLearningRate * (LearningGamma * qTable[nextState].Max() - qTable[discretisedState][transitionInterval]);
					}
				}
				currentLearningPath.Clear();
			}
		}

		/// <summary>
		/// Maps each value to (int)(value × factor), which truncates toward zero. With factor 10,
		/// 0.37 becomes 3, -0.37 becomes -3, and everything in (-0.1, 0.1) becomes 0.
		/// </summary>
		private int[] Discretise(double[] continuousState)
		{
			int[] discretisedState = new int[continuousState.Length];
			for (int n = 0; n < continuousState.Length; ++n)
			{
				// Excluded entries stay 0, so those variables never split Q-table keys.
				if (!UseNonPropheticScheduling || !continuousVariableNames[n].EndsWith("_prophetic"))
					discretisedState[n] = (int) (continuousState[n] * DiscretisationFactor);
				else
				{
					// else: Prophetic variables are not used/considered during learning, as they are eliminated in non-prophetic scheduling.
				}
			}
			return discretisedState;
		}

		/// <summary>
		/// Replays the recorded property points whose time lies within the delay, each as a delay
		/// from the previous point. With points at 1 and 3 and delay 2, one delay of length 1 is
		/// reported and (1, state at 1) is returned. With no points it returns (0, given state).
		/// </summary>
		private (double, double[]) PerformPropertyDelays(ref T state, double[] continuousState, double delay, ref StatePredicates sp, bool isNonProbabilistic)
		{
			if (propertyPoints.Count == 0)
				return (0, continuousState);

			double lastDelay = 0;
			double[] lastState = continuousState;
			int n;
			for (n = 0; n < propertyPoints.Count; ++n)
			{
				ref var cp = ref propertyPoints[n];

				// Points are in time order, so the first point past the delay ends the replay.
				if (cp.Time > delay)
					break;

				// Each delay starts from the previous point's state, or from the given state for
				// the first point.
				OnBeforeDelay(ref state, n == 0 ? continuousState : propertyPoints[n - 1].ContinuousState, sp, cp.Time - lastDelay, isNonProbabilistic);
				sp = sp & ~StatePredicates.RestartIntermediate;
				OnAfterDelay(ref state, cp.ContinuousState, ref sp, cp.Time - lastDelay, isNonProbabilistic, false, integrationObserver != null);

				lastDelay = cp.Time;
				lastState = cp.ContinuousState;

				if (rs.IsDone)
					// Maximum run length exceeded.
					break;
			}

			// The returned state is that of the last processed point, or the given state if no
			// point was processed.
			return (lastDelay, lastState);
		}

		/// <summary>
		/// Chooses a target index for each component in the synchronisation. Non-participants,
		/// marked -1, stay -1, and a single target gives 0. Otherwise probabilities evaluated on
		/// the current continuous state are summed until the sum reaches a uniform draw; with
		/// probabilities 0.3 and 0.7 and a draw of 0.5, target 1 is chosen.
		/// </summary>
		private int[] RandomlySelectTargets(ref T state, double[] continuousState, Synchronisation selectedTransition, out bool isNonProbabilistic)
		{
			isNonProbabilistic = true;

			int[] targets = new int[selectedTransition.Length];
			for (int n = 0; n < selectedTransition.Length; ++n)
			{
				if (selectedTransition.Transitions[n] == -1)
				{
					targets[n] = -1;
					continue;
				}

				Component<T> automaton = network.Components[n];
				int targetCount = automaton.GetTargetCount(ref state, selectedTransition.Transitions[n]);
				if (targetCount == 1)
					targets[n] = 0;
				else
				{
					isNonProbabilistic = false;

					int i;
					double sum = 0;
					double threshold = rng.NextDouble();

					for (i = 0; i < targetCount; ++i)
					{
						double p = NonlinearSHASimulationRunHelpers.EvaluateNumeric(automaton.GetSymbolicProbability(ref state, selectedTransition.Transitions[n], i), continuousState, null);
						sum += p;

						if (sum >= threshold)
							break;
					}

					// Reaching targetCount means the cumulative sum stayed below the draw.
					if (i == targetCount)
						throw new ExplorationException("The probabilities for a transition do not sum up to 1 (actual sum: " + sum.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").", null);

					targets[n] = i;
				}
			}

			return targets;
		}

		/// <summary>
		/// A property event: its time relative to the step start, the cloned state at that time,
		/// and the property constraint index.
		/// </summary>
		private readonly struct ConstraintPoint
		{
			public readonly double Time;
			public readonly double[] ContinuousState;
			public readonly int Index;

			public ConstraintPoint(double time, double[] continuousState, int index)
			{
				this.Time = time;
				this.ContinuousState = continuousState;
				this.Index = index;
			}
		}

		/// <summary>
		/// Time span, relative to the step start, in which guard Index holds. It stores one state,
		/// taken at Start or, when ContinuousStateIsAtStart is false, at End.
		/// </summary>
		private struct ConstraintInterval
		{
			public double Start;
			public double End;
			public double[] ContinuousState;
			public int Index;
			public bool ContinuousStateIsAtStart;

			public ConstraintInterval(double start, double end, double[] continuousState, int index, bool continuousStateIsAtStart = true)
			{
				this.Start = start;
				this.End = end;
				this.ContinuousState = continuousState;
				this.Index = index;
				this.ContinuousStateIsAtStart = continuousStateIsAtStart;
			}

			/// <summary>
			/// Returns the stored state only for the exact time it was taken at. Any other time
			/// gives null, and Step then integrates to reach it.
			/// </summary>
			public readonly double[] GetContinuousStateAt(double t)
			{
				if (ContinuousStateIsAtStart ? t == Start : t == End)
					return ContinuousState;
				else
					return null;
			}
		}

		/// <summary>
		/// Q-table key. Equals compares element by element over this instance's length, relying on
		/// every vector having continuousDimension entries, as Discretise produces.
		/// </summary>
		private readonly struct DiscretisedState : IEquatable<DiscretisedState>
		{
			public readonly int DiscreteStateIndex;
			public readonly int[] DiscretisedContinuousState;

			public DiscretisedState(int discreteStateIndex, int[] discretisedContinuousState)
			{
				this.DiscreteStateIndex = discreteStateIndex;
				this.DiscretisedContinuousState = discretisedContinuousState;
			}

			public override readonly int GetHashCode()
			{
				// Combines the index and each element with multiplier 31, so equal keys hash
				// equally, as Dictionary requires.
				int h = (823317401 + DiscreteStateIndex);
				for (int n = 0; n < DiscretisedContinuousState.Length; ++n)
					h = (h * 31) + DiscretisedContinuousState[n];
				return h * 31;
			}

			public override readonly bool Equals(object obj)
			{
				if (obj is DiscretisedState other)
					return Equals(other);
				return false;
			}

			public readonly bool Equals(DiscretisedState other)
			{
				if (this.DiscreteStateIndex != other.DiscreteStateIndex)
					return false;
				for (int n = 0; n < DiscretisedContinuousState.Length; ++n)
					if (this.DiscretisedContinuousState[n] != other.DiscretisedContinuousState[n])
						return false;
				return true;
			}

			public override readonly string ToString()
			{
				return DiscreteStateIndex + ".[" + DiscretisedContinuousState.Select(i => i.ToString()).Implode(", ") + "]";
			}
		}

		/// <summary>
		/// Data built for one discrete state by InitialiseStateInfo. With learning it is cached per
		/// state; without learning it is rebuilt each step.
		/// </summary>
		private struct StateInfo
		{
			public FormulaDistanceEventHandler TimeProgressCondition;
			public FlowsHandler Flows;
			public Synchronisation[] Transitions;
			public FormulaDistanceEventHandler[] TransitionGuards;
			public FormulaDistanceEventHandler[] PropertyConstraints;
		}

		/// <summary>
		/// Run state extended with the continuous vector. Cloning copies that vector into a new
		/// array, so a clone's valuation is not changed when the original is integrated or swapped.
		/// </summary>
		private sealed class NonlinearSHASimulationRunState : RunState<T>
		{
			public double[] ContinuousState;

			public NonlinearSHASimulationRunState()
			{
			}

			public NonlinearSHASimulationRunState(NonlinearSHASimulationRunState other)
				: base(other)
			{
				this.ContinuousState = new double[other.ContinuousState.Length];
				Array.Copy(other.ContinuousState, this.ContinuousState, other.ContinuousState.Length);
			}

			public override RunState<T> Clone()
			{
				return new NonlinearSHASimulationRunState(this);
			}
		}
	}
}

/*
 * Registers a linear-programming configuration on a property analysis task and uses it to solve an
 * unbounded query with one of several LP solver back ends. AddLinearProgramming stores the
 * configuration under a fixed key that GetLinearProgramming reads back, so it must run before
 * SolveUnbounded. SolveUnbounded builds and initialises the chosen solver, then runs either a
 * topological or a monolithic solve. It reports solver errors through the location error handler
 * and records solver name, mode and timings in a nested data set. TopoContext bundles raw
 * state-space pointers, bit sets and scratch buffers for the topological solve.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
	public static partial class LinearProgramming
	{
		public sealed class LinearProgrammingConfiguration
		{
			public LinearProgrammingConfiguration(Solver solver, bool useTopological)
			{
				Solver = solver;
				UseTopological = useTopological;
			}

			public Solver Solver { get; }
			public bool UseTopological { get; }
		}

		public enum Solver
		{
			[Description("COPT")]
			Copt,
			[Description("CPLEX 22.1.1")]
			Cplex,
			[Description("Google GLOP 9.10.4067")]
			Glop,
			[Description("Gurobi 11.0")]
			Gurobi,
			[Description("HiGHS 1.7.0")]
			HiGHS,
			[Description("lp_solve 5.5.2.11")]
			LPSolve,
			[Description("Mosek 10.2")]
			Mosek
		}

		public static LinearProgrammingConfiguration AddLinearProgramming(this PropertyAnalysisTask task, Solver solver, bool useTopological)
		{
			ArgumentNullException.ThrowIfNull(task);

			var config = new LinearProgrammingConfiguration(solver, useTopological);
			// The key must match the one GetLinearProgramming reads, or the lookup there finds
			// nothing.
			task.AddConfiguration("Linear programming", config);
			return config;
		}

		public static LinearProgrammingConfiguration GetLinearProgramming(this PropertyAnalysisTask task)
		{
			// The cast relies on AddLinearProgramming having stored a
			// LinearProgrammingConfiguration under this key.
			return (LinearProgrammingConfiguration)task.GetConfiguration("Linear programming");
		}

		public static double? SolveUnbounded(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet? dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState)
		{
			try
			{
				var watch = Stopwatch.StartNew();
				statusFormat = Utilities.NestFormatString(statusFormat, "linear programming ({0})", 1);
				// NaN means "not measured"; the timings are reported only if the chosen solve path
				// overwrites them.
				double setupTime = double.NaN;
				double solutionTime = double.NaN;
				string lpStatus = "initialising";
				operationState.Status = string.Format(statusFormat, lpStatus);
				// A nested data set exists only when the caller passed one, which is what lets
				// dataSet! be used when it is attached.
				var lpDataSet = dataSet is null ? null : new AnalysisDataSet("Linear programming", null, null);
				var config = GetLinearProgramming(task);
				LinearProgrammingSolver solver;
				switch (config.Solver)
				{
					case Solver.Copt:
						// The DLL import resolver is registered before the Copt, Cplex, Gurobi and
						// Mosek solvers are constructed, but not for Glop, HiGHS or lp_solve.
						DllImportResolver.Register();
						solver = new CoptSolver();
						break;
					case Solver.Cplex:
						DllImportResolver.Register();
						solver = new CplexSolver();
						break;
					case Solver.Glop:
						solver = new GlopSolver();
						break;
					case Solver.Gurobi:
						DllImportResolver.Register();
						solver = new GurobiSolver();
						break;
					case Solver.HiGHS:
						solver = new HighsSolver();
						break;
					case Solver.LPSolve:
						solver = new LpSolveSolver();
						break;
					case Solver.Mosek:
						DllImportResolver.Register();
						solver = new MosekSolver();
						break;
					default:
						// An enum value with no case here cannot be solved.
						throw new NotImplementedException();
				}
				double? result;
				string solverName;
				// The using block disposes the solver on every exit, including the early return
				// after a failed Initialize.
				using (solver)
				{
					if (!solver.Initialize(leh))
					{
						// On a failed initialisation nothing is added to the data set, but the
						// finally block still marks the operation completed.
						return null;
					}
					solverName = solver.Name;
					try
					{
						if (config.UseTopological)
						{
							// The nested data set is forwarded only when diagnostics are
							// collected, so the topological solve fills it with per-step data only
							// in that mode.
							result = SolveUnboundedLinearProgramTopological(task, stateSpace,
							                                                solver,
							                                                task.CollectDiagnostics ? lpDataSet : null,
							                                                operationState, statusFormat, leh,
							                                                operationState.CancellationToken, true, out setupTime,
							                                                out solutionTime);
						}
						else
						{
							// The callback reads the captured lpStatus, which the monolithic solve
							// writes through its out parameter, so the status shown follows the
							// solver's progress.
							using (operationState.SetStatusCallback(() => string.Format(statusFormat, lpStatus)))
							{
								result = SolveUnboundedLinearProgram(task, stateSpace, solver, leh, operationState.CancellationToken, true, out lpStatus, out setupTime, out solutionTime);
							}
						}
					}
					catch (LinearProgrammingException ex)
					{
						// A generic message naming the solver is used if the exception carries no
						// message.
						leh(string.Empty, ex.Message ?? $"Error while using linear programming with {solverName}.", Severity.Error);
						result = null;
					}
				}
				watch.Stop();
				if (lpDataSet is not null)
				{
					lpDataSet.AddResult(new AnalysisResult("Mode", config.UseTopological ? "Topological" : "Monolithic", null, null), AnalysisDataSet.Position.Prepend);
					// Solver is prepended after Mode, so it ends up listed ahead of it.
					lpDataSet.AddResult(new AnalysisResult("Solver", solverName, null, null), AnalysisDataSet.Position.Prepend);
					if (task.CollectDiagnostics)
					{
						if (!double.IsNaN(setupTime))
						{
							lpDataSet.AddResult(new AnalysisResult("Setup time", setupTime, "s", null), AnalysisDataSet.Position.Append);
						}
						if (!double.IsNaN(solutionTime))
						{
							lpDataSet.AddResult(new AnalysisResult("Solution time", solutionTime, "s", null), AnalysisDataSet.Position.Append);
						}
					}
					// The label is "Total time" only when the separate setup and solution times
					// may also be listed.
					lpDataSet.AddResult(new AnalysisResult(task.CollectDiagnostics ? "Total time" : "Time", watch.Elapsed.TotalSeconds, "s", null), AnalysisDataSet.Position.Append);
					dataSet!.AddDataSet(lpDataSet, AnalysisDataSet.Position.Append);
				}
				return result;
			}
			finally
			{
				// Every exit path, including exceptions, marks the operation completed.
				operationState.MarkCompleted();
			}
		}
		
		/// <summary>
		/// TopoContext only holds the pointers passed in and frees none of them, so their owners
		/// must keep them alive while it is in use.
		/// </summary>
		private class TopoContext
		{
			public unsafe TopoContext(State* states, Transition* transitions, Branch* branches, double* probabilities, double* branchRewards, UnsafeBitSet target, UnsafeBitSet avoid, UnsafeBitSet s1,
			                          double* values, NondeterminismResolution maxMin, Stopwatch sccSetupTime, Stopwatch sccSolutionTime)
			{
				this.states = states;
				this.transitions = transitions;
				this.branches = branches;
				this.probabilities = probabilities;
				this.branchRewards = branchRewards;
				this.target = target;
				this.avoid = avoid;
				this.s1 = s1;
				this.values = values;
				this.maxMin = maxMin;
				SetupTime = sccSetupTime;
				SolutionTime = sccSolutionTime;
			}

			public readonly unsafe State* states;
			public readonly unsafe Transition* transitions;
			public readonly unsafe Branch* branches;
			public readonly unsafe double* probabilities;
			public readonly unsafe double* branchRewards;
			public readonly UnsafeBitSet target;
			public readonly UnsafeBitSet avoid, s1;
			public readonly unsafe double* values;
			public readonly NondeterminismResolution maxMin;
			public readonly Stopwatch SetupTime, SolutionTime;
			
			/// <summary>
			/// This starts empty, so it holds no indices until it is assigned.
			/// </summary>
			public int[] sVarIndices = Array.Empty<int>();
			
			/// <summary>
			/// These two scratch buffers start with room for 16 entries each.
			/// </summary>
			public int[] targetVars = new int[16];
			public double[] coefficients = new double[16];

			/// <summary>
			/// This stays null until a solution is assigned.
			/// </summary>
			public double[] solution;
		}
	}
}

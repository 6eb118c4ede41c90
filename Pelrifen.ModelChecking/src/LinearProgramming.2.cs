/*
 * Computes an unbounded property by linear programming with the Glop solver from Google OR-Tools,
 * adding progress reporting and timing around the solve. The status line shows the solver phase
 * through lpStatus, which starts as "initialising" and is passed as an out argument to
 * SolveUnboundedLinearProgram. If the OR-Tools assembly cannot be found, an error is reported and
 * NaN is returned without writing to the data set.
 */
using System;

namespace Pelrifen.ModelChecking {
	using Google.OrTools.LinearSolver;
	using Pelrifen.Modularity;
	using Pelrifen.StateSpace;
	using System.Diagnostics;
	
	static partial class LinearProgramming {
		public static double IterateUnbounded(PropertyAnalysisTask task, StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, LocationErrorHandler leh, OperationState operationState) {
			try {
				var sw = Stopwatch.StartNew();
				statusFormat = Utilities.NestFormatString(statusFormat, "linear programming ({0})", 1);
				var operationStates = operationState.Bind(1.0f);
				double expectedValue = double.NaN;
				string lpStatus = "initialising";
				using (operationStates[0].SetStatusCallback(() => string.Format(statusFormat, lpStatus))) {
					try {
						expectedValue = SolveUnboundedLinearProgram(task, stateSpace, leh, operationStates[0].CancellationToken, true, out lpStatus);
					} catch (System.IO.FileNotFoundException ex) when (ex.FileName.StartsWith("Google.OrTools")) {
						leh.Invoke(string.Empty, "Google OR Tools are not installed (could not find file Google.OrTools.dll).", Severity.Error);
						return double.NaN;
					}
				}
				sw.Stop();
				if (dataSet != null) {
					var ds = new AnalysisDataSet("Linear programming");
					ds.AddResult(new AnalysisResult("Solver", "Glop (Google OR Tools)"));
					ds.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds, "s"));
					dataSet.AddDataSet(ds);
				}
				return expectedValue;
			} finally {
				operationState.MarkCompleted();
			}
		}
	}
}

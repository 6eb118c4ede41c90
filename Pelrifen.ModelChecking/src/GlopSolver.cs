/*
 * Implements LinearProgrammingSolver on top of the OR-Tools Glop solver. It holds one managed
 * Solver created by Initialize and the variables of the current problem. CreateVariables creates
 * all variables up front, and the objective and constraint methods refer to them by index, so
 * CreateVariables must run first. Both Solve overloads go through DoSolve, which ties cancellation
 * to the solver and maps its status to messages. EndProblem clears the model for reuse, and
 * Dispose releases the solver.
 */
using Google.OrTools.LinearSolver;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Linear programming solver based on OR Tools/Glop.
    /// </summary>
    internal sealed class GlopSolver : LinearProgrammingSolver
    {
        /// <summary>
        /// Name and version of the Glop linear programming library.
        /// </summary>
        internal const string NameAndVersion = "Google GLOP 9.10.4067";

        private Solver? solver;
        private Variable[]? vars;

        public GlopSolver()
            : base(null, null)
        {
        }

        /// <summary>
        /// Catches a missing OR-Tools assembly, which surfaces as a FileNotFoundException at the
        /// call to InitGlop; other file errors propagate.
        /// </summary>
        public override bool Initialize(LocationErrorHandler leh)
        {
            try
            {
                return InitGlop(leh);
            }
            catch (FileNotFoundException fnfe) when (fnfe.FileName != null && fnfe.FileName.StartsWith("Google.OrTools"))
            {
                leh(string.Empty, $"Google OR Tools are not installed (could not find file {fnfe.FileName}).", Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// Kept apart from Initialize so that the OR-Tools types are loaded when this method is
        /// entered, inside the caller's try block. A native runtime that fails to load appears as a
        /// TypeInitializationException and is reported instead of thrown.
        /// </summary>
        private bool InitGlop(LocationErrorHandler leh)
        {
            try
            {
                this.solver = Solver.CreateSolver("GLOP");
                return true;
            }
            catch (TypeInitializationException)
            {
                leh(string.Empty, "Google OR Tools are not installed (could not load native runtime).", Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// Nothing is preallocated; the model grows as variables and constraints are added.
        /// </summary>
        public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
        {
        }

        /// <summary>
        /// Creates every variable at once with the same bounds; positions in vars are the variable
        /// numbers used by every later call.
        /// </summary>
        public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
        {
            vars = solver!.MakeNumVarArray(variableCount, lowerBound, upperBound);
        }

        /// <summary>
        /// Only the first count listed variables get coefficients; the others keep their current
        /// coefficient, which is zero in a fresh or cleared model.
        /// </summary>
        public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
        {
            using (Objective obj = solver!.Objective())
            {
                obj.SetOptimizationDirection(maximize);
                for (int i = 0; i < count; i++)
                {
                    obj.SetCoefficient(vars![variables[i]], coefficients[i]);
                }
            }
        }

        public override void CreateSingleVariableObjective(int variable, bool maximize)
        {
            using (Objective obj = solver!.Objective())
            {
                obj.SetOptimizationDirection(maximize);
                obj.SetCoefficient(vars![variable], 1.0);
            }
        }

        public override void CreateAllVariablesObjective(bool maximize)
        {
            using (Objective obj = solver!.Objective())
            {
                obj.SetOptimizationDirection(maximize);
                foreach (Variable v in vars!)
                {
                    obj.SetCoefficient(v, 1.0);
                }
            }
        }

        /// <summary>
        /// Turns the one-sided constraint into Glop's ranged form: greater-or-equal becomes
        /// [offset, +∞], and otherwise [−∞, offset]. Example: greaterThanOrEqual false, offset 1,
        /// variables {2, 5} and coefficients {1, 1} give x2 + x5 &lt;= 1.
        /// </summary>
        public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
        {
            Constraint c = solver!.MakeConstraint(greaterThanOrEqual ? offset : double.NegativeInfinity,
                greaterThanOrEqual ? double.PositiveInfinity : offset);
            for (int i = 0; i < count; i++)
            {
                c.SetCoefficient(vars![variables[i]], coefficients[i]);
            }
        }

        /// <summary>
        /// Reads the first count variables after an optimal solve. A caller array at least count
        /// long is reused; otherwise a new array of length count is created.
        /// </summary>
        public override bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct)
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(count, vars!.Length);

            if (!DoSolve(leh, ct))
                return false;

            if (solution == null || solution.Length < count)
                solution = new double[count];
            for (int i = 0; i < count; i++)
                solution[i] = vars![i].SolutionValue();
            return true;
        }

        /// <summary>
        /// Returns only the value of variable 0, or null when no optimal solution is found.
        /// </summary>
        public override double? Solve(LocationErrorHandler leh, CancellationToken ct)
        {
            if (DoSolve(leh, ct))
                return vars![0].SolutionValue();
            return null;
        }

        /// <summary>
        /// Cancelling the token interrupts a running solve. The registration is removed afterwards
        /// so that a later cancellation does not touch the solver. Only OPTIMAL counts as success.
        /// </summary>
        private bool DoSolve(LocationErrorHandler leh, CancellationToken ct)
        {
            CancellationTokenRegistration ctreg = ct.Register(() => solver!.InterruptSolve());

            Solver.ResultStatus status = solver!.Solve();
            ctreg.Unregister();

            switch (status)
            {
                case Solver.ResultStatus.OPTIMAL:
                    return true;
                case Solver.ResultStatus.MODEL_INVALID:
                    leh(string.Empty, "The linear program is invalid.", Severity.Error);
                    return false;
                case Solver.ResultStatus.INFEASIBLE:
                    leh(string.Empty, "The linear program is infeasible.", Severity.Error);
                    return false;
                case Solver.ResultStatus.UNBOUNDED:
                    leh(string.Empty, "The linear program is unbounded.", Severity.Error);
                    return false;
                default:
                    leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
            }
        }

        /// <summary>
        /// Removes variables, constraints and objective but keeps the solver for the next problem;
        /// vars must be recreated by CreateVariables.
        /// </summary>
        public override void EndProblem()
        {
            // clear model
            solver!.Clear();
            vars = null;
        }

        /// <summary>
        /// Nulling the field after disposal means repeated calls release the solver only once.
        /// </summary>
        public override void Dispose()
        {
            if (solver != null)
            {
                solver.Dispose();
                solver = null;
            }
        }

        public override string Name => NameAndVersion;
    }
}

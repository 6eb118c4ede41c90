using Highs;
using Pelrifen.Modularity;
using System;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelChecking;

/// <summary>
/// <see cref="LinearProgrammingSolver">Linear programming solver</see> encapsulating the external HiGHS native library.
/// </summary>
internal sealed class HighsSolver : LinearProgrammingSolver
{
    /// <summary>
    /// HiGHS library version that this solver relies on.
    /// </summary>
    internal const string NameAndVersion = "HiGHS 1.7.0";

    /// <summary>
    /// Constructs a HiGHS solver.
    /// </summary>
    /// <param name="primalFeasibilityTolerance">Primal feasibility tolerance to use or <see langword="null"/> to use the solver's default.</param>
    /// <param name="dualFeasibilityTolerance">Dual feasibility tolerance to use or <see langword="null"/> to use the solver's default.></param>
    public HighsSolver(double? primalFeasibilityTolerance = default, double? dualFeasibilityTolerance = default)
        : base(primalFeasibilityTolerance, dualFeasibilityTolerance)
    { }

    /// <summary>
    /// HiGHS LP solver.
    /// </summary>
    private HighsLpSolver? solver;

    /// <summary>
    /// Native HiGHS solver handle.
    /// </summary>
    private IntPtr solverPtr;

    /// <summary>
    /// Will hold a delegate to the native method HiGHS uses to obtain solutions.
    /// </summary>
    /// <remarks>
    /// This allows us to obtain only a subset of the solution rather than all values, skipping some unnecessary work on HiGHS' part.
    /// </remarks>
    Func<IntPtr, double[]?, double[]?, double[]?, double[]?, HighsStatus>? getSolutionMethodDelegate;

    /// <summary>
    /// Sets up the LP environment and model.
    /// </summary>
    /// <remarks>This method is idempotent.</remarks>
    /// <param name="leh">Callback for error reporting.</param>
    /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
    public override bool Initialize(LocationErrorHandler leh)
    {
        try
        {
            // Everything from here on runs inside one try block, so a missing native library and a
            // rejected tolerance both end as a false return.
            solver = new HighsLpSolver();
            if (solver.setBoolOptionValue("log_to_console", 0) == HighsStatus.Error)
            {
                ThrowOnError();
            }

            // Reads the private native handle from the wrapper so the LP can be passed directly to
            // Highs_passLp from the preallocated arrays.
            solverPtr = (IntPtr)typeof(HighsLpSolver).GetField("highs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(solver)!;
            // Private method created from MethodInfo so we can skip some argument checks for performance
            System.Reflection.MethodInfo? method = typeof(HighsLpSolver).GetMethod("Highs_getSolution", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Binding the private static native call lets the solver fill only the column values,
            // passing null for the row values and both dual arrays.
            getSolutionMethodDelegate = (Func<IntPtr, double[]?, double[]?, double[]?, double[]?, HighsStatus>)Delegate.CreateDelegate(typeof(Func<IntPtr, double[]?, double[]?, double[]?, double[]?, HighsStatus>), method!);

            // As with Gurobi, a missing tolerance is replaced by the solver's default so the
            // property always holds the value in effect.
            if (PrimalFeasibilityTolerance == null)
            {
                if (solver.getDoubleOptionValue("primal_feasibility_tolerance", out double highsFeasibilityTol) == HighsStatus.Error)
                {
                    ThrowOnError();
                }
                PrimalFeasibilityTolerance = highsFeasibilityTol;
            }
            else
            {
                // Only a lower limit of 1e-10 is checked here; the option setter may still reject
                // a value and return an error status.
                if (PrimalFeasibilityTolerance.Value < 1e-10)
                {
                    ThrowOnError($"The specified primal feasibility tolerance is too low for the HiGHS solver (minimum 1e-10, specified {PrimalFeasibilityTolerance.Value}).");
                }
                if (solver.setDoubleOptionValue("primal_feasibility_tolerance", PrimalFeasibilityTolerance.Value) == HighsStatus.Error)
                {
                    ThrowOnError($"Failed to apply specified primal feasibility tolerance.");
                }
            }

            if (DualFeasibilityTolerance == null)
            {
                if (solver.getDoubleOptionValue("dual_feasibility_tolerance", out double highsOptimalityTol) == HighsStatus.Error)
                {
                    ThrowOnError();
                }
                DualFeasibilityTolerance = highsOptimalityTol;
            }
            else
            {
                if (DualFeasibilityTolerance.Value < 1e-10)
                {
                    ThrowOnError($"The specified dual feasibility tolerance is too low for the HiGHS solver (minimum 1e-10, specified {DualFeasibilityTolerance.Value}).");
                }
                if (solver.setDoubleOptionValue("dual_feasibility_tolerance", DualFeasibilityTolerance.Value) == HighsStatus.Error)
                {
                    ThrowOnError($"Failed to apply specified dual feasibility tolerance.");
                }
            }
        }
        catch (Exception x)
        {
            // A libstdc++ version mismatch on Linux puts the required version in the exception
            // message between "version `" and "' not found"; that version is extracted to give a
            // more useful message.
            int index = x.Message.IndexOf("libstdc++.so.6: version `");
            int end = -1;
            if (index != -1)
            {
                end = x.Message.IndexOf("' not found", index + "libstdc++.so.6: version `".Length);
            }
            if (end != -1)
            {
                index += "libstdc++.so.6: version `".Length;
                leh(String.Empty, $"Could not initialize the HiGHS library: Need a version of libstdc++ compatible with {x.Message[index..end]}.", Severity.Error);
            }
            else
            {
                leh(String.Empty, "Could not initialize the HiGHS library.", Severity.Error);
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Start a linear program with the specified number of variables.
    /// </summary>
    /// <param name="variableCount">Number of variables.</param>
    /// <param name="maximumNumberOfConstraints">Maximum number of constraints in the linear program.</param>
    /// <param name="maximumNumberOfSummands">Maximum number of summands in the linear program.</param>
    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    {
        // HiGHS takes 32-bit counts and array lengths, so larger limits are rejected before any
        // array is allocated.
        ArgumentOutOfRangeException.ThrowIfGreaterThan<long>(maximumNumberOfConstraints, Int32.MaxValue);
        ArgumentOutOfRangeException.ThrowIfGreaterThan<long>(maximumNumberOfSummands, Int32.MaxValue);

        this.variableCount = variableCount;
        constraintCount = 0;
        // Arrays only grow; a smaller problem reuses the previous buffers, and only the first
        // constraintCount and nonZeroCount entries are passed to HiGHS.
        if (rowLower == null || maximumNumberOfConstraints > rowLower.Length)
        {
            rowLower = new double[maximumNumberOfConstraints];
            rowUpper = new double[maximumNumberOfConstraints];
            aStart = new int[maximumNumberOfConstraints];
        }
        nonZeroCount = 0;
        if (aIndex == null || maximumNumberOfSummands > aIndex.Length)
        {
            aIndex = new int[maximumNumberOfSummands];
            aValue = new double[maximumNumberOfSummands];
        }
    }

    /// <summary>
    /// Create a batch of variables.
    /// </summary>
    /// <remarks>
    /// May only be called once per linear program.
    /// </remarks>
    /// <param name="variableCount">Number of variables to create.</param>
    /// <param name="lowerBound">Variables' lower bounds.</param>
    /// <param name="upperBound">Variables' upper bounds.</param>
    public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
    {
        // Bound arrays are reused across problems in the same way; only the first variableCount
        // entries are filled.
        if (colLower == null || variableCount > colLower.Length)
        {
            colLower = new double[variableCount];
            colUpper = new double[variableCount];
        }
        for (int i = 0; i < variableCount; i++)
        {
            colLower[i] = lowerBound;
            colUpper![i] = upperBound;
        }
    }

    /// <summary>
    /// Defines the objective function from the specified components.
    /// </summary>
    /// <param name="count">Number of constant offsets and variables with coefficients in the objective function.</param>
    /// <param name="variables">Variables with coefficients in the objective function.</param>
    /// <param name="coefficients">Coefficients of the variables in the objective function.</param>
    /// <param name="maximize"><see langword="true"/> to maximize the objective function, <see langword="false"/> to minimize.</param>
    public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
    {
        sense = maximize ? HighsObjectiveSense.Maximize : HighsObjectiveSense.Minimize;
        // A reused cost array is cleared only up to variableCount because HiGHS reads only that
        // many entries.
        if (colCost == null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }
        else
        {
            Array.Clear(colCost, 0, variableCount);
        }
        for (int i = 0; i < count; i++)
        {
            colCost[variables[i]] = coefficients[i];
        }
    }

    /// <summary>
    /// Defines the objective function to only contain the given variable.
    /// </summary>
    /// <param name="variable">Variable.</param>
    /// <param name="maximize"><see langword="true"/> to maximize the objective function, <see langword="false"/> to minimize.</param>
    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        sense = maximize ? HighsObjectiveSense.Maximize : HighsObjectiveSense.Minimize;
        if (colCost == null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }
        else
        {
            Array.Clear(colCost, 0, variableCount);
        }
        colCost[variable] = 1.0;
    }

    /// <summary>
    /// Defines the objective function to contain all variables with coefficients of one.
    /// </summary>
    /// <param name="maximize"><see langword="true"/> to maximize the objective function, <see langword="false"/> to minimize.</param>
    public override void CreateAllVariablesObjective(bool maximize)
    {
        sense = maximize ? HighsObjectiveSense.Maximize : HighsObjectiveSense.Minimize;
        if (colCost == null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }
        // No clearing is needed here because every entry up to variableCount is overwritten.
        for (int i = 0; i < variableCount; i++)
        {
            colCost[i] = 1.0;
        }
    }

    /// <summary>
    /// Add a constraint to the problem, expressed in its sparse form.
    /// </summary>
    /// <param name="count">Number of variables with non-zero coefficients in the constraint.</param>
    /// <param name="variables">Variables with non-zero coefficients in the constraint.</param>
    /// <param name="coefficients">Coefficients of the variables in the constraint.</param>
    /// <param name="greaterThanOrEqual"><see langword="true"/> if the expression is to be greater than or equal <paramref name="offset"/>, otherwise less than or equal.</param>
    /// <param name="offset">Offset of the constraint.</param>
    public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
    {
        // Each inequality becomes a row range with one side infinite, for example x0 + x1 >= 3
        // gives [3, +inf] and x0 <= 2 gives [-inf, 2].
        rowLower![constraintCount] = greaterThanOrEqual ? offset : Double.NegativeInfinity;
        rowUpper![constraintCount] = greaterThanOrEqual ? Double.PositiveInfinity : offset;
        // Records where this row's entries begin in aIndex and aValue; rows are stored one after
        // another, which matches the row-wise format passed as 2 to Highs_passLp.
        aStart![constraintCount] = nonZeroCount;
        // Writing past the limits given to StartProblem causes an IndexOutOfRangeException.
        for (int i = 0; i < count; i++)
        {
            aIndex![nonZeroCount] = variables[i];
            aValue![nonZeroCount] = coefficients[i];
            nonZeroCount++;
        }
        constraintCount++;
    }

    /// <summary>
    /// Optimize the LP with respect to the defined objective to find a solution.
    /// </summary>
    /// <param name="count">Number of variables to obtain the solution for.</param>
    /// <param name="solution">Location to store the solution for the requested variables in. Size of the array should be greater than <paramref name="count"/>; otherwise a new array will be allocated and returned instead.</param>
    /// <param name="leh">Callback for error reporting.</param>
    /// <param name="ct">A <see cref="CancellationToken"/> that can be used to cancel the solving process.</param>
    /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
    public override bool Solve(int count, ref double[] solution, LocationErrorHandler leh, System.Threading.CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, variableCount);

        try
        {
            // The array must hold all variables, not just count, because the native call writes
            // one value per column.
            if (solution == null || solution.Length < variableCount)
            {
                solution = new double[variableCount];
            }

            // The model is loaded here, not while it is being built, so all of AddConstraint's
            // work stays in managed arrays until solving.
            if (Highs_passLp(solverPtr, variableCount, constraintCount, nonZeroCount, 2, (int)sense,
                             0.0, colCost!, colLower!, colUpper!, rowLower!, rowUpper!, aStart!, aIndex!, aValue!) == (int)HighsStatus.Error)
            {
                leh(String.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }

            if (solver!.run() == HighsStatus.Error)
            {
                leh(String.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }

            // Only an optimal status lets solution values be read; every other status is reported
            // and returns false.
            switch (solver.GetModelStatus())
            {
                case HighsModelStatus.kInfeasible:
                    leh(String.Empty, "The linear program is infeasible.", Severity.Error);
                    return false;
                case HighsModelStatus.kUnbounded:
                    leh(String.Empty, "The linear program is unbounded.", Severity.Error);
                    return false;
                case HighsModelStatus.kUnboundedOrInfeasible:
                    leh(String.Empty, "The linear program is infeasible or unbounded.", Severity.Error);
                    return false;
                case HighsModelStatus.kOptimal:
                    break;
                default:
                    leh(String.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
            }

            // Null arrays skip the row values and the dual values, so only the column values are
            // copied into the solution.
            if (getSolutionMethodDelegate!.Invoke(solverPtr, solution, null, null, null) == HighsStatus.Error)
            {
                leh(String.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }

            return true;
        }
        finally
        {
            // The solver and model are cleared on every exit path, so each solve starts from an
            // empty HiGHS instance and EndProblem has nothing to free.
            solver?.clearSolver();
            solver?.clearModel();
        }
    }

    /// <summary>
    /// Frees the LP after it has been solved.
    /// </summary>
    public override void EndProblem()
    { }

    /// <summary>
    /// Frees the environment.
    /// </summary>
    public override void Dispose()
    {
        if (solver != null)
        {
            solver.Dispose();
            solver = null;
            // The raw handle belongs to the disposed wrapper and is reset so it is not used again.
            solverPtr = IntPtr.Zero;
        }
    }

    #region Fields

    /// <summary>
    /// Direction of the objective function.
    /// </summary>
    private HighsObjectiveSense sense;

    /// <summary>
    /// Number of variables in the LP model.
    /// </summary>
    private int variableCount;

    /// <summary>
    /// Number of constraints in the LP model.
    /// </summary>
    private int constraintCount;

    /// <summary>
    /// Number of non-zeroes in the LP model.
    /// </summary>
    private int nonZeroCount;

    /// <summary>
    /// Constraints matrix.
    /// </summary>
    private double[]? colLower;
    /// <summary>
    /// The column arrays hold per-variable bounds and costs; the row arrays hold per-constraint
    /// bounds; aStart, aIndex and aValue hold the sparse matrix row by row.
    /// </summary>
    private double[]? colUpper;
    private double[]? colCost;
    private double[]? rowLower;
    private double[]? rowUpper;
    private int[]? aStart;
    private int[]? aIndex;
    private double[]? aValue;

    #endregion Fields

    #region HiGHS Native Functions

    [DllImport("highs")]
    private static extern int Highs_passLp(IntPtr highs, int numcol, int numrow, int numnz,
                                           int aformat, int sense, double offset,
                                           double[] colcost, double[] collower, double[] colupper,
                                           double[] rowlower, double[] rowupper,
                                           int[] astart, int[] aindex, double[] avalue);

    #endregion HiGHS Native Functions

    #region Misc

    /// <summary>
    /// Throws a <see cref="LinearProgrammingException"/> when the HiGHS native library encountered an error.
    /// </summary>
    /// <param name="message">Exception message.</param>
    private static void ThrowOnError(string? message = null)
        => throw new LinearProgrammingException(message ?? "The HiGHS library encountered an error.");

    /// <summary>
    /// Name of the solver and its version number, if available.
    /// </summary>
    public override string Name { get => NameAndVersion; }

    #endregion Misc
}

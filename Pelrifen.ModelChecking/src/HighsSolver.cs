using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Highs;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Provides an interface to HiGHS.
/// </summary>
internal sealed class HighsSolver : LinearProgrammingSolver
{
    /// <summary>
    /// Fixed text; unlike the Gurobi solver, this version is not read from the loaded library.
    /// </summary>
    internal const string NameAndVersion = "HiGHS 1.7.0";

    private const HighsObjectiveSense ObjSenseMinimise = HighsObjectiveSense.kMinimize;
    private const HighsObjectiveSense ObjSenseMaximise = HighsObjectiveSense.kMaximize;

    /// <summary>
    /// Rows are stored one after another: aStart[r] is where row r begins in aIndex and aValue, and
    /// it ends where the next row starts or at nonZeroCount.
    /// </summary>
    private const int RowWiseMatrixFormat = 2;

    private HighsLpSolver? solver;
    private nint solverPtr;
    /// <summary>
    /// Bound in Initialize, by reflection, to the wrapper's private native solution getter.
    /// </summary>
    private Func<nint, double[]?, double[]?, double[]?, double[]?, HighsStatus>? getSolutionMethodDelegate;

    private HighsObjectiveSense sense;
    private int variableCount;
    private int constraintCount;
    private int nonZeroCount;
    /// <summary>
    /// The arrays below are reused across problems and only ever grow, so they may be longer than
    /// the counts; only the first variableCount, constraintCount or nonZeroCount entries hold
    /// current data.
    /// </summary>
    private double[]? colLower;
    private double[]? colUpper;
    private double[]? colCost;
    private double[]? rowLower;
    private double[]? rowUpper;
    private int[]? aStart;
    private int[]? aIndex;
    private double[]? aValue;

    // The stand-in wrapper (stubs/highs) has no native library; its entry point takes the LP.
    private static int Highs_passLp(
        nint highs,
        int numcol,
        int numrow,
        int numnz,
        int aformat,
        int sense,
        double offset,
        double[]? colcost,
        double[]? collower,
        double[]? colupper,
        double[]? rowlower,
        double[]? rowupper,
        int[]? astart,
        int[]? aindex,
        double[]? avalue) => HighsLpSolver.Highs_passLp(highs, numcol, numrow, numnz, aformat, sense, offset,
        colcost, collower, colupper, rowlower, rowupper, astart, aindex, avalue);

    /// <summary>
    /// Initializes a new instance of the <see cref="HighsSolver"/> class.
    /// </summary>
    public HighsSolver() { }

    ///<inheritdoc/>
    public override bool Initialize(LocationErrorHandler leh)
    {
        try
        {
            solver = new HighsLpSolver();
            // Stops HiGHS from logging to the console.
            if (solver.setBoolOptionValue("log_to_console", 0) == HighsStatus.kError)
            {
                ThrowOnError();
            }

            // Get the native highs engine reference, so we can bypass the expensive
            // C# wrapper functionality for passing LPs to HiGHS
            solverPtr = (nint)typeof(HighsLpSolver).GetField("highs", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(solver)!;

            // Get the method for retrieving solved problems, so we can bypass the expensive
            // C# wrapper functionality for retrieving the solution from HiGHS
            MethodInfo getSolutionMethod = typeof(HighsLpSolver).GetMethod("Highs_getSolution", BindingFlags.NonPublic | BindingFlags.Static)!;
            // The delegate type must match the private method's signature exactly, or
            // CreateDelegate throws, which likewise ends in the catch.
            getSolutionMethodDelegate = (Func<nint, double[]?, double[]?, double[]?, double[]?, HighsStatus>)Delegate.CreateDelegate(typeof(Func<nint, double[]?, double[]?, double[]?, double[]?, HighsStatus>), getSolutionMethod);

            return true;
        }
        catch
        {
            leh(string.Empty, "Could not initialize HiGHS library.", Severity.Error);
            return false;
        }
    }

    ///<inheritdoc/>
    public override void StartProblem(int variableCount, long maximumNumberOfConstraints,
        long maximumNumberOfSummands)
    {
        // Check that the dimensions fit in int (as required by the HiGHS library)
        ArgumentOutOfRangeException.ThrowIfGreaterThan<long>(maximumNumberOfConstraints, int.MaxValue);
        ArgumentOutOfRangeException.ThrowIfGreaterThan<long>(maximumNumberOfSummands, int.MaxValue);

        // This count, not the one given to CreateVariables, sizes the LP passed to HiGHS.
        this.variableCount = variableCount;
        constraintCount = 0;

        // Resize the constraint arrays, if necessary
        if (rowLower is null || maximumNumberOfConstraints > rowLower.Length)
        {
            rowLower = new double[maximumNumberOfConstraints];
            rowUpper = new double[maximumNumberOfConstraints];
            aStart = new int[maximumNumberOfConstraints];
        }


        // Initial the new summand count and resize the summand arrays, if necessary
        nonZeroCount = 0;

        // The summand maximum covers all constraints together; AddConstraint does no bounds check,
        // so exceeding either maximum throws IndexOutOfRangeException.
        if (aIndex is null || maximumNumberOfSummands > aIndex.Length)
        {
            aIndex = new int[maximumNumberOfSummands];
            aValue = new double[maximumNumberOfSummands];
        }
    }

    ///<inheritdoc/>
    public override void CreateVariables(int variableCount, double lowerBound,
        double upperBound)
    {
        if (colLower is null || variableCount > colLower.Length)
        {
            colLower = new double[variableCount];
            colUpper = new double[variableCount];
        }

        // Entries past variableCount keep their earlier values.
        for (int i = 0; i < variableCount; i++)
        {
            colLower[i] = lowerBound;
            colUpper![i] = upperBound;
        }
    }

    ///<inheritdoc/>
    public override void CreateObjective(int count, int[] variables, double[] coefficients,
        bool maximize)
    {
        sense = maximize ? ObjSenseMaximise : ObjSenseMinimise;

        if (colCost is null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }
        else
        {
            // Needed because the array is reused: coefficients of the previous objective would
            // otherwise remain.
            Array.Clear(colCost, 0, variableCount);
        }

        for (int i = 0; i < count; i++)
        {
            colCost[variables[i]] = coefficients[i];
        }
    }

    ///<inheritdoc/>
    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        sense = maximize ? ObjSenseMaximise : ObjSenseMinimise;

        if (colCost is null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }
        else
        {
            Array.Clear(colCost, 0, variableCount);
        }

        colCost[variable] = 1;
    }

    ///<inheritdoc/>
    public override void CreateAllVariablesObjective(bool maximize)
    {
        sense = maximize ? ObjSenseMaximise : ObjSenseMinimise;

        if (colCost is null || variableCount > colCost.Length)
        {
            colCost = new double[variableCount];
        }

        // No clearing here, since every entry up to variableCount is overwritten.
        for (int i = 0; i < variableCount; i++)
        {
            colCost[i] = 1;
        }
    }

    ///<inheritdoc/>
    public override void AddConstraint(int count, int[] variables, double[] coefficients,
        bool greaterThanOrEqual, double offset)
    {
        // A one-sided constraint is a row with one infinite bound: ">= 3" gives [3, +inf] and "<=
        // 3" gives [-inf, 3].
        rowLower![constraintCount] = greaterThanOrEqual ? offset : double.NegativeInfinity;
        rowUpper![constraintCount] = greaterThanOrEqual ? double.PositiveInfinity : offset;

        aStart![constraintCount] = nonZeroCount;

        for (int i = 0; i < count; i++)
        {
            aIndex![nonZeroCount] = variables[i];
            aValue![nonZeroCount++] = coefficients[i];
        }

        constraintCount++;
    }

    ///<inheritdoc/>
    public override bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan<int>(count, variableCount);
        try
        {
            // Sized to variableCount, not count, because the native getter writes every column
            // value.
            if (solution is null || solution.Length < variableCount)
            {
                solution = new double[variableCount];
            }

            // Fill in the data and run HiGHS to solve the LP problem
            if (Highs_passLp(solverPtr, variableCount, constraintCount, nonZeroCount,
                RowWiseMatrixFormat, (int)sense, 0, colCost, colLower, colUpper,
                rowLower, rowUpper, aStart, aIndex, aValue) == (int)HighsStatus.kError)
            {
                leh(string.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }

            if (solver!.run() == HighsStatus.kError)
            {
                leh(string.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }

            switch (solver!.GetModelStatus())
            {
                case HighsModelStatus.kInfeasible:
                    leh(string.Empty, "The linear program is infeasible.", Severity.Error);
                    return false;
                case HighsModelStatus.kUnbounded:
                    leh(string.Empty, "The linear program is unbounded.", Severity.Error);
                    return false;
                case HighsModelStatus.kUnboundedOrInfeasible:
                    leh(string.Empty, "The linear program is infeasible or unbounded.", Severity.Error);
                    return false;
                case HighsModelStatus.kOptimal:
                    // Search for a solution, avoiding the expensive C# wrapper for speed.
                    // This is a bit of a hack as it is not really intended to be used like this,
                    // but the wrapper is very slow due to the data conversions that it does.
                    // This loads all of the solution variables in one call.
                    if (getSolutionMethodDelegate!(solverPtr, solution,
                            null, null, null) ==
                        HighsStatus.kError)
                    {
                        leh(string.Empty, "Error solving the linear program.", Severity.Error);
                        return false;
                    }

                    return true;
                default:
                    leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
            }
        }
        finally
        {
            // Runs on every exit path, so each Solve passes a fresh LP; the managed arrays stay,
            // which is why EndProblem has nothing to free.
            solver!.clearSolver();
            solver!.clearModel();
        }
    }

    ///<inheritdoc/>
    public override void EndProblem()
    {
        // Nothing to do here
    }

    ///<inheritdoc/>
    public override void Dispose()
    {
        if (solver is not null)
        {
            solver.Dispose();
            solver = null;
            // The pointer referred into the disposed solver and must not be used again.
            solverPtr = nint.Zero;
        }
    }

    [DoesNotReturn]
    private static void ThrowOnError()
    {
        throw new LinearProgrammingException("The HiGHS library encountered an error.");
    }

    ///<inheritdoc/>
    public override string Name => NameAndVersion;
}

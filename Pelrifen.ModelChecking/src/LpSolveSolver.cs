/*
 * Implements the solver contract on the native lp_solve library through P/Invoke, keeping the
 * problem behind one native handle. StartProblem creates the handle, and CreateVariables sets
 * column bounds and switches on row mode. The objective methods and AddConstraint then fill the
 * model, and Solve switches row mode off, runs the solver with a cancellation callback and copies
 * every column value out. Callers pass zero-based variable indices, which are shifted in place to
 * lp_solve's one-based columns. EndProblem or Dispose frees the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

internal sealed class LpSolveSolver : LinearProgrammingSolver
{
    public LpSolveSolver() : base() { }

    /// <summary>
    /// Used both in messages and as the exact version that Initialize accepts.
    /// </summary>
    internal const string NameAndVersion = "lp_solve 5.5.2.11";

    /// <summary>
    /// The ordinals 0 to 3 are passed straight to add_constraintex as lp_solve's constraint type
    /// codes, so the order of the members matters.
    /// </summary>
    public enum ConstraintType
    {
        Free, LessThanOrEqual, GreaterThanOrEqual, Equal
    }

    /// <summary>
    /// Native problem handle; it is zero before StartProblem and after EndProblem or Dispose.
    /// </summary>
    private nint lp = default;

    public override bool Initialize(LocationErrorHandler leh)
    {
        int major = 0, minor = 0, release = 0, build = 0;
        try
        {
            lp_solve_version(ref major, ref minor, ref release, ref build);
        }
        catch
        {
            leh(string.Empty, $"Could not load native {NameAndVersion} library.", Severity.Error);
            return false;
        }
        if (major != 5 || minor != 5 || release != 2 || build != 11)
        {
            leh(string.Empty, FormattableString.Invariant($"Unexpected lp_solve version: found {major}.{minor}.{release}.{build}, expected 5.5.2.11."), Severity.Error);
            return false;
        }
        return true;
    }

    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    {
        // Starts with zero rows and variableCount columns, so AddConstraint appends rows later;
        // the two capacity arguments are not used by this solver.
        lp = make_lp(0, variableCount);
        set_verbose(lp, 0);
    }

    public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
    {
        // bounds
        for (int c = 0; c < variableCount; c++)
        {
            // lp_solve columns start at 1, so variable c maps to column c + 1.
            if (!set_bounds(this.lp, c + 1, lowerBound, upperBound))
                ThrowOnError();
        }

        // fast constraint creation
        set_add_rowmode(this.lp, true);
    }

    public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
    {
        // Mutates the caller's array, so variables [0, 2] become [1, 3] and are still shifted
        // after the call returns.
        VariablesToColumns(count, variables);
        if (!set_obj_fnex(this.lp, count, coefficients, variables))
            ThrowOnError();
        if (maximize)
            set_maxim(this.lp);
        else
            set_minim(this.lp);
    }

    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        // The column index is shifted by one inline, so the caller's variable is not changed.
        if (!set_obj_fnex(this.lp, 1, SingleOneDoubleArray, [variable + 1]))
            ThrowOnError();
        if (maximize)
            set_maxim(this.lp);
        else
            set_minim(this.lp);
    }

    public override void CreateAllVariablesObjective(bool maximize)
    {
        // set_obj_fn expects one more entry than there are columns and ignores index 0, so with 3
        // columns the array is [0, 1, 1, 1].
        double[] ones = new double[get_Ncolumns(this.lp) + 1];
        for (int i = 1; i < ones.Length; i++)
            ones[i] = 1.0;
        set_obj_fn(this.lp, ones);
        if (maximize)
            set_maxim(this.lp);
        else
            set_minim(this.lp);
    }

    public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
    {
        VariablesToColumns(count, variables);
        // The bool selects the type, so this method can only add greater-or-equal or less-or-equal
        // rows with offset as the right-hand side.
        if (!add_constraintex(this.lp, count, coefficients, variables, greaterThanOrEqual ? ConstraintType.GreaterThanOrEqual : ConstraintType.LessThanOrEqual, offset))
            ThrowOnError();
    }

    public override bool Solve(int count, ref double[] solution, LocationErrorHandler leh, CancellationToken ct)
    {
        int numberOfVariables = get_Ncolumns(this.lp);
        // count only guards against asking for more variables than there are columns; the array is
        // still filled with every column.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, numberOfVariables);

        // disable fast constraint creation
        set_add_rowmode(this.lp, false);

        // set up cancellation
        AbortFunc abortFunc = (lp, userHandle) => ct.IsCancellationRequested;
        put_abortfunc(this.lp, abortFunc, nint.Zero);

        // do the solving
        SolutionStatus r = solve(this.lp);

        // remove cancellation
        put_abortfunc(this.lp, null, nint.Zero);
        // Native code holds only a pointer to the delegate, so this keeps the callback reachable
        // until it has been unregistered.
        GC.KeepAlive(abortFunc);

        // check response code
        if (r != SolutionStatus.OPTIMAL)
        {
            switch (r)
            {
                case SolutionStatus.ACCURACYERROR:
                    leh(string.Empty, "The linear programming solver encountered an accuracy error.", Severity.Error);
                    break;
                case SolutionStatus.DATAIGNORED:
                    leh(string.Empty, "The linear program is invalid.", Severity.Error);
                    break;
                case SolutionStatus.DEGENERATE:
                    leh(string.Empty, "The linear program is degenerative.", Severity.Error);
                    break;
                case SolutionStatus.INFEASIBLE:
                    leh(string.Empty, "The linear program is infeasible.", Severity.Error);
                    break;
                case SolutionStatus.NOMEMORY:
                    leh(string.Empty, "The linear programming solver ran out of memory.", Severity.Error);
                    break;
                case SolutionStatus.NUMFAILURE:
                    leh(string.Empty, "The linear programming solver encountered a numerical failure.", Severity.Error);
                    break;
                case SolutionStatus.UNBOUNDED:
                    leh(string.Empty, "The linear program is unbounded.", Severity.Error);
                    break;
                case SolutionStatus.USERABORT:
                    // A user abort comes from cancellation, so it returns false without an error
                    // message.
                    break;
                default:
                    leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    break;
            }
            return false;
        }
        // The array is replaced when it is missing or shorter than the column count, so a caller
        // may get a longer array than count.
        if (solution == null || solution.Length < numberOfVariables)
            solution = new double[numberOfVariables];
        get_variables(this.lp, solution);
        return true;
    }

    public override void EndProblem()
    {
        // Frees the native model and clears the handle, so a later Dispose does nothing.
        delete_lp(this.lp);
        this.lp = nint.Zero;
    }

    public override void Dispose()
    {
        if (this.lp != nint.Zero)
        {
            delete_lp(this.lp);
            this.lp = nint.Zero;
        }
    }

    /// <summary>
    /// Rewrites the first count entries in place; a second call on the same array would shift them
    /// again.
    /// </summary>
    private static void VariablesToColumns(int count, int[] variables)
    {
        // conversion from base 0 to base 1
        for (int i = 0; i < count; i++)
            variables[i]++;
    }

    /// <summary>
    /// Reached whenever an lp_solve setter returns false; the native call gives no further detail.
    /// </summary>
    private static void ThrowOnError() => throw new LinearProgrammingException($"The {NameAndVersion} library encountered an error.");

    public override string Name => NameAndVersion;

    /// <summary>
    /// Values match lp_solve's solve return codes; only OPTIMAL leads Solve to return true.
    /// </summary>
    private enum SolutionStatus
    {
        UNKNOWNERROR = -5,
        DATAIGNORED = -4,
        NOBFP = -3,
        NOMEMORY = -2,
        NOTRUN = -1,
        OPTIMAL = 0,
        SUBOPTIMAL = 1,
        INFEASIBLE = 2,
        UNBOUNDED = 3,
        DEGENERATE = 4,
        NUMFAILURE = 5,
        USERABORT = 6,
        TIMEOUT = 7,
        PRESOLVED = 9,
        ACCURACYERROR = 25
    }

    /// <summary>
    /// Signature of lp_solve's abort callback; a true return asks the solver to stop.
    /// </summary>
    private delegate bool AbortFunc(
        nint lp,
        nint userhandle);

    /// <summary>
    /// Each native entry point is bound by name from the lpsolve55 library.
    /// </summary>
    [DllImport("lpsolve55", EntryPoint = "add_constraintex")]
    private static extern bool add_constraintex(
        nint lp,
        int count,
        double[] row,
        int[] colno,
        ConstraintType constr_type,
        double rh);

    [DllImport("lpsolve55", EntryPoint = "delete_lp")]
    private static extern void delete_lp(
        nint lp);

    [DllImport("lpsolve55", EntryPoint = "get_Ncolumns")]
    private static extern int get_Ncolumns(
        nint lp);

    /// <summary>
    /// The array must have room for at least one entry per column.
    /// </summary>
    [DllImport("lpsolve55", EntryPoint = "get_variables")]
    private static extern bool get_variables(
        nint lp,
        // contains 'number of columns' entries
        double[] var);

    [DllImport("lpsolve55", EntryPoint = "lp_solve_version")]
    private static extern void lp_solve_version(
        ref int majorversion,
        ref int minorversion,
        ref int release,
        ref int build);

    [DllImport("lpsolve55", EntryPoint = "make_lp")]
    private static extern nint make_lp(
        int rows,
        int columns);

    [DllImport("lpsolve55", EntryPoint = "put_abortfunc")]
    private static extern void put_abortfunc(
        nint lp,
        AbortFunc? newctrlc,
        nint ctrlchandle);

    [DllImport("lpsolve55", EntryPoint = "set_add_rowmode")]
    private static extern bool set_add_rowmode(
        nint lp,
        bool turnon);

    [DllImport("lpsolve55", EntryPoint = "set_bounds")]
    private static extern bool set_bounds(
        nint lp,
        int column,
        double lower,
        double upper);

    [DllImport("lpsolve55", EntryPoint = "set_maxim")]
    private static extern void set_maxim(
        nint lp);

    [DllImport("lpsolve55", EntryPoint = "set_minim")]
    private static extern void set_minim(
        nint lp);

    [DllImport("lpsolve55", EntryPoint = "set_obj_fn")]
    private static extern bool set_obj_fn(
        nint lp,
        // contains 'number of columns' + 1 entries
        double[] row);

    [DllImport("lpsolve55", EntryPoint = "set_obj_fnex")]
    private static extern bool set_obj_fnex(
        nint lp,
        int count,
        double[] row,
        int[] colno);

    [DllImport("lpsolve55", EntryPoint = "set_verbose")]
    private static extern void set_verbose(
        nint lp,
        int verbose);

    [DllImport("lpsolve55", EntryPoint = "solve")]
    private static extern SolutionStatus solve(
        nint lp);
}

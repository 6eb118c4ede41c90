using Pelrifen.Modularity;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelChecking;

/// <summary>
/// <see cref="LinearProgrammingSolver">Linear programming solver</see> encapsulating the external Gurobi native library.
/// </summary>
internal sealed class GurobiSolver : LinearProgrammingSolver
{
    /// <summary>
    /// Constant for the name of the solver and its version.
    /// </summary>
    internal const string NameAndVersion = "Gurobi 11.0";

    /// <summary>
    /// Constructs a Gurobi solver.
    /// </summary>
    /// <param name="primalFeasibilityTolerance">Primal feasibility tolerance to use or <see langword="null"/> to use the solver's default.</param>
    /// <param name="dualFeasibilityTolerance">Dual feasibility tolerance to use or <see langword="null"/> to use the solver's default.</param>
    public GurobiSolver(double? primalFeasibilityTolerance = default, double? dualFeasibilityTolerance = default)
        : base(primalFeasibilityTolerance, dualFeasibilityTolerance)
    { }

    /// <summary>
    /// The name and version of the solver, set once initialized.
    /// </summary>
    private string actualNameAndVersion = NameAndVersion;

    #region Fields

    /// <summary>
    /// Native Gurobi environment handle.
    /// </summary>
    private IntPtr env;

    /// <summary>
    /// Native Gurobi model handle.
    /// </summary>
    private IntPtr model;

    /// <summary>
    /// Number of variables in the LP model.
    /// </summary>
    private int variableCount;

    /// <summary>
    /// Lower bound of all variables.
    /// </summary>
    private double variableLowerBound;

    /// <summary>
    /// Upper bound of all variables.
    /// </summary>
    private double variableUpperBound;

    #endregion Fields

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
            // The environment is created empty so that output and tolerances can be set before
            // GRBstartenv applies them; setting them after starting would not take effect on this
            // environment.
            int status = GRBemptyenv(out env);
            if (status != 0)
            {
                leh(String.Empty, $"Error initialising {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                return false;
            }

            // Suppresses solver console output; the status check is kept because a failure here
            // means the environment is unusable.
            status = GRBsetintparam(env, "OutputFlag", 0);
            if (status != 0)
            {
                leh(String.Empty, $"Error initialising {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                return false;
            }

            if (PrimalFeasibilityTolerance == null)
            {
                // When no primal tolerance is given, the solver's default is read back and stored
                // so callers always see the tolerance actually in effect.
                status = GRBgetdblparam(env, "FeasibilityTol", out double FeasibilityTol);
                if (status != 0)
                {
                    leh(String.Empty, $"Error initialising {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                    return false;
                }
                PrimalFeasibilityTolerance = FeasibilityTol;
            }
            else
            {
                // Values outside the range 1e-9 to 1e-2 are rejected with an exception rather than
                // reported through the handler, so the caller sees a configuration error instead
                // of a load failure.
                if (PrimalFeasibilityTolerance.Value < 1e-9)
                {
                    ThrowOnError($"The specified primal feasibility tolerance is too low for Gurobi (minimum 1e-9, specified {PrimalFeasibilityTolerance.Value}).");
                }
                if (PrimalFeasibilityTolerance.Value > 1e-2)
                {
                    ThrowOnError($"The specified primal feasibility tolerance is too high for Gurobi (maximum 1e-2, specified {PrimalFeasibilityTolerance.Value}).");
                }
                status = GRBsetdblparam(env, "FeasibilityTol", PrimalFeasibilityTolerance.Value);
                if (status != 0)
                {
                    leh(String.Empty, $"Error apply the specified primal feasibility tolerance for {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                    return false;
                }
            }

            if (DualFeasibilityTolerance == null)
            {
                // Gurobi's optimality tolerance is what this interface calls the dual feasibility
                // tolerance; the default is read back so the property is never null after a
                // successful call.
                status = GRBgetdblparam(env, "OptimalityTol", out double OptimalityTol);
                if (status != 0)
                {
                    leh(String.Empty, $"Error initialising {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                    return false;
                }
                DualFeasibilityTolerance = OptimalityTol;
            }
            else
            {
                // Same accepted range as the primal tolerance, 1e-9 to 1e-2 inclusive.
                if (DualFeasibilityTolerance.Value < 1e-9)
                {
                    ThrowOnError($"The specified dual feasibility tolerance is too low for Gurobi (minimum 1e-9, specified {DualFeasibilityTolerance.Value}).");
                }
                if (DualFeasibilityTolerance.Value > 1e-2)
                {
                    ThrowOnError($"The specified dual feasibility tolerance is too high for Gurobi (maximum 1e-2, specified {DualFeasibilityTolerance.Value}).");
                }
                status = GRBsetdblparam(env, "OptimalityTol", DualFeasibilityTolerance.Value);
                if (status != 0)
                {
                    leh(String.Empty, $"Error apply the specified dual feasibility tolerance for {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                    return false;
                }
            }

            // Starting the environment is the step that checks the license, so error codes 10009
            // and 10010 are most likely to surface here and are translated by ErrorCodeToString.
            status = GRBstartenv(env);
            if (status != 0)
            {
                leh(String.Empty, $"Error initialising {NameAndVersion}{ErrorCodeToString(status, ": ")}.", Severity.Error);
                return false;
            }

            // The version reported by the loaded library replaces the compiled-in name, so Name
            // reflects the library actually found at run time.
            GRBversion(out int major, out int minor, out int technical);
            actualNameAndVersion = $"Gurobi {major}.{minor}.{technical}";

        }
        catch (DllNotFoundException x)
        {
            // Native load failures surface as exceptions on the first P/Invoke call, which is
            // GRBemptyenv; the path from FindLibrary is included to show where the library was
            // expected.
            leh(String.Empty, $"Could not find native {NameAndVersion} library or one of its dependencies at \"{FindLibrary()}\": {x}", Severity.Error);
            return false;
        }
        catch (BadImageFormatException x)
        {
            leh(String.Empty, $"Found invalid native {NameAndVersion} library at \"{FindLibrary()}\": {x}", Severity.Error);
            return false;
        }
        catch (Exception x)
        {
            // Any other exception, including LinearProgrammingException from a rejected tolerance,
            // is also reported here as a load failure and turns into a false return.
            leh(String.Empty, $"Could not load native {NameAndVersion} library from \"{FindLibrary()}\": {x}", Severity.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Find the native library assumed to implement the Gurobi native API on this platform.
    /// </summary>
    /// <returns>Name of the native library assumed to implement the Gurobi native API on this platform.</returns>
    internal static string FindLibrary()
    {
        string name;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The file name carries the major and minor version and must match the name used in
            // the DllImport attributes.
            name = "gurobi110.dll";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            name = "libgurobi110.dylib";
        }
        else
        {
            name = "libgurobi110.so";
        }

        string? dir = null;
        // A configured path takes precedence; it may name either the directory or the library file
        // itself, and the file name is appended only in the first case.
        if (!String.IsNullOrEmpty(Pelrifen.Configuration.Configuration.Get("Externals")["gurobi-path"] as string))
        {
            dir = (string)Pelrifen.Configuration.Configuration.Get("Externals")["gurobi-path"];
            if (!dir.EndsWith(name))
            {
                dir = Path.Combine(dir, name);
            }
        }
        else
        {
            string paths;
            string subfolder;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                paths = @"C:\";
                subfolder = @"win64\bin";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                paths = "/Library";
                subfolder = @"macos_universal2/lib";
            }
            else
            {
                paths = "/opt";
                subfolder = @"linux64/lib";
            }

            // A copy next to the application is preferred over any installation directory.
            string basefolder = Path.Combine(AppContext.BaseDirectory, name);
            if (File.Exists(basefolder))
            {
                dir = basefolder;
            }
            else if (Directory.Exists(paths))
            {
                // Directories are sorted descending by name, so for example "gurobi1103" is tried
                // before "gurobi1100" and the newest installation with the library wins.
                foreach (string s in Directory.EnumerateDirectories(paths, "gurobi110*").OrderByDescending(s => s))
                {
                    string p = Path.Combine(s, subfolder, name);
                    if (File.Exists(p))
                    {
                        dir = p;
                        break;
                    }
                }
            }
        }

        // Falls back to the bare file name when nothing is found; this is only used in error
        // messages and does not influence which library is loaded.
        return dir ?? name;
    }

    /// <summary>
    /// Start a linear program with the specified number of variables.
    /// </summary>
    /// <param name="variableCount">Number of variables.</param>
    /// <param name="maximumNumberOfConstraints">Maximum number of constraints in the linear program.</param>
    /// <param name="maximumNumberOfSummands">Maximum number of summands in the linear program.</param>
    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    { }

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
        // Only stored here; the native model is not created until an objective is defined, because
        // GRBnewmodel takes the objective and bounds together.
        this.variableCount = variableCount;
        this.variableLowerBound = lowerBound;
        this.variableUpperBound = upperBound;
    }

    /// <summary>
    /// Create a Gurobi LP model with the specified objective coefficients.
    /// </summary>
    /// <param name="objectiveCoefficients">Coefficients.</param>
    private void CreateModelWithObjective(double[]? objectiveCoefficients)
    {
        double[]? lowerBounds = null;
        // Null arrays make Gurobi use its defaults, a lower bound of zero and an unbounded upper
        // bound, so arrays are only built when the bounds differ from these.
        if (variableLowerBound != 0)
        {
            lowerBounds = new double[variableCount];
            for (int i = 0; i < lowerBounds.Length; i++)
            {
                lowerBounds[i] = variableLowerBound;
            }
        }
        double[]? upperBounds = null;
        if (!Double.IsPositiveInfinity(variableUpperBound))
        {
            upperBounds = new double[variableCount];
            for (int i = 0; i < upperBounds.Length; i++)
            {
                upperBounds[i] = variableUpperBound;
            }
        }
        // Must be called exactly once per problem, from one of the objective methods, before any
        // constraint is added; AddConstraint uses the model handle this creates.
        if (GRBnewmodel(env, out model, "mcsta_gurobi_lp_model", variableCount, objectiveCoefficients, lowerBounds, upperBounds, IntPtr.Zero, IntPtr.Zero))
        {
            ThrowOnError();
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
        // Variables not listed keep a coefficient of zero; an index listed twice keeps only its
        // last coefficient.
        double[] objectiveCoefficients = new double[variableCount];
        for (int i = 0; i < count; i++)
        {
            objectiveCoefficients[variables[i]] = coefficients[i];
        }

        CreateModelWithObjective(objectiveCoefficients);

        // Gurobi encodes maximize as -1 and minimize as 1.
        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
        }
    }

    /// <summary>
    /// Defines the objective function to only contain the given variable.
    /// </summary>
    /// <param name="variable">Variable.</param>
    /// <param name="maximize"><see langword="true"/> to maximize the objective function, <see langword="false"/> to minimize.</param>
    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        // The model is created with all-zero objective coefficients and then the single
        // coefficient is set to one.
        CreateModelWithObjective(null);
        if (GRBsetdblattrelement(model, "Obj", variable, 1.0))
        {
            ThrowOnError();
        }

        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
        }
    }

    /// <summary>
    /// Defines the objective function to contain all variables with coefficients of one.
    /// </summary>
    /// <param name="maximize"><see langword="true"/> to maximize the objective function, <see langword="false"/> to minimize.</param>
    public override void CreateAllVariablesObjective(bool maximize)
    {
        double[] objectiveCoefficients = new double[variableCount];
        for (int i = 0; i < objectiveCoefficients.Length; i++)
        {
            objectiveCoefficients[i] = 1;
        }

        CreateModelWithObjective(objectiveCoefficients);

        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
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
        if (GRBaddconstr(model, count, variables, coefficients, greaterThanOrEqual ? GurobiConstraintType.GreaterThanOrEqual : GurobiConstraintType.LessThanOrEqual, offset, IntPtr.Zero))
        {
            ThrowOnError();
        }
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
        // Throws when more values are requested than the model has variables.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, variableCount);

        if (!DoSolve(leh))
        {
            return false;
        }

        // A larger array is reused as is; only the first count entries are written.
        if (solution == null || solution.Length < count)
        {
            solution = new double[count];
        }

        if (GRBgetdblattrarray(model, "X", 0, count, solution))
        {
            ThrowOnError();
        }

        return true;
    }

    /// <summary>
    /// Optimize the LP with respect to the defined objective to find the optimal value.
    /// </summary>
    /// <param name="leh">Callback for error reporting.</param>
    /// <param name="ct">A <see cref="CancellationToken"/> that can be used to cancel the solving process.</param>
    /// <returns>The objective value, or <see langword="null"/> if an error occured.</returns>
    public override double? Solve(LocationErrorHandler leh, System.Threading.CancellationToken ct)
    {
        if (!DoSolve(leh))
        {
            return null;
        }

        // Reads the value of variable 0, not the objective attribute, so the result is the value
        // of the first variable.
        if (GRBgetdblattrelement(model, "X", 0, out double objective))
        {
            ThrowOnError();
        }

        return objective;
    }

    /// <summary>
    /// Solves the LP after it has been constructed.
    /// </summary>
    /// <param name="leh">Callback for error reporting.</param>
    /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
    private bool DoSolve(LocationErrorHandler leh)
    {
        // A nonzero return means the call itself failed, which is distinct from a completed run
        // with a non-optimal status.
        if (GRBoptimize(model))
        {
            leh(String.Empty, "Error solving the linear program.", Severity.Error);
            return false;
        }
        else
        {
            // After a completed optimization, Status decides whether the values can be read; only
            // GRB_OPTIMAL lets the caller proceed.
            if (GRBgetintattr(model, "Status", out int status))
            {
                ThrowOnError();
            }

            switch ((GurobiModelStatus)status)
            {
                case GurobiModelStatus.GRB_OPTIMAL:
                    break;
                case GurobiModelStatus.GRB_INF_OR_UNBD:
                    leh(String.Empty, "The linear program is infeasible or unbounded.", Severity.Error);
                    return false;
                case GurobiModelStatus.GRB_INFEASIBLE:
                    leh(String.Empty, "The linear program is infeasible.", Severity.Error);
                    return false;
                case GurobiModelStatus.GRB_NUMERIC:
                    leh(String.Empty, "The linear programming solver encountered a numerical failure.", Severity.Error);
                    return false;
                case GurobiModelStatus.GRB_UNBOUNDED:
                    leh(String.Empty, "The linear program is unbounded.", Severity.Error);
                    return false;
                // An interrupted run returns false without reporting an error.
                case GurobiModelStatus.GRB_INTERRUPTED:
                    // Ignore
                    return false;
                default:
                    leh(String.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Frees the LP after it has been solved.
    /// </summary>
    public override void EndProblem()
    {
        // The handle is cleared so that Dispose does not free the same model again.
        _ = GRBfreemodel(model);
        model = IntPtr.Zero;
    }

    /// <summary>
    /// Frees the environment.
    /// </summary>
    public override void Dispose()
    {
        // Covers a problem that was never ended; the model is freed before the environment it
        // belongs to.
        if (model != IntPtr.Zero)
        {
            _ = GRBfreemodel(model);
            model = IntPtr.Zero;
        }
        if (env != IntPtr.Zero)
        {
            GRBfreeenv(env);
            env = IntPtr.Zero;
        }
    }

    #region Enums

    /// <summary>
    /// Linear constraint senses.
    /// </summary>
    private enum GurobiConstraintType : byte
    {
        /// <summary>
        /// Less than or equal to.
        /// </summary>
        LessThanOrEqual = (byte)'<',

        /// <summary>
        /// Equal to.
        /// </summary>
        Equal = (byte)'=',

        /// <summary>
        /// Greater than or equal to.
        /// </summary>
        GreaterThanOrEqual = (byte)'>'
    }

    /// <summary>
    /// Model status codes after optimization.
    /// </summary>
    /// <see href="https://www.gurobi.com/documentation/11.0/refman/optimization_status_codes.html"/>
    private enum GurobiModelStatus
    {
        GRB_LOADED = 1,
        GRB_OPTIMAL = 2,
        GRB_INFEASIBLE = 3,
        GRB_INF_OR_UNBD = 4,
        GRB_UNBOUNDED = 5,
        GRB_CUTOFF = 6,
        GRB_ITERATION_LIMIT = 7,
        GRB_NODE_LIMIT = 8,
        GRB_TIME_LIMIT = 9,
        GRB_SOLUTION_LIMIT = 10,
        GRB_INTERRUPTED = 11,
        GRB_NUMERIC = 12,
        GRB_SUBOPTIMAL = 13,
        GRB_INPROGRESS = 14,
        GRB_USER_OBJ_LIMIT = 15,
        GRB_WORK_LIMIT = 16,
    }

    #endregion Enums

    #region Gurobi Native Functions

    /// <summary>
    /// Gurobi returns zero on success, so marshalling the result as bool makes any nonzero error
    /// code read as true.
    /// </summary>
    [DllImport("gurobi110")]
    static extern bool GRBaddconstr(IntPtr model, int nz, int[] Rind, double[] Rval, GurobiConstraintType sense, double Rhs, IntPtr Rname);

    [DllImport("gurobi110")]
    static extern int GRBemptyenv(out IntPtr lp);

    [DllImport("gurobi110")]
    static extern bool GRBfreemodel(IntPtr model);

    [DllImport("gurobi110")]
    static extern void GRBfreeenv(IntPtr env);

    [DllImport("gurobi110")]
    static extern bool GRBgetdblattrelement(IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int element, out double value);

    [DllImport("gurobi110")]
    static extern bool GRBgetdblattrarray(IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int start, int len, double[] values);

    [DllImport("gurobi110")]
    static extern bool GRBgetintattr(IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, out int value);

    [DllImport("gurobi110")]
    static extern bool GRBnewmodel(IntPtr env, out IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string Pname, int numvars, double[]? obj, double[]? lb, double[]? ub, IntPtr vtype, IntPtr varnames);

    [DllImport("gurobi110")]
    static extern bool GRBoptimize(IntPtr model);

    [DllImport("gurobi110")]
    static extern bool GRBsetdblattrelement(IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int element, double newvalue);

    [DllImport("gurobi110")]
    static extern bool GRBsetintattr(IntPtr model, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int newvalue);

    [DllImport("gurobi110")]
    static extern int GRBgetdblparam(IntPtr env, [MarshalAs(UnmanagedType.LPUTF8Str)] string paramname, out double valueP);

    [DllImport("gurobi110")]
    static extern int GRBsetdblparam(IntPtr env, [MarshalAs(UnmanagedType.LPUTF8Str)] string paramname, double newvalue);

    [DllImport("gurobi110")]
    static extern int GRBsetintparam(IntPtr env, [MarshalAs(UnmanagedType.LPUTF8Str)] string paramname, int newvalue);

    [DllImport("gurobi110")]
    static extern int GRBstartenv(IntPtr env);

    [DllImport("gurobi110")]
    static extern void GRBversion(out int majorP, out int minorP, out int technicalP);

    #endregion Gurobi Native Functions

    #region Misc

    /// <summary>
    /// Throws a <see cref="LinearProgrammingException"/> when the Gurobi native library encountered an error.
    /// </summary>
    /// <param name="message">Exception message.</param>
    private static void ThrowOnError(string? message = null)
        => throw new LinearProgrammingException(message ?? $"The {NameAndVersion} library encountered an error.");

    /// <summary>
    /// Only the license-related codes get a message; any other code gives an empty string so the
    /// surrounding sentence stays readable.
    /// </summary>
    private static string ErrorCodeToString(int responseCode, string prefix = "")
        => responseCode switch
        {
            10009 => prefix + "Failed to obtain a valid license",
            10010 => prefix + "Attempted to solve a model that is larger than the limit for a demo license",
            _ => String.Empty,
        };

    /// <summary>
    /// Name of the solver and its version number, if available.
    /// </summary>
    public override string Name { get => actualNameAndVersion; }

    #endregion Misc
}

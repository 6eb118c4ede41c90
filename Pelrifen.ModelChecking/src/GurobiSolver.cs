/*
 * Wraps the native Gurobi C library as a LinearProgrammingSolver through P/Invoke. Initialize
 * creates and starts an environment, CreateVariables only records the count and bounds, and a
 * Create*Objective call then builds the native model, so it must come before AddConstraint and
 * Solve. Solve runs the optimizer, maps the model status to a logged message and copies variable
 * values out. EndProblem frees the model and Dispose frees whatever handles remain. Every native
 * call that returns a status is checked the same way: a nonzero error code marshals to true, so a
 * true result means failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Provides an interface to the commercial linear programming library Gurobi.
/// </summary>
/// <remarks>
/// Note that due to the Gurobi licensing restrictions, this interface cannot be made public.
/// </remarks>
internal sealed class GurobiSolver : LinearProgrammingSolver
{
    /// <summary>
    /// Used in error messages and as the reported Name until Initialize reads the real version from
    /// the loaded library.
    /// </summary>
    internal const string NameAndVersion = "Gurobi 11.0";

    /// <summary>
    /// Native environment handle; zero means none is held, which Dispose relies on.
    /// </summary>
    private nint env;
    /// <summary>
    /// Native model handle, created by CreateModelWithObjective and freed by EndProblem or Dispose;
    /// zero means no model.
    /// </summary>
    private nint model;
    /// <summary>
    /// Recorded by CreateVariables and consumed when the model is created, because the native model
    /// needs its variables at construction time.
    /// </summary>
    private int variableCount;
    private double variableLowerBound;
    private double variableUpperBound;

    /// <summary>
    /// Replaced by the exact version string after a successful Initialize.
    /// </summary>
    private string actualNameAndVersion = NameAndVersion;

    /// <summary>
    /// Declared as bool so that any nonzero error code reads as true; the same convention applies
    /// to every bool-returning import below.
    /// </summary>
    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBaddconstr(nint model, int nz, int[] Rind, double[] Rval,
        GurobiConstraintType sense, double Rhs, nint Rname);

    /// <summary>
    /// Returns the error code as an int, unlike most imports, so Initialize can pass it to
    /// ErrorCodeToString.
    /// </summary>
    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern int GRBemptyenv(out nint lp);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBfreemodel(nint model);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern void GRBfreeenv(nint env);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBgetdblattrelement(nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int element, out double value);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBgetdblattrarray(nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int start, int len, double[] values);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBgetintattr(nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, out int value);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBnewmodel(nint env, out nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string Pname, int numvars, double[]? obj, double[]? lb, double[]? ub, nint vtype, nint varnames);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBoptimize(nint model);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBsetdblattrelement(nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int element, double newvalue);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern bool GRBsetintattr(nint model,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string attrname, int newvalue);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern int GRBsetintparam(nint env,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string paramname, int newvalue);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern int GRBstartenv(nint env);

    [DllImport("gurobi110", CallingConvention = CallingConvention.Winapi)]
    private static extern void GRBversion(out int majorP, out int minorP, out int technicalP);

    /// <summary>
    /// Initializes a new instance of the <see cref="GurobiSolver"/> class.
    /// </summary>
    public GurobiSolver() {}

    ///<inheritdoc/>
    public override bool Initialize(LocationErrorHandler leh)
    {
        try
        {
            // The steps run in order: create an empty environment, set its parameters, then start
            // it, because parameters such as OutputFlag must be set before GRBstartenv.
            int error = GRBemptyenv(out env);
            if (error is not 0)
            {
                // ErrorCodeToString only adds text for the two license codes; any other code
                // yields "Error initialising Gurobi 11.0." with no detail.
                leh(string.Empty, "Error initialising Gurobi 11.0"
                    + ErrorCodeToString(error, ": ") + ".", Severity.Error);
                return false;
            }

            // Setting OutputFlag to 0 keeps the library from writing its own log output.
            error = GRBsetintparam(env, "OutputFlag", 0);
            if (error is not 0)
            {
                leh(string.Empty, "Error initialising Gurobi 11.0"
                    + ErrorCodeToString(error, ": ") + ".", Severity.Error);
                return false;
            }

            error = GRBstartenv(env);
            if (error is not 0)
            {
                leh(string.Empty, "Error initialising Gurobi 11.0"
                    + ErrorCodeToString(error, ": ") + ".", Severity.Error);
                return false;
            }

            // Runs only after the environment has started, so Name reports the version of the
            // library that was actually loaded.
            GRBversion(out int version, out int release, out int technical);
            actualNameAndVersion = $"Gurobi {version}.{release}.{technical}";

            return true;
        }
        catch (DllNotFoundException)
        {
            // A missing library surfaces on the first native call; the path from FindLibrary is
            // reported so the user can see where it was expected.
            leh(string.Empty, $"Could not find native {NameAndVersion} library "
                + $"or one of its dependencies at \"{FindLibrary()}\".",
                Severity.Error);
            return false;
        }
        catch (BadImageFormatException)
        {
            leh(string.Empty, $"Found invalid native {NameAndVersion} "
                + $"library at \"{FindLibrary()}\".", Severity.Error);
            return false;
        }
        catch
        {
            // Any other failure is logged without detail and reported as false rather than thrown.
            leh(string.Empty, "Could not load native Gurobi 11.0 library.", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Attempts to find path of the native Gurobi 11.0 library.
    /// </summary>
    /// <returns>The path of the library, or a file name only if the library cannot be found.</returns>
    internal static string FindLibrary()
    {
        // Picks the platform-specific file name; any OS other than Windows or macOS is treated as
        // Linux.
        string libraryFileName;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            libraryFileName = "gurobi110.dll";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            libraryFileName = "libgurobi110.dylib";
        }
        else
        {
            libraryFileName = "libgurobi110.so";
        }

        string? libraryFilePath = null;
        // A configured "gurobi-path" takes precedence over every search; it may name either the
        // library file or its folder.
        if (!string.IsNullOrEmpty(Configuration.Get("Externals")["gurobi-path"] as string))
        {
            libraryFilePath = (string)Configuration.Get("Externals")["gurobi-path"];
            // For example, "/opt/gurobi1100/linux64/lib" becomes
            // "/opt/gurobi1100/linux64/lib/libgurobi110.so", while a path already ending in that
            // file name is kept as is.
            if (!libraryFilePath.EndsWith(libraryFileName))
            {
                libraryFilePath = Path.Combine(libraryFilePath, libraryFileName);
            }
        }
        else
        {
            string searchFolder;
            string subFolder;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Search C:\
                searchFolder = @"C:\";
                subFolder = @"win64\bin";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                searchFolder = "/Library";
                subFolder = "macos_universal2/lib";
            }
            else
            {
                searchFolder = "/opt";
                subFolder = "linux64/lib";
            }

            // A copy next to the application is preferred over the standard install folders.
            string localPath = Path.Combine(AppContext.BaseDirectory, libraryFileName);
            if (File.Exists(localPath))
            {
                libraryFilePath = localPath;
            }
            else if (Directory.Exists(searchFolder))
            {
                // Search in the normal library locations, starting with the latest
                // version, and searching backwards
                foreach (string directoryPath in Directory.EnumerateDirectories(
                    searchFolder, "gurobi110*").OrderByDescending(s => s))
                {
                    // Directories are visited in descending string order, so "gurobi1103" is tried
                    // before "gurobi1100", and the first one holding the library wins.
                    string path = Path.Combine(directoryPath, subFolder, libraryFileName);
                    if (File.Exists(path))
                    {
                        libraryFilePath = path;
                        break;
                    }
                }
            }
        }

        // When nothing is found, the bare file name is returned so error messages still name the
        // expected library.
        return libraryFilePath ?? libraryFileName;
    }

    /// <inheritdoc/>
    public override void StartProblem(int variableCount, long maximumNumberOfConstraints,
        long maximumNumberOfSummands)
    {
        // Nothing to do here
    }

    /// <inheritdoc/>
    public override void CreateVariables(int variableCount, double lowerBound,
        double upperBound)
    {
        // Nothing is sent to the library here; the values are held until an objective method
        // builds the model.
        this.variableCount = variableCount;
        this.variableLowerBound = lowerBound;
        this.variableUpperBound = upperBound;
    }

    /// <summary>
    /// Creates the native model with all variables at once, using objectiveCoefficients as the
    /// objective, or no objective when it is null.
    /// </summary>
    private void CreateModelWithObjective(double[]? objectiveCoefficients)
    {
        double[]? lowerBounds = null;
        // Bound arrays are passed as null when the bound is 0 or positive infinity, which leaves
        // the library's default bounds in place. For example, CreateVariables(3, 0, 1) gives null
        // lower bounds and upper bounds [1, 1, 1].
        if (variableLowerBound != 0)
        {
            lowerBounds = new double[variableCount];
            for (int i = 0; i < lowerBounds.Length; i++)
            {
                lowerBounds[i] = variableLowerBound;
            }
        }

        double[]? upperBounds = null;
        if (!double.IsPositiveInfinity(variableUpperBound))
        {
            upperBounds = new double[variableCount];
            for (int i = 0; i < upperBounds.Length; i++)
            {
                upperBounds[i] = variableUpperBound;
            }
        }

        // Overwrites model without freeing an earlier one, so EndProblem is expected between
        // problems.
        if (GRBnewmodel(env, out model, "mcsta_gurobi_lp_model", variableCount, objectiveCoefficients, lowerBounds, upperBounds,
            nint.Zero, nint.Zero))
        {
            ThrowOnError();
        }
    }

    ///<inheritdoc/>
    public override void CreateObjective(int count, int[] variables, double[] coefficients,
        bool maximize)
    {
        // Expands the sparse terms into a dense array; unlisted variables get 0, and a repeated
        // index keeps its last coefficient. With variableCount 4, variables [0, 2] and
        // coefficients [0.5, 3], this gives [0.5, 0, 3, 0].
        double[] coefficientsArray = new double[variableCount];
        for (int i = 0; i < count; i++)
        {
            coefficientsArray[variables[i]] = coefficients[i];
        }

        CreateModelWithObjective(coefficientsArray);

        // Gurobi uses "ModelSense" to indicate whether it is minimised (1, which is
        // the default) or maximised (-1)
        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
        }
    }

    ///<inheritdoc/>
    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        // The model starts with an all-zero objective, and then only the chosen variable's
        // coefficient is set to 1.
        CreateModelWithObjective(null);

        if (GRBsetdblattrelement(model, "Obj", variable, 1))
        {
            ThrowOnError();
        }

        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
        }
    }

    ///<inheritdoc/>
    public override void CreateAllVariablesObjective(bool maximize)
    {
        // Every variable gets coefficient 1, so the objective is the sum of all variables.
        double[] allVariablesOneArray = new double[variableCount];
        for (int i = 0; i < allVariablesOneArray.Length; i++)
        {
            allVariablesOneArray[i] = 1;
        }

        CreateModelWithObjective(allVariablesOneArray);

        // Gurobi uses "ModelSense" to indicate whether it is minimised (1, which is
        // the default) or maximised (-1)
        if (GRBsetintattr(model, "ModelSense", maximize ? -1 : 1))
        {
            ThrowOnError();
        }
    }

    ///<inheritdoc/>
    public override void AddConstraint(int count, int[] variables, double[] coefficients,
        bool greaterThanOrEqual, double offset)
    {
        // The first count entries of variables and coefficients are passed directly as the sparse
        // row, and offset becomes the right-hand side.
        if (GRBaddconstr(model, count, variables, coefficients,
            greaterThanOrEqual ? GurobiConstraintType.GreaterThanOrEqual
            : GurobiConstraintType.LessThanOrEqual, offset, nint.Zero))
        {
            ThrowOnError();
        }
    }

    ///<inheritdoc/>
    public override bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct)
    {
        // Throws before solving when more values are requested than the model has variables.
        ArgumentOutOfRangeException.ThrowIfGreaterThan<int>(count, variableCount);
        if (!DoSolve(leh))
        {
            return false;
        }

        // A caller's array is reused when it holds at least count values; otherwise a new array of
        // exactly count values is allocated.
        if (solution is null || solution.Length < count)
        {
            solution = new double[count];
        }

        // "X" holds the optimal variable values; only the first count variables are copied.
        if (GRBgetdblattrarray(model, "X", 0, count, solution))
        {
            ThrowOnError();
        }

        return true;
    }

    ///<inheritdoc/>
    public override double? Solve(LocationErrorHandler leh, CancellationToken ct)
    {
        if (!DoSolve(leh))
        {
            return null;
        }

        // Reads the value of variable 0 only, in place of the base class's array-based default.
        if (GRBgetdblattrelement(model, "X", 0, out double solution))
        {
            ThrowOnError();
        }

        return solution;
    }

    /// <summary>
    /// Shared by both Solve overloads: it logs and returns false for every status other than
    /// optimal, so callers read "X" only after an optimal result.
    /// </summary>
    private bool DoSolve(LocationErrorHandler leh)
    {
        // An optimizer failure is logged and reported, not thrown, while a failure to read the
        // status afterwards throws.
        if (GRBoptimize(model))
        {
            leh(string.Empty, "Error solving the linear program.", Severity.Error);
            return false;
        }

        if (GRBgetintattr(model, "Status", out int status))
        {
            ThrowOnError();
        }

        switch ((GurobiModelStatus)status)
        {
            case GurobiModelStatus.GRB_OPTIMAL:
                return true;
            case GurobiModelStatus.GRB_INF_OR_UNBD:
                leh(string.Empty, "The linear program is infeasible or unbounded.", Severity.Error);
                return false;
            case GurobiModelStatus.GRB_INFEASIBLE:
                leh(string.Empty, "The linear program is infeasible.", Severity.Error);
                return false;
            case GurobiModelStatus.GRB_NUMERIC:
                leh(string.Empty, "The linear programming solver encountered a numerical failure.", Severity.Error);
                return false;
            case GurobiModelStatus.GRB_UNBOUNDED:
                leh(string.Empty, "The linear program is unbounded.", Severity.Error);
                return false;
            // An interrupted solve returns false without logging a message.
            case GurobiModelStatus.GRB_INTERRUPTED:
                // The solving was interrupted
                return false;
            // Statuses with no case of their own, such as time or iteration limits, share this
            // generic message.
            default:
                leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                return false;
        }
    }

    ///<inheritdoc/>
    public override void EndProblem()
    {
        // The model handle is cleared so that Dispose does not free it again.
        GRBfreemodel(model);
        model = nint.Zero;
    }

    ///<inheritdoc/>
    public override void Dispose()
    {
        // The model is freed before the environment it was created in.
        if (model != nint.Zero)
        {
            GRBfreemodel(model);
            model = nint.Zero;
        }

        if (env != nint.Zero)
        {
            GRBfreeenv(env);
            env = nint.Zero;
        }
    }

    /// <summary>
    /// Marked DoesNotReturn so the compiler's flow analysis treats every call site as ending there.
    /// </summary>
    [DoesNotReturn]
    private static void ThrowOnError()
    {
        throw new LinearProgrammingException("The " + NameAndVersion + " library encountered an error.");
    }

    /// <summary>
    /// Maps only the two license error codes to text, prefixed with prefix; every other code gives
    /// an empty string, so the caller's message stays generic.
    /// </summary>
    private static string ErrorCodeToString(int responseCode, string? prefix = "")
    {
        return responseCode switch
        {
            10009 => prefix + "Failed to obtain a valid license",
            10010 => prefix + "Attempted to solve a model that is larger than the limit for a demo license",
            _ => string.Empty,
        };
    }

    ///<inheritdoc/>
    public override string Name => actualNameAndVersion;

    /// <summary>
    /// Values are the characters the native constraint function expects as its sense argument;
    /// AddConstraint only uses the two inequality values.
    /// </summary>
    private enum GurobiConstraintType : byte
    {
        LessThanOrEqual = (byte)'<',
        Equal = (byte)'=',
        GreaterThanOrEqual = (byte)'>',
    }
    /// <summary>
    /// The integer "Status" attribute is cast to this enum in DoSolve; only some members have their
    /// own case there.
    /// </summary>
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
    };
}

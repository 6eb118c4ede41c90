/*
 * Implements the solver contract on the native Mosek library through P/Invoke, with a Mosek task
 * handle holding the whole problem. StartProblem replaces any earlier task, CreateVariables
 * appends the variables and their bounds, and the objective methods set coefficients.
 * AddConstraint appends one row at a time, using constraintCount as the index of the next row.
 * Solve runs the optimizer through DoSolve, which turns the termination and solution status into
 * messages, and then reads the first variable values. Unlike lp_solve, the task keeps zero-based
 * indices, and it stays alive after EndProblem until StartProblem or Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

internal sealed class MosekSolver : LinearProgrammingSolver
{
    public MosekSolver() : base() { }

    /// <summary>
    /// Expected name and version, used in messages and exceptions, whatever version is actually
    /// loaded.
    /// </summary>
    internal const string NameAndVersion = "Mosek 10.2";

    /// <summary>
    /// Starts as the expected name and is replaced with the version the library reports, even when
    /// that version is then rejected; Name returns this value.
    /// </summary>
    private string actualNameAndVersion = NameAndVersion;

    /// <summary>
    /// Native task handle; zero means no task exists.
    /// </summary>
    private nint task = default;
    /// <summary>
    /// Size given to StartProblem; Solve's count must not exceed it.
    /// </summary>
    private int variableCount;
    /// <summary>
    /// Index of the next row AddConstraint fills; CreateVariables resets it to 0.
    /// </summary>
    private int constraintCount;

    /// <summary>
    /// The ordinals are passed as Mosek's bound keys: lower bound only, upper bound only, fixed,
    /// free and ranged.
    /// </summary>
    private enum BoundType
    {
        MSK_BK_LO, MSK_BK_UP, MSK_BK_FX, MSK_BK_FR, MSK_BK_RA
    }

    /// <summary>
    /// Only major 10 and minor 2 are checked, so any revision is accepted. A missing library and a
    /// library in the wrong format are reported with the path that FindLibrary would use, and any
    /// other exception gets a generic message.
    /// </summary>
    public override bool Initialize(LocationErrorHandler leh)
    {
        try
        {
            if (MSK_getversion(out int major, out int minor, out int revision) != 0)
            {
                leh(string.Empty, $"Could not initialise native {NameAndVersion} library.", Severity.Error);
                return false;
            }
            actualNameAndVersion = $"Mosek {major}.{minor}.{revision}";
            if (major != 10 || minor != 2)
            {
                leh(string.Empty, FormattableString.Invariant($"Unexpected Mosek version: found {major}.{minor}, expected 10.2."), Severity.Error);
                return false;
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            leh(string.Empty, $"Could not find native {NameAndVersion} library or one of its dependencies at \"{FindLibrary()}\".", Severity.Error);
            return false;
        }
        catch (BadImageFormatException)
        {
            leh(string.Empty, $"Found invalid native {NameAndVersion} library at \"{FindLibrary()}\".", Severity.Error);
            return false;
        }
        catch
        {
            leh(string.Empty, $"Could not load native {NameAndVersion} library.", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Resolves the platform-specific library file, returning only the bare file name when no
    /// existing file is found.
    /// </summary>
    internal static string FindLibrary()
    {
        string binary;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            binary = "mosekxx10_2.dll";
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            binary = "libmosekxx10_2.dylib";
        else
            binary = "libmosekxx10_2.so";

        string? path = null;
        // A configured "mosek-path" in the Externals section wins. It may name the directory or
        // the file itself, so "C:\Mosek" becomes "C:\Mosek\mosekxx10_2.dll" while a path that
        // already ends in the file name is kept.
        if (!string.IsNullOrEmpty(Configuration.Get("Externals")["mosek-path"] as string))
        {
            path = (string)Configuration.Get("Externals")["mosek-path"];
            if (!path.EndsWith(binary))
                path = Path.Combine(path, binary);
        }
        else
        {
            string examplePath; string subPath;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                examplePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mosek");
                subPath = @"tools\platform\win64x86\bin";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // No default install folder is searched on macOS or on other non-Windows
                // platforms, so only the application directory is tried.
                examplePath = null;
                subPath = null;
            }
            else
            {
                examplePath = null;
                subPath = null;
            }

            // A copy next to the application takes precedence over an installed one.
            string localPath = Path.Combine(AppContext.BaseDirectory, binary);
            if (File.Exists(localPath))
            {
                path = localPath;
            }
            else if (examplePath != null && Directory.Exists(examplePath))
            {
                // With no wildcard, the pattern matches only a subdirectory named exactly 10.2;
                // the first one with the binary under the tools path is chosen.
                foreach (string directory in (from dir in Directory.EnumerateDirectories(examplePath, "10.2")
                                              orderby dir descending
                                              select dir))
                {
                    string path2 = Path.Combine(directory, subPath, binary);
                    if (File.Exists(path2))
                    {
                        path = path2;
                        break;
                    }
                }
            }
        }
        return path ?? binary;
    }

    /// <summary>
    /// Any earlier task is freed through Dispose before the new one is made, which is how a task
    /// left open by EndProblem gets released. The new task has no environment handle, room for
    /// variableCount variables and no constraints.
    /// </summary>
    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    {
        this.variableCount = variableCount;
        Dispose();
        if (MSK_maketask(nint.Zero, 0, variableCount, out this.task) != 0)
            ThrowOnError();
    }

    public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
    {
        // Appends variableCount new variables with indices 0 to variableCount - 1.
        if (MSK_appendvars(this.task, variableCount) != 0)
            ThrowOnError();
        // When both bounds are infinite, no bound call is made. Otherwise the key follows the
        // finite sides: lower 0 with upper +infinity gives MSK_BK_LO, lower -infinity with upper 1
        // gives MSK_BK_UP, and lower 0 with upper 1 gives MSK_BK_RA.
        if (!double.IsNegativeInfinity(lowerBound) || !double.IsPositiveInfinity(upperBound))
        {
            if (MSK_putvarboundsliceconst(this.task, 0, variableCount,
                double.IsNegativeInfinity(lowerBound) ? BoundType.MSK_BK_UP :
                double.IsPositiveInfinity(upperBound) ? BoundType.MSK_BK_LO :
                                                        BoundType.MSK_BK_RA, lowerBound, upperBound) != 0)
                ThrowOnError();
        }
        this.constraintCount = 0;
    }

    public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
    {
        // Zero-based indices are passed unchanged, and only the listed variables' coefficients are
        // set.
        if (MSK_putclist(this.task, count, variables, coefficients) != 0)
            ThrowOnError();
        if (MSK_putobjsense(this.task, maximize ? /* MSK_OBJECTIVE_SENSE_MAXIMIZE = */ 1 : /* MSK_OBJECTIVE_SENSE_MINIMIZE = */ 0) != 0)
            ThrowOnError();
    }

    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        // Sets only this variable's coefficient to 1; others keep whatever value they had.
        if (MSK_putcj(this.task, variable, 1.0) != 0)
            ThrowOnError();
        if (MSK_putobjsense(this.task, maximize ? /* MSK_OBJECTIVE_SENSE_MAXIMIZE = */ 1 : /* MSK_OBJECTIVE_SENSE_MINIMIZE = */ 0) != 0)
            ThrowOnError();
    }

    public override void CreateAllVariablesObjective(bool maximize)
    {
        // Takes the count from the task instead of the field, so every appended variable gets
        // coefficient 1.
        if (MSK_getnumvar(this.task, out int numberOfVariables) != 0)
            ThrowOnError();
        double[] ones = new double[numberOfVariables];
        for (int i = 0; i < ones.Length; i++)
            ones[i] = 1.0;
        if (MSK_putcslice(this.task, 0, numberOfVariables, ones) != 0)
            ThrowOnError();
        if (MSK_putobjsense(this.task, maximize ? /* MSK_OBJECTIVE_SENSE_MAXIMIZE = */ 1 : /* MSK_OBJECTIVE_SENSE_MINIMIZE = */ 0) != 0)
            ThrowOnError();
    }

    public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
    {
        // Appends an empty row and fills it at constraintCount, which must equal the new row's
        // index.
        if (MSK_appendcons(this.task, 1) != 0)
            ThrowOnError();
        if (MSK_putarow(this.task, this.constraintCount, count, variables, coefficients) != 0)
            ThrowOnError();
        // For >= the row gets the range [offset, +infinity) and for <= it gets (-infinity,
        // offset], so x0 + 2x1 >= 3 becomes the row range [3, +infinity).
        if (MSK_putconbound(this.task, this.constraintCount, greaterThanOrEqual ? BoundType.MSK_BK_LO : BoundType.MSK_BK_UP,
                            greaterThanOrEqual ? offset : double.NegativeInfinity, greaterThanOrEqual ? double.PositiveInfinity : offset) != 0)
            ThrowOnError();
        // Advanced only after all three native calls succeed.
        this.constraintCount++;
    }

    public override bool Solve(int count, ref double[] solution, LocationErrorHandler leh, CancellationToken ct)
    {
        // The cancellation token is not passed to the optimizer in this class.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, variableCount);

        if (!DoSolve(leh))
            return false;

        // Unlike lp_solve, the array only needs count entries, and only variables 0 to count - 1
        // are read.
        if (solution == null || solution.Length < count)
            solution = new double[count];
        // Solution type 1 is read here and checked in DoSolve, so the values come from the same
        // solution.
        if (MSK_getxxslice(this.task, 1, 0, count, solution) != 0)
            ThrowOnError();
        return true;
    }

    // this is a specialised function that extracts just one solution
    public override double? Solve(LocationErrorHandler leh, CancellationToken ct)
    {
        // Skips the count check and reads only variable 0 into a new one-element array.
        if (!DoSolve(leh))
            return null;

        var solution = new double[1];
        if (MSK_getxxslice(this.task, 1, 0, 1, solution) != 0)
            ThrowOnError();
        return solution[0];
    }

    /// <summary>
    /// Runs the optimizer and returns true only when it finished normally and the solution has
    /// optimal status; every other outcome is reported through leh except code 100007.
    /// </summary>
    private bool DoSolve(LocationErrorHandler leh)
    {
        int r = MSK_optimizetrm(this.task, out int responseCode);
        if (r != 0)
        {
            // A known license code adds text, so 1008 gives "Error solving the linear program:
            // Mosek cannot find a license file or a token server."; an unknown code adds nothing
            // and ends in "program.".
            leh(string.Empty, "Error solving the linear program" + ErrorCodeToString(r, ": ") + ".", Severity.Error);
            return false;
        }
        switch (responseCode)
        {
            case 0 /* MSK_RES_OK */:
                if (MSK_getsolsta(this.task, 1, out int solutionStatus) != 0)
                    ThrowOnError();
                // MSK_SOL_STA_OPTIMAL = 1
                if (solutionStatus != 1)
                {
                    leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
                }
                return true;

            // Returns false without a message.
            case 100007:
                return false;

            case 100025:
                leh(string.Empty, "The linear programming solver encountered a numerical failure.", Severity.Error);
                return false;

            default:
                leh(string.Empty, "The linear programming solver terminated before finding an optimal solution.", Severity.Error);
                return false;
        }
    }

    /// <summary>
    /// Maps Mosek license error codes to text with the prefix in front. Unknown codes return an
    /// empty string with no prefix, so the caller's sentence still reads correctly.
    /// </summary>
    private static string ErrorCodeToString(int responseCode, string prefix = "")
    {
        switch (responseCode)
        {
            case /* MSK_RES_ERR_INVALID_LICENSE */ 1000:
                return prefix + "Invalid license";
            case /* MSK_RES_ERR_LICENSE_EXPIRED */ 1001:
                return prefix + "The license has expired";
            case /* MSK_RES_ERR_LICENSE_VERSION */ 1002:
                return prefix + "The license is valid for another version of Mosek";
            case /* MSK_RES_ERR_SERVER_VERSION */ 1003:
                return prefix + "The version of the FlexLM license server is too old";
            case /* MSK_RES_ERR_SIZE_LICENSE */ 1005:
                return prefix + "The problem is bigger than the license";
            case /* MSK_RES_ERR_PROB_LICENSE */ 1006:
                return prefix + "The software is not licensed to solve the problem";
            case /* MSK_RES_ERR_FILE_LICENSE */ 1007:
                return prefix + "Invalid license file";
            case /* MSK_RES_ERR_MISSING_LICENSE_FILE */ 1008:
                return prefix + "Mosek cannot find a license file or a token server";
            case /* MSK_RES_ERR_SIZE_LICENSE_CON */ 1010:
                return prefix + "The problem has too many constraints to be solved with the available license";
            case /* MSK_RES_ERR_SIZE_LICENSE_VAR */ 1011:
                return prefix + "The problem has too many variables to be solved with the available license";
            case /* MSK_RES_ERR_SIZE_LICENSE_INTVAR */ 1012:
                return prefix + "The problem contains too many integer variables to be solved with the available license";
            case /* MSK_RES_ERR_OPTIMIZER_LICENSE */ 1013:
                return prefix + "The optimizer required is not licensed";
            case /* MSK_RES_ERR_FLEXLM */ 1014:
                return prefix + "The FLEXlm license manager reported an error";
            case /* MSK_RES_ERR_LICENSE_SERVER */ 1015:
                return prefix + "The license server is not responding";
            case /* MSK_RES_ERR_LICENSE_MAX */ 1016:
                return prefix + "Maximum number of licenses is reached";
            case /* MSK_RES_ERR_LICENSE_MOSEKLM_DAEMON */ 1017:
                return prefix + "The MOSEKLM license manager daemon is not up and running";
            case /* MSK_RES_ERR_LICENSE_FEATURE */ 1018:
                return prefix + "A requested feature is not available in the license file(s)";
            case /* MSK_RES_ERR_PLATFORM_NOT_LICENSED */ 1019:
                return prefix + "A requested license feature is not available for the required platform";
            case /* MSK_RES_ERR_LICENSE_CANNOT_ALLOCATE */ 1020:
                return prefix + "The license system cannot allocate the memory required";
            case /* MSK_RES_ERR_LICENSE_CANNOT_CONNECT */ 1021:
                return prefix + "Mosek cannot connect to the license server";
            case /* MSK_RES_ERR_LICENSE_INVALID_HOSTID */ 1025:
                return prefix + "The host ID specified in the license file does not match the host ID of the computer";
            case /* MSK_RES_ERR_LICENSE_SERVER_VERSION */ 1026:
                return prefix + "The version specified in the checkout request is greater than the highest version number the daemon supports";
            case /* MSK_RES_ERR_LICENSE_NO_SERVER_SUPPORT */ 1027:
                return prefix + "The license server does not support the requested feature";
            case /* MSK_RES_ERR_LICENSE_NO_SERVER_LINE */ 1028:
                return prefix + "There is no SERVER line in the license file";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// The task stays alive until the next StartProblem or Dispose, unlike lp_solve, which frees its handle here.
    /// </summary>
    public override void EndProblem() { }

    /// <summary>
    /// The field is also cleared after the native delete, so calling Dispose or StartProblem again
    /// never deletes the same task twice.
    /// </summary>
    public override void Dispose()
    {
        if (this.task != nint.Zero)
        {
            MSK_deletetask(ref this.task);
            this.task = nint.Zero;
        }
    }

    /// <summary>
    /// Reached when a Mosek call returns a nonzero code; the code itself is not kept.
    /// </summary>
    private static void ThrowOnError() => throw new LinearProgrammingException($"The {NameAndVersion} library encountered an error.");

    public override string Name => actualNameAndVersion;

    /// <summary>
    /// Each entry point is bound from the mosekxx10_2 library, and every one returns a code that
    /// callers treat as failure when it is not 0.
    /// </summary>
    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_appendcons")]
    private static extern int MSK_appendcons(
        nint task,
        int num);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_appendvars")]
    private static extern int MSK_appendvars(
        nint task,
        int num);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_deletetask")]
    private static extern int MSK_deletetask(
        ref nint task);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_getnumvar")]
    private static extern int MSK_getnumvar(
        nint task,
        out int num);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_getsolsta")]
    private static extern int MSK_getsolsta(
        nint task,
        int whichsol,
        out int solutionsta);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_getversion")]
    private static extern int MSK_getversion(
        out int major,
        out int minor,
        out int revision);

    /// <summary>
    /// Copies the values of indices first to last - 1 of the chosen solution into xx.
    /// </summary>
    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_getxxslice")]
    private static extern int MSK_getxxslice(
        nint task,
        int whichsol,
        int first,
        int last,
        double[] xx);

    /// <summary>
    /// maxnumcon and maxnumvar are initial capacities; the task grows as variables and rows are
    /// appended.
    /// </summary>
    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_maketask")]
    private static extern int MSK_maketask(
        nint env,
        int maxnumcon,
        int maxnumvar,
        out nint task);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putcj")]
    private static extern int MSK_putcj(
        nint task,
        int j,
        double cj);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putarow")]
    private static extern int MSK_putarow(
        nint task,
        int i,
        int nzi,
        int[] subi,
        double[] vali);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_optimizetrm")]
    private static extern int MSK_optimizetrm(
        nint task,
        out int trmcode);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putclist")]
    private static extern int MSK_putclist(
        nint task,
        int num,
        int[] subj,
        double[] val);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putconbound")]
    private static extern int MSK_putconbound(
        nint task,
        int i,
        BoundType bkc,
        double blc,
        double buc);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putcslice")]
    private static extern int MSK_putcslice(
        nint task,
        int first,
        int last,
        double[] slice);

    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putobjsense")]
    private static extern int MSK_putobjsense(
        nint task,
        int sense);

    /// <summary>
    /// Applies one bound key and pair of values to indices first to last - 1.
    /// </summary>
    [DllImport("mosekxx10_2", EntryPoint = "MSK_XX_putvarboundsliceconst")]
    private static extern int MSK_putvarboundsliceconst(
        nint task,
        int first,
        int last,
        BoundType bkx,
        double blx,
        double bux);
}

/*
 * Wraps the native COPT library as a linear-programming backend through P/Invoke. Initialize
 * creates the environment and reads the version from the license message. StartProblem creates a
 * problem in that environment, CreateVariables only records count and bounds, and one of the three
 * objective methods adds the columns together with the objective. Constraints are added as rows,
 * Solve runs the LP and copies the primal values, and EndProblem or Dispose releases the native
 * handles held in env and prob. The bool-returning native calls yield true on a nonzero return
 * code, which the code treats as failure and turns into a LinearProgrammingException.
 */
using Pelrifen.Modularity;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pelrifen.ModelChecking;

internal sealed class CoptSolver : LinearProgrammingSolver
{
    internal const string NameAndVersion = "COPT";

    /// <summary>
    /// Native environment handle, created in Initialize and freed only in Dispose; it stays zero
    /// until created and is set back to zero once freed.
    /// </summary>
    private IntPtr env;
    /// <summary>
    /// Native problem handle for the current LP, created by StartProblem and set to zero by
    /// EndProblem and Dispose so it is never deleted twice.
    /// </summary>
    private IntPtr prob;
    /// <summary>
    /// Count and bounds recorded by CreateVariables and applied only when an objective method adds
    /// the columns; Solve also uses the count to size the solution array.
    /// </summary>
    private int variableCount;
    private double variableLowerBound;
    private double variableUpperBound;

    [DllImport("copt")] static extern bool COPT_AddCols(IntPtr prob, int nAddCol, double[] colObj, int[] colMatBeg, int[] colMatCnt, int[] colMatIdx, double[] colMatElem,
        CoptVariableType[] colType, double[] colLower, double[] colUpper, IntPtr colNames);

    [DllImport("copt")] static extern bool COPT_AddRow(IntPtr prob, int nRowMatCnt, int[] rowMatIdx, double[] rowMatElem,
        CoptConstraintType cRowSense, double dRowBound, double dRowUpper, IntPtr rowName);

    [DllImport("copt")] static extern CoptReturnCode COPT_CreateEnv(out IntPtr p_env);
    [DllImport("copt")] static extern bool COPT_CreateProb(IntPtr env, out IntPtr p_prob);
    [DllImport("copt")] static extern bool COPT_DeleteEnv(ref IntPtr p_prob);
    [DllImport("copt")] static extern bool COPT_DeleteProb(ref IntPtr p_prob);
    [DllImport("copt")] static extern bool COPT_GetIntAttr(IntPtr prob, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrName, out int p_intAttr);
    [DllImport("copt")] static extern bool COPT_GetLicenseMsg(IntPtr env, byte[] buff, int buffSize);
    [DllImport("copt")] static extern bool COPT_GetLpSolution(IntPtr prob, double[] value, double[] slack, double[] rowDual, double[] redCost);
    [DllImport("copt")] static extern bool COPT_SetColObj(IntPtr prob, int num, int[] list, double[] obj);
    [DllImport("copt")] static extern bool COPT_SetIntParam(IntPtr prob, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrName, int intParam);
    [DllImport("copt")] static extern bool COPT_SetObjSense(IntPtr prob, CoptObjectiveSense iObjSense);
    [DllImport("copt")] static extern bool COPT_SolveLp(IntPtr prob);

    public override bool Initialize(LocationErrorHandler leh)
    {
        try
        {
            // COPT_CreateEnv is declared to return the raw return code rather than bool, so a
            // license failure can be told apart from other failures.
            var retCode = COPT_CreateEnv(out env);
            if (retCode != CoptReturnCode.Ok)
            {
                if (retCode == CoptReturnCode.License)
                {
                    leh(String.Empty, "COPT licensing error.", Severity.Error);
                    return false;
                }
                leh(String.Empty, "Could not initialise COPT.", Severity.Error);
                return false;
            }
            // The license message is read into a fixed 1024-byte buffer and decoded as UTF-8 up to
            // its first zero byte.
            var buff = new byte[1024];
            if (COPT_GetLicenseMsg(env, buff, buff.Length))
            {
                // The exception from ThrowOnError is caught by the general catch below, so a
                // failed message read is reported as a library load error and returns false.
                ThrowOnError();
            }
            var licenseText = Encoding.UTF8.GetString(buff, 0, buff.IndexOf((byte)0));
            var versionIndex = licenseText.IndexOf("COPT v", StringComparison.Ordinal);
            // 6 is the length of "COPT v", and the version runs from just after the "v" to the
            // next space. For text containing "COPT vX.Y rest", Name becomes "COPT X.Y"; without a
            // following space Name stays "COPT".
            var spaceAfterVersionIndex = versionIndex == -1 ? -1 : licenseText.IndexOf(' ', versionIndex + 6);
            if (spaceAfterVersionIndex != -1)
            {
                this.actualNameAndVersion = "COPT " + licenseText.Substring(versionIndex + 6, spaceAfterVersionIndex-versionIndex-6);
            }
            // Initialization still succeeds in size-limited mode; it only draws a warning.
            if (licenseText.Contains("size limitations", StringComparison.Ordinal))
            {
                leh(String.Empty, "Could not find COPT license: COPT is running in size-limited mode.", Severity.Warning);
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            // The first P/Invoke call loads the library, so a missing library or dependency
            // surfaces here; FindLibrary is called only to name the path in the message.
            leh(String.Empty, $"Could not find native {NameAndVersion} library or one of its dependencies at \"{FindLibrary()}\".", Severity.Error);
            return false;
        }
        catch (BadImageFormatException)
        {
            // Raised when a file was found but could not be loaded as a native image.
            leh(String.Empty, $"Found invalid native {NameAndVersion} library at \"{FindLibrary()}\".", Severity.Error);
            return false;
        }
        catch
        {
            // Any other exception ends here, including the LinearProgrammingException from
            // ThrowOnError.
            leh(String.Empty, "Could not load native COPT library.", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Resolves the library path shown in load-error messages: a non-empty Externals copt-path
    /// setting wins, then a copy beside the application, else the bare platform file name.
    /// </summary>
    internal static String FindLibrary()
    {
        var fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
            "copt.dll" :
            (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "libcopt.dylib" : "libcopt.so");
        string? path = null;
        if (!String.IsNullOrEmpty(Configuration.Get("Externals")["copt-path"] as string))
        {
            path = (string)Configuration.Get("Externals")["copt-path"]!;
            // The setting may name the directory or the file itself; on Linux "some/dir" becomes
            // "some/dir/libcopt.so", while "some/dir/libcopt.so" is kept as is.
            if (!path.EndsWith(fileName))
            {
                path = Path.Combine(path, fileName);
            }
        }
        else
        {
            var automaticPath = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(automaticPath))
            {
                path = automaticPath;
            }
        }
        return path ?? fileName;
    }

    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    {
        // Chained with ||, so the integer parameter "Logging" is not set to 0 when creating the
        // problem already failed.
        if (COPT_CreateProb(env, out prob) || COPT_SetIntParam(prob, "Logging", 0))
        {
            ThrowOnError();
        }
    }

    public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
    {
        // No native call happens here: columns are created only in the objective methods, so the
        // objective has to be set before constraints that use these variables are added.
        this.variableCount = variableCount;
        this.variableLowerBound = lowerBound;
        this.variableUpperBound = upperBound;
    }

    private void CreateVariablesWithObjective(double[]? objectiveCoefficients)
    {
        // A null lower-bound array is passed when the lower bound is 0; otherwise every column
        // gets the same lower bound.
        double[]? lbs = null;
        if (variableLowerBound != 0)
        {
            lbs = new double[variableCount];
            for (int i = 0; i < lbs.Length; i++)
            {
                lbs[i] = variableLowerBound;
            }
        }

        double[]? ubs = null;
        // Likewise, the upper-bound array stays null when the upper bound is +infinity.
        if (!Double.IsPositiveInfinity(variableUpperBound))
        {
            ubs = new double[variableCount];
            for (int i = 0; i < ubs.Length; i++)
            {
                ubs[i] = variableUpperBound;
            }
        }

        // All column-matrix and type arrays are null, so the columns start without coefficients
        // and get them only from the rows added in AddConstraint.
        if (COPT_AddCols(prob, variableCount, objectiveCoefficients,
            null, null, null, null, null, lbs, ubs, IntPtr.Zero))
        {
            ThrowOnError();
        }
    }

    public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
    {
        // Columns are created with no objective first, and then coefficients are set for the
        // listed variables only. For example, variables [2, 5] with coefficients [0.5, 1] give the
        // objective 0.5·x2 + x5.
        CreateVariablesWithObjective(null);
        if (COPT_SetColObj(prob, count, variables, coefficients))
        {
            ThrowOnError();
        }
        // Maximize maps to the native value -1 and minimize to 1.
        if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        {
            ThrowOnError();
        }
    }

    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
        CreateVariablesWithObjective(null);
        // The objective is the one given variable, with its coefficient taken from
        // SingleOneDoubleArray.
        if (COPT_SetColObj(prob, 1, [variable], SingleOneDoubleArray))
        {
            ThrowOnError();
        }
        if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        {
            ThrowOnError();
        }
    }

    public override void CreateAllVariablesObjective(bool maximize)
    {
        // The coefficients of 1 go straight to AddCols, so no SetColObj call is needed; with 3
        // variables the objective is x0 + x1 + x2.
        var ones = new double[this.variableCount];
        for (int i = 0; i < ones.Length; i++)
        {
            ones[i] = 1;
        }
        CreateVariablesWithObjective(ones);
        if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        {
            ThrowOnError();
        }
    }

    public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
    {
        // With sense None the two bound arguments act as the row's lower and upper bound: a ≥ row
        // becomes [offset, +∞] and a ≤ row becomes [−∞, offset]. For example, greaterThanOrEqual
        // with offset 0.5 gives 0.5 ≤ Σ coefficient·variable.
        if (COPT_AddRow(prob, count, variables, coefficients, CoptConstraintType.None, greaterThanOrEqual ? offset : Double.NegativeInfinity, greaterThanOrEqual ? Double.PositiveInfinity : offset, IntPtr.Zero))
        {
            ThrowOnError();
        }
    }

    public override bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct)
    {
        // A count larger than the number of recorded variables throws ArgumentOutOfRangeException
        // before anything is solved.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, this.variableCount);
        
        // A failing solve call is reported through leh and returns false rather than throwing.
        if (COPT_SolveLp(prob))
        {
            leh(String.Empty, "Error solving the linear program.", Severity.Error);
            return false;
        }
        // The status is read as the integer attribute "LpStatus" and mapped onto CoptLPStatus;
        // values without a named case go to default.
        if (COPT_GetIntAttr(prob, "LpStatus", out var status))
        {
            ThrowOnError();
        }
        switch ((CoptLPStatus)status)
        {
            case CoptLPStatus.Infeasible:
                leh(String.Empty, "The linear program is infeasible.", Severity.Error);
                return false;
            case CoptLPStatus.Numerical:
                leh(String.Empty, "The linear programming solver encountered a numerical failure.", Severity.Error);
                return false;
            case CoptLPStatus.Unbounded:
                leh(String.Empty, "The linear program is unbounded.", Severity.Error);
                return false;
            case CoptLPStatus.Interrupted:
                // An interruption returns false without any message.
                return false;
            case CoptLPStatus.Optimal:
                // The caller's array is reused when it holds at least variableCount values;
                // otherwise a new one is assigned through ref.
                if (solution == null || solution.Length < variableCount)
                {
                    solution = new double[variableCount];
                }
                // The three null arguments leave out slacks, duals and reduced costs, so only the
                // primal values are written into solution.
                if (COPT_GetLpSolution(prob, solution, default, default, default))
                {
                    ThrowOnError();
                }
                return true;
            default:
                // Unstarted, Imprecise, Timeout, Unfinished and codes without a name all land
                // here.
                leh(String.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                return false;
        }
    }

    public override void EndProblem()
    {
        // Zeroing the handle lets Dispose skip a second delete.
        COPT_DeleteProb(ref prob);
        prob = IntPtr.Zero;
    }

    public override void Dispose()
    {
        // The problem is freed before the environment it was created in.
        if (prob != IntPtr.Zero)
        {
            COPT_DeleteProb(ref prob);
            prob = IntPtr.Zero;
        }
        if (env != IntPtr.Zero)
        {
            COPT_DeleteEnv(ref env);
            env = IntPtr.Zero;
        }
    }

    /// <summary>
    /// No native error code is attached, so every failing native call gives the same message.
    /// </summary>
    private static void ThrowOnError()
    {
        throw new LinearProgrammingException("The COPT library encountered an error.");
    }

    /// <summary>
    /// Starts as "COPT" and gains a version only when Initialize parses one from the license text.
    /// </summary>
    public override String Name => this.actualNameAndVersion;

    private String actualNameAndVersion = NameAndVersion;

    /// <summary>
    /// Single-byte row-sense codes for COPT_AddRow; AddConstraint passes only None.
    /// </summary>
    private enum CoptConstraintType : byte
    {
        None = 0,
        LessThanOrEqual = (byte)'L',
        GreaterThanOrEqual = (byte)'G',
        Equal = (byte)'E',
        Free = (byte)'N',
        Range = (byte)'R',
    }

    /// <summary>
    /// Integer values of the "LpStatus" attribute that Solve switches on.
    /// </summary>
    private enum CoptLPStatus : int
    {
        Unstarted = 0,
        Optimal = 1,
        Infeasible = 2,
        Unbounded = 3,
        Numerical = 5,
        Imprecise = 7,
        Timeout = 8,
        Unfinished = 9,
        Interrupted = 10,
    }

    /// <summary>
    /// Native objective sense values: 1 minimizes and -1 maximizes.
    /// </summary>
    private enum CoptObjectiveSense : int
    {
        Minimize = 1,
        Maximize = -1,
    }

    /// <summary>
    /// Return codes of COPT_CreateEnv; Initialize distinguishes only Ok and License.
    /// </summary>
    private enum CoptReturnCode : int
    {
        Ok          = 0,
        Memory      = 1,
        File        = 2,
        Invalid     = 3,
        License     = 4,
        Internal    = 5,
        Thread      = 6,
        Server      = 7,
        NonConvex   = 8,
    }

    private enum CoptVariableType : byte
    {
        Continuous = (byte)'C',
        Binary = (byte)'B',
        Integer = (byte)'I',
    }
}

/*
 * Implements LinearProgrammingSolver over the native COPT library through P/Invoke. Initialize
 * creates the environment and reads the license message to fill in the version shown by Name. Each
 * problem then runs StartProblem, CreateVariables, one of the three objective methods, the
 * AddConstraint calls, Solve and EndProblem, and Dispose releases any handle still open.
 * CreateVariables only records the count and bounds, and columns are added when an objective
 * method runs, so that call must come before any constraint refers to a variable. A native call
 * whose bool result is true is treated as a failure and raises LinearProgrammingException.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pelrifen.ModelChecking
{
  internal sealed class CoptSolver : LinearProgrammingSolver
  {
    internal const string NameAndVersion = "COPT";

    /// <summary>
    /// Zero means the handle has not been created or has already been deleted.
    /// </summary>
    private IntPtr env = IntPtr.Zero;
    private IntPtr prob = IntPtr.Zero;
    /// <summary>
    /// Only Ok and License are told apart, in Initialize.
    /// </summary>
    private enum CoptReturnCode : int
    {
      Ok = 0,
      Memory = 1,
      File = 2,
      Invalid = 3,
      License = 4,
      Internal = 5,
      Thread = 6,
      Server = 7,
      NonConvex = 8
    }
    private enum CoptObjectiveSense : int
    {
      Minimize = 1,
      Maximize = -1
    }
    /// <summary>
    /// AddConstraint only uses None, giving each row as explicit lower and upper bounds.
    /// </summary>
    private enum CoptConstraintType : byte
    {
      None = 0,
      LessThanOrEqual = (byte)'L',
      GreaterThanOrEqual = (byte)'G',
      Equal = (byte)'E',
      Free = (byte)'N',
      Range = (byte)'R'
    }
    private enum CoptVariableType : byte
    {
      Continuous = (byte)'C',
      Binary = (byte)'B',
      Integer = (byte)'I'
    }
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
      Interrupted = 10
    }
    /// <summary>
    /// Set by CreateVariables and used when the columns are created, for the objective coefficients
    /// and for sizing the solution array.
    /// </summary>
    private int variableCount = 0;
    private double variableLowerBound, variableUpperBound;
    /// <summary>
    /// Starts as the plain library name and becomes "COPT " plus the version once Initialize parses
    /// the license message.
    /// </summary>
    private string actualNameAndVersion = NameAndVersion;

    public override string Name => actualNameAndVersion;

    [DllImport("copt")]
    private static extern bool COPT_AddCols(IntPtr prob, int nAddCol, double[] colObj, int[] colMatBeg, int[] colMatCnt, int[] colMatIdx, double[] colMatElem, CoptVariableType[] colType, double[] colLower, double[] colUpper, IntPtr colNames);

    [DllImport("copt")]
    private static extern bool COPT_AddRow(IntPtr prob, int nRowMatCnt, int[] rowMatIdx, double[] rowMatElem, CoptConstraintType cRowSense, double dRowBound, double dRowUpper, IntPtr rowName);

    [DllImport("copt", EntryPoint = "COPT_CreateEnv")]
    private static extern CoptReturnCode COPT_CreateEnv(out IntPtr p_env);

    [DllImport("copt")]
    private static extern bool COPT_CreateProb(IntPtr env, out IntPtr p_prob);

    [DllImport("copt")]
    private static extern bool COPT_DeleteEnv(ref IntPtr p_prob);

    [DllImport("copt")]
    private static extern bool COPT_DeleteProb(ref IntPtr p_prob);

    [DllImport("copt", EntryPoint = "COPT_GetIntAttr")]
    private static extern bool COPT_GetIntAttr(IntPtr prob, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrName, out int p_intAttr);

    [DllImport("copt", EntryPoint = "COPT_GetLicenseMsg")]
    private static extern bool COPT_GetLicenseMsg(IntPtr env, byte[] buff, int buffSize);

    [DllImport("copt", EntryPoint = "COPT_GetLpSolution")]
    private static extern bool COPT_GetLpSolution(IntPtr prob, double[] value, double[] slack, double[] rowDual, double[] redCost);

    [DllImport("copt")]
    private static extern bool COPT_SetColObj(IntPtr prob, int num, int[] list, double[] obj);

    [DllImport("copt", EntryPoint = "COPT_SetIntParam")]
    private static extern bool COPT_SetIntParam(IntPtr prob, [MarshalAs(UnmanagedType.LPUTF8Str)] string attrName, int intParam);

    [DllImport("copt", EntryPoint = "COPT_SetObjSense")]
    private static extern bool COPT_SetObjSense(IntPtr prob, CoptObjectiveSense iObjSense);

    [DllImport("copt")]
    private static extern bool COPT_SolveLp(IntPtr prob);

    public CoptSolver() : base(default, default)
    {
    }

    public override bool Initialize(Modularity.LocationErrorHandler leh)
    {
      try
      {
        // A licensing failure gets its own message, and any other nonzero code gets a generic one.
        var retCode = COPT_CreateEnv(out env);
        if (retCode != CoptReturnCode.Ok)
        {
          if (retCode == CoptReturnCode.License)
            leh(string.Empty, "COPT licensing error.", Modularity.Severity.Error);
          else
            leh(string.Empty, "Could not initialise COPT.", Modularity.Severity.Error);
          return false;
        }
        // The message is read into a fixed 1024-byte buffer and decoded as UTF-8 up to the first
        // zero byte.
        var buff = new byte[1024];
        if (COPT_GetLicenseMsg(env, buff, buff.Length))
          ThrowOnError();
        var licenseMsg = Encoding.UTF8.GetString(buff, 0, buff.IndexOf((byte)0));
        // The version is the text between the 6-character marker "COPT v" and the next space, so
        // "... COPT vX.Y ..." gives the Name "COPT X.Y". Without the marker or a space after it,
        // Name stays "COPT".
        var versionIndex = licenseMsg.IndexOf("COPT v", StringComparison.Ordinal);
        var versionEndIndex = versionIndex == -1 ? -1 : licenseMsg.IndexOf(' ', versionIndex + 6);
        if (versionEndIndex != -1)
          actualNameAndVersion = "COPT " + licenseMsg.Substring(versionIndex + 6, versionEndIndex - versionIndex - 6);
        // Size-limited mode is only a warning, and initialisation still succeeds.
        if (licenseMsg.Contains("size limitations", StringComparison.Ordinal))
          leh(string.Empty, "Could not find COPT license: COPT is running in size-limited mode.", Modularity.Severity.Warning);
        return true;
      }
      catch (DllNotFoundException)
      {
        // FindLibrary's path is used only in this message.
        leh(string.Empty, $"Could not find native {NameAndVersion} library or one of its dependencies at \"{FindLibrary()}\".", Modularity.Severity.Error);
        return false;
      }
      catch (BadImageFormatException)
      {
        leh(string.Empty, $"Found invalid native {NameAndVersion} library at \"{FindLibrary()}\".", Modularity.Severity.Error);
        return false;
      }
      catch
      {
        // Also catches the LinearProgrammingException thrown by ThrowOnError above, so Initialize
        // reports failure instead of throwing.
        leh(string.Empty, "Could not load native COPT library.", Modularity.Severity.Error);
        return false;
      }
    }

    /// <summary>
    /// Picks the platform-specific file name and prefers the configured Externals copt-path,
    /// appending the file name unless the setting already ends with it. Without that setting it
    /// uses a copy next to the application if one exists, and otherwise returns the bare file name.
    /// On Linux, for example, a copt-path naming a directory yields that directory joined with
    /// libcopt.so.
    /// </summary>
    internal static string FindLibrary()
    {
      string filename;
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        filename = "copt.dll";
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        filename = "libcopt.dylib";
      else
        filename = "libcopt.so";
      string? result = null;
      if (!string.IsNullOrEmpty(Configuration.Configuration.Get("Externals")["copt-path"] as string))
      {
        result = (string)Configuration.Configuration.Get("Externals")["copt-path"];
        if (!result.EndsWith(filename))
          result = Path.Combine(result, filename);
      }
      else
      {
        var localCoptPath = Path.Combine(AppContext.BaseDirectory, filename);
        if (File.Exists(localCoptPath))
          result = localCoptPath;
      }
      return result ?? filename;
    }

    public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
    {
      // Because of ||, logging is switched off only when the problem was created; either failure
      // throws.
      if (COPT_CreateProb(env, out prob) || COPT_SetIntParam(prob, "Logging", 0))
        ThrowOnError();
    }

    public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
    {
      this.variableCount = variableCount;
      variableLowerBound = lowerBound;
      variableUpperBound = upperBound;
    }

    /// <summary>
    /// Bound arrays are built only for bounds other than 0 below and +infinity above, and null is
    /// passed for those two values. With bounds 0 and 1, for instance, only the upper-bound array
    /// is allocated, filled with 1.
    /// </summary>
    private void CreateVariablesWithObjective(double[]? objectiveCoefficients)
    {
      double[]? lowerBounds = null;
      if (variableLowerBound != 0)
      {
        lowerBounds = new double[variableCount];
        for (int i = 0; i < lowerBounds.Length; i++)
          lowerBounds[i] = variableLowerBound;
      }
      double[]? upperBounds = null;
      if (!double.IsPositiveInfinity(variableUpperBound))
      {
        upperBounds = new double[variableCount];
        for (int i = 0; i < upperBounds.Length; i++)
          upperBounds[i] = variableUpperBound;
      }
      if (COPT_AddCols(prob, variableCount, objectiveCoefficients, null, null, null, null, null, lowerBounds, upperBounds, IntPtr.Zero))
        ThrowOnError();
    }

    /// <summary>
    /// The columns are added with no objective array, and then the listed variables receive their
    /// coefficients and the sense is set.
    /// </summary>
    public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
    {
      CreateVariablesWithObjective(null);
      if (COPT_SetColObj(prob, count, variables, coefficients))
        ThrowOnError();
      if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        ThrowOnError();
    }

    public override void CreateSingleVariableObjective(int variable, bool maximize)
    {
      CreateVariablesWithObjective(null);
      // SingleOneDoubleArray comes from the base class and supplies the coefficient for the one
      // listed variable.
      if (COPT_SetColObj(prob, 1, [variable], SingleOneDoubleArray))
        ThrowOnError();
      if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        ThrowOnError();
    }

    /// <summary>
    /// The objective is the sum of all variables, with coefficients given as the columns are
    /// created. With three variables and maximize set, x0 + x1 + x2 is maximised.
    /// </summary>
    public override void CreateAllVariablesObjective(bool maximize)
    {
      var coefficients = new double[variableCount];
      for (int i = 0; i < coefficients.Length; i++)
        coefficients[i] = 1;
      CreateVariablesWithObjective(coefficients);
      if (COPT_SetObjSense(prob, maximize ? CoptObjectiveSense.Maximize : CoptObjectiveSense.Minimize))
        ThrowOnError();
    }

    public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
    {
      // The row is given as a bound pair: greater-or-equal becomes [offset, +infinity] and
      // otherwise it is [-infinity, offset]. For example, offset 0.5 with greaterThanOrEqual means
      // the weighted sum must be at least 0.5.
      if (COPT_AddRow(prob, count, variables, coefficients, CoptConstraintType.None, greaterThanOrEqual ? offset : double.NegativeInfinity, greaterThanOrEqual ? double.PositiveInfinity : offset, IntPtr.Zero))
        ThrowOnError();
    }

    public override bool Solve(int count, ref double[]? solution, Modularity.LocationErrorHandler leh, CancellationToken ct)
    {
      // count may not exceed the number of created variables, but the solution array is still
      // sized to all of them.
      ArgumentOutOfRangeException.ThrowIfGreaterThan(count, variableCount, nameof(count));

      // A failed solve call is reported and returns false rather than throwing.
      if (COPT_SolveLp(prob))
      {
        leh(string.Empty, "Error solving the linear program.", Modularity.Severity.Error);
        return false;
      }
      if (COPT_GetIntAttr(prob, "LpStatus", out int status))
        ThrowOnError();
      // Infeasible, Numerical and Unbounded get their own messages, Interrupted returns false
      // without a message, and every other status except Optimal gets a generic error.
      switch ((CoptLPStatus)status)
      {
        case CoptLPStatus.Infeasible:
          leh(string.Empty, "The linear program is infeasible.", Modularity.Severity.Error);
          return false;
        case CoptLPStatus.Numerical:
          leh(string.Empty, "The linear programming solver encountered a numerical failure.", Modularity.Severity.Error);
          return false;
        case CoptLPStatus.Unbounded:
          leh(string.Empty, "The linear program is unbounded.", Modularity.Severity.Error);
          return false;
        case CoptLPStatus.Interrupted:
          return false;
        case CoptLPStatus.Optimal:
          break;
        default:
          leh(string.Empty, "The linear programming solver did not find an optimal solution.", Modularity.Severity.Error);
          return false;
      }
      // A caller's array passed by ref is reused when it is long enough; otherwise it is replaced
      // by a new one with exactly variableCount entries.
      if (solution == null || solution.Length < variableCount)
        solution = new double[variableCount];
      if (COPT_GetLpSolution(prob, solution, null, null, null))
        ThrowOnError();
      return true;
    }

    public override void EndProblem()
    {
      // prob is zeroed after deletion so that a later Dispose skips it.
      COPT_DeleteProb(ref prob);
      prob = IntPtr.Zero;
    }

    /// <summary>
    /// Frees the problem first and then the environment it was created in; either handle may
    /// already be zero.
    /// </summary>
    public override void Dispose()
    {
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
    /// Carries only a fixed message, not the COPT return code.
    /// </summary>
    private static void ThrowOnError()
    {
      throw new LinearProgrammingException("The COPT library encountered an error.");
    }
  }
}

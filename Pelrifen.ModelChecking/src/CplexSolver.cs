/*
 * Adapts the CPLEX callable library to the LinearProgrammingSolver interface through P/Invoke. It
 * keeps one native environment handle for the solver's lifetime and one problem handle per
 * problem. A problem goes through StartProblem, CreateVariables, one of the objective methods,
 * AddConstraint calls, Solve and EndProblem. CreateVariables only records the count and bounds,
 * and the columns are created inside the objective method, so that method must run before any
 * constraint refers to a variable. A native setup call that returns true reports a failed status,
 * and ThrowOnError turns it into a LinearProgrammingException.
 */
using Pelrifen.Modularity;
using System.Runtime.InteropServices;

namespace Pelrifen.ModelChecking
{
    using IntPtr = nint;

    /// <summary>
    /// Linear programming solver based on the "Cplex" linear programming library.
    /// </summary>
    internal sealed class CplexSolver : LinearProgrammingSolver
    {
        /// <summary>
        /// Name and version of the CPLEX linear programming library.
        /// </summary>
        internal const string NameAndVersion = "CPLEX 22.1.1";

        /// <summary>
        /// Handle for CPLEX environment.
        /// </summary>
        private IntPtr env;
        /// <summary>
        /// Handle for a loaded LP problem.
        /// </summary>
        private IntPtr lp;
        /// <summary>
        /// Number of variables. Saved for <see cref="Solve(int, ref double[], LocationErrorHandler, CancellationToken)"/>.
        /// </summary>
        private int variableCount;
        /// <summary>
        /// Lower bound for variables.
        /// </summary>
        private double variableLowerBound;
        /// <summary>
        /// Upper bound for variables.
        /// </summary>
        private double variableUpperBound;
        /// <summary>
        /// Buffer for sense parameter.
        /// </summary>
        private readonly CplexConstraintType[] sense = new CplexConstraintType[1];
        /// <summary>
        /// Buffer for right-hand side parameter.
        /// </summary>
        private readonly double[] rhs = new double[1];
        /// <summary>
        /// Buffer for matrix beginning parameter.
        /// </summary>
        private readonly int[] rmatbeg = new int[1];

        public CplexSolver()
            : base(null, null)
        {
        }

        /// <summary>
        /// Opens the native environment and reports every failure through leh, returning false
        /// instead of throwing. The CPXopenCPLEX call loads the native library if it is not loaded
        /// yet, so a missing or unloadable library arrives here as one of the caught exceptions.
        /// </summary>
        public override bool Initialize(LocationErrorHandler leh)
        {
            try
            {
                this.env = CPXopenCPLEX(out _);
                // A zero handle means the library loaded but no environment was opened; the status
                // from the out parameter is discarded, so only a generic message is reported.
                if (this.env == IntPtr.Zero)
                {
                    leh(string.Empty, $"Could not initialise native {NameAndVersion} library.", Severity.Error);
                    return false;
                }

                return true;
            }
            catch (DllNotFoundException)
            {
                // FindLibrary is called again only to show in the message the path the name
                // resolves to.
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
        /// Picks the platform's file name, then tries the configured path, the application
        /// directory and, on Windows only, the default install folders, in that order. Example: on
        /// Linux a configured cplex-path of /opt/cplex/bin does not end with libcplex2211.so, so
        /// the result is /opt/cplex/bin/libcplex2211.so. A configured path that already ends in the
        /// file name is used unchanged.
        /// </summary>
        internal static string FindLibrary()
        {
            string name;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                name = "cplex2211.dll";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                name = "libcplex2211.dylib";
            }
            else
            {
                name = "libcplex2211.so";
            }

            // Check Config
            string? fullname = null;

            // A non-empty configured string wins outright; the folder search below runs only when
            // the value is absent, empty or not a string.
            if (!string.IsNullOrEmpty(Configuration.Get("Externals")["cplex-path"] as string))
            {
                fullname = (string)Configuration.Get("Externals")["cplex-path"];
                if (!fullname.EndsWith(name))
                {
                    fullname = Path.Combine(fullname, name);
                }
            }
            else
            {
                // Check application path and likely paths.
                string? dir = null;
                string? bindir = null;
                // Only Windows has known install folders; elsewhere dir stays null and only the
                // application directory is checked.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IBM\\ILOG");
                    bindir = "cplex\\bin\\x64_win64";
                }
                string apppath = Path.Combine(AppContext.BaseDirectory, name);
                if (File.Exists(apppath))
                {
                    fullname = apppath;
                }
                else if (dir != null && Directory.Exists(dir))
                {
                    // Matching folders are sorted in descending string order, so the lexically
                    // greatest name is tried first, and the loop stops at the first folder that
                    // holds the library. bindir is set together with dir, so it is not null here.
                    foreach (string dn in Directory.EnumerateDirectories(dir, "CPLEX_Studio221").OrderByDescending(s => s))
                    {
                        string path = Path.Combine(dn, bindir!, name);
                        if (File.Exists(path))
                        {
                            fullname = path;
                            break;
                        } 
                    }
                }
            }
            // If nothing is found, the bare file name is returned so the operating system's normal
            // library search can still try it.
            return fullname ?? name;
        }

        /// <summary>
        /// Only creates an empty native problem; the size hints are not used here. The creation
        /// status is discarded, and a zero handle becomes an exception.
        /// </summary>
        public override void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands)
        {
            this.lp = CPXcreateprob(this.env, out _, "mcsta_cplex_lp_model");
            if (this.lp == IntPtr.Zero)
                ThrowOnError();
        }

        /// <summary>
        /// Only stores the values; CreateVariablesWithObjective adds the columns later, so
        /// CPXnewcols can set objective coefficients in the same call.
        /// </summary>
        public override void CreateVariables(int variableCount, double lowerBound, double upperBound)
        {
            this.variableCount = variableCount;
            this.variableLowerBound = lowerBound;
            this.variableUpperBound = upperBound;
        }

        /// <summary>
        /// Adds variableCount columns with the stored bounds. Where a bound equals the library
        /// default, it passes null so that no array has to be filled. Example: bounds 0 and +∞ pass
        /// null for both, while bounds -1 and 1 pass two arrays of variableCount entries. A null
        /// objectiveCoefficients gives every column a zero objective coefficient.
        /// </summary>
        private void CreateVariablesWithObjective(double[]? objectiveCoefficients)
        {
            double[]? lb = null;
            if (this.variableLowerBound != 0.0)
            {
                lb = new double[this.variableCount];
                for (int i = 0; i < lb.Length; i++)
                    lb[i] = this.variableLowerBound;
            }
            double[]? ub = null;
            if (!double.IsPositiveInfinity(this.variableUpperBound))
            {
                ub = new double[this.variableCount];
                for (int i = 0; i < ub.Length; i++)
                    ub[i] = this.variableUpperBound;
            }

            if (CPXnewcols(this.env, this.lp, this.variableCount, objectiveCoefficients, lb, ub, null, IntPtr.Zero))
                ThrowOnError();
        }

        /// <summary>
        /// Creates the columns with a zero objective, then sets the sense and overwrites the
        /// coefficients of the first count listed variables.
        /// </summary>
        public override void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize)
        {
            CreateVariablesWithObjective(null);

            if (CPXchgobjsen(this.env, this.lp, maximize ? CplexObjectiveSense.Maximize : CplexObjectiveSense.Minimize))
                ThrowOnError();
            if (CPXchgobj(this.env, this.lp, count, variables, coefficients))
                ThrowOnError();
        }

        /// <summary>
        /// Same steps as CreateObjective, with one coefficient of 1 on the given variable.
        /// </summary>
        public override void CreateSingleVariableObjective(int variable, bool maximize)
        {
            CreateVariablesWithObjective(null);

            if (CPXchgobjsen(this.env, this.lp, maximize ? CplexObjectiveSense.Maximize : CplexObjectiveSense.Minimize))
                ThrowOnError();
            if (CPXchgobj(this.env, this.lp, 1, [variable], [1.0]))
                ThrowOnError();
        }

        /// <summary>
        /// The coefficients, 1 for every variable, go in through CPXnewcols instead of a later
        /// CPXchgobj call, so the objective is the sum of all variables. That is why the sense is
        /// set before the columns exist.
        /// </summary>
        public override void CreateAllVariablesObjective(bool maximize)
        {
            double[] objectiveCoefficients = new double[this.variableCount];
            for (int i = 0; i < objectiveCoefficients.Length; i++)
                objectiveCoefficients[i] = 1.0;

            if (CPXchgobjsen(this.env, this.lp, maximize ? CplexObjectiveSense.Maximize : CplexObjectiveSense.Minimize))
                ThrowOnError();
            CreateVariablesWithObjective(objectiveCoefficients);
        }

        /// <summary>
        /// Adds one row through the shared one-element buffers. rmatbeg stays 0 because the single
        /// row's entries start at index 0 of variables and coefficients. ccnt is 0, so every index
        /// in variables must name a column that already exists. Example: count 2, variables {0, 3},
        /// coefficients {1, -2}, greaterThanOrEqual true and offset 5 add x0 - 2·x3 &gt;= 5.
        /// </summary>
        public override void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset)
        {
            this.sense[0] = greaterThanOrEqual ? CplexConstraintType.GreaterThanOrEqual : CplexConstraintType.LessThanOrEqual;
            this.rhs[0] = offset;
            if (CPXaddrows(this.env, this.lp, 0, 1, count, this.rhs, this.sense, this.rmatbeg, variables, coefficients, IntPtr.Zero, IntPtr.Zero))
                ThrowOnError();
        }

        /// <summary>
        /// Runs the optimizer and maps the status to warnings or errors reported through leh.
        /// Values are copied only on an optimal status. Asking for more values than there are
        /// variables throws before solving.
        /// </summary>
        public override bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct)
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(count, this.variableCount);

            // An optimizer failure is reported and returns false, unlike the setup calls, which
            // throw.
            if (CPXlpopt(this.env, this.lp))
            {
                leh(string.Empty, "Error solving the linear program.", Severity.Error);
                return false;
            }
            switch (CPXgetstat(this.env, this.lp))
            {
                // The two near-optimal statuses warn and then continue into the optimal case, so
                // their solution is still returned.
                case CplexSolutionStatus.CPX_STAT_OPTIMAL_INFEAS:
                    leh(string.Empty, "The linear programming solver found an optimal solution, but it has infeasibilities after unscaling.", Severity.Warning);
                    goto case CplexSolutionStatus.CPX_STAT_OPTIMAL;
                case CplexSolutionStatus.CPX_STAT_OPTIMAL_FACE_UNBOUNDED:
                    leh(string.Empty, "The linear programming solver found an optimal solution, but the model has an unbounded optimal face.", Severity.Warning);
                    goto case CplexSolutionStatus.CPX_STAT_OPTIMAL;
                case CplexSolutionStatus.CPX_STAT_INForUNBD:
                    leh(string.Empty, "The linear program is infeasible or unbounded.", Severity.Error);
                    return false;
                case CplexSolutionStatus.CPX_STAT_INFEASIBLE:
                    leh(string.Empty, "The linear program is infeasible.", Severity.Error);
                    return false;
                case CplexSolutionStatus.CPX_STAT_UNBOUNDED:
                    leh(string.Empty, "The linear program is unbounded.", Severity.Error);
                    return false;
                // A user abort returns false without any message.
                case CplexSolutionStatus.CPX_STAT_ABORT_USER:
                    return false;
                case CplexSolutionStatus.CPX_STAT_OPTIMAL:
                    // The caller's array is reused when it is long enough, and only entries 0 to
                    // count - 1 are written. Example: with count 4, a 10-element array keeps its
                    // length, while a null or 3-element array is replaced by a new 4-element
                    // array.
                    if (solution == null || solution.Length < count)
                        solution = new double[count];
                    // CPXgetx takes an inclusive range, hence count - 1 as the last index.
                    if (CPXgetx(this.env, this.lp, solution, 0, count - 1))
                        ThrowOnError();
                    return true;
                // Every other status, including the limit aborts, counts as no optimal solution.
                default:
                    leh(string.Empty, "The linear programming solver did not find an optimal solution.", Severity.Error);
                    return false;
            }
        }

        /// <summary>
        /// Frees only the problem, so the next StartProblem creates a fresh one in the same
        /// environment. The handle is zeroed so that Dispose does not free it again.
        /// </summary>
        public override void EndProblem()
        {
            _ = CPXfreeprob(this.env, ref this.lp);
            this.lp = IntPtr.Zero;
        }

        /// <summary>
        /// Frees the problem before closing the environment it was created in. Each handle is
        /// zeroed, so a second Dispose does nothing.
        /// </summary>
        public override void Dispose()
        {
            if (this.lp != IntPtr.Zero)
            {
                _ = CPXfreeprob(this.env, ref this.lp);
                this.lp = IntPtr.Zero;
            }
            if (this.env != IntPtr.Zero)
            {
                _ = CPXcloseCPLEX(ref this.env);
                this.env = IntPtr.Zero;
            }
        }

        private static void ThrowOnError()
        {
            throw new LinearProgrammingException($"The {NameAndVersion} library encountered an error.");
        }

        public override string Name => NameAndVersion;

        /// <summary>
        /// Row sense codes as single characters, marshaled one byte per entry in the sense array.
        /// </summary>
        private enum CplexConstraintType : byte
        {
            LessThanOrEqual = (byte)'L',
            Equal = (byte)'E',
            GreaterThanOrEqual = (byte)'G',
            Ranged = (byte)'R'
        }

        private enum CplexObjectiveSense
        {
            Minimize = 1,
            Maximize = -1
        }

        /// <summary>
        /// Status codes returned by CPXgetstat; Solve names only a few of them and treats the rest
        /// as no optimal solution.
        /// </summary>
        private enum CplexSolutionStatus
        {
            CPX_STAT_ABORT_DETTIME_LIM = 25,
            CPX_STAT_ABORT_DUAL_OBJ_LIM = 22,
            CPX_STAT_ABORT_IT_LIM = 10,
            CPX_STAT_ABORT_OBJ_LIM = 12,
            CPX_STAT_ABORT_PRIM_OBJ_LIM = 21,
            CPX_STAT_ABORT_TIME_LIM = 11,
            CPX_STAT_ABORT_USER = 13,
            CPX_STAT_BENDERS_NUM_BEST = 41,
            CPX_STAT_CONFLICT_ABORT_CONTRADICTION = 32,
            CPX_STAT_CONFLICT_ABORT_DETTIME_LIM = 39,
            CPX_STAT_CONFLICT_ABORT_IT_LIM = 34,
            CPX_STAT_CONFLICT_ABORT_MEM_LIM = 37,
            CPX_STAT_CONFLICT_ABORT_NODE_LIM = 35,
            CPX_STAT_CONFLICT_ABORT_OBJ_LIM = 36,
            CPX_STAT_CONFLICT_ABORT_TIME_LIM = 33,
            CPX_STAT_CONFLICT_ABORT_USER = 38,
            CPX_STAT_CONFLICT_FEASIBLE = 30,
            CPX_STAT_CONFLICT_MINIMAL = 31,
            CPX_STAT_FEASIBLE = 23,
            CPX_STAT_FEASIBLE_RELAXED_INF = 16,
            CPX_STAT_FEASIBLE_RELAXED_QUAD = 18,
            CPX_STAT_FEASIBLE_RELAXED_SUM = 14,
            CPX_STAT_FIRSTORDER = 24,
            CPX_STAT_INFEASIBLE = 3,
            CPX_STAT_INForUNBD = 4,
            CPX_STAT_MULTIOBJ_INFEASIBLE = 302,
            CPX_STAT_MULTIOBJ_INForUNBD = 303,
            CPX_STAT_MULTIOBJ_NON_OPTIMAL = 305,
            CPX_STAT_MULTIOBJ_OPTIMAL = 301,
            CPX_STAT_MULTIOBJ_STOPPED = 306,
            CPX_STAT_MULTIOBJ_UNBOUNDED = 304,
            CPX_STAT_NUM_BEST = 6,
            CPX_STAT_OPTIMAL = 1,
            CPX_STAT_OPTIMAL_FACE_UNBOUNDED = 20,
            CPX_STAT_OPTIMAL_INFEAS = 5,
            CPX_STAT_OPTIMAL_RELAXED_INF = 17,
            CPX_STAT_OPTIMAL_RELAXED_QUAD = 19,
            CPX_STAT_OPTIMAL_RELAXED_SUM = 15,
            CPX_STAT_UNBOUNDED = 2,
            CPX_STAT_UNKNOWN = 0
        }

        /// <summary>
        /// Every import names the library cplex2211; DllImportResolver maps that name to the path
        /// from FindLibrary.
        /// </summary>
        [DllImport("cplex2211")]
        private static extern bool CPXaddrows(IntPtr env, IntPtr lp, int ccnt, int rcnt, int nzcnt, double[] rhs, CplexConstraintType[] sense, int[] rmatbeg, int[] rmatind, double[] rmatval, IntPtr colname, IntPtr rowname);

        [DllImport("cplex2211")]
        private static extern bool CPXchgobj(IntPtr env, IntPtr lp, int cnt, int[] indices, double[] values);

        [DllImport("cplex2211")]
        private static extern bool CPXchgobjsen(IntPtr env, IntPtr lp, CplexObjectiveSense maxormin);

        [DllImport("cplex2211")]
        private static extern bool CPXcloseCPLEX(ref IntPtr env_p);

        /// <summary>
        /// The problem name is marshaled as a UTF-8 string.
        /// </summary>
        [DllImport("cplex2211")]
        private static extern IntPtr CPXcreateprob(IntPtr env, out int status_p, [MarshalAs(UnmanagedType.LPUTF8Str)] string probname_str);

        [DllImport("cplex2211")]
        private static extern bool CPXfreeprob(IntPtr env, ref IntPtr lp_p);

        [DllImport("cplex2211")]
        private static extern CplexSolutionStatus CPXgetstat(IntPtr env, IntPtr lp);

        [DllImport("cplex2211")]
        private static extern bool CPXgetx(IntPtr env, IntPtr lp, double[] x, int begin, int end);
        
        [DllImport("cplex2211")]
        private static extern bool CPXlpopt(IntPtr env, IntPtr lp);

        [DllImport("cplex2211")]
        private static extern bool CPXnewcols(IntPtr env, IntPtr lp, int ccnt, double[]? obj, double[]? lb, double[]? ub, byte[]? xctype, IntPtr colname);

        [DllImport("cplex2211")]
        private static extern IntPtr CPXopenCPLEX(out int status_p);
    }
}

// Stands in for the HiGHS C# wrapper (highs_csharp_api: HighsLpSolver, HighsStatus,
// HighsModelStatus, HighsObjectiveSense, HighsLpModel) that Pelrifen.ModelChecking's HighsSolver
// uses. The LP is solved by the HiGHS back end that Google.OrTools carries.
using System.Collections.Concurrent;
using Google.OrTools.LinearSolver;

namespace Highs;

public enum HighsStatus
{
	kError = -1,
	kOk = 0,
	kWarning = 1,
}

public enum HighsModelStatus
{
	kNotset = 0,
	kLoadError,
	kModelError,
	kPresolveError,
	kSolveError,
	kPostsolveError,
	kModelEmpty,
	kOptimal,
	kInfeasible,
	kUnboundedOrInfeasible,
	kUnbounded,
	kObjectiveBound,
	kObjectiveTarget,
	kTimeLimit,
	kIterationLimit,
	kUnknown,
}

public enum HighsObjectiveSense
{
	kMinimize = 1,
	kMaximize = -1,
}

public enum HighsMatrixFormat
{
	kColwise = 1,
	kRowwise = 2,
}

/// <summary>
/// An LP in HiGHS' array form: column costs and bounds, row bounds and the constraint matrix
/// (row-wise or column-wise: start offsets, indices and values).
/// </summary>
public sealed class HighsLpModel
{
	public double[] colcost;
	public double[] collower;
	public double[] colupper;
	public double[] rowlower;
	public double[] rowupper;
	public int[] astart;
	public int[] aindex;
	public double[] avalue;
	public HighsMatrixFormat a_format = HighsMatrixFormat.kColwise;
	public HighsObjectiveSense sense = HighsObjectiveSense.kMinimize;
	public double offset;

	public HighsLpModel(double[] colcost, double[] collower, double[] colupper, double[] rowlower, double[] rowupper,
		int[] astart, int[] aindex, double[] avalue, HighsMatrixFormat a_format = HighsMatrixFormat.kColwise,
		HighsObjectiveSense sense = HighsObjectiveSense.kMinimize, double offset = 0)
	{
		this.colcost = colcost;
		this.collower = collower;
		this.colupper = colupper;
		this.rowlower = rowlower;
		this.rowupper = rowupper;
		this.astart = astart;
		this.aindex = aindex;
		this.avalue = avalue;
		this.a_format = a_format;
		this.sense = sense;
		this.offset = offset;
	}
}

public sealed class HighsLpSolver : IDisposable
{
	/// <summary>
	/// Handles of the live solvers: the wrapper's native handle is a number here that the static
	/// entry points map back to their solver.
	/// </summary>
	private static readonly ConcurrentDictionary<nint, HighsLpSolver> Instances = new();
	private static long nextHandle;

	private readonly nint highs;
	private readonly Dictionary<string, object> options = new();

	private int numCol, numRow;
	private HighsLpModel? model;
	private double[]? colValue;
	private double[]? rowValue;
	private double[]? colDual;
	private double[]? rowDual;
	private double objectiveValue;
	private HighsModelStatus modelStatus = HighsModelStatus.kNotset;

	public HighsLpSolver()
	{
		this.highs = (nint)Interlocked.Increment(ref nextHandle);
		Instances[this.highs] = this;
	}

	/// <summary>
	/// Any name is stored and kOk returned, unlike HiGHS, which answers kError for an unknown
	/// option or one that is not boolean; the stored values are only handed over as text when run
	/// builds the solver.
	/// </summary>
	public HighsStatus setBoolOptionValue(string option, int value)
	{
		this.options[option] = value != 0;
		return HighsStatus.kOk;
	}

	/// <summary>
	/// Passes an LP; the arrays are kept as given until the model is cleared.
	/// </summary>
	public HighsStatus passLp(HighsLpModel model)
	{
		if (model.colcost == null || model.collower == null || model.colupper == null)
			return HighsStatus.kError;
		// The model object is kept by reference, so changes to its arrays before run are seen
		// then; HiGHS copies the LP when it is passed.
		this.model = model;
		this.numCol = model.colcost.Length;
		this.numRow = model.rowlower?.Length ?? 0;
		this.modelStatus = HighsModelStatus.kNotset;
		return HighsStatus.kOk;
	}

	/// <summary>
	/// The native entry point of the same name: an LP given by counts and arrays that may be longer
	/// than the counts.
	/// </summary>
	public static int Highs_passLp(nint highs, int numcol, int numrow, int numnz, int aformat, int sense, double offset,
		double[]? colcost, double[]? collower, double[]? colupper, double[]? rowlower, double[]? rowupper,
		int[]? astart, int[]? aindex, double[]? avalue)
	{
		if (!Instances.TryGetValue(highs, out var solver))
			return (int)HighsStatus.kError;
		static T[] Take<T>(T[]? a, int n) => a == null ? new T[n] : a.Length == n ? a : a[..n];
		var model = new HighsLpModel(Take(colcost, numcol), Take(collower, numcol), Take(colupper, numcol),
			Take(rowlower, numrow), Take(rowupper, numrow), Take(astart, aformat == (int)HighsMatrixFormat.kRowwise ? numrow : numcol),
			Take(aindex, numnz), Take(avalue, numnz), (HighsMatrixFormat)aformat, (HighsObjectiveSense)sense, offset);
		return (int)solver.passLp(model);
	}

	public HighsStatus run()
	{
		var m = this.model;
		if (m == null)
		{
			this.modelStatus = HighsModelStatus.kModelEmpty;
			return HighsStatus.kOk;
		}
		// When OR-Tools has no HiGHS back end, GLOP solves the LP instead.
		using var solver = Solver.CreateSolver("HIGHS") ?? Solver.CreateSolver("GLOP");
		if (solver == null)
		{
			this.modelStatus = HighsModelStatus.kSolveError;
			return HighsStatus.kError;
		}
		// The options go to HiGHS as its own "name=value" lines (OR-Tools takes them, though it
		// answers false for HiGHS).
		solver.SetSolverSpecificParametersAsString(string.Concat(this.options.Select(o => o.Key + "=" + ((bool)o.Value ? "true" : "false") + "\n")));
		var vars = new Variable[this.numCol];
		for (var j = 0; j < this.numCol; j++)
			vars[j] = solver.MakeNumVar(m.collower[j], m.colupper[j], "x" + j);
		var rows = new Constraint[this.numRow];
		for (var i = 0; i < this.numRow; i++)
			rows[i] = solver.MakeConstraint(m.rowlower[i], m.rowupper[i], "r" + i);
		var nnz = m.avalue?.Length ?? 0;
		if (m.a_format == HighsMatrixFormat.kRowwise)
		{
			for (var i = 0; i < this.numRow; i++)
			{
				var end = i + 1 < this.numRow ? m.astart[i + 1] : nnz;
				for (var k = m.astart[i]; k < end; k++)
					rows[i].SetCoefficient(vars[m.aindex[k]], rows[i].GetCoefficient(vars[m.aindex[k]]) + m.avalue[k]);
			}
		}
		else
		{
			for (var j = 0; j < this.numCol; j++)
			{
				var end = j + 1 < this.numCol ? m.astart[j + 1] : nnz;
				for (var k = m.astart[j]; k < end; k++)
					rows[m.aindex[k]].SetCoefficient(vars[j], rows[m.aindex[k]].GetCoefficient(vars[j]) + m.avalue[k]);
			}
		}
		var objective = solver.Objective();
		for (var j = 0; j < this.numCol; j++)
			if (m.colcost[j] != 0)
				objective.SetCoefficient(vars[j], m.colcost[j]);
		objective.SetOffset(m.offset);
		if (m.sense == HighsObjectiveSense.kMaximize) objective.SetMaximization();
		else objective.SetMinimization();

		var status = solver.Solve();
		switch (status)
		{
			case Solver.ResultStatus.OPTIMAL:
				this.modelStatus = HighsModelStatus.kOptimal;
				break;
			case Solver.ResultStatus.INFEASIBLE:
				this.modelStatus = HighsModelStatus.kInfeasible;
				return HighsStatus.kOk;
			case Solver.ResultStatus.UNBOUNDED:
				this.modelStatus = HighsModelStatus.kUnbounded;
				return HighsStatus.kOk;
			case Solver.ResultStatus.ABNORMAL:
				this.modelStatus = HighsModelStatus.kSolveError;
				return HighsStatus.kError;
			// Any other OR-Tools result, such as a limit reached, becomes kUnknown with kWarning,
			// where HiGHS would name the limit, for example kTimeLimit.
			default:
				this.modelStatus = HighsModelStatus.kUnknown;
				return HighsStatus.kWarning;
		}
		this.colValue = new double[this.numCol];
		this.colDual = new double[this.numCol];
		for (var j = 0; j < this.numCol; j++)
		{
			this.colValue[j] = vars[j].SolutionValue();
			this.colDual[j] = vars[j].ReducedCost();
		}
		this.rowValue = new double[this.numRow];
		this.rowDual = new double[this.numRow];
		for (var i = 0; i < this.numRow; i++)
		{
			this.rowDual[i] = rows[i].DualValue();
			double activity = 0;
			var end = m.a_format == HighsMatrixFormat.kRowwise ? (i + 1 < this.numRow ? m.astart[i + 1] : nnz) : 0;
			if (m.a_format == HighsMatrixFormat.kRowwise)
				for (var k = m.astart[i]; k < end; k++) activity += m.avalue[k] * this.colValue[m.aindex[k]];
			this.rowValue[i] = activity;
		}
		if (m.a_format != HighsMatrixFormat.kRowwise)
			for (var j = 0; j < this.numCol; j++)
			{
				var end = j + 1 < this.numCol ? m.astart[j + 1] : nnz;
				for (var k = m.astart[j]; k < end; k++) this.rowValue[m.aindex[k]] += m.avalue[k] * this.colValue[j];
			}
		this.objectiveValue = objective.Value();
		return HighsStatus.kOk;
	}

	public HighsModelStatus GetModelStatus() => this.modelStatus;

	/// <summary>
	/// The native solution getter: copies the column values, column duals, row values and row duals
	/// into the arrays given (any may be null).
	/// </summary>
	private static HighsStatus Highs_getSolution(nint highs, double[]? colvalue, double[]? coldual, double[]? rowvalue, double[]? rowdual)
	{
		if (!Instances.TryGetValue(highs, out var solver) || solver.modelStatus != HighsModelStatus.kOptimal)
			return HighsStatus.kError;
		if (colvalue != null) solver.colValue.AsSpan().CopyTo(colvalue);
		if (coldual != null) solver.colDual.AsSpan().CopyTo(coldual);
		if (rowvalue != null) solver.rowValue.AsSpan().CopyTo(rowvalue);
		if (rowdual != null) solver.rowDual.AsSpan().CopyTo(rowdual);
		return HighsStatus.kOk;
	}

	public HighsStatus clearSolver()
	{
		this.colValue = this.rowValue = this.colDual = this.rowDual = null;
		this.objectiveValue = 0;
		this.modelStatus = HighsModelStatus.kNotset;
		return HighsStatus.kOk;
	}

	public HighsStatus clearModel()
	{
		this.model = null;
		this.numCol = this.numRow = 0;
		return this.clearSolver();
	}

	public void Dispose()
	{
		Instances.TryRemove(this.highs, out _);
	}
}

using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Abstract base class for linear programming solvers.
/// </summary>
/// <remarks>
/// Attempts to replicate the old MathProgBase SolverInterface.jl API released in
/// Julia 0.4, which is not available in current versions of Julia.
/// </remarks>
internal abstract class LinearProgrammingSolver : IDisposable
{
    /// <summary>
    /// The value `1` represented as a `double[]`.
    /// </summary>
    /// <remarks>
    /// Use this instead of a literal 'new double[] { 1.0 }' to decrease
    /// GC pressure.
    /// </remarks>
    protected static readonly double[] SingleOneDoubleArray = [1.0];

    /// <summary>
    /// Initialize this solver.
    /// </summary>
    /// <param name="leh">Delegate as a sink for output of solver.</param>
    /// <returns>If the solver has been correctly initialized (<c>true</c>) or not (<c>false</c>).</returns>
    public abstract bool Initialize(LocationErrorHandler leh);

    /// <summary>
    /// Begin defining a new problem.
    /// </summary>
    /// <param name="variableCount">The number of variables in the problem.</param>
    /// <param name="maximumNumberOfConstraints">The maximmum number of constraints in the problem (for preallocating buffers).</param>
    /// <param name="maximumNumberOfSummands">The maximmum number of summands in the problem (for preallocating buffers).</param>
    public abstract void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands);

    /// <summary>
    /// Create variables.
    /// </summary>
    /// <param name="variableCount">The number of variables</param>
    /// <param name="lowerBound">The lower bound of all variables.</param>
    /// <param name="upperBound">The upper bound of all variables.</param>
    public abstract void CreateVariables(int variableCount, double lowerBound, double upperBound);

    /// <summary>
    /// Creates the objective function.
    /// </summary>
    /// <param name="count">The number terms with non-zero coefficients.</param>
    /// <param name="variables">The variables that have coefficients.</param>
    /// <param name="coefficients">The coefficients of each variable.</param>
    /// <param name="maximize">If the objective function should be maximized (<c>true</c>) or minimized (<c>false</c>).</param>
    public abstract void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize);

    /// <summary>
    /// Create an objective function of only with the single <paramref name="variable"/>.
    /// </summary>
    /// <remarks>
    /// Using this could potentially be used for faster sub-model checking.
    /// </remarks>
    /// <param name="variable">The single variable to create the objective function with.</param>
    /// <param name="maximize">If the objective function should be maximized (<c>true</c>) or minimized (<c>false</c>).</param>
    public abstract void CreateSingleVariableObjective(int variable, bool maximize);

    /// <summary>
    /// Create an objective function with all of the variables.
    /// </summary>
    /// <remarks>
    /// Using this could potentially be used for faster sub-model checking.
    /// </remarks>
    /// <param name="maximize">If the objective function should be maximized (<c>true</c>) or minimized (<c>false</c>).</param>
    public abstract void CreateAllVariablesObjective(bool maximize);

    /// <summary>
    /// Adds constraints to the problem.
    /// </summary>
    /// <param name="count">The number of terms with non-zero coefficients.</param>
    /// <param name="variables">The variables that have coefficients.</param>
    /// <param name="coefficients">The coefficients of each variable.</param>
    /// <param name="greaterThanOrEqual">If the constraint is greater than or less-than or
    /// equal to <paramref name="offset"/> (<c>true</c>) or otherwise (<c>false</c>).</param>
    /// <param name="offset">The offset on the other side of the inequality.</param>
    public abstract void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset);

    /// <summary>
    /// Solves this problem.
    /// </summary>
    /// <param name="count">The number of variables to return solutions for.</param>
    /// <param name="solution">An existing array to store the solutions (if it is large enough), or <see langword="null"/> to create a new one.</param>
    /// <param name="leh">Delegate as a sink for output of solver.</param>
    /// <param name="ct"><see cref="CancellationToken"/> to request no other tasks do expensive work.</param>
    /// <returns>The <paramref name="solution"/> if calculation was successful.</returns>
    public abstract bool Solve(int count, ref double[]? solution, LocationErrorHandler leh, CancellationToken ct);

    /// <summary>
    /// Solves this problem for a single variable.
    /// </summary>
    /// <remarks>
    /// The default implementation calls <see cref="Solve(int, ref double[], LocationErrorHandler, CancellationToken)"/>.
    /// </remarks>
    /// <param name="leh">Delegate as a sink for output of solver.</param>
    /// <param name="ct"><see cref="CancellationToken"/> to request no other tasks do expensive work.</param>
    /// <returns>The solution if calculation was successful.</returns>
    public virtual double? Solve(LocationErrorHandler leh, CancellationToken ct)
    {
        // A null array lets the overriding Solve allocate one, and a count of 1 means only the
        // value of variable 0 is requested.
        double[]? solution = null;
        // The array is indexed only after Solve returned true; failure gives null, which a caller
        // can tell apart from a solved value of 0.
        return Solve(1, ref solution, leh, ct) ? solution![0] : null;
    }

    /// <summary>
    /// End the definition of a problem.
    /// </summary>
    public abstract void EndProblem();

    /// <inheritdoc/>
    public abstract void Dispose();

    /// <summary>
    /// The name of library and its version used to solve the models.
    /// </summary>
    public abstract string Name { get; }
}

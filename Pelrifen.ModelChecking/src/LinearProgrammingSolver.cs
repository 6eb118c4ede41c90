/*
 * Abstract contract for the native linear programming back ends, which build and solve one problem
 * through a fixed order of calls. A caller checks the library with Initialize. StartProblem,
 * CreateVariables, one of the objective methods and any number of AddConstraint calls then build
 * the problem. Solve returns the variable values, and EndProblem closes the problem. The optional
 * feasibility tolerances are kept as properties that subclasses may change.
 */
using System;
using System.Threading;
using Pelrifen.ModelChecking.Symblicit;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking;

internal abstract class LinearProgrammingSolver(double? primalFeasibilityTolerance = null, double? dualFeasibilityTolerance = null) : IDisposable
{
    public double? PrimalFeasibilityTolerance { get; protected set; } = primalFeasibilityTolerance;

    public double? DualFeasibilityTolerance { get; protected set; } = dualFeasibilityTolerance;

    /// <summary>
    /// Shared one-element coefficient array for single-variable objectives, whose only coefficient
    /// is 1.
    /// </summary>
    protected static readonly double[] SingleOneDoubleArray = [1.0];

    public abstract bool Initialize(LocationErrorHandler leh);

    public abstract void StartProblem(int variableCount, long maximumNumberOfConstraints, long maximumNumberOfSummands);

    public abstract void CreateVariables(int variableCount, double lowerBound, double upperBound);

    public abstract void CreateObjective(int count, int[] variables, double[] coefficients, bool maximize);

    public abstract void CreateSingleVariableObjective(int variable, bool maximize);

    public abstract void CreateAllVariablesObjective(bool maximize);

    public abstract void AddConstraint(int count, int[] variables, double[] coefficients, bool greaterThanOrEqual, double offset);

    public abstract bool Solve(int count, ref double[] solution, LocationErrorHandler leh, CancellationToken ct);

    public virtual double? Solve(LocationErrorHandler leh, CancellationToken ct)
    {
        double[] unused = null;
        // Passes a null array and a count of 1, so an override that returns true must allocate the
        // array before element 0 is read.
        return Solve(1, ref unused, leh, ct) ? unused[0] : null;
    }

    public abstract void EndProblem();

    public abstract void Dispose();

    public abstract string Name { get; }
}

/*
 * Builds network-level answers by asking each automaton in components and combining the replies:
 * symbolic initial states, invariants and guards are ANDed together, interval and zone constraints
 * are narrowed one component after another, rates are multiplied and updates are joined into one
 * array. Transitions come from a per-thread Synchroniser driven by edgeLabels and
 * syncIndexVectors, which this class reads but never assigns. Jumps are handed to the abstract
 * JumpComponents of the derived type. NetworkCompilationState pairs an AutomataNetwork with its
 * CompiledState and forwards the compiled state types and configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Modularity;

using Boolean = Pelrifen.Exploration.Formulas.Boolean;

namespace Pelrifen.Exploration.Compiled;

/// <summary>
/// Represents the base class of a compiled network transition system.
/// </summary>
public abstract class NetworkBase<T, TT> : Network<T>
    where T : struct, IState<T>
    where TT : struct
{
#pragma warning disable
    /// <summary>
    /// Not assigned in this class. GetTransitions reads its Length to size the synchroniser, so a
    /// derived type has to set it before the first call.
    /// </summary>
    protected string[] edgeLabels;
    /// <summary>
    /// Not assigned here. It is passed unchanged to Synchroniser.Synchronise by GetTransitions.
    /// </summary>
    protected SyncIndexVector[] syncIndexVectors;
    protected Pair<string, Type>[] parameters;
    private readonly ExplorationConfiguration config;
#pragma warning restore
    /// <summary>
    /// Position i here matches position i in Synchronisation.Transitions, which the guard, rate and
    /// update methods rely on when they index components[i].
    /// </summary>
    private readonly AutomatonBase<T, TT>[] components;
    private readonly StateVariableInfo[] stateVariables;
    private readonly int[] symbolicConstantIndices;
    private readonly string[] symbolicConstantNames;
    private readonly int[] symbolicClockVariableIndices;
    private readonly string[] symbolicClockVariableNames;
    private readonly int[] symbolicContinuousVariableIndices;
    private readonly string[] symbolicContinuousVariableNames;

    /// <summary>
    /// Supplies the network-wide part of the initial condition, which GetSymbolicInitialStates uses
    /// as the starting formula before it folds in each component.
    /// </summary>
    protected abstract Formula GetSymbolicGlobalInitialStates();

    /// <summary>
    /// Because of ThreadStatic, each thread lazily creates and reuses its own instance, so
    /// concurrent GetTransitions calls do not share working state. The field is static, so it is
    /// shared by all networks of the same closed generic type on that thread.
    /// </summary>
    [ThreadStatic]
    private static Synchroniser<T>? syncSet;

    protected NetworkBase(
        string config,
        AutomatonBase<T, TT>[] components,
        StateVariableInfo[] stateVariables,
        int[] symbolicConstantIndices,
        string[] symbolicConstantNames,
        int[] symbolicClockVariableIndices,
        string[] symbolicClockVariableNames,
        int[] symbolicContinuousVariableIndices,
        string[] symbolicContinuousVariableNames)
    {
        // The configuration arrives as a roundtrip string and is parsed once here. Configuration
        // then returns this same parsed object.
        this.config = ExplorationConfiguration.FromRoundtripString(config);
        this.components = components;
        this.stateVariables = stateVariables;
        this.symbolicConstantIndices = symbolicConstantIndices;
        this.symbolicConstantNames = symbolicConstantNames;
        this.symbolicClockVariableIndices = symbolicClockVariableIndices;
        this.symbolicClockVariableNames = symbolicClockVariableNames;
        this.symbolicContinuousVariableIndices = symbolicContinuousVariableIndices;
        this.symbolicContinuousVariableNames = symbolicContinuousVariableNames;
    }

    protected void Initialise()
    {
    }

    /// <inheritdoc/>
    public override ExplorationConfiguration Configuration => config;
    /// <inheritdoc/>
    public override Component<T>[] Components => components;
    /// <inheritdoc/>
    public override StateVariableInfo[] StateVariables => stateVariables;
    /// <inheritdoc/>
    public override string[] EdgeLabels => edgeLabels;
    /// <summary>
    /// Returns the same array as Components, typed as AutomatonBase so internal callers can use its
    /// members directly.
    /// </summary>
    internal AutomatonBase<T, TT>[] Automata => components;
    /// <inheritdoc/>
    public override int[] SymbolicConstantIndices => symbolicConstantIndices;
    /// <inheritdoc/>
    public override string[] SymbolicConstantNames => symbolicConstantNames;
    /// <inheritdoc/>
    public override int[] SymbolicClockVariableIndices => symbolicClockVariableIndices;
    /// <inheritdoc/>
    public override string[] SymbolicClockVariableNames => symbolicClockVariableNames;
    /// <inheritdoc/>
    public override int[] SymbolicContinuousVariableIndices => symbolicContinuousVariableIndices;
    /// <inheritdoc/>
    public override string[] SymbolicContinuousVariableNames => symbolicContinuousVariableNames;

    /// <inheritdoc/>
    public override Formula GetSymbolicInitialStates()
    {
        // The result is built as a left-nested AND. For example, a global True and components
        // giving x>0, True and y<3 end as And(x>0, y<3).
        var formula = GetSymbolicGlobalInitialStates();
        for (var i = 0; i < components.Length; i++)
        {
            var componentFormula = components[i].GetSymbolicInitialStates();
            // A True accumulator is replaced outright, so no redundant And(True, c) node is ever
            // built.
            if (formula == Boolean.True)
            {
                formula = componentFormula;
            }
            else if (componentFormula == Boolean.False)
            {
                // A False component ends the loop early with False, as long as the accumulator is
                // no longer True.
                return Boolean.False;
            }
            else if (componentFormula != Boolean.True)
            {
                formula = new Operation(Operator.And, formula, componentFormula);
            }
        }
        return formula;
    }

    /// <inheritdoc/>
    public sealed override Synchronisation[] GetTransitions(ref T state, bool excludeCurrentlyDisabledTransitions = false)
    {
        // The synchroniser is sized from the component count and the label count the first time it
        // is used on the current thread.
        syncSet ??= new Synchroniser<T>(components.Length, edgeLabels.Length);
        return syncSet.Synchronise(this, syncIndexVectors!, ref state, excludeCurrentlyDisabledTransitions);
    }

    /// <inheritdoc/>
    public sealed override bool GetInvariant(ref T state)
    {
        // Short-circuits at the first component whose invariant fails, so later components are not
        // evaluated.
        foreach (var component in components)
        {
            if (!component.GetInvariant(ref state))
            {
                return false;
            }
        }
        return true;
    }

    /// <inheritdoc/>
    public sealed override Formula GetSymbolicInvariant(ref T state)
    {
        // Uses the same folding as GetSymbolicInitialStates, but starts from True instead of a
        // global formula.
        Formula formula = Boolean.True;
        foreach (var component in components)
        {
            var componentFormula = component.GetSymbolicInvariant(ref state);
            if (formula == Boolean.True)
            {
                formula = componentFormula;
            }
            else if (componentFormula == Boolean.False)
            {
                return Boolean.False;
            }
            else if (componentFormula != Boolean.True)
            {
                formula = new Operation(Operator.And, formula, componentFormula);
            }
        }
        return formula;
    }

    /// <inheritdoc/>
    public sealed override void GetInvariant(ref T state, ref DoubleIntervalSet timeConstraint)
    {
        foreach (var component in components)
        {
            // Once the allowed time set is empty, no later component can widen it again, so the
            // remaining components are skipped.
            if (timeConstraint.IsEmpty)
            {
                return;
            }
            component.GetInvariant(ref state, ref timeConstraint);
        }
    }

    /// <inheritdoc/>
    public sealed override void GetInvariant(ref T state, ref Int32IntervalSet timeConstraint)
    {
        foreach (var component in components)
        {
            if (timeConstraint.IsEmpty)
            {
                return;
            }
            component.GetInvariant(ref state, ref timeConstraint);
        }
    }

    /// <inheritdoc/>
    public sealed override void GetInvariant(ref T state, ref DifferenceBoundMatrix zone)
    {
        foreach (var component in components)
        {
            // An empty zone is final, so the remaining components are skipped.
            if (zone.IsEmpty)
            {
                return;
            }
           component.GetInvariant(ref state, ref zone);
        }
    }

    /// <inheritdoc/>
    public sealed override bool GetGuard(ref T state, Synchronisation transition)
    {
        // A value of -1 marks a component that takes no part in this synchronisation, and its
        // guard is not checked.
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1 && !components[i].GetGuard(ref state, transition.Transitions[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <inheritdoc/>
    public sealed override Formula GetSymbolicGuard(ref T state, Synchronisation transition)
    {
        // Only participating components contribute, and they are folded with the same True and
        // False shortcuts as the invariant.
        Formula formula = Boolean.True;
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                var componentFormula = components[i].GetSymbolicGuard(ref state, transition.Transitions[i]);
                if (formula == Boolean.True)
                {
                    formula = componentFormula;
                }
                else if (componentFormula == Boolean.False)
                {
                    return Boolean.False;
                }
                else if (componentFormula != Boolean.True)
                {
                    formula = new Operation(Operator.And, formula, componentFormula);
                }
            }
        }
        return formula;
    }

    /// <inheritdoc/>
    public sealed override void GetGuard(
        ref T state,
        Synchronisation transition,
        ref DoubleIntervalSet timeConstraint)
    {
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                // The emptiness check sits inside the participation test, so it runs only before a
                // participating component narrows the set.
                if (timeConstraint.IsEmpty)
                {
                    return;
                }
                components[i].GetGuard(ref state, transition.Transitions[i], ref timeConstraint);
            }
        }
    }

    /// <inheritdoc/>
    public sealed override void GetGuard(
        ref T state,
        Synchronisation transition,
        ref Int32IntervalSet timeConstraint)
    {
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                if (timeConstraint.IsEmpty)
                {
                    return;
                }
                components[i].GetGuard(ref state, transition.Transitions[i], ref timeConstraint);
            }
        }
    }

    /// <inheritdoc/>
    public sealed override void GetGuard(
        ref T state,
        Synchronisation transition,
        ref DifferenceBoundMatrix zone)
    {
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                if (zone.IsEmpty)
                {
                    return;
                }
                components[i].GetGuard(ref state, transition.Transitions[i], ref zone);
            }
        }
    }

    /// <inheritdoc/>
    public sealed override double GetRate(ref T state, Synchronisation transition)
    {
        // NaN stands for "no rate". The result is the product of the non-NaN rates of the
        // participating components. For example, rates NaN, 2 and 3 give 6, and if every rate is
        // NaN the result is NaN.
        var rate = double.NaN;
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                var r = components[i].GetRate(ref state, transition.Transitions[i]);
                if (!double.IsNaN(r))
                {
                    rate = double.IsNaN(rate) ? r : rate * r;
                }
            }
        }
        return rate;
    }

    /// <inheritdoc/>
    public sealed override Update[] GetSymbolicUpdates(ref T state, Synchronisation transition, int[] targets)
    {
        // targets is indexed by component, in the same way as transition.Transitions.
        var list = new List<Update[]>(components.Length);
        var count = 0;
        for (var i = 0; i < transition.Length; i++)
        {
            if (transition.Transitions[i] != -1)
            {
                var updates = components[i].GetSymbolicUpdates(ref state, transition.Transitions[i], targets[i]);
                if (updates.Length > 0)
                {
                    count += updates.Length;
                    list.Add(updates);
                }
            }
        }
        // Zero contributors give an empty array. A single contributor's array is returned as is,
        // without being copied.
        if (list.Count == 0)
        {
            return [];
        }
        if (list.Count == 1)
        {
            return list[0];
        }
        // Updates are joined in component order. For example, 2 updates from component 0 and 1
        // from component 2 give an array of length 3, with component 0's updates first.
        var result = new Update[count];
        var index = 0;
        foreach (var updates in list)
        {
            Array.Copy(updates, 0, result, index, updates.Length);
            index += updates.Length;
        }
        return result;
    }

    /// <inheritdoc/>
    public sealed override void Jump(
        ref T state,
        Synchronisation transition,
        int[] targets,
        Random? rng,
        int[] expressionsToCompute,
        double[] expressionValues,
        out T targetState)
    {
        // This overload has no zone, so a default DifferenceBoundMatrix is passed to the zone
        // overload.
        var zone = default(DifferenceBoundMatrix);
        Jump(ref state, transition, targets, rng, ref zone, expressionsToCompute, expressionValues, out targetState);
    }

    /// <inheritdoc/>
    public sealed override void Jump(
        ref T state,
        Synchronisation transition,
        int[] targets,
        Random? rng,
        ref DifferenceBoundMatrix zone,
        int[] expressionsToCompute,
        double[] expressionValues,
        out T targetState)
    {
        // All jump logic lives in the derived type's JumpComponents.
        JumpComponents(ref state, transition, targets, rng, ref zone, expressionsToCompute, expressionValues, out targetState);
    }

    /// <summary>
    /// Has to compute targetState from state, the transition and the per-component targets, and may
    /// update the zone and fill expressionValues for the indices in expressionsToCompute.
    /// </summary>
    protected abstract void JumpComponents(
        ref T state,
        Synchronisation transition,
        int[] targets,
        Random? rng,
        ref DifferenceBoundMatrix zone,
        int[] expressionsToCompute,
        double[] expressionValues,
        out T targetState);
}

/// <summary>
/// Pairs an AutomataNetwork with its CompiledState. The public members forward to the compiled
/// state.
/// </summary>
public sealed class NetworkCompilationState
{
    public AutomataNetwork Network { get; }
    internal CompiledState CompiledState { get; }

    /// <summary>
    /// Internal construction, and both arguments are checked so neither property is ever null.
    /// </summary>
    internal NetworkCompilationState(AutomataNetwork network, CompiledState compiledState)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(compiledState);

        Network = network;
        CompiledState = compiledState;
    }

    /// <summary>
    /// These three properties read from CompiledState on each access; none of them is cached.
    /// </summary>
    public Type StateType => CompiledState.CompiledStateType;
    public Type TransientType => CompiledState.CompiledTransientType;
    public ExplorationConfiguration Configuration => CompiledState.Configuration;
}

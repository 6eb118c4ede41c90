/*
 * Collects each observed run as a Trace into a caller-supplied list. OnStart begins a run with the
 * initial state. OnDelay and OnJump append a step only when the transition filter accepts it.
 * OnEnd turns the buffered states and labels into a Trace and clears the buffers for the next run.
 * Cancel drops the buffers, after which Status reports TraceEnded.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

sealed class TraceSetObserver<T> : IObserver<T> where T : struct, IState<T>
{
    private readonly List<Trace> traces;
    private List<IState> states = new List<IState>();
    private List<double[]>? continuousStates;
    private readonly string[] continuousVariableNames;
    private List<int[]?> transitions = new List<int[]?>();
    private List<TransitionLabel> labels = new List<TransitionLabel>();
    private readonly Func<string, bool>? transitionFilter;
    public bool ObserveIntermediateDelays { get; }

    public TraceSetObserver(List<Trace> traces, string[] continuousVariableNames, Func<string, bool>? transitionFilter, bool observeIntermediateDelays)
    {
        if (traces is null)
            throw new ArgumentNullException(nameof(traces));
        this.traces = traces;
		this.continuousVariableNames = continuousVariableNames;
		this.transitionFilter = transitionFilter;
        ObserveIntermediateDelays = observeIntermediateDelays;
    }

    public void OnStartExperiment(string experiment)
    {
    }

    public void OnStart(ref T initialState, double[]? continuousInitialState = null)
    {
        // A new run may only start after OnEnd has emptied the buffer from the previous run.
        if (states.Count != 0)
            throw new InvalidOperationException();
        states.Add(initialState);
        // Whether continuous states are recorded is decided per run by this initial call; a null
        // initial vector disables them for the whole run.
        if (continuousInitialState is null)
            continuousStates = null;
        else
        {
            if (continuousStates is null)
                continuousStates = new List<double[]>(states.Capacity);
            // Copies the array so later changes to the caller's array do not alter the stored
            // trace.
            continuousStates.Add((double[])continuousInitialState.Clone());
        }
    }
    public void OnDelay(ref T targetState, double[]? continuousTargetState = null)
    {
        OnDelay(double.NaN, ref targetState, continuousTargetState);
    }
    public void OnDelay(double delay, ref T targetState, double[]? continuousTargetState = null)
    {
        // Steps hidden by the filter are not stored, so the next kept state directly follows the
        // previous kept one in the Trace.
        if (transitionFilter is null || transitionFilter("delay"))
        {
            states.Add(targetState);
            continuousStates?.Add((double[])continuousTargetState!.Clone());
            transitions.Add(null);
            // The delay, NaN when unknown, is stored as the step's label.
            labels.Add(delay);
        }
    }
    public void OnJump(string label, int[] transitions, ref T targetState, double[]? continuousTargetState = null)
    {
        if (transitionFilter is null || transitionFilter(label.ToString()))
        {
            states.Add(targetState);
            continuousStates?.Add((double[])continuousTargetState!.Clone());
            this.transitions.Add(transitions);
            labels.Add(label);
        }
    }

    public void OnEnd(bool allPropertiesDecided, TraceEnd end)
    {
        // A call without a started run adds nothing.
        if (states.Count != 0)
        {
			traces.Add(new Trace(states.ToArray(), continuousStates?.ToArray(), continuousVariableNames, labels.ToArray(), allPropertiesDecided, end));
            states.Clear();
            continuousStates?.Clear();
            transitions.Clear();
            labels.Clear();
        }
    }
    public void Cancel()
    {
        states = null!;
        continuousStates = null;
        transitions = null!;
        labels = null!;
    }
    public void Dispose()
    {
    }

    public ObserverStatus Status
    {
        get
        {
            // Reports TraceInProgress whenever the observer has not been cancelled, including
            // between runs.
            if (states is not null)
                return ObserverStatus.TraceInProgress;
            else
                return ObserverStatus.TraceEnded;
        }
    }
}

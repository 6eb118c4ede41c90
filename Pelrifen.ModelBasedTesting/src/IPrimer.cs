/*
 * Declares a primer that tracks a model's progress, offers the input and output actions it
 * currently allows, and returns a verdict for each action.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{
    public interface IPrimer
    {
        void Reset();

        List<Action> GetAvailableInputActions();

        List<Action> GetAvailableOutputActions();

        Tuple<TestVerdict, ExhibitionResult> EvolveSystemWith(Action action);

    }

    public interface IPrimerStateRepresentation<T> where T : struct, IState<T>
    {
        T State { get; }
    }
}

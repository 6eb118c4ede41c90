using System.Globalization;
using System.Text;
using Pelrifen.Exploration;

namespace Pelrifen.Schedulers
{
    public static partial class LightweightSchedulers
    {
        /// <summary>
        /// The choice among transitionCount transitions that the scheduler with the given id makes
        /// in state; the same as the emitted Schedule of <see cref="GetSchedulerImplementation"/>.
        /// </summary>
        public static int Schedule<T>(ref T state, long schedulerId, int transitionCount)
            where T : struct, IState<T>
        {
            return DeterministicRandom(state.GetHashCode(), state.GetAlternativeHashCode(), schedulerId, transitionCount);
        }

        /// <summary>
        /// Emits, as comments, each location of the component with the labels of its transitions
        /// in transition-index order, so that indices in the scheduler can be read back. The
        /// location is set in scratchState, which is overwritten.
        /// </summary>
        private static void AppendLocationInformation<T>(Network<T> network, Component<T> component, StringBuilder w, ref T state, ref T scratchState)
            where T : struct, IState<T>
        {
            for (var location = 0; location < component.LocationCount; ++location)
            {
                state.CopyTo(out scratchState);
                scratchState.SetVariableValue(component.LocationVariable, location);
                w.AppendLine("// location " + location.ToString(CultureInfo.InvariantCulture) + ": " + component.GetLocationName(location));
                var transitionCount = component.GetTransitionCount(ref scratchState);
                for (var transition = 0; transition < transitionCount; ++transition)
                {
                    var label = component.GetTransitionLabel(ref scratchState, transition);
                    w.AppendLine("//   transition " + transition.ToString(CultureInfo.InvariantCulture) + ": " + (label >= 0 ? network.EdgeLabels[label] ?? "τ" : "τ"));
                }
            }
            w.AppendLine();
        }
    }
}

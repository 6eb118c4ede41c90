using Pelrifen.Exploration;
using System;
using System.Linq;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// The state features that a fixed scheduler of an STA scheduler class observes, each folded
    /// into one hash.
    /// </summary>
    internal sealed partial class SHASimulationRun<T>
    {
        private int[]? locationVariables, valueVariables, clockVariables;

        private void FindVariables()
        {
            if (locationVariables != null)
                return;
            var clocks = network.SymbolicClockVariableIndices ?? Array.Empty<int>();
            locationVariables = network.StateVariables.Where(v => v.IsLocationVariable).Select(v => v.Index).ToArray();
            valueVariables = network.StateVariables.Where(v => !v.IsLocationVariable && !clocks.Contains(v.Index)).Select(v => v.Index).ToArray();
            clockVariables = clocks;
        }

        /// <summary>
        /// Hash of the current location of every component.
        /// </summary>
        private int HashLocation(ref T state)
        {
            FindVariables();
            int h = 17;
            foreach (var i in locationVariables!)
                h = (h * 31) + state.GetIntegerVariableValue(i);
            return h;
        }

        /// <summary>
        /// Hash of the variable values ("v": the data variables) or of the expiration times ("e":
        /// the clocks), real values discretised to 1/discretisation.
        /// </summary>
        private int HashVariables(ref T state, string kind, int discretisation)
        {
            FindVariables();
            int h = 17;
            foreach (var i in kind == "e" ? clockVariables! : valueVariables!)
                h = (h * 31) + Discretise(state.GetVariableValue(i), discretisation);
            return h;
        }

        /// <summary>
        /// Hash of the order of the expiration times: the clock indices sorted by their values.
        /// </summary>
        private int HashOrder(ref T state)
        {
            FindVariables();
            var values = new double[clockVariables!.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = Convert.ToDouble(state.GetVariableValue(clockVariables[i]));
            var order = Enumerable.Range(0, values.Length).ToArray();
            Array.Sort((double[])values.Clone(), order);
            int h = 17;
            foreach (var i in order)
                h = (h * 31) + i;
            return h;
        }

        private static int Discretise(object value, int discretisation)
        {
            switch (value)
            {
                case bool b: return b ? 1 : 0;
                case int n: return n;
                case long l: return l.GetHashCode();
                case double d: return (int)Math.Floor(d * discretisation);
                case float f: return (int)Math.Floor(f * discretisation);
                default: return value?.GetHashCode() ?? 0;
            }
        }
    }
}

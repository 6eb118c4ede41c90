/*
 * Buffers the steps of an ODE integration run by Apache Commons Math and later replays them to an
 * observer as delays. Start resets the buffer before an integration. Then init and handleStep
 * append each reported time with a copy of its continuous state, and the buffer is sorted once the
 * last step arrives if times came out of order. Write hands the buffered steps up to a bound to
 * the observer and drops them, so tStart carries over between calls.
 */
namespace Pelrifen.Simulation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Pelrifen.Exploration;

    /// <summary>
    /// Observes the integrator and passes the results on to the delay observer.
    /// </summary>
    /// <typeparam name="T">The type of the state.</typeparam>
    internal sealed class IntegrationObserver<T> : org.apache.commons.math3.ode.sampling.StepHandler
        where T : struct, IState<T>
    {
        private readonly IObserver<T> observer;

        /// <summary>
        /// Time of the last step passed to the observer; every delay in Write is measured from it.
        /// </summary>
        private double tStart;
        /// <summary>
        /// Largest step time recorded since Start, used to detect steps that arrive out of order.
        /// </summary>
        private double t;
        private bool isOutOfOrder;
        private readonly List<Entry> steps = new List<Entry>();

        public IntegrationObserver(IObserver<T> observer)
        {
            if (observer is null)
            {
                throw new ArgumentNullException(nameof(observer));
            }

            this.observer = observer;
        }

        public void Start(double t0)
        {
            steps.Clear();
            this.t = this.tStart = t0;
            isOutOfOrder = false;
        }

        void org.apache.commons.math3.ode.sampling.StepHandler.init(double t0, double[] y0, double tTarget)
        {
            // Records the integration's start point only when it lies after the latest recorded
            // time, so an integration beginning exactly at the Start time adds no entry.
            if (t0 > this.t)
            {
                HandleStep(t0, y0, false);
            }
        }

        void org.apache.commons.math3.ode.sampling.StepHandler.handleStep(org.apache.commons.math3.ode.sampling.StepInterpolator interpolator, bool isLast)
        {
            HandleStep(interpolator.getCurrentTime(), interpolator.getInterpolatedState(), isLast);
        }

        private void HandleStep(double tStep, double[] continuousState, bool isLast)
        {
            // The array is cloned so the stored entry does not change if the passed-in array is
            // written to later.
            steps.Add(new Entry(tStep, (double[])continuousState.Clone()));

            if (tStep >= t)
            {
                t = tStep;
            }
            else
            {
                isOutOfOrder = true;
            }

            if (isLast && isOutOfOrder)
            {
                steps.Sort();                      // O(n * log n)
                isOutOfOrder = false;
            }
        }

        public void Write(ref T state, double tBound = double.PositiveInfinity)
        {
            // The observer receives a reference to this local copy filled by CopyTo, not to the
            // caller's state.
            state.CopyTo(out var dummyState);

            // Write states to observer, but keep tStart as start point for writing next delay
            int startIndex = 0;
            for (; startIndex < steps.Count; startIndex++)                          // O(n)
            {
                if (!(steps[startIndex].T <= tBound))
                {
                    break;
                }

                // An entry with the same time as the one before it is skipped. For example, steps
                // at 1.0, 1.0 and 2.5 after tStart 0 yield delays 1.0 and 1.5, and the duplicate
                // is still removed below.
                if (startIndex == 0 || steps[startIndex].T != steps[startIndex - 1].T)
                {
                    observer.OnDelay(steps[startIndex].T - tStart, ref dummyState, steps[startIndex].ContinuousState);
                    tStart = steps[startIndex].T;
                }
            }

            // Clean up processed states
            steps.RemoveRange(0, startIndex);
        }

        public double StartTime => tStart;

        /// <summary>
        /// Holds data of one integration step.
        /// </summary>
        private struct Entry : IComparable<Entry>
        {
            public double T;
            public double[] ContinuousState;

            public Entry(double t, double[] continuousState)
            {
                T = t;
                ContinuousState = continuousState;
            }

            public int CompareTo(Entry other) => T.CompareTo(other.T);

            public override string ToString() => T.ToString(CultureInfo.InvariantCulture) + ": " + ContinuousState.Select(d => d.ToString(CultureInfo.InvariantCulture)).Implode(", ", "(", ")");
        }
    }
}

namespace Pelrifen.Simulation
{
    using Pelrifen.Exploration.Formulas;

    /// <summary>
    /// A <see cref="org.apache.commons.math3.ode.FirstOrderDifferentialEquations"/> implementation that
    /// computes the next flow state given the current continous state and passed time.
    /// </summary>
    internal class FlowsHandler : org.apache.commons.math3.ode.FirstOrderDifferentialEquations
    {
        private readonly Formula[] flows;

        public FlowsHandler(Formula[] flows)
        {
            this.flows = flows;
        }

        /// <summary>
        /// The dimension is the number of flows, one derivative per continuous variable.
        /// </summary>
        int org.apache.commons.math3.ode.FirstOrderDifferentialEquations.getDimension() =>
            this.flows.Length;

        void org.apache.commons.math3.ode.FirstOrderDifferentialEquations.computeDerivatives(double t, double[] y, double[] yDot)
        {
            for (int index = 0; index < this.flows.Length; index++)
            {
                // Each flow is evaluated at the current continuous state y only; the time t is not
                // passed, so the flows do not depend on time directly.
                yDot[index] = NonlinearSHASimulationRunHelpers.EvaluateNumeric(this.flows[index], y, null);
            }
        }

        /// <summary>
        /// Gets an array of all flows.
        /// </summary>
        public Formula[] Flows => this.flows;
    }
}

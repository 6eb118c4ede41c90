/*
 * Names the ODE integrator used for non-linear continuous dynamics; some members use fixed step
 * sizes and others adaptive ones. WorkerJob carries the choice in its Integrator field, next to
 * the IntegrationSpec string, and writes it as one byte by member position, so inserting or
 * reordering members changes what a serialized job decodes to.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum NonlinearIntegrationMethod : byte {
        /// <summary>
        /// Member 0, so default(NonlinearIntegrationMethod) and a zero byte read by WorkerJob both
        /// select this integrator.
        /// </summary>
        [Description("An explicit adaptive step size Adams-Bashforth integrator for the number of previous steps specified as parameter \"prev-steps\".")]
        AdamsBashforth,
        [Description("An implicit adaptive step size Adams-Moulton integrator for the number of previous steps specified as parameter \"prev-steps\".")]
        AdamsMoulton,
        [Description("The classical fixed step size fourth-order Runge-Kutta integrator.")]
        ClassicalRungeKutta,
        [Description("The adaptive step size 5(4) Dormand-Prince integrator.")]
        DormandPrince54,
        [Description("The adaptive step size 8(5,3) Dormand-Prince integrator.")]
        DormandPrince853,
        [Description("A simple fixed step size Euler integrator.")]
        Euler,
        [Description("The fixed step size Gill fourth order Runge-Kutta integrator.")]
        Gill,
        [Description("An adaptive step size Gragg-Bulirsch-Stoer integrator, one of the most efficient integrators currently available for smooth problems.")]
        GraggBulirschStoer,
        [Description("The adaptive step size 5(4) Higham and Hall integrator.")]
        HighamHall54,
        [Description("The fixed step size Luther sixth-order Runge-Kutta integrator.")]
        Luther,
        [Description("A fixed step size second-order Runge-Kutta integrator.")]
        Midpoint,
        [Description("The fixed step size 3/8 fourth order Runge-Kutta integrator.")]
        ThreeEighths,
    }
}

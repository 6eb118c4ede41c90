/*
 * Selectable ODE integrators for nonlinear continuous dynamics, each carrying its user-facing help
 * text in a Description attribute, stored compactly as a byte.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// No member has an explicit value, so they are numbered 0 to 11 in declaration order and
	/// default(NonlinearIntegrationMethod) is AdamsBashforth; inserting or reordering members
	/// renumbers every later one.
	/// </summary>
	public enum NonlinearIntegrationMethod : byte
	{
		/// <summary>
		/// The "prev-steps" parameter is only named in the help text; this enum carries no
		/// parameter value itself.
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

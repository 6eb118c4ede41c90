/*
 * A concrete distribution restriction that flags every sampling expression whose distribution has
 * finite support; the scan itself is inherited from NoDistributionsRestriction.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
	[Export(typeof(IComponent))]
	public sealed class NoFiniteDistributionsRestriction : NoDistributionsRestriction {
		public override Guid Id {
			get {
				return AutomatonComponents.NoFiniteDistributionsRestriction;
			}
		}

		public override String Name {
			get {
				return "No finite-support probability distributions";
			}
		}

		/// <summary>
		/// The exact complement of NoInfiniteDistributionsRestriction. A model passing both has no
		/// sampling expression in the scanned initial-states restrictions and assignments.
		/// </summary>
		protected override Boolean IsNotAllowedDistribution(ProbabilityDistributionSymbol distr) {
			return distr.IsFiniteSupport;
		}

		protected override String StatusText {
			get {
				return "Checking for absence of finite-support probability distributions...";
			}
		}

		protected override String ErrorMessage {
			get {
				return "Finite-support probability distributions are not allowed.";
			}
		}
	}
}

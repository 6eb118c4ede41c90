/*
 * A concrete distribution restriction that flags every sampling expression whose distribution
 * lacks finite support, reusing the scan of NoDistributionsRestriction.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
	[Export(typeof(IComponent))]
	public sealed class NoInfiniteDistributionsRestriction : NoDistributionsRestriction {
		public override Guid Id {
			get {
				return AutomatonComponents.NoInfiniteDistributionsRestriction;
			}
		}

		public override String Name {
			get {
				return "No infinite-support probability distributions";
			}
		}

		/// <summary>
		/// The negation of IsFiniteSupport. A distribution reporting false there is rejected here
		/// but accepted by NoFiniteDistributionsRestriction.
		/// </summary>
		protected override Boolean IsNotAllowedDistribution(ProbabilityDistributionSymbol distr) {
			return !distr.IsFiniteSupport;
		}

		protected override String StatusText {
			get {
				return "Checking for absence of infinite-support probability distributions...";
			}
		}

		protected override String ErrorMessage {
			get {
				return "Infinite-support probability distributions are not allowed.";
			}
		}
	}
}

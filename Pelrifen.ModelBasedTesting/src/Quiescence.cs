/*
 * An Output action labelled \delta, standing for observed absence of output.
 */
using System;

namespace Pelrifen.ModelBasedTesting {
	public class Quiescence : Action {

        public Quiescence() : base("\\delta", IoType.Output) {

        }
	}
}

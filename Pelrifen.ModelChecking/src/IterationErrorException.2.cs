/*
 * An exception type that carries no message or data, only its type.
 */
using System;

namespace Pelrifen.ModelChecking {
	
	sealed class IterationErrorException : Exception {
		public IterationErrorException() {}
	}
}

/*
 * Base for datatypes that must supply an alternative hash code and a mark-as-shared operation.
 */
using Pelrifen.Extendable;
using Pelrifen.Intrinsics;

namespace Pelrifen.Exploration.Compiled
{
	public abstract class DatatypeBase
	{
		protected DatatypeBase()
		{
		}

		public abstract int GetAlternativeHashCode();

		public abstract void MarkAsShared();
	}
}

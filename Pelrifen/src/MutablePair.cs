/*
 * Builds a MutablePair with both type arguments inferred from the arguments.
 */
namespace Pelrifen {
	public static class MutablePair {
		public static MutablePair<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
			return new MutablePair<T1, T2>(item1, item2);
		}
	}
}

using System;

namespace Pelrifen {
	/// <summary>
	/// Represents a disposable handle to an unmanaged resource.
	/// </summary>
	/// <remarks>
	/// This class has a single public constructor that requires a delete function delegate. Dispose() calls
	/// the delete function once; afterwards the pointer can no longer be accessed.
	/// </remarks>
	public sealed class UnmanagedResource : IDisposable {
		private readonly IntPtr pointer;
		/// <summary>
		/// Null marks the resource as disposed, so this field cannot be readonly.
		/// </summary>
		private Action<IntPtr> deleteMethod;

		public UnmanagedResource(IntPtr pointer, Action<IntPtr> deleteMethod) {
			if (deleteMethod == null) {
				throw new ArgumentNullException("deleteMethod");
			}
			this.pointer = pointer;
			this.deleteMethod = deleteMethod;
		}

		public IntPtr Pointer {
			get {
				if (deleteMethod == null) {
					throw new ObjectDisposedException("UnmanagedResource");
				}
				return pointer;
			}
		}

		public void Dispose() {
			if (deleteMethod != null) {
				deleteMethod(pointer);
				// Cleared only after the delete call returns, so a second Dispose does nothing,
				// while a throwing delete leaves it set.
				deleteMethod = null;
			}
		}

		/// <summary>
		/// Throws ObjectDisposedException after Dispose, like Pointer; a null reference throws
		/// NullReferenceException.
		/// </summary>
		public static implicit operator IntPtr(UnmanagedResource res) {
			return res.Pointer;
		}
	}
}

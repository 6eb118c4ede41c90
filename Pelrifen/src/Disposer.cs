using System;

namespace Pelrifen
{
	/// <summary>
	/// Runs an action when disposed, so that a scope can be closed by a using statement. The
	/// default value does nothing.
	/// </summary>
	public struct Disposer : IDisposable
	{
		private Action action;

		public Disposer(Action action)
		{
			this.action = action;
		}

		public void Dispose()
		{
			var a = action;
			action = null;
			a?.Invoke();
		}
	}
}

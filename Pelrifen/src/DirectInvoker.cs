namespace Pelrifen
{
	public static class DirectInvoker
	{
		/// <summary>
		/// Invokes the method and lets an exception that it throws pass as itself, not wrapped in a
		/// TargetInvocationException.
		/// </summary>
		public static object InvokeDirect(System.Reflection.MethodInfo method, object instance, object[] parameters)
		{
			try
			{
				return method.Invoke(instance, parameters);
			}
			catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}

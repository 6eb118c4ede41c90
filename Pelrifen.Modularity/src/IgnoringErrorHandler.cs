namespace Pelrifen.Modularity
{
	/// <summary>
	///   Provides an <see cref="IErrorHandler" /> that ignores all errors and warnings.
	/// </summary>
	public sealed class IgnoringErrorHandler
		: IErrorHandler
	{
		/// <summary>
		/// Single shared instance; the private constructor prevents others.
		/// </summary>
		public static readonly IErrorHandler Instance = new IgnoringErrorHandler();


		private IgnoringErrorHandler()
		{
		}


		/// <summary>
		/// Discards every error and warning.
		/// </summary>
		public void Add(IError error)
		{
		}
	}
}

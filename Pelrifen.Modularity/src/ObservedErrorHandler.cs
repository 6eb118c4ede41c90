using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Provides an <see cref="IErrorHandler" /> that wraps another <see cref="IErrorHandler" /> but keeps record of errors
	///   and warnings.
	/// </summary>
	public sealed class ObservedErrorHandler
		: IErrorHandler
	{
		private readonly IErrorHandler errors = null!;
		private bool hasError = false;


		public ObservedErrorHandler(IErrorHandler errors)
		{
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			this.errors = errors;
		}


		public void Add(IError error)
		{
			// Only Severity.Error sets the flag. Warnings and info are forwarded but leave it
			// unchanged, and the flag stays set until it is reset through HasError.
			hasError |= error.Severity == Severity.Error;
			errors.Add(error);
		}


		/// <summary>
		/// The setter allows the flag to be reset between phases.
		/// </summary>
		public bool HasError { get { return hasError; } set { hasError = value; } }
	}
}

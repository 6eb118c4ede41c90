using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Represents an entity that receives errors from a component.
	/// </summary>
	/// <param name="identifier">
	///   An identifier for the error, for example, an error code.
	/// </param>
	/// <param name="message">
	///   A human-readable description of the error.
	/// </param>
	/// <param name="severity">
	///   The severity of the error.
	/// </param>
	/// <param name="location">
	///   Where the error occurred.
	/// </param>
	public delegate void ComponentErrorHandler(string identifier, string message, Severity severity, ILocation location);


	public static class ComponentErrorHandlerExtensions
	{
		public static ComponentErrorHandler GetComponentErrorHandler(this IErrorHandler errors, Guid component)
		{
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			// Binds the component ID, so callers report without repeating it; each call adds a new
			// Error immediately.
			return ((identifier, message, severity, location) => { errors.Add(new Error(identifier, message, severity, location, component)); });
		}
	}
}

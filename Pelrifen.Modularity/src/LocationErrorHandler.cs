using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Represents an entity that receives errors related to a specific location from a component.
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
	public delegate void LocationErrorHandler(string identifier, string message, Severity severity = Severity.Error);


	public static class LocationErrorHandlerExtensions
	{
		/// <summary>
		/// Fixes both the location and the component. CreateExperiments and ParseExperiments report
		/// through such a handler with an empty identifier.
		/// </summary>
		public static LocationErrorHandler GetLocationErrorHandler(this IErrorHandler errors, ILocation location, Guid component)
		{
			if (errors == null)
				throw new ArgumentNullException(nameof(errors));
			if (location == null)
				throw new ArgumentNullException(nameof(location));

			return (identifier, message, severity) => { errors.Add(new Error(identifier, message, severity, location, component)); };
		}


		/// <summary>
		/// Forwards to the component handler with the fixed location; the component ID comes from
		/// ceh.
		/// </summary>
		public static LocationErrorHandler GetLocationErrorHandler(this ComponentErrorHandler ceh, ILocation location)
		{
			if (ceh == null)
				throw new ArgumentNullException(nameof(ceh));
			if (location == null)
				throw new ArgumentNullException(nameof(location));

			return (identifier, message, severity) => { ceh(identifier, message, severity, location); };
		}
	}
}

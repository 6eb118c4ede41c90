/*
 * An exception that carries an error identifier and a location alongside its message. It can
 * become an error report either by passing it to a ComponentErrorHandler or by building an Error
 * for a given component; both use Severity.Error.
 */
using System;



namespace Pelrifen.Modularity
{
	public class ErrorException
		: Exception
	{
		private readonly string identifier;
		private readonly ILocation location;


		public ErrorException(string identifier, string message, ILocation location)
			: base(message)
		{
			if (identifier == null)
				throw new ArgumentNullException(nameof(identifier));
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			if (location == null)
				throw new ArgumentNullException(nameof(location));

			this.identifier = identifier;
			this.location = location;
		}


		public ILocation Location => location;

		public string Identifier => identifier;


		public void RaiseComponentError(ComponentErrorHandler ceh)
			=> ceh(identifier, Message, Severity.Error, location);


		public IError ToError(Guid componentId)
			=> new Error(identifier, Message, Severity.Error, location, componentId);
	}
}

using System;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Describes an error or warning in a document.
	/// </summary>
	/// <remarks>
	///   Errors encapsulate problems with identifier (such as error code), description, and location in document.
	/// </remarks>
	public class Error
		: IError
	{
		/// <summary>
		/// Setters are private, and only the constructor assigns them.
		/// </summary>
		public string Message { get; private set; } = null!;

		public string? Description { get; private set; }

		public ILocation Location { get; private set; } = null!;

		public Severity Severity { get; private set; }

		public Guid Component { get; private set; }

		public string Identifier { get; private set; } = null!;


		/// <summary>
		///   Initialises a new <see cref="Error" />.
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
		/// <param name="component">
		///   The origin of this error.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="identifier" />, <paramref name="message" />, or <paramref name="location" /> are <see langword="null" />.
		/// </exception>
		public Error(string identifier, string message, Severity severity, ILocation location, Guid component)
			: this(identifier, message, null, severity, location, component)
		{
		}


		/// <summary>
		///   Initialises a new <see cref="Error" />.
		/// </summary>
		/// <param name="identifier">
		///   An identifier for the error, for example, an error code.
		/// </param>
		/// <param name="message">
		///   A human-readable message associated with this error.
		/// </param>
		/// <param name="description">
		///   A human-readable plain-text, Markdown-enhanced description associated with this error.
		/// </param>
		/// <param name="severity">
		///   The severity of the error.
		/// </param>
		/// <param name="location">
		///   Where the error occurred.
		/// </param>
		/// <param name="component">
		///   The origin of this error.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="identifier" />, <paramref name="message" />, or <paramref name="location" /> are <see langword="null" />.
		/// </exception>
		public Error(string identifier, string message, string? description, Severity severity, ILocation location, Guid component)
		{
			// The description may be null, and the component may be Guid.Empty.
			if (identifier == null)
				throw new ArgumentNullException(nameof(identifier));
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			if (location == null)
				throw new ArgumentNullException(nameof(location));

			Identifier = identifier;
			Message = message;
			Description = description;
			Severity = severity;
			Location = location;
			Component = component;
		}


		/// <summary>
		/// For example, location "model", severity Error, no identifier and message "Bad value"
		/// give "model: error: Bad value"; with identifier "X1" the result is "model: error X1: Bad
		/// value".
		/// </summary>
		public override string ToString()
			=> Location + ": " + Severity.Format() + (Identifier.Length == 0 ? string.Empty : " ") + Identifier + ": " + Message;
	}
}

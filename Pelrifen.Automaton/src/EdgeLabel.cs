/*
 * Represents a named action on automaton edges, with an optional comment, and reads and writes it
 * through the serializer. The written name comes from an "action-names" function in the serializer
 * context rather than from the symbol itself. Reading requires a "document-part" context value,
 * checks that the name is present and a valid identifier, and accepts a comment only if it is a
 * non-null string.
 */
using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
	public class EdgeLabel : Symbol, ISerializable
	{
		private readonly string comment;

		public EdgeLabel(string name, ILocation location, string comment = null)
			: base(name, location)
		{
			this.comment = comment;
		}

		public virtual void GetObjectData(ISerializer serializer)
		{
			// The serializer context must supply "action-names"; the name written is whatever that
			// function returns for this label.
			serializer.AddValue("name", ((Func<EdgeLabel, string>) serializer.GetContextValue("action-names")).Invoke(this));
			if (comment != null)
			{
				serializer.AddValue("comment", comment);
			}
		}

		/// <summary>
		/// Checks run in order: a name must be present, readable as a string and a valid
		/// identifier. Each error points at the object or at its "name" path.
		/// </summary>
		public static EdgeLabel Deserialize(IDeserializer deserializer, Pelrifen.Serialization.Location location)
		{
			var documentPart = (IDocumentPart) deserializer.GetContextValue("document-part");
			var loc = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("name"))
			{
				throw new ErrorException(string.Empty, "An action must have a \"name\" attribute.", loc);
			}

			if (!deserializer.TryGetString("name", out string name))
			{
				throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of an action.", new SerializationLocation(documentPart, location.PushOnPath("name")));
			}

			if (!SerializationHelpers.IsIdentifier(name))
			{
				throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("name")));
			}

			string comment = null;
			if (deserializer.HasValue("comment"))
			{
				if (!deserializer.TryGetString("comment", out comment))
				{
					throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an action.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}

				// An explicitly null comment is rejected; an absent comment simply stays null.
				if (comment == null)
				{
					throw new ErrorException(string.Empty, "The \"comment\" attribute of an action must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
			}

			return new EdgeLabel(name, loc, comment);
		}

		Type ISerializable.SerializationType => null;
		/// <summary>
		/// The ContextHandler overload always throws, so serialization goes through
		/// GetObjectData(ISerializer).
		/// </summary>
		object ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

		public string Comment => comment;
	}
}

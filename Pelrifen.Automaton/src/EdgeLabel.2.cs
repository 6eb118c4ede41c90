/*
 * Represents a named action symbol with an optional comment that can be written to and read from
 * the serialization format. On writing, the name comes from an "action-names" function in the
 * serializer context. On reading, the "name" attribute must be present, a string and a valid
 * identifier. A "comment" attribute is optional, but if present it must be a non-null string.
 */
using System;
using Pelrifen.Serialization;
using Pelrifen.Modularity;
using Pelrifen.Expressions;
using SLocation = Pelrifen.Serialization.Location;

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
			// The serializer context must supply this function before writing; its result, not the
			// symbol's own name, is what gets stored.
			Func<EdgeLabel, string> labelNames = (Func<EdgeLabel, string>)serializer.GetContextValue("action-names");
			serializer.AddValue("name", labelNames(this));
			if (comment != null)
			{
				serializer.AddValue("comment", comment);
			}
		}

		public static EdgeLabel Deserialize(IDeserializer deserializer, SLocation location)
		{
			IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			// Used both as the error location for the whole action and as the new symbol's
			// location.
			ILocation mLocation = new SerializationLocation(documentPart, location);

			if (!deserializer.HasValue("name"))
			{
				throw new ErrorException(String.Empty, "An action must have a \"name\" attribute.", mLocation);
			}
			string name;
			// Separate from the HasValue check: a present but non-string name gets an error
			// pointing at the attribute itself.
			if (!deserializer.TryGetString("name", out name))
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
					throw new ErrorException(String.Empty, "Error reading the \"comment\" attribute of an action.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
				// An explicit null comment is rejected, while an absent one leaves comment null.
				if (comment == null)
				{
					throw new ErrorException(String.Empty, "The \"comment\" attribute of an action must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
			}

			return new EdgeLabel(name, mLocation, comment);
		}


		Type ISerializable.SerializationType
		{
			get { return null; }
		}

		object ISerializable.GetObjectData(ContextHandler handler)
		{
			// This overload always throws; only the ISerializer overload writes data for this
			// type.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Gets the comment in this <see cref="EdgeLabel"/>.
		/// </summary>
		/// <value>The comment, or <c>null</c> if there is no comment.</value>
		public string Comment
		{
			get
			{
				return comment;
			}
		}
	}

}

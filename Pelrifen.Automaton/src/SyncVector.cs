/*
 * Describes a synchronisation vector: one action or null per position, plus an optional resulting
 * action, a source location and a comment. It serializes label names through the "action-names"
 * context function and rebuilds labels from names through the "action-lookup" function. Two
 * vectors are equal when their label sequences match element by element and their results are the
 * same; location and comment are ignored in both equality and hashing.
 */
using System;
using System.Linq;
using System.Text;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
	public sealed class SyncVector : IEquatable<SyncVector>, ISerializable
	{
		private readonly EdgeLabel[] labels;
		private readonly EdgeLabel result;
        private readonly ILocation location;
		private readonly string comment;

		public SyncVector(EdgeLabel[] labels, EdgeLabel result, ILocation location, string comment = null)
		{
			// Labels and location are required, while result and comment may be null.
			this.labels = labels ?? throw new ArgumentNullException(nameof(labels));
			this.result = result;
            this.location = location ?? throw new ArgumentNullException(nameof(location));
			this.comment = comment;
		}

		public void GetObjectData(ISerializer serializer)
		{
			var labelNames = (Func<EdgeLabel, string>)serializer.GetContextValue("action-names");
			// Null positions are written as null entries, which preserves the array length and the
			// position of each label.
			serializer.AddValue("synchronise", labels.SelectArray(l => l != null ? labelNames(l) : null));
			if (result != null)
			{
				serializer.AddValue("result", labelNames(result));
			}

			if (comment != null)
			{
				serializer.AddValue("comment", comment);
			}
		}

		/// <summary>
		/// The serializer context must provide "document-part" and "action-lookup". Every error is
		/// reported against the object itself or against the path of the attribute involved.
		/// </summary>
		public SyncVector(IDeserializer deserializer, Pelrifen.Serialization.Location location)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			this.location = new SerializationLocation(documentPart, location);

			var actionLookup = (Func<string, Pelrifen.Serialization.Location, EdgeLabel>)deserializer.GetContextValue("action-lookup");

			var syncLoc = location.PushOnPath("synchronise");
			if (!deserializer.HasValue("synchronise"))
			{
				throw new ErrorException(string.Empty, "A synchronisation vector must have a \"synchronise\" attribute.", this.location);
			}

			if (!deserializer.TryGetValue("synchronise", out string[] labels))
			{
				throw new ErrorException(string.Empty, "Error reading the \"synchronise\" attribute of a synchronisation vector.", new SerializationLocation(documentPart, syncLoc));
			}

			if (labels == null)
			{
				throw new ErrorException(string.Empty, "The \"synchronise\" attribute of a synchronisation vector must not be null.", new SerializationLocation(documentPart, syncLoc));
			}

			this.labels = new EdgeLabel[labels.Length];
			for (var i = 0; i < labels.Length; i++)
			{
				var labelLocation = new SerializationLocation(documentPart, syncLoc.PushOnPath(i));
				// Null entries stay null, marking positions that do not synchronise. Non-null
				// names go to the lookup, which receives the entry's own location for its error
				// reporting.
				if (labels[i] != null)
				{
					this.labels[i] = actionLookup(labels[i], labelLocation);
				}
			}

			if (deserializer.HasValue("result"))
			{
				var resultLocation = location.PushOnPath("result");

				if (!deserializer.TryGetString("result", out string label))
				{
					throw new ErrorException(string.Empty, "Error reading the \"result\" attribute of a synchronisation vector.", new SerializationLocation(documentPart, resultLocation));
				}

				// A present but null result is accepted and leaves the result null; a non-null
				// result must be a valid identifier before it is looked up.
				if (label != null)
				{
					if (!SerializationHelpers.IsIdentifier(label))
					{
						throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, resultLocation));
					}

					result = actionLookup(label, resultLocation);
				}
			}

			if (deserializer.HasValue("comment"))
			{
				if (!deserializer.TryGetString("comment", out comment))
				{
					throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}

				if (comment == null)
				{
					throw new ErrorException(string.Empty, "The \"comment\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
			}
		}

		public Type SerializationType => null;
		public object GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

		public override int GetHashCode()
		{
			// The result's hash is added once to the seed, then each label is folded in with a
			// factor of 31, using 0 for null. For example, with no result and labels [null], the
			// hash is seed * 31, with unchecked int wraparound by default.
			var hash = -221895335;
			if (result != null)
			{
				hash += result.GetHashCode();
			}

			foreach (var l in labels)
			{
				hash = hash * 31 + (l == null ? 0 : l.GetHashCode());
			}

			return hash;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SyncVector);
		}

		public bool Equals(SyncVector other)
		{
			// Labels are compared position by position with their own Equals, so both order and
			// length matter.
			return other != null && labels.SequenceEqual(other.labels) && result == other.result;
		}

		public EdgeLabel[] Labels => labels;
		public EdgeLabel Result => result;
        public ILocation SourceLocation => location;
		public string Comment => comment;

		/// <summary>
		/// Null labels and a null result are shown as a dash. For example, labels a and null with
		/// result b produce "(a, —) -&gt; b".
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder("(");
			for (int i = 0; i < labels.Length; i++)
			{
				sb.Append(labels[i]?.Name ?? "—");
				sb.Append(", ");
			}
			// Strips the trailing ", " added after the last label.
			sb.Remove(sb.Length - 2, 2);
			sb.Append(") -> ").Append(result?.Name ?? "—");
			return sb.ToString();
		}
	}
}

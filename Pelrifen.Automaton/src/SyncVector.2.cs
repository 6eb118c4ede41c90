using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using Pelrifen.Expressions;
using SLocation = Pelrifen.Serialization.Location;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// "Synchronisation vector," the fundamental datatype for synchronisation of outgoing transitions from multiple automatons. See the definition of networks of automata for more details.
	/// </summary>
	[DebuggerDisplay("{ToString()}")]
	public sealed class SyncVector : IEquatable<SyncVector>, ISerializable
	{
		private readonly EdgeLabel[] labels;
		private readonly EdgeLabel result;
		private readonly ILocation location;
		private readonly string comment;

		public SyncVector(EdgeLabel[] labels, EdgeLabel result, ILocation location, string comment = null)
		{
			if (labels == null)
			{
				throw new ArgumentNullException("labels");
			}
			else if (location == null)
			{
				throw new ArgumentNullException("location");
			}

			this.labels = labels;
			this.result = result;
			this.location = location;
			this.comment = comment;
		}

		#region Serialisation

		public void GetObjectData(ISerializer serializer)
		{
			Func<EdgeLabel, string> labelNames = (Func<EdgeLabel, string>)serializer.GetContextValue("action-names");

			// Null entries are written as null, keeping positions aligned with the automata in the
			// network.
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

		#region Deserialisation

		public SyncVector(IDeserializer deserializer, SLocation location)
		{
			IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			this.location = new SerializationLocation(documentPart, location);

			// The deserialiser context must supply "action-lookup", which resolves a name to a
			// shared EdgeLabel so that equality by reference holds.
			Func<string, SLocation, EdgeLabel> labelLookup = (Func<string, SLocation, EdgeLabel>)deserializer.GetContextValue("action-lookup");

			SLocation synchroniseLocation = location.PushOnPath("synchronise");
			if (!deserializer.HasValue("synchronise"))
			{
				throw new ErrorException(string.Empty, "A synchronisation vector must have a \"synchronise\" attribute.", (this.location));
			}
			string[] timeTransitions;
			if (!deserializer.TryGetValue("synchronise", out timeTransitions))
			{
				throw new ErrorException(string.Empty, "Error reading the \"synchronise\" attribute of a synchronisation vector.", new SerializationLocation(documentPart, synchroniseLocation));
			}
			if (timeTransitions == null)
			{
				throw new ErrorException(string.Empty, "The \"synchronise\" attribute of a synchronisation vector must not be null.", new SerializationLocation(documentPart, synchroniseLocation));
			}
			this.labels = new EdgeLabel[timeTransitions.Length];
			for (int i = 0; i < timeTransitions.Length; i++)
			{
				SLocation labelLocation = synchroniseLocation.PushOnPath(i);
				var mappingLocation = new SerializationLocation(documentPart, labelLocation);
				// A null entry stays null, meaning the automaton at that position does not take
				// part.
				if (timeTransitions[i] != null)
				{
					this.labels[i] = labelLookup(timeTransitions[i], (SLocation)mappingLocation);
				}
			}

			if (deserializer.HasValue("result"))
			{
				SLocation resultLocation = location.PushOnPath("result");
				string name;
				if (!deserializer.TryGetString("result", out name))
				{
					throw new ErrorException(string.Empty, "Error reading the \"result\" attribute of a synchronisation vector.", new SerializationLocation(documentPart, resultLocation));
				}
				else if (name != null)
				{
					if (!SerializationHelpers.IsIdentifier(name))
					{
						throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, resultLocation));
					}
					this.result = labelLookup(name, resultLocation);
				}
			}

			if (deserializer.HasValue("comment"))
			{
				if (!deserializer.TryGetString("comment", out this.comment))
				{
					throw new ErrorException(String.Empty, "Error reading the \"comment\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
				if (this.comment == null)
				{
					throw new ErrorException(String.Empty, "The \"comment\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				}
			}
		}

		#endregion

		public Type SerializationType
		{
			get { return null; }
		}

		public object GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}

		#endregion

		public override int GetHashCode()
		{
			// Result is added first and labels are then combined in order, so the hash follows the
			// position-sensitive SequenceEqual used in Equals.
			int hashCode = -221895335;
			unchecked
			{
				if (result != null)
					hashCode += result.GetHashCode();
				foreach (var l in labels)
				{
					hashCode = hashCode * 31 + (l == null ? 0 : l.GetHashCode());
				}
			}

			return hashCode;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SyncVector);
		}

		public bool Equals(SyncVector other)
		{
			// Labels and result are compared with EdgeLabel equality in position order; the
			// comment and location are ignored.
			return other != null && labels.SequenceEqual(other.labels) && result == other.result;
		}
		
		/// <summary>
		/// Gets the edge labels to synchronise from the outgoing transitions.
		/// </summary>
		/// <value>The edge labels of this synchronisation.</value>
		public EdgeLabel[] Labels
		{
			get
			{
				return labels;
			}
		}

		/// <summary>
		/// Gets the edge label that is assigned to the resulting synchronisation.
		/// </summary>
		/// <value>The edge label that is assigned to the result of this synchronisation, or <c>null</c> if there is no action assigned.</value>
		public EdgeLabel Result
		{
			get
			{
				return result;
			}
		}

		/// <summary>
		/// Gets the location in the source document where this synchronisation is defined.
		/// </summary>
		/// <value>The source location of the definition of this synchronisation.</value>
		public ILocation SourceLocation
		{
			get
			{
				return this.location;
			}
		}

		/// <summary>
		/// Gets the comment in this <see cref="SyncVector"/>.
		/// </summary>
		/// <value>The comment, or <c>null</c> if there is no comment.</value>
		public string Comment
		{
			get
			{
				return comment;
			}
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="Pelrifen.Automaton.SyncVector"/>.
		/// </summary>
		/// <returns>a <see cref="System.String"/> that represents the current <see cref="Pelrifen.Automaton.SyncVector"/>.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("(");
			for (int i = 0; i < labels.Length; i++)
			{
				// A non-participating position prints "—". For example, labels {a, null} with no
				// result give "(a, —) -> —".
				sb.Append(labels[i]?.Name ?? "—");
				sb.Append(", ");
			}
			if (labels.Length > 0)
				sb.Remove(sb.Length - 2, 2);
			sb.Append(") -> ")
				.Append(result?.Name ?? "—");
			return sb.ToString();
		}
	}
}

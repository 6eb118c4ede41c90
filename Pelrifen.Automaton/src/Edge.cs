/*
 * Models one transition of an automaton: an optional action label (null is printed as τ), an
 * optional rate, a guard and one or more weighted destinations, plus the source position used in
 * error messages. An edge is built either from checked arguments or by the deserializing
 * constructor. That constructor reads and validates each attribute against the model type. As its
 * last step it hands itself to an "add-edge" callback together with the resolved source location.
 * GetObjectData writes the same attributes back and leaves out the defaults the reader restores.
 * Two static comparers give a strict and a looser syntactic equality between edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Pelrifen.Expressions;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	public sealed class Edge : ISerializable
	{
		/// <summary>
		/// Only the action and rate may be null. The destinations array is kept as given, and the
		/// Destinations property returns that same array.
		/// </summary>
		public Edge(EdgeLabel action, CommentedExpression rate, CommentedExpression guard, Destination[] destinations, ILocation location, string comment = null)
		{
			if (guard == null)
				throw new ArgumentNullException(nameof(guard));
			if (destinations == null)
				throw new ArgumentNullException(nameof(destinations));
			if (destinations.Length == 0)
				throw new ArgumentException("An edge must have at least one destination.");
			if (location == null)
				throw new ArgumentNullException(nameof(location));
			this.action = action;
			this.rate = rate;
			this.guard = guard;
			this.destinations = destinations;
			this.location = location;
			this.comment = comment;
		}

		#region ISerializable Members

		/// <summary>
		/// The edge does not know its owning automaton location, so two context functions are
		/// chained: "edge-location-lookup" maps this edge to its Location and "location-names" maps
		/// that to a name. A null action, null rate, null comment and a guard that is exactly the
		/// literal true are left out; the deserializing constructor turns each omission back into
		/// the same value.
		/// </summary>
		public void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("location", ((Func<Location, string>)serializer.GetContextValue("location-names"))(((Func<Edge, Location>)serializer.GetContextValue("edge-location-lookup"))(this)));
			if (action != null)
				serializer.AddValue("action", ((Func<EdgeLabel, string>)serializer.GetContextValue("action-names"))(action));
			if (rate != null)
				serializer.AddValue("rate", rate);
			if (!BooleanValue.True.Equals(guard.Expression))
				serializer.AddValue("guard", guard);
			serializer.AddValue("destinations", destinations);
			if (comment != null)
				serializer.AddValue("comment", comment);
		}

		/// <summary>
		/// The source location name is checked here but resolved only at the end, through
		/// "location-lookup". The rate rules depend on the model type: a rate is allowed only for
		/// CTMC, CTMDP and MA, and it is required for CTMC and CTMDP. In MA a rate may not appear
		/// together with an action. For example, an "ma" edge with action "a" and a rate fails at
		/// the second rate check.
		/// </summary>
		public Edge(IDeserializer deserializer, Pelrifen.Serialization.Location location)
		{
			IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			// Set first so that the checks for missing attributes below can report the edge itself
			// as the error position.
			this.location = new SerializationLocation(documentPart, location);
			ModelType modelType = (ModelType)deserializer.GetContextValue("model-type");
			var actionLookup = (Func<string, Pelrifen.Serialization.Location, EdgeLabel>)deserializer.GetContextValue("action-lookup");
			var locationLookup = (Func<string, Pelrifen.Serialization.Location, Pelrifen.Automaton.Location>)deserializer.GetContextValue("location-lookup");
			Pelrifen.Serialization.Location locationLocation = location.PushOnPath("location");
			if (!deserializer.HasValue("location"))
				throw new ErrorException(String.Empty, "An edge must have a \"location\" attribute.", this.location);
			String locationName;
			if (!deserializer.TryGetString("location", out locationName))
				throw new ErrorException(String.Empty, "Error reading the \"location\" attribute of an edge.", new SerializationLocation(documentPart, locationLocation));
			if (!SerializationHelpers.IsIdentifier(locationName))
				throw new ErrorException(String.Empty, "Invalid identifier.", new SerializationLocation(documentPart, locationLocation));
			// Note: the referenced location is resolved at the end.
			if (deserializer.HasValue("action"))
			{
				Pelrifen.Serialization.Location actionLocation = location.PushOnPath("action");
				string actionName;
				if (!deserializer.TryGetString("action", out actionName))
					throw new ErrorException(String.Empty, "Error reading the \"action\" attribute of an edge.", new SerializationLocation(documentPart, actionLocation));
				if (!SerializationHelpers.IsIdentifier(actionName))
					throw new ErrorException(String.Empty, "Invalid identifier.", new SerializationLocation(documentPart, actionLocation));
				this.action = actionLookup(actionName, actionLocation);
			}
			if (deserializer.HasValue("rate"))
			{
				switch (modelType)
				{
					case ModelType.CTMC:
					case ModelType.CTMDP:
					case ModelType.MA: break;
					default: throw new ErrorException(String.Empty, "An edge must not have a \"rate\" attribute in a model of type \"" + ModelTypeHelper.ToString(modelType) + "\".", new SerializationLocation(documentPart, location.PushOnPath("rate")));
				}
				// This check depends on the action block above having already run.
				if (modelType == ModelType.MA && action != null)
					throw new ErrorException(String.Empty, "An edge must not have both an \"action\" and a \"rate\" attribute in a model of type \"ma\".", new SerializationLocation(documentPart, location.PushOnPath("rate")));
				if (!deserializer.TryGetValue<CommentedExpression>("rate", out rate))
					throw new ErrorException(String.Empty, "Error reading the \"rate\" attribute of an edge.", new SerializationLocation(documentPart, location.PushOnPath("rate")));
				if (rate == null)
					throw new ErrorException(String.Empty, "The \"rate\" attribute of an edge must not be null.", new SerializationLocation(documentPart, location.PushOnPath("rate")));
			}
			else
			{
				// Rate may be null if modelType is mdp
				if (modelType == ModelType.CTMC || modelType == ModelType.CTMDP)
				{
					throw new ErrorException(String.Empty, "An edge must have a \"rate\" attribute in a model of type \"" + ModelTypeHelper.ToString(modelType) + "\".", new SerializationLocation(documentPart, location));
				}
			}
			// A missing guard becomes the literal true, which mirrors the omission in
			// GetObjectData.
			if (!deserializer.HasValue("guard"))
				guard = new CommentedExpression(
					new BooleanValue(true, this.location));
			else
			{
				if (!deserializer.TryGetValue<CommentedExpression>("guard", out guard))
					throw new ErrorException(String.Empty, "Error reading the \"guard\" attribute of an edge.", new SerializationLocation(documentPart, location.PushOnPath("guard")));
				if (guard == null)
					throw new ErrorException(String.Empty, "The \"guard\" attribute of an edge must not be null.", new SerializationLocation(documentPart, location.PushOnPath("guard")));
			}
			if (!deserializer.HasValue("destinations"))
				throw new ErrorException(String.Empty, "An edge must have a \"destinations\" attribute.", this.location);
			if (!deserializer.TryGetValue<Destination[]>("destinations", out destinations))
				throw new ErrorException(String.Empty, "Error reading the \"destinations\" attribute of an edge.", new SerializationLocation(documentPart, location.PushOnPath("destinations")));
			if (destinations == null)
				throw new ErrorException(String.Empty, "The \"destinations\" attribute of an edge must not be null.", new SerializationLocation(documentPart, location.PushOnPath("destinations")));
			if (destinations.Length == 0)
				throw new ErrorException(String.Empty, "The \"destinations\" attribute of an edge must not be empty.", new SerializationLocation(documentPart, location.PushOnPath("destinations")));
			if (destinations.Any(d => d == null))
				throw new ErrorException(String.Empty, "The \"destinations\" attribute of an edge must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("destinations")));
			if (deserializer.HasValue("comment"))
			{
				if (!deserializer.TryGetString("comment", out comment))
					throw new ErrorException(String.Empty, "Error reading the \"comment\" attribute of an edge.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
				if (comment == null)
					throw new ErrorException(String.Empty, "The \"comment\" attribute of an edge must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
			}
			// Registration comes after every check, so an edge that fails validation is never
			// added to a location.
			var addEdge = (Action<Pelrifen.Automaton.Location, Edge>)deserializer.GetContextValue("add-edge");
			addEdge(locationLookup(locationName, locationLocation), this);
		}

		/// <summary>
		/// Edge is written only through GetObjectData(ISerializer); the context-handler form throws
		/// InvalidOperationException.
		/// </summary>
		Type ISerializable.SerializationType => null;
		object ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

		#endregion

		#region Properties

		/// <summary>
		/// Yields lazily in a fixed order: the rate if present, then the guard, then each
		/// destination's expressions in array order.
		/// </summary>
		public IEnumerable<Expression> AllExpressions
		{
			get
			{
				if (rate != null)
					yield return rate.Expression;
				yield return guard.Expression;
				foreach (var destination in destinations)
					foreach (var expression in destination.AllExpressions)
						yield return expression;
			}
		}

		public IEnumerable<VariableSymbol> ReadVariables
		{
			// The parts are only concatenated, so a variable read in several places appears more
			// than once.
			get { return (rate == null ? Enumerable.Empty<VariableSymbol>() : rate.Expression.Variables).Concat(guard.Expression.Variables).Concat(destinations.SelectMany(t => t.ReadVariables)); }
		}

		public IEnumerable<VariableSymbol> WrittenVariables
		{
			get { return destinations.SelectMany(t => t.WrittenVariables); }
		}

		public EdgeLabel Label
		{
			get { return action; }
		}

		public CommentedExpression Rate
		{
			get { return rate; }
		}

		public CommentedExpression Guard
		{
			get { return guard; }
		}

		public Destination[] Destinations
		{
			get { return destinations; }
		}

		public ILocation SourceLocation
		{
			get { return location; }
		}

		public string Comment
		{
			get { return comment; }
		}

		#endregion

		#region ToString

		public override string ToString() => ToString(EdgeLabelFormat.Default);

		/// <summary>
		/// The guard is shown only when ShowGuard is set. With HideDefaultGuard also set, the guard
		/// is shown only if it is not the literal true. For example, ShowGuard|HideDefaultGuard
		/// with guard true and action "a" gives "a", and with any other guard g it gives "g, a". ",
		/// rate(...)" is appended only with ShowRate and a non-null rate.
		/// </summary>
		public string ToString(EdgeLabelFormat format, UniqueNameSet names = null)
		{
			String s = String.Empty;
			if ((format & EdgeLabelFormat.HideDefaultGuard) != EdgeLabelFormat.HideDefaultGuard || !BooleanValue.True.Equals(guard.Expression))
				if ((format & EdgeLabelFormat.ShowGuard) != 0)
					s += guard.Expression.Format(names: names) + ", ";
			if (action == null)
				s += "τ";
			else
				s += action.ToString();
			if ((format & EdgeLabelFormat.ShowRate) != 0)
				if (rate != null)
					s += ", rate(" + rate.Expression.Format(names: names) + ")";
			return s;
		}

		#endregion

		#region Comparers

		public static readonly IEqualityComparer<Edge> SyntacticalEquality = new SyntacticalEdgeEquality();
		public static readonly IEqualityComparer<Edge> SyntacticalCompatibility = new SyntacticalEdgeCompatibility();

		private sealed class SyntacticalEdgeEquality : IEqualityComparer<Edge>
		{
			/// <summary>
			/// The action is compared by reference. The rate uses Object.Equals, so two null rates
			/// are equal. Destinations are compared with UnsequencedEquals under
			/// Destination.SyntacticalEquality.
			/// </summary>
			public bool Equals(Edge x, Edge y)
			{
				if (x == y)
					return true;
				if (x == null || y == null)
					return false;
				return
					x.action == y.action &&
					Object.Equals(x.rate, y.rate) &&
					x.guard.Equals(y.guard) &&
					x.destinations.UnsequencedEquals(y.Destinations, Destination.SyntacticalEquality);
			}

			public int GetHashCode(Edge obj)
			{
				if (obj == null)
					return 0;
				// Destination hashes are added rather than multiplied in, so reordering the
				// destinations leaves the hash unchanged. The constant is only a seed.
				int h = unchecked((int)(0xdb7f5d07));
				if (obj.action != null)
					h += obj.action.GetHashCode();
				h = unchecked(h * 31 + (obj.rate == null ? 0 : obj.rate.GetHashCode()));
				h = unchecked(h * 31 + obj.guard.GetHashCode());
				foreach (Destination destination in obj.destinations)
					h += Destination.SyntacticalEquality.GetHashCode(destination);
				return h;
			}
		}

		private sealed class SyntacticalEdgeCompatibility : IEqualityComparer<Edge>
		{
			/// <summary>
			/// The guards themselves are not compared. Two distinct edges are compatible only if
			/// neither has a rate and neither guard's ExpressionClass has the State or Branch bit.
			/// So two separate rated edges never match, though an edge always matches itself
			/// through the reference check.
			/// </summary>
			public bool Equals(Edge x, Edge y)
			{
				if (x == y)
					return true;
				if (x == null || y == null)
					return false;
				return
					x.action == y.action &&
					x.rate == null && y.rate == null &&
					(x.guard.Expression.ExpressionClass & (ExpressionFilter.State | ExpressionFilter.Branch)) == 0 &&
					(y.guard.Expression.ExpressionClass & (ExpressionFilter.State | ExpressionFilter.Branch)) == 0 &&
					x.destinations.UnsequencedEquals(y.Destinations, Destination.SyntacticalEquality);
			}

			public int GetHashCode(Edge obj)
			{
				if (obj == null)
					return 0;
				int h = unchecked((int)(0xe54b1705));
				if (obj.action != null)
					h += obj.action.GetHashCode();
				// Fixed constants stand in for the rate and guard, because Equals ignores their
				// contents and equal edges must hash alike.
				h = unchecked(h * 31 + (obj.rate == null ? 0 : unchecked((int)0xfa4b7c92)));
				h = unchecked(h * 31 + ((obj.guard.Expression.ExpressionClass & (ExpressionFilter.State | ExpressionFilter.Branch)) == 0 ? 0 : unchecked((int)0xefdde7f6)));
				foreach (Destination destination in obj.destinations)
					h += Destination.SyntacticalEquality.GetHashCode(destination);
				return h;
			}
		}

		#endregion

		private readonly EdgeLabel action;
		private readonly CommentedExpression rate;
		private readonly CommentedExpression guard;
		private readonly Destination[] destinations;
		/// <summary>
		/// Source position for diagnostics, not the automaton location the edge leaves from.
		/// </summary>
		private readonly ILocation location;
		private readonly string comment;
	}
}

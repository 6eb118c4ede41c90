/*
 * Combines several locations in one document into a single location. The constructor flattens
 * nested aggregates, takes the shared document, and keeps a common document part only while every
 * member agrees on it. Create returns a lone location unwrapped, and Merge appends another
 * location by building a new aggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Pelrifen.Modularity
{
	/// <summary>
	///   An aggregate location composed of multiple locations.
	/// </summary>
	public sealed class AggregateLocation
		: ILocation
	{
		private readonly IDocument document;
		private readonly IDocumentPart? documentPart;
		private readonly ILocation[] locations;


		public AggregateLocation(params ILocation[] locations)
		{
			if (locations == null)
				throw new ArgumentNullException(nameof(locations));
			// The length check runs before flattening, so fewer than two arguments are rejected
			// even when the single argument is itself an aggregate.
			if (locations.Length <= 1)
				throw new ArgumentException();

			locations = this.FlattenLocations(locations).ToArray();

			this.document = locations[0].Document;
			this.locations = locations;

			this.documentPart = locations[0].DocumentPart;

			// Every member must have the first one's document (compared by reference). For
			// example, parts P, P, Q leave DocumentPart null once Q is seen.
			for (int i = 1; i < locations.Length; ++i)
			{
				if (this.document != locations[i].Document)
					throw new ArgumentException();
				if (this.documentPart != locations[i].DocumentPart)
				{
					this.documentPart = null;
				}
			}
		}


		public static ILocation Create(params ILocation[] locations)
		{
			if (locations == null)
				throw new ArgumentNullException(nameof(locations));
			if (locations.Length == 0)
				throw new ArgumentException();

			if (locations.Length == 1)
				return locations[0];
			else
				return new AggregateLocation(locations);
		}


		private IEnumerable<ILocation> FlattenLocations(IEnumerable<ILocation> locations)
		{
			foreach (var location in locations)
			{
				// Nested aggregates are expanded recursively, so the stored array holds only
				// non-aggregate locations.
				if (!(location is AggregateLocation al))
				{
					yield return location;
				}
				else
				{
					foreach (var location_ in this.FlattenLocations(al.locations))
					{
						yield return location_;
					}
				}
			}
		}


		public IDocument Document
			=> document;


		public IDocumentPart? DocumentPart
			=> documentPart;


		/// <summary>
		/// Goes through the constructor, so other must share this document or ArgumentException is
		/// thrown.
		/// </summary>
		public ILocation Merge(ILocation other)
			=> new AggregateLocation(locations.Append(other));


		public override string ToString()
			=> locations.Select(l => l.ToString()).Implode(", ");
	}
}

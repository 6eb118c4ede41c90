/*
 * Builds a readable location text from strings or other locations, and merges locations into an
 * English-style list in which only the last item carries "and".
 */
using System;

namespace Pelrifen.Exploration
{
	public class CompiledLocation : Pelrifen.Modularity.ILocation
	{
		private readonly string locationString;
		private readonly int andOffset;

		public CompiledLocation(string locationString)
		{
			this.locationString = locationString;
			this.andOffset = -1;
		}

		public CompiledLocation(Pelrifen.Modularity.ILocation location)
		{
			this.locationString = location.ToString()!;
			this.andOffset = -1;
		}

		/// <summary>
		/// Drops the four-character "and " left by an earlier merge, then appends ", and " plus the
		/// new location and records where that "and " starts; e.g. "A" merged with "B" gives "A,
		/// and B", which merged with "C" gives "A, B, and C".
		/// </summary>
		public CompiledLocation(CompiledLocation location1, Pelrifen.Modularity.ILocation location2)
		{
			if (location1.andOffset != -1)
				locationString = location1.locationString[..location1.andOffset] + location1.locationString[(location1.andOffset + 4)..];
			else
				locationString = location1.locationString;
			locationString += ", ";
			andOffset = locationString.Length;
			locationString += "and " + location2.ToString();
		}

		public Pelrifen.Modularity.IDocument Document
		{
			get { throw new InvalidOperationException(); }
		}

		public Pelrifen.Modularity.IDocumentPart DocumentPart
		{
			get { return null!; }
		}

		public Pelrifen.Modularity.ILocation Merge(Pelrifen.Modularity.ILocation other)
		{
			return new CompiledLocation(this, other);
		}

		public override string ToString()
		{
			return locationString;
		}
	}
}

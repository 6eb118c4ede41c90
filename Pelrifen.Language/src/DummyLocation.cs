using System;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
	/// <summary>
	/// Represents a non-existing <see cref="ILocation"/>.
	/// </summary>
	internal sealed class DummyLocation : ILocation
	{
		/// <summary>
		/// Gets the shared instance.
		/// </summary>
		/// <value>The <see cref="DummyLocation"/>.</value>
		public static readonly DummyLocation Instance = new DummyLocation();

		/// <summary>
		/// Prevents a default instance of the <see cref="DummyLocation"/> class from being created.
		/// </summary>
		private DummyLocation()
		{
		}

		/// <summary>
		/// Gets the <see cref="IDocument"/> to which a location belongs.
		/// </summary>
		/// <value>The document.</value>
		public IDocument Document
		{
			// Every member throws, so this instance must never be asked for its document, its part
			// or a merge.
			get
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Gets the <see cref="IDocumentPart"/> to which a location belongs.
		/// </summary>
		/// <value>The document part.</value>
		public IDocumentPart DocumentPart
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Creates a new <see cref="ILocation"/> by merging two locations.
		/// </summary>
		/// <param name="other">Other.</param>
		public ILocation Merge(ILocation other)
		{
			// Merging is not defined for a location that does not exist.
			throw new InvalidOperationException();
		}
	}
}

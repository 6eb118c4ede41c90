/*
 * A single shared ILocation whose Document, DocumentPart and Merge members each throw
 * InvalidOperationException when accessed.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Language
{
	internal sealed class DummyLocation : ILocation
	{
		/// <summary>
		/// The private constructor makes Instance the only object of this type.
		/// </summary>
		private DummyLocation() { }

		public static readonly DummyLocation Instance = new DummyLocation();

		public IDocument Document => throw new InvalidOperationException();
		public IDocumentPart DocumentPart => throw new InvalidOperationException();

		public ILocation Merge(ILocation other) => throw new InvalidOperationException();
	}
}

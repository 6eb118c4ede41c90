/*
 * A single shared ILocation whose private constructor allows no other instances. Every member
 * throws InvalidOperationException, so it can fill an ILocation slot only where that location is
 * never read or merged.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Expressions
{
  internal sealed class DummyLocation : ILocation
  {
    public static readonly DummyLocation Instance = new DummyLocation();

    private DummyLocation()
    {
    }

    public IDocument Document
    {
      get
      {
        throw new InvalidOperationException();
      }
    }

    public IDocumentPart DocumentPart
    {
      get
      {
        throw new InvalidOperationException();
      }
    }

    public ILocation Merge(ILocation other)
    {
      throw new InvalidOperationException();
    }
  }
}

/*
 * Combines several locations from one document into a single location whose text lists them all.
 * The constructor expands nested aggregates so that the stored array holds only non-aggregate
 * locations. It takes the document from the first location and keeps a shared document part only
 * when the locations agree on it. Create and Merge are the usual ways to build one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Modularity
{
  public sealed class AggregateLocation : ILocation
  {
    /// <summary>
    /// Flattened members, none of them an AggregateLocation; expanding an aggregate never shrinks
    /// the list, so at least two remain.
    /// </summary>
    private readonly ILocation[] locations;
    private readonly IDocument document;
    /// <summary>
    /// Null when the members do not all share one part.
    /// </summary>
    private readonly IDocumentPart documentPart;

    public AggregateLocation(params ILocation[] locations)
    {
      if (locations == null)
      {
        throw new ArgumentNullException("locations");
      }
      // Fewer than two locations are rejected here; Create handles a single location by returning
      // it unchanged.
      if (locations.Length <= 1)
      {
        throw new ArgumentException();
      }

      // Nested aggregates are expanded in order, e.g. new AggregateLocation(a, Create(b, c))
      // stores [a, b, c].
      locations = FlattenLocations(locations).ToArray();

      this.document = locations[0].Document;
      this.locations = locations;
      this.documentPart = locations[0].DocumentPart;
      // Later members must match the first one's document; documentPart stays set while parts
      // match, becomes null at the first differing part, and that ends the loop.
      for (Int32 i = 1; i < locations.Length; ++i)
      {
        if (document != locations[i].Document)
        {
          throw new ArgumentException();
        }
        if (documentPart != locations[i].DocumentPart)
        {
          this.documentPart = null;
          break;
        }
      }
    }

    public static ILocation Create(params ILocation[] locations)
    {
      if (locations == null)
      {
        throw new ArgumentNullException("locations");
      }
      if (locations.Length == 0)
      {
        throw new ArgumentException();
      }
      else if (locations.Length == 1)
      {
        return locations[0];
      }
      return new AggregateLocation(locations);
    }

    private IEnumerable<ILocation> FlattenLocations(IEnumerable<ILocation> locations)
    {
      foreach (ILocation item in locations)
      {
        AggregateLocation aggregateLocation = item as AggregateLocation;

        if (aggregateLocation == null)
        {
          yield return item;
        }
        else
        {
          foreach (ILocation nestedItem in FlattenLocations(aggregateLocation.locations))
          {
            yield return nestedItem;
          }
        }
      }
    }

    public IDocument Document
    {
      get
      {
        return document;
      }
    }

    public IDocumentPart DocumentPart
    {
      get
      {
        return documentPart;
      }
    }

    public ILocation Merge(ILocation other)
    {
      // Rebuilding through the constructor flattens other if it is an aggregate and runs the
      // document and part checks again.
      return new AggregateLocation(EnumerableExtensions.Append(locations, other));
    }

    public override String ToString()
    {
      // Members are joined in order with ", ", e.g. "Main, Helper".
      return String.Join(", ", locations.Select(delegate(ILocation l) { return l.ToString(); }));
    }
  }
}

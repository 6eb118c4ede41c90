using System;

namespace Pelrifen.ModelChecking
{
  /// <summary>
  /// The base class that any elements stored in a FastPriorityQueue must extend
  /// </summary>
  public class FastPriorityQueueNode
  {
    /// <summary>
    /// The Priority to insert this node at.  Must be set BEFORE adding a node to the queue (ideally just once, in the node's constructor).
    /// Should not be manually edited once the node has been enqueued - use queue.UpdatePriority() instead
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Represents the order the node was inserted in
    /// </summary>
    public UInt64 InsertionIndex { get; set; }

    /// <summary>
    /// Used by the priority queue - do not edit this value.
    /// </summary>
    public long QueueIndex { get; set; }
  }

  public struct ValuePair
  {
    public double X;
    public double Y;

    public ValuePair(double x, double y)
    {
      this.X = x;
      this.Y = y;
    }

    public static bool operator ==(ValuePair i1, ValuePair i2)
    {
      return (i1.X == i2.X) && (i1.Y == i2.Y);
    }

    public static bool operator !=(ValuePair i1, ValuePair i2)
    {
      return (i1.X != i2.X) || (i1.Y != i2.Y);
    }

    public override String ToString()
    {
      return ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    public override int GetHashCode()
    {
      return (this.X.GetHashCode() * 31) + this.Y.GetHashCode();
    }

    public override Boolean Equals(object obj)
    {
      if (obj is ValuePair)
      {
        var pair = (ValuePair)obj;
        return (this == pair);
      }

      return false;
    }

    public String ToString(IFormatProvider formatProvider)
    {
      return "(" + this.X.ToString(formatProvider) + ", " + this.Y.ToString(formatProvider) + ")";
    }
  }
}

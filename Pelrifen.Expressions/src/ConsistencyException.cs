/*
 * An exception that carries the ILocation it was raised for, with or without a message.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Expressions
{
  public class ConsistencyException : Exception
  {
    public ILocation Location { get; private set; }

    public ConsistencyException(ILocation location)
    {
      this.Location = location;
    }

    public ConsistencyException(ILocation location, string message)
      : base(message)
    {
      this.Location = location;
    }
  }
}

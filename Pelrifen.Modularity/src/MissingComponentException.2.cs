/*
 * Exception carrying the Guid of a component that a lookup did not find, as raised by
 * Components.GetRequired.
 */
using System;

namespace Pelrifen.Modularity
{
  public sealed class MissingComponentException : Exception
  {
    private readonly Guid componentId;

    public MissingComponentException(Guid componentId)
    {
      this.componentId = componentId;
    }

    public Guid ComponentId
    {
      get
      {
        return componentId;
      }
    }
  }
}

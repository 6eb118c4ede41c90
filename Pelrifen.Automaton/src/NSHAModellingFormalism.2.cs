/*
 * Exports NSHA as an MEF IComponent formalism that takes JANI input and is identified by its NSHA
 * GUID.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  [Export(typeof(IComponent))]
  public sealed class NSHAModellingFormalism : IModellingFormalism
  {
    public Guid InputFormalism => Jani.InputFormalismId;
    public Guid Id => AutomatonComponents.NSHAModellingFormalism;
    public string Name => "NSHA";
  }
}

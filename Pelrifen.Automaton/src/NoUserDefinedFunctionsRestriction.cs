using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  /// <summary>
  /// A restriction that disallows user-defined functions.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class NoUserDefinedFunctionsRestriction
    : IModelRestriction
  {
    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public Guid Id => AutomatonComponents.NoUserDefinedFunctionsRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public string Name => "No user-defined functions";

    /// <summary>
    /// Gets the unique identifiers of the modelling formalisms that this component can be used with.
    /// </summary>
    public IEnumerable<Guid> ModellingFormalisms { get { yield return AutomatonComponents.NSHAModellingFormalism; } }

    /// <summary>
    /// Checks whether a model is within the restricted subset of the formalism.
    /// </summary>
    /// <param name="model">The model to check.</param>
    /// <param name="operationState">An object for tracking the progress of this operation.</param>
    /// <param name="errors">The object to which all findings are added.</param>
    /// <returns>
    /// <see langword="true"/>, if the model is within the restricted subset, <see langword="false"/>, if 
    /// it contains unsupported elements, and <see langword="null"/>, if the operation was cancelled.
    /// </returns>
    public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
    {
      if (model == null)
      {
        throw new ArgumentNullException(nameof(model));
      }

      if (errors == null)
      {
        throw new ArgumentNullException(nameof(errors));
      }

      // Only NSHA models are accepted; other model kinds throw rather than returning false.
      if (model is not NSHAModel nshaModel)
      {
        throw new ArgumentException();
      }

      try
      {
        operationState.Status = "Checking for absence of user-defined functions...";

        if (operationState.CancellationToken.IsCancellationRequested)
        {
          return null;
        }

        var ceh = errors.GetComponentErrorHandler(Id);

        // Global functions are reported once, at the first function's location, however many there
        // are.
        var result = nshaModel.AutomataNetwork.GlobalFunctions.Length == 0;

        if (!result)
        {
          ceh(string.Empty, "User-defined functions are not allowed.", Severity.Error, nshaModel.AutomataNetwork.GlobalFunctions[0].Location);
        }

        // Each automaton with functions produces one error at its first function, so the result
        // collects findings across all automata instead of stopping early.
        foreach (var automaton in nshaModel.AutomataNetwork.AutomataComposition.Automata)
        {
          if (automaton.Automaton.Functions.Length != 0)
          {
            ceh(string.Empty, "User-defined functions are not allowed.", Severity.Error, automaton.Automaton.Functions[0].Location);

            result = false;
          }
        }

        operationState.Progress = 1.0f;

        return result;
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }
  }
}

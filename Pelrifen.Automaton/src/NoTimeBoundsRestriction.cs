using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  /// <summary>
  /// A restriction that disallows time bounds in properties.
  /// </summary>
  [Export(typeof(IComponent))]
  public class NoTimeBoundsRestriction
    : IModelRestriction
  {
    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public Guid Id => AutomatonComponents.NoTimeBoundsRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public string Name => "No time bounds in properties";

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
        operationState.Status = "Checking for absence of time bounds in properties...";

        if (operationState.CancellationToken.IsCancellationRequested)
        {
          return null;
        }

        // Unlike the rate check, every offending property expression is reported rather than
        // stopping at the first one.
        var result = true;

        foreach (var property in nshaModel.AutomataNetwork.Properties)
        {
          // Descendants is expected to include nested operators, so bounds inside subformulas are
          // also caught; cancellation is not polled during this loop.
          foreach (var expression in property.Expression.Descendants)
          {
            switch (expression)
            {
              case ExpectedValue eVal:
                if (eVal.TimeInstant != null)
                {
                  errors.Add(new Error(string.Empty, "Time instants in properties are not supported.", Severity.Error, eVal.TimeInstant.Location, Id));
                  result = false;
                }

                break;
              case PathOperator pOp:
                // Any interval other than the whole real line counts as bounded, even if only one
                // side is set.
                if (!pOp.TimeBounds.IsRealLine)
                {
                  // At least one bound is non-null when the interval is not the real line, so the
                  // lower bound's location is preferred and the upper bound's is the fallback.
                  errors.Add(new Error(string.Empty, "Time bounds in properties are not supported.", Severity.Error, (pOp.TimeBounds.Lower ?? pOp.TimeBounds.Upper).Location, Id));
                  result = false;
                }

                break;
            }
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

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  /// <summary>
  /// A restriction that disallows rates in Markov automata.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class NoRatesRestriction
    : IModelRestriction
  {
    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public Guid Id => AutomatonComponents.NoRatesRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public string Name => "No rates";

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
      // Both arguments are checked before the try block, so invalid input throws without touching
      // the operation state or marking it completed.
      if (model == null)
      {
        throw new ArgumentNullException(nameof(model));
      }

      if (errors == null)
      {
        throw new ArgumentNullException(nameof(errors));
      }

      // Only NSHA models are accepted; any other model kind throws rather than returning false.
      if (model is not NSHAModel nshaModel)
      {
        throw new ArgumentException();
      }

      try
      {
        operationState.Status = "Checking for absence of rates...";

        // A cancellation requested before the scan starts yields null, the same result as
        // cancellation during the scan.
        if (operationState.CancellationToken.IsCancellationRequested)
        {
          return null;
        }

        var ceh = errors.GetComponentErrorHandler(Id);

        bool result;

        try
        {
          // All stops at the first automaton that fails, so at most one rate error is reported per
          // model.
          result =
            nshaModel.AutomataNetwork.AutomataComposition.Automata.All(ar => CheckAutomaton(ar.Automaton, operationState.CancellationToken, ceh));
        }
        catch (OperationCanceledException)
        {
          return null;
        }

        operationState.Progress = 1.0f;

        return result;
      }
      finally
      {
        // Runs on every exit path, including the early null returns and exceptions from the scan.
        operationState.MarkCompleted();
      }
    }

    /// <summary>
    /// Checks whether an automaton contains edges that have rates.
    /// </summary>
    /// <param name="automaton">The automaton to check.</param>
    /// <param name="ct">The cancellation token for aborting the operation.</param>
    /// <param name="ceh">The object that collects errors.</param>
    /// <returns><see langword="true" />, if the automaton contains no edges with rates; otherwise, <see langword="false" />.</returns>
    private static bool CheckAutomaton(Automaton automaton, CancellationToken ct, ComponentErrorHandler ceh)
    {
      foreach (var location in automaton.Locations)
      {
        // Cancellation is polled once per location, so a single location with many edges is
        // scanned without interruption.
        ct.ThrowIfCancellationRequested();

        foreach (var edge in location.Edges.Where(edge => edge.Rate != null))
        {
          // Only the first rated edge is reported; the early return means further rates in this
          // automaton go unmentioned.
          ceh(string.Empty, "Rates are not allowed.", Severity.Error, edge.Rate.SourceLocation);

          return false;
        }
      }

      return true;
    }
  }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton.Modularity
{
  /// <summary>
  /// A conversion for removing continuous nondeterministic expressions from numerical state-based and hybrid automata.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class RemoveContinuousNondeterministicExpressionsConversion
    : ModelConversion<NSHAModel>
  {
    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public override Guid Id => AutomatonComponents.RemoveContinuousNondeterministicExpressionsConversion;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public override string Name => "Remove continuous nondeterministic expressions in NSHA";

    /// <summary>
    /// Gets the unique identifier of the source modelling formalism.
    /// </summary>
    public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

    /// <summary>
    /// Gets the additional supported patterns of the source the restrictions that should be checked before executing the conversion.
    /// </summary>
    /// <param name="conversionParameters">The parameter object for the conversion. It may be null.</param>
    /// <returns>A sequence of unique identifiers of the restrictions.</returns>
    public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
    {
      yield break;
    }

    /// <summary>
    /// Gets the unique identifier of the target modelling formalism.
    /// </summary>
    public override Guid TargetFormalism => SourceFormalism;

    /// <summary>
    /// Gets the unique identifiers of the new supported patterns of the target formalism that the conversion should check before converting.
    /// </summary>
    /// <param name="conversionParameters">The parameter object for the conversion. It may be null.</param>
    /// <returns>A sequence of unique identifiers of the restrictions.</returns>
    public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
    {
      yield return AutomatonComponents.NoNondeterministicExpressionsRestriction;
    }

    /// <summary>
    /// Gets the status string for the conversion.
    /// </summary>
    protected override string ConversionStatusString => "Removing continuous nondeterministic expressions...";

    /// <summary>
    /// Converts a model of the source formalism to a model of the target formalism.
    /// </summary>
    /// <param name="nstaModel">The model that should be converted.</param>
    /// <param name="operationState">An object for tracking the progress of this operation.</param>
    /// <param name="errors">The object to which all warnings and errors are added.</param>
    /// <returns>A sequential collection of converted models, or <see langword="null" />, if the operation was cancelled.</returns>
    protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
    {
      var ceh = errors.GetComponentErrorHandler(Id);
      var leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), Id);

      // Progress is split into two sub-states: states[0] for the restriction check and states[1]
      // for the transformation.
      var states = operationState.Bind(1.0f, 95.0f);

      // When the restriction is not yet recorded, the check runs with errors ignored; only a
      // cancelled (null) result aborts, and a false result continues to the conversion.
      if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
      {
        if (nstaModel.Check(Components.Instance.GetRequired(AutomatonComponents.NoNondeterministicExpressionsRestriction), states[0], IgnoringErrorHandler.Instance) == null)
        {
          errors.Add(new Error(string.Empty, "An error occurred while searching for nondeterministic expressions.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), Id));

          return null;
        }
      }
      else
      {
        // The check is skipped, so its sub-state is completed by hand to keep overall progress
        // consistent.
        states[0].Progress = 1.0f;
        states[0].MarkCompleted();
      }

      // Restrictions is read again after the check, so a successful Check is expected to have
      // recorded the restriction on the model; a model that already satisfies it is returned
      // unchanged.
      if (nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
      {
        return new IModel[] { nstaModel };
      }
      else
      {
        var anythingWrong = false;

        // Every global nondeterministic expression is reported before aborting, not just the
        // first.
        foreach (var nd in nstaModel.AutomataNetwork.GlobalExpressions.SelectMany(exp => exp.Descendants).OfType<Nondeterministic>())
        {
          ceh(string.Empty, "Nondeterministic expressions in the global scope are not supported.", Severity.Error, nd.Location);

          anythingWrong = true;
        }

        if (anythingWrong)
        {
          return null;
        }

        // The result over-approximates the behaviour, so it gives only one-sided bounds; the
        // warning states which bounds remain valid.
        errors.Add(new Error(string.Empty, "Nondeterministic assignments are replaced by interval conditions in invariants and guards; analysis results are only valid as upper bounds for maximum and lower bounds for minimum values.", Severity.Warning, new DocumentLocation(nstaModel.OriginalDocument), Id));

        // The new restriction is appended to a copy, leaving the source model's restriction list
        // unchanged.
        var restrictions = nstaModel.Restrictions.ToArray();
        var newRestrictions = new Guid[restrictions.Length + 1];

        Array.Copy(restrictions, newRestrictions, restrictions.Length);

        newRestrictions[restrictions.Length] = AutomatonComponents.NoNondeterministicExpressionsRestriction;

        IModel nshaTransModel = null;

        // A null from Transform is treated as a failure that the per-automaton transformation has
        // already reported through ceh.
        var nstaTransNetwork = nstaModel.AutomataNetwork.AutomataComposition.Transform(automaton => automaton.RemoveContinuousNondeterministicExpressions(ceh), null);

        if (nstaTransNetwork == null)
        {
          return null;
        }

        // Only the automata composition is replaced; every other network component is passed
        // through from the source.
        nshaTransModel = new NSHAModel(new AutomataNetwork(nstaModel.AutomataNetwork.JaniVersion, nstaModel.AutomataNetwork.Name, nstaModel.AutomataNetwork.Metadata, nstaModel.AutomataNetwork.ModelType, nstaModel.AutomataNetwork.Features,  nstaModel.AutomataNetwork.EdgeLabels, nstaModel.AutomataNetwork.Constants,
          nstaModel.AutomataNetwork.GlobalVariables, nstaModel.AutomataNetwork.InitialStatesRestriction,
          nstaModel.AutomataNetwork.Datatypes, nstaModel.AutomataNetwork.GlobalFunctions, nstaModel.AutomataNetwork.Properties, nstaTransNetwork, nstaModel.AutomataNetwork.Location),
          null, nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);

        states[1].Progress = 1.0f;
        states[1].MarkCompleted();

        return new IModel[] { nshaTransModel };
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton.Modularity
{
  /// <summary>
  /// A conversion for removing finite discrete nondeterministic expressions from numerical state-based and hybrid automata.
  /// </summary>
  [Export(typeof(Pelrifen.Modularity.IComponent))]
  public sealed class RemoveDiscreteNondeterministicExpressionsConversion
    : ModelConversion<NSHAModel, RemoveDiscreteNondeterministicExpressionsConversion.Parameters>
  {
    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public override Guid Id => AutomatonComponents.RemoveDiscreteNondeterministicExpressionsConversion;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public override string Name => "Remove discrete nondeterministic expressions in NSHA";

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
      yield break;
    }

    /// <summary>
    /// Gets the status string for the conversion.
    /// </summary>
    protected override string ConversionStatusString => "Removing discrete nondeterministic expressions...";

    /// <summary>
    /// Converts a model of the source formalism to a model of the target formalism.
    /// </summary>
    /// <param name="parameters">The parameter object for the conversion. It may be null.</param>
    /// <param name="nstaModel">The model that should be converted.</param>
    /// <param name="operationState">An object for tracking the progress of this operation.</param>
    /// <param name="errors">The object to which all warnings and errors are added.</param>
    /// <returns>A sequential collection of converted models, or <see langword="null" />, if the operation was cancelled.</returns>
    protected override IModel[] Convert(Parameters parameters, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
    {
      var ceh = errors.GetComponentErrorHandler(Id);
      var leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), Id);

      // Progress is split into two sub-states: states[0] for the restriction check and states[1]
      // for the removal.
      var states = operationState.Bind(1.0f, 95.0f);

      if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
      {
        // Errors from the check are ignored; only a cancelled (null) result aborts the conversion.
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

      // Restrictions is read again after the check, so a model whose check recorded the
      // restriction is returned unchanged.
      if (nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
      {
        return new IModel[] { nstaModel };
      }

      // Parameters is dereferenced here without a null check even though the documentation says it
      // may be null.
      if (!parameters.IgnoreGlobalNondeterminism)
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
      }

      IModel nstaTransModel = null;
      // Unlike the continuous conversion, the whole network is transformed, so global expressions
      // reach this step when IgnoreGlobalNondeterminism is set.
      var nstaTransNetwork = nstaModel.AutomataNetwork.RemoveFiniteNondeterministicExpressions(ceh);

      if (nstaTransNetwork == null)
      {
        return null;
      }

      // The source model's restrictions are carried over unchanged; no restriction is added for
      // the removed expressions.
      nstaTransModel = new NSHAModel(nstaTransNetwork, null, nstaModel.OriginalDocument, nstaModel.Restrictions, nstaModel.Tags);

      states[1].Progress = 1.0f;
      states[1].MarkCompleted();

      return new IModel[] { nstaTransModel };
    }

    /// <summary>
    /// Stores parameters for the <see cref="RemoveDiscreteNondeterministicExpressionsConversion" /> class.
    /// </summary>
    public class Parameters
      : ParameterObject
    {
      /// <summary>
      /// The flag for ignoring nondeterministic expressions in the global scope.
      /// </summary>
      private bool ignoreGlobalNondeterminism;

      /// <summary>
      /// Gets or sets the flag for ignoring nondeterministic expressions in the global scope.
      /// </summary>
      [Browsable(true)]
      [Category("")]
      [Description("Ignore nondeterministic expressions in the global scope.")]
      public bool IgnoreGlobalNondeterminism
      {
        get { return ignoreGlobalNondeterminism; }
        set { ignoreGlobalNondeterminism = value; }
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
  /// <summary>
  /// A restriction that disallows variables of a certain type.
  /// </summary>
  public abstract class VariableTypeRestriction
    : IModelRestriction
  {
    /// <summary>
    /// The predicate for determining whether a variable type is invalid.
    /// </summary>
    private readonly Func<VariableSymbol, bool> isInvalidVariable;

    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public abstract Guid Id { get; }

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the status string for the check operation.
    /// </summary>
    protected abstract string CheckStatusString { get; }

    /// <summary>
    /// Gets the error string for the check operation.
    /// </summary>
    protected abstract string CheckErrorString { get; }

    /// <summary>
    /// Initiailizes a new instance of the <see cref="VariableTypeRestriction" /> class.
    /// </summary>
    /// <param name="isInvalidVariable">The predicate for determining whether a variable type is invalid.</param>
    protected VariableTypeRestriction(Func<VariableSymbol, bool> isInvalidVariable)
    {
      // The predicate is applied to global and automaton variables alike; it is not null-checked
      // here.
      this.isInvalidVariable = isInvalidVariable;
    }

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
        operationState.Status = CheckStatusString;

        if (operationState.CancellationToken.IsCancellationRequested)
        {
          return null;
        }

        var ceh = errors.GetComponentErrorHandler(Id);

        var result = true;

        // The assignments inside the condition set this variable, and the short-circuiting ||
        // means automaton variables are searched only when no global variable matches.
        Symbol invalidSymbol = null;

        // At most one error is reported per model: the first invalid global variable, or else the
        // first invalid variable found in automaton order.
        if ((invalidSymbol = nshaModel.AutomataNetwork.GlobalVariables.FirstOrDefault(isInvalidVariable)) != null ||
          (invalidSymbol = nshaModel.AutomataNetwork.AutomataComposition.Automata.Select(ar => ar.Automaton.Variables.FirstOrDefault(isInvalidVariable)).WhereNotNull().FirstOrDefault()) != null)
        {
          // A symbol without a source location is reported against the whole original document.
          ceh(string.Empty, CheckErrorString, Severity.Error, invalidSymbol.Location ?? new DocumentLocation(model.OriginalDocument));

          result = false;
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

  /// <summary>
  /// A restriction that disallows real variables.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class NoRealVariablesRestriction
    : VariableTypeRestriction
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NoRealVariablesRestriction" /> class.
    /// </summary>
    public NoRealVariablesRestriction()
      : base(v => RealType.Instance.Equals(v.Type))
    {
    }

    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public override Guid Id => AutomatonComponents.NoRealVariablesRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public override string Name => "No real variables";

    /// <summary>
    /// Gets the status string for the check operation.
    /// </summary>
    protected override string CheckStatusString => "Checking for absence of real variables...";

    /// <summary>
    /// Gets the error string for the check operation.
    /// </summary>
    protected override string CheckErrorString => "Real variables are not allowed.";
  }

  /// <summary>
  /// A restriction that disallows clock variables.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class NoClockVariablesRestriction
    : VariableTypeRestriction
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NoClockVariablesRestriction" /> class.
    /// </summary>
    public NoClockVariablesRestriction()
      : base(v => ClockType.Instance.Equals(v.Type))
    {
    }

    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public override Guid Id => AutomatonComponents.NoClockVariablesRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public override string Name => "No clock variables";

    /// <summary>
    /// Gets the status string for the check operation.
    /// </summary>
    protected override string CheckStatusString => "Checking for absence of clock variables...";

    /// <summary>
    /// Gets the error string for the check operation.
    /// </summary>
    protected override string CheckErrorString => "Clock variables are not allowed.";
  }

  /// <summary>
  /// A restriction that disallows continuous variables.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class NoContinuousVariablesRestriction
    : VariableTypeRestriction
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NoContinuousVariablesRestriction" /> class.
    /// </summary>
    public NoContinuousVariablesRestriction()
      : base(v => ContinuousType.Instance.Equals(v.Type))
    {
    }

    /// <summary>
    /// Gets the unique identifier of this component.
    /// </summary>
    public override Guid Id => AutomatonComponents.NoContinuousVariablesRestriction;

    /// <summary>
    /// Gets the name of this component.
    /// </summary>
    public override string Name => "No continuous variables";

    /// <summary>
    /// Gets the status string for the check operation.
    /// </summary>
    protected override string CheckStatusString => "Checking for absence of continuous variables...";

    /// <summary>
    /// Gets the error string for the check operation.
    /// </summary>
    protected override string CheckErrorString => "Continuous variables are not allowed.";
  }

  /// <summary>
  /// Contains methods for analysing automaton networks in terms of their semantics.
  /// </summary>
  public static class SemanticChecks
  {
    /// <summary>
    /// Determines whether an automaton network is semantically sound.
    /// </summary>
    /// <param name="network">The automaton network to be checked.</param>
    /// <param name="ceh">The object that collects errors.</param>
    /// <returns>The result <see langword="true" />, if the network is sound; otherwise, <see langword="false" />.</returns>
    public static bool CheckSemantics(this AutomataNetwork network, ComponentErrorHandler ceh)
    {
      // All type errors are reported at the network's location, not at the offending declaration.
      var leh = ceh.GetLocationErrorHandler(network.Location);

      // All stops at the first unsound type, so later problems are not reported in the same run.
      return network.AllTypes.All(t => CheckType(t, leh));
    }

    /// <summary>
    /// Determines whether a value type is semantically sound.
    /// </summary>
    /// <param name="type">The type to be checked.</param>
    /// <param name="leh">The object that collects errors.</param>
    /// <returns><see langword="true" />, if the value type is sound; otherwise, <see langword="false" />.</returns>
    private static bool CheckType(ValueSymbolType type, LocationErrorHandler leh)
    {
      switch (type)
      {
        case OptionType option:
          // Only direct nesting is rejected; an option of a composite that contains an option is
          // still accepted when the composite's nested types pass.
          if (option.ElementType is OptionType)
          {
            leh(string.Empty, "Options of options are not allowed.", Severity.Error);

            return false;
          }

          return CheckType(option.ElementType, leh);
        // Datatypes are excluded from the recursion, presumably to avoid walking self-referential
        // datatype definitions; their members are not checked here.
        case CompositeType composite when type is not Datatype:
          return composite.NestedTypes.All(nt => CheckType(nt, leh));
      }

      // Every other type, including datatypes, is accepted as sound.
      return true;
    }
  }
}

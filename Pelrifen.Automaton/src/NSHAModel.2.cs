/*
 * Wraps an AutomataNetwork as an NSHA model for the modularity framework. It serializes the
 * network into a JANI document, derives new models with some properties removed, and exposes the
 * network's properties and its open constants as experiment parameters. The network is required
 * and is never replaced, so derived models are built as new instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
  public sealed class NSHAModel : Model
  {
    private readonly AutomataNetwork automataNetwork;

    public NSHAModel(AutomataNetwork /*!*/ automata, IDocument document, IDocument originalDocument,
      IEnumerable<Guid> guaranteedRestrictions, IEnumerable<object> tags) : base(document, originalDocument,
      guaranteedRestrictions, tags)
    {
      if (automata == null) {
        throw new ArgumentNullException(nameof(automata));
      }

      automataNetwork = automata;
    }

    public override IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors)
    {
      if (operationState == null) {
        throw new ArgumentNullException(nameof(operationState));
      }

      if (errors == null) {
        throw new ArgumentNullException(nameof(errors));
      }

      try {
        // The network is refined with RefineModelTypeAndFeatures before being serialized as JSON;
        // SerializationException and ErrorException are added to errors and null is returned,
        // while finally marks the operation completed on every path.
        var janiCode = JsonSerializer.Serialize(automataNetwork.RefineModelTypeAndFeatures(), true, null);
        operationState.Progress = 1.0f;
        return new JaniDocument(name, janiCode);
      }
      catch (SerializationException se) {
        // With message "x" the text reads "Error converting NSHA model to JANI (x).", and without
        // a message the parentheses are dropped.
        errors.Add(new Error(string.Empty, "Error converting NSHA model to JANI " +
                                           (string.IsNullOrEmpty(se.Message) ? string.Empty : $"({se.Message})") +
                                           ".", Severity.Error, automataNetwork.Location,
          AutomatonComponents.NSHAModellingFormalism));
      }
      catch (ErrorException ee) {
        errors.Add(ee.ToError(AutomatonComponents.NSHAModellingFormalism));
      }
      finally {
        operationState.MarkCompleted();
      }

      return null;
    }

    public override IModel RemoveProperties(IEnumerable<IProperty> propertiesToRemove)
    {
      if (propertiesToRemove == null) {
        throw new ArgumentNullException(nameof(propertiesToRemove));
      }

      var properties =
        automataNetwork.Properties.Where(p => !propertiesToRemove.Contains(p)).ToArray();
      // Rejects inputs whose count does not match what was removed: from 5 properties, removing 2
      // present ones leaves 3 = 5 - 2, but if one is absent or listed twice the counts differ and
      // ArgumentException is thrown.
      if (properties.Length != automataNetwork.Properties.Length - propertiesToRemove.Count()) {
        throw new ArgumentException();
      }

      // Copies every other network component unchanged, passes null for the current document while
      // keeping OriginalDocument, and carries over restrictions and tags.
      return new NSHAModel(new AutomataNetwork(automataNetwork.JaniVersion, automataNetwork.Name,
        automataNetwork.Metadata, automataNetwork.ModelType, automataNetwork.Features,
        automataNetwork.EdgeLabels, automataNetwork.Constants, automataNetwork.GlobalVariables,
        automataNetwork.InitialStatesRestriction, automataNetwork.Datatypes, automataNetwork.GlobalFunctions,
        properties, automataNetwork.AutomataComposition, automataNetwork.Location), null, OriginalDocument,
        Restrictions, Tags);
    }

    public AutomataNetwork AutomataNetwork => automataNetwork;
    public override Guid ModellingFormalism => AutomatonComponents.NSHAModellingFormalism;

    public override IEnumerable<IProperty> Properties => automataNetwork.Properties;

    /// <summary>
    /// Uses the same null-Value filter as CheckExperiments; the cast to ValueSymbol supplies each
    /// constant's type.
    /// </summary>
    public IEnumerable<IExperimentParameter> Parameters =>
      automataNetwork.Constants.Where(c => c.Value == null)
        .Select(c => new ExperimentParameter(c.Name, ((ValueSymbol) c).Type.GetTypeInfo(), null, false));
  }
}

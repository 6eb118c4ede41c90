/*
 * Runs a fixed chain of model conversions, resolved from component ids at construction, over a set
 * of models. Execute feeds each conversion's output array into the next one. Each step gets its
 * own child OperationState and the parameter object that the supplied function returns for its id;
 * GetDefaultParameters builds such a function. The first conversion's source formalism and the
 * last one's target formalism describe what the chain accepts and produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Modularity
{
  public sealed class TransformationGraph
  {
    private readonly IModelConversion[] modelConversions;

    public TransformationGraph(params Guid[] modelConversions)
    {
      if (modelConversions == null)
      {
        throw new ArgumentNullException("modelConversions");
      }
      if (modelConversions.Length == 0)
      {
        throw new ArgumentException();
      }

      List<IModelConversion> list = new List<IModelConversion>(modelConversions.Length);
      for (Int32 i = 0; i < modelConversions.Length; ++i)
      {
        // Ids equal to Guid.Empty add no step, so an array holding only such ids gives an empty
        // chain.
        if (!modelConversions[i].Equals(Guid.Empty))
        {
          IModelConversion modelConversion = Components.Instance[modelConversions[i]] as IModelConversion;
          if (modelConversion == null)
          {
            // An unknown id and an id naming a component that is not a conversion both raise
            // MissingComponentException.
            throw new MissingComponentException(modelConversions[i]);
          }
          list.Add(modelConversion);
        }
      }

      this.modelConversions = list.ToArray();
    }

    public Func<Guid, IParameterObject> GetDefaultParameters()
    {
      Dictionary<Guid, IParameterObject> defaultParameters = new Dictionary<Guid, IParameterObject>();

      for (Int32 i = 0; i < modelConversions.Length; ++i)
      {
        // Entries are keyed by conversion id, so a conversion that appears twice gets one entry,
        // and the returned function throws KeyNotFoundException for ids outside the chain.
        defaultParameters[modelConversions[i].Id] = modelConversions[i].GetDefaultConversionParameters();
      }

      return delegate(Guid key) { return defaultParameters[key]; };
    }

    public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      return Execute(new IModel[] { model }, parameters, operationState, errors);
    }

    public IModel[] Execute(IModel[] models, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
    {
      if (models == null)
      {
        throw new ArgumentNullException("models");
      }
      if (parameters == null)
      {
        throw new ArgumentNullException("parameters");
      }
      if (operationState == null)
      {
        throw new ArgumentNullException("operationState");
      }
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }

      // An empty chain returns the input unchanged and does not touch operationState.
      if (modelConversions.Length == 0)
      {
        return models;
      }

      try
      {
        OperationState[] states = operationState.Bind(modelConversions.Length);
        for (Int32 i = 0; i < modelConversions.Length; ++i)
        {
          // Cancellation is checked before each step and reported as null.
          if (operationState.CancellationToken.IsCancellationRequested)
          {
            return null;
          }

          // Each step converts every model it receives, e.g. two input models may become three,
          // and the next step then converts all three.
          models = modelConversions[i].ConvertChecked(parameters(modelConversions[i].Id), models, states[i], errors);
          if (models == null)
          {
            return null;
          }
        }

        // A run that ends with no models is reported as null, the same way as a failed step.
        if (models.Length == 0)
        {
          models = null;
        }

        if (models != null)
        {
          operationState.Progress = 1.0f;
        }
        return models;
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }

    public Guid InputFormalism
    {
      get
      {
        if (modelConversions.Length == 0)
        {
          return Guid.Empty;
        }
        return modelConversions[0].SourceFormalism;
      }
    }

    public Guid OutputFormalism
    {
      get
      {
        if (modelConversions.Length == 0)
        {
          return Guid.Empty;
        }
        return modelConversions[modelConversions.Length - 1].TargetFormalism;
      }
    }
  }
}

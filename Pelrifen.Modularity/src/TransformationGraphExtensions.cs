/*
 * Wraps a model conversion with checks. ConvertChecked first verifies that the inputs satisfy the
 * conversion's source restrictions, then converts each input model and concatenates the outputs.
 * CheckRestrictions finds, for each model, the required restrictions it does not already declare,
 * looks up each one as an IModelRestriction component and runs the model's check against it. A
 * failed step or a cancellation yields null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Modularity
{
  public static class TransformationGraphExtensions
  {
    public static IModel[] ConvertChecked(this IModelConversion modelConversion, IParameterObject parameters, IModel input, OperationState operationState, IErrorHandler errors)
    {
      return modelConversion.ConvertChecked(parameters, new IModel[] { input }, operationState, errors);
    }

    public static IModel[] ConvertChecked(this IModelConversion modelConversion, IParameterObject parameters, IModel[] input, OperationState operationState, IErrorHandler errors)
    {
      if (input == null)
      {
        // A null input, such as the null result of an earlier failed step, passes through as null.
        return null;
      }

      try
      {
        // states[0] covers the restriction check and states[1] the conversions, which are split
        // again per input model.
        OperationState[] states = operationState.Bind(0.2f, 0.8f);

        if (!CheckRestrictions(modelConversion.GetSourceRestrictions(parameters), input, states[0], errors))
        {
          return null;
        }

        if (operationState.CancellationToken.IsCancellationRequested)
        {
          return null;
        }
        OperationState[] inputStates = states[1].Bind(input.Length);

        List<IModel> outputList = new List<IModel>();
        for (Int32 i = 0; i < input.Length; ++i)
        {
          // Outputs are concatenated in input order, and a single null result fails the whole
          // call.
          IModel[] outputs = modelConversion.Convert(parameters, input[i], inputStates[i], errors);
          if (outputs == null)
          {
            return null;
          }
          outputList.AddRange(outputs);
        }
        return outputList.ToArray();
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }

    public static Boolean CheckRestrictions(IEnumerable<Guid> restrictions, IModel input, OperationState operationState, IErrorHandler errors)
    {
      return CheckRestrictions(restrictions, new IModel[] { input }, operationState, errors);
    }

    public static Boolean CheckRestrictions(IEnumerable<Guid> restrictions, IModel[] input, OperationState operationState, IErrorHandler errors)
    {
      // Empty input passes without touching operationState.
      if (input.Length == 0)
      {
        return true;
      }

      OperationState[] states = operationState.Bind(input.Length);
      try
      {
        for (Int32 i = 0; i < input.Length; ++i)
        {
          try
          {
            if (input[i] == null)
            {
              // Null entries are skipped and count as passing.
              continue;
            }
            // Only restrictions the model does not already declare are checked, and Guid.Empty is
            // always excluded; e.g. with {A, B} required and {A} declared, only B is checked.
            Guid[] modelRestrictions = restrictions.Except(input[i].Restrictions.Concat(new Guid[] { Guid.Empty })).ToArray();
            // No child states are made when there is nothing to check.
            OperationState[] restrictionStates = modelRestrictions.Length == 0 ? null : states[i].Bind(modelRestrictions.Length);
            for (Int32 j = 0; j < modelRestrictions.Length; ++j)
            {
              // GetRequired throws MissingComponentException for an unregistered id; the cast
              // throws if the component is not an IModelRestriction.
              IModelRestriction restriction = (IModelRestriction)Components.Instance.GetRequired(modelRestrictions[j]);
              Boolean? ok = input[i].Check(restriction, restrictionStates[j], errors);
              // A null or false result fails the whole call, and a cancellation noticed after a
              // passing check also returns false.
              if (ok != null && ok.Value)
              {
                if (operationState.CancellationToken.IsCancellationRequested)
                {
                  return false;
                }
                continue;
              }
              return false;
            }
            states[i].Progress = 1.0f;
          }
          finally
          {
            // Each model's state is marked completed even when its check returns early.
            states[i].MarkCompleted();
          }
        }
        operationState.Progress = 1.0f;
        return true;
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }
  }
}

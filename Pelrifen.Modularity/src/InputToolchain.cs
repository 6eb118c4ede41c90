/*
 * Base for toolchains that load a model from input in one formalism. Raw streams go through the
 * registered input formalism component to become a document, the document is parsed into a model,
 * and the subclass's Convert produces the result. Subclasses supply the identity, the formalism id
 * and Convert, and IP fixes the concrete parameter type. Each public Load splits the given
 * OperationState into child states for its stages and marks it completed in a finally block,
 * whether it returns a model, returns null or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelrifen.Modularity
{
  public abstract class InputToolchain<IP> : IInputToolchain
    where IP : class, IParameterObject, new()
  {
    #region IComponent Members

    public abstract Guid Id { get; }
    public abstract String Name { get; }
    public abstract String Description { get; }

    #endregion

    #region IInputToolchain Members

    public abstract Guid InputFormalism { get; }

    /// <summary>
    /// Each call returns a new IP instance.
    /// </summary>
    public IParameterObject GetDefaultInputParameters()
    {
      return new IP();
    }

    protected abstract IModel Convert(IP inputParameters, IModel model, OperationState operationState, IErrorHandler errors);

    protected virtual String InputStatusString
    {
      get
      {
        return null;
      }
    }

    public IModel Load(IParameterObject inputParameters, IEnumerable<Stream> streams, IEnumerable<String> fileNames, OperationState operationState, IErrorHandler errors)
    {
      if (inputParameters == null)
      {
        throw new ArgumentNullException("inputParameters");
      }
      if (streams == null)
      {
        throw new ArgumentNullException("streams");
      }
      if (fileNames == null)
      {
        throw new ArgumentNullException("fileNames");
      }
      if (operationState == null)
      {
        throw new ArgumentNullException("operationState");
      }
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }

      // Parameter objects of any other type are rejected with ArgumentException.
      IP actualParameters = inputParameters as IP;
      if (actualParameters == null)
      {
        throw new ArgumentException();
      }

      // state[0] is used for reading the document and state[1] for parsing and conversion.
      OperationState[] state = operationState.Bind(2, 8);
      try
      {
        // GetRequired throws MissingComponentException if the formalism id is not registered; the
        // cast throws if the component is not an IInputFormalism.
        IDocument document = ((IInputFormalism)Components.Instance.GetRequired(InputFormalism)).LoadDocument(streams, fileNames, state[0], errors);
        if (document == null)
        {
          // With no document, parsing and Convert are skipped.
          return null;
        }

        return DoLoad(actualParameters, document, state[1], errors);
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }

    public IModel Load(IParameterObject inputParameters, IDocument document, OperationState operationState, IErrorHandler errors)
    {
      if (inputParameters == null)
      {
        throw new ArgumentNullException("inputParameters");
      }
      if (document == null)
      {
        throw new ArgumentNullException("document");
      }
      // The document must belong to this toolchain's input formalism.
      if (document.InputFormalism != InputFormalism)
      {
        throw new ArgumentException();
      }
      if (operationState == null)
      {
        throw new ArgumentNullException("operationState");
      }
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }

      IP actualParameters = inputParameters as IP;
      if (actualParameters == null)
      {
        throw new ArgumentException();
      }

      try
      {
        return DoLoad(actualParameters, document, operationState, errors);
      }
      finally
      {
        operationState.MarkCompleted();
      }
    }

    private IModel DoLoad(IP inputParameters, IDocument document, OperationState operationState, IErrorHandler errors)
    {
      // state[0] goes to parsing and state[1] to Convert.
      OperationState[] state = operationState.Bind(3, 7);
      IModel model = document.Parse(state[0], errors);
      if (model == null)
      {
        return null;
      }

      IModel convertedModel = Convert(inputParameters, model, state[1], errors);
      if (convertedModel == null)
      {
        return null;
      }

      // Progress is set to complete only on success; a null from parsing or from Convert leaves it
      // where those stages left it.
      operationState.Progress = 1.0f;
      return convertedModel;
    }

    #endregion
  }
}

/*
 * Registers the XSADF input pipeline. Fixed GUIDs name its formalism, toolchain, conversion and
 * modelling aspects. A MEF-exported toolchain turns an input model into the first model produced
 * by the XSADF-to-NSTA conversion. A single-part text document parses XSADF source into a model.
 * Both entry points report through an OperationState and mark it completed in a finally block, so
 * completion is signalled even when the work throws.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    public static class XsadfComponents
    {

        #region Aspects

        public static readonly Guid XsadfInputFormalism = new Guid("72a5c13c-90e1-4a58-8d9c-804ee587c567");
        public static readonly Guid XsadfInputToolchain = new Guid("063bf3d3-1f86-4de0-8176-3c7bcf73de11");
        public static readonly Guid XsadfToNSTAConversion = new Guid("8d32f062-a611-4c77-8e8b-0a15ad7353dd");

        public static readonly Guid XsadfModellingFormalism = new Guid("991d8252-eee9-49f1-8317-c31dcbe8909b");

        #endregion

    }

    [Export(typeof(IComponent))]
    public sealed class XsadfInputToolchain : InputToolchain<XsadfInputToolchain.InputParams>
    {

        #region Input parameters

        [Serializable]
        public sealed class InputParams : ParameterObject
        {
            public InputParams()
            {
            }

        }

        #endregion

        #region Properties

        public override Guid Id
        {
            get { return XsadfComponents.XsadfInputToolchain; }
        }

        public override string Name
        {
            get { return "XSADF"; }
        }

        public override string Description
        {
            get { return "An XSADF automaton"; }
        }

        public override Guid InputFormalism
        {
            get { return XsadfComponents.XsadfInputFormalism; }
        }

        #endregion

        protected override IModel Convert(InputParams inputParameters, IModel model, OperationState operationState, IErrorHandler errors)
        {
            // Splits progress reporting into two parts; the conversion reports into the second.
            OperationState[] bind = operationState.Bind(2);
            try
            {
                IModelConversion xsadfConversion = Components.GetRequired<IModelConversion>(XsadfComponents.XsadfToNSTAConversion);
                IParameterObject xsadfConversionParameters = xsadfConversion.GetDefaultConversionParameters();
                // A null result ends the method with null and leaves Progress unset; otherwise the
                // first converted model is returned after Progress reaches 1.
                IModel[] xsadfModels = xsadfConversion.ConvertChecked(xsadfConversionParameters, model, bind[1], errors);
                if (xsadfModels == null)
                    return null;
                operationState.Progress = 1.0f;
                return xsadfModels[0];
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

    }

    #region XSADF Document

    public sealed class XsadfDocument : TextDocument
    {

        #region Constructors

        public XsadfDocument(string name, string text)
            : base(name)
        {
            // The document has exactly one part holding the whole text, which Parse reads as
            // parts[0].
            parts = new[] { new TextDocumentPart(this, name, text, "xSADF model") };
        }

        #endregion

        #region Overriding methods

        public override IModel Parse(OperationState operationState, IErrorHandler errors)
        {
            // For a document named m the status reads "Parsing m..."; with an empty or null name
            // it is "Parsing...".
            operationState.Status = "Parsing" + (String.IsNullOrEmpty(Name) ? String.Empty : " " + Name) + "...";
            IModel model;
            try
            {
                // Errors go to the handler for this document's input formalism, and progress
                // reaches 1 only when a model comes back.
                model = new XsadfDocumentParser(parts[0]).Parse(parts[0].Text, Enumerable.Empty<object>(), errors.GetComponentErrorHandler(InputFormalism));
                if (model != null)
                    operationState.Progress = 1.0f;
            }
            finally
            {
                operationState.MarkCompleted();
            }
            // May return null when parsing yields no model; an exception propagates only after
            // MarkCompleted has run.
            return model;
        }

        public override Guid InputFormalism
        {
            get { return XsadfComponents.XsadfInputFormalism; }
        }

        #endregion

    }

    #endregion
}

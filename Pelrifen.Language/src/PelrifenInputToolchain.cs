/*
 * Turns a parsed Pelrifen model into an NSHA model by running two conversion components looked up
 * by fixed Guids: first the one under PelrifenToNSHAConversion, then the one under
 * NSHAOptimizationConversion with OptimizeVariables turned off. A null result from either step
 * ends the chain with null, and only the first model of each step's output is passed on.
 */
using System;

using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    [System.ComponentModel.Composition.Export(typeof(IComponent))]
    public sealed class PelrifenInputToolchain
        : InputToolchain<PelrifenInputToolchain.InputParams>
    {
        private static readonly Guid PelrifenToNSHAConversion = new Guid("EE9B756F-4AD5-4321-AEE7-A7CE562A73F2");
        private static readonly Guid NSHAOptimizationConversion = new Guid("10D9051D-FA26-468F-B138-60F26C729037");

        /// <summary>
        /// Holds no settings; the toolchain always uses each conversion's default parameters,
        /// changing only OptimizeVariables.
        /// </summary>
        [Serializable]
        public sealed class InputParams
            : ParameterObject
        {
        }

        public override Guid Id { get { return PelrifenComponents.PelrifenInputToolchain; } }
        public override String Name { get { return "Pelrifen"; } }
        public override String Description { get { return "The Pelrifen language"; } }
        public override Guid InputFormalism { get { return PelrifenComponents.PelrifenInputFormalism; } }

        protected override IModel Convert(InputParams inputParameters, IModel model, OperationState operationState, IErrorHandler errors)
        {
            // Two sub-states come from Bind(7, 3): states[0] serves the first conversion and
            // states[1] the second.
            var states = operationState.Bind(7, 3);
            try
            {
                var pelrifenToNSHA = (IModelConversion)Components.Instance.GetRequired(PelrifenToNSHAConversion);
                var toNSHAParameters = pelrifenToNSHA.GetDefaultConversionParameters();
                var NSHAModels = pelrifenToNSHA.ConvertChecked(toNSHAParameters, model, states[0], errors);
                if (NSHAModels == null)
                    return null;

                var nshaOptimization = (IModelConversion)Components.Instance.GetRequired(NSHAOptimizationConversion);
                var optimizationParameters = nshaOptimization.GetDefaultConversionParameters();
                optimizationParameters.SetValue("OptimizeVariables", false);
                NSHAModels = nshaOptimization.ConvertChecked(optimizationParameters, NSHAModels[0], states[1], errors);
                if (NSHAModels == null)
                    return null;

                operationState.Progress = 1.0f;
                return NSHAModels[0];
            }
            finally
            {
                // Runs in finally, so the outer state is completed on success, on null results and
                // on exceptions.
                operationState.MarkCompleted();
            }
        }
    }
}

/*
 * Registers the parameterless JANI input toolchain as a component, linked to the JANI input
 * formalism through the shared identifier. Its conversion is the identity, so the model produced
 * by parsing a JANI document is handed on unchanged.
 */
using System;
using System.ComponentModel.Composition;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// An input toolchain that supports JANI inputs.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class JaniInputToolchain
        : InputToolchain<EmptyParameterObject>
    {
        /// <inheritdoc />
        public override Guid Id { get { return Jani.InputToolchainId; } }

        /// <inheritdoc />
        public override string Name { get { return "JANI"; } }

        /// <inheritdoc />
        public override string Description { get { return "JSON Automata Network Interchange"; } }

        /// <inheritdoc />
        public override Guid InputFormalism { get { return Jani.InputFormalismId; } }

        /// <inheritdoc />
        protected override IModel Convert(EmptyParameterObject inputParameters, IModel model, OperationState operationState, IErrorHandler errors)
        {
            // No conversion step is needed; the parameters are ignored and the same model instance
            // is returned.
            return model;
        }
    }
}

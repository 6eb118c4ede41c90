using Pelrifen.Expressions;
using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A class allowing to transform a network with automata templates into a network with automaton instances
    /// (the resulting components having unique instances).
    /// </summary>
    public static class AutomatonInstanceCreator
    {
        public static AutomataNetwork CreateAutomataInstances(this AutomataNetwork network) =>
            new AutomatonInstanceCreatorTransformer().Transform(network);

        /// <summary>
        /// Every variable gets a fresh symbol, even one with a built-in type that the base class
        /// would reuse. Because each automaton is transformed in its own relabeling scope, two uses
        /// of one shared template yield instances that each own separate variable symbols.
        /// </summary>
        private class AutomatonInstanceCreatorTransformer : AutomatonTransformer
        {
            public AutomatonInstanceCreatorTransformer() : base(null, null)
            {
            }

            protected override VariableSymbol TransformVariable(VariableSymbol originalVariable, Automaton? automaton)
            {
                var result = new VariableSymbol(originalVariable.Name, TransformType(originalVariable.Type),
                    originalVariable.IsTransient, originalVariable.Location, originalVariable.Comment);
                // The relabeling makes later expressions in this automaton refer to the new
                // symbol. Dictionary.Add throws if the same variable symbol is met twice within
                // one scope.
                symbolRelabeling.Add(originalVariable, result);
                return result;
            }
        }
    }
}

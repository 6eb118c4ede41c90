using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.StateSpace
{
    using Automaton = Pelrifen.Automaton.Automaton;

    public sealed class StateProjections
    {
        /// <summary>
        /// Gets the PELRIFEN model PTA being simulated.
        /// </summary>
        public AutomataNetwork Model { get; }

        /// <summary>
        /// Gets the automaton projections.
        /// </summary>
        public Automaton[][] AutomataProjections { get; }

        /// <summary>
        /// Gets the variable projections.
        /// </summary>
        public VariableSymbol[][] VariableProjections { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateProjections"/> class based on the given PELRIFEN model.
        /// </summary>
        private StateProjections(AutomataNetwork model, Automaton[][] automataProjections, VariableSymbol[][] variableProjections)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            if (automataProjections == null)
                throw new ArgumentNullException(nameof(automataProjections));

            if (variableProjections == null)
                throw new ArgumentNullException(nameof(variableProjections));

            this.Model = model;
            this.AutomataProjections = automataProjections;
            this.VariableProjections = variableProjections;
        }

        /// <summary>
        /// Creates a new <see cref="StateProjections"/> instance based on the given parameters.
        /// </summary>
        public static StateProjections Create(AutomataNetwork model, bool includeWrittenVariables = true, bool excludeNonDiscreteVariables = true)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            // discover relevant global variables

            var varDescs = new Dictionary<VariableSymbol, HashSet<Automaton>>();

            foreach (var sym in model.GlobalVariables)
            {
                if (sym.IsTransient)
                    continue;

                // Variables that are real-typed but not integer-typed are dropped, so only
                // discrete variables are tracked.
                if (excludeNonDiscreteVariables && RealType.Instance.IsAssignableFrom(sym.Type) && !IntegerType.Instance.IsAssignableFrom(sym.Type))
                    continue;

                // Globals start out with no owning automaton. They are given owners later, when an
                // automaton reads them or, optionally, writes them.
                varDescs.Add(sym, new HashSet<Automaton>());
            }

            // discover relevant local variables (locals, and globals that are declared locally)

            foreach (var aref in model.AutomataComposition.Automata)
            {
                var automaton = aref.Automaton;

                foreach (var sym in automaton.Variables)
                {
                    if (sym.IsTransient)
                        continue;

                    if (excludeNonDiscreteVariables && RealType.Instance.IsAssignableFrom(sym.Type) && !IntegerType.Instance.IsAssignableFrom(sym.Type))
                        continue;

                    // Add throws if the same symbol is declared by two automata or was already
                    // registered as a global.
                    varDescs.Add(sym, new HashSet<Automaton> { automaton });
                }

                var otherVariables = automaton.ReadVariables;

                if (includeWrittenVariables)
                    otherVariables = otherVariables.Concat(automaton.WrittenVariables);

                // Accesses to variables declared by the automaton itself are skipped, because
                // those are already registered with the automaton as their owner.
                var otherLocalVariables = otherVariables.Except(automaton.Variables);

                foreach (var sym in otherLocalVariables)
                {
                    if (sym.IsTransient)
                        continue;
                    
                    if (excludeNonDiscreteVariables && RealType.Instance.IsAssignableFrom(sym.Type) && !IntegerType.Instance.IsAssignableFrom(sym.Type))
                        continue;

                    // The indexer throws when an accessed variable was never registered, for
                    // example a global excluded above and not filtered out here for the same
                    // reason.
                    varDescs[sym].Add(automaton);
                }
            }

            // compile projections //

            var automatonProjections = new Automaton[model.AutomataComposition.Automata.Length + 1][];
            // Slot 0 holds the shared group, and slot i + 1 holds the group for the automaton at
            // composition index i.
            var variableProjections = new VariableSymbol[model.AutomataComposition.Automata.Length + 1][];

            // first projection is for global variables only
            automatonProjections[0] = new Automaton[0];

            // Only variables touched by more than one automaton count as shared. A global used by
            // exactly one automaton goes into that automaton's group instead.
            variableProjections[0] = varDescs
                .Where(kvp => kvp.Value.Count > 1)
                .Select(kvp => kvp.Key)
                .Distinct()
                .ToArray();

            // further projections are per component automaton

            for (var i = 0; i < model.AutomataComposition.Automata.Length; ++i)
            {
                var automaton = model.AutomataComposition.Automata[i].Automaton;

                automatonProjections[i + 1] = new[] { automaton };

                // This applies the same transient and discrete filter as the discovery pass above.
                var vars = new HashSet<VariableSymbol>(automaton.Variables.Where(sym => !sym.IsTransient && (!excludeNonDiscreteVariables || !RealType.Instance.IsAssignableFrom(sym.Type) || IntegerType.Instance.IsAssignableFrom(sym.Type))));
                // Shared variables appear both in slot 0 and in the group of every automaton that
                // accesses them.
                vars.UnionWith(varDescs.Where(kvp => kvp.Value.Contains(automaton)).Select(kvp => kvp.Key));

                variableProjections[i + 1] = vars.ToArray();
            }

            return new StateProjections(model, automatonProjections, variableProjections);
        }

        /// <summary>
        /// Gets the index of the global automaton projection and variable projection among the projections.
        /// </summary>
        public int GlobalProjectionIndex => 0;

        /// <summary>
        /// Gets the indices of the automaton projections and variable projections among the projections.
        /// </summary>
        public int[] ComponentProjectionIndices => this.Model.AutomataComposition.Automata
            .SelectArray((c, i) => i + 1);
    }
}

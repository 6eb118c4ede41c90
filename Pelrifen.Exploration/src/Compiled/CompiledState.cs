/*
 * Declares the stored data and constructor of a compiled state whose doc comment says it covers
 * the location vector and clock values. Lookup tables map automaton-and-variable pairs, symbols
 * and types to reflection handles, indices and bounds. The constructor rejects null inputs, stores
 * them, and records the network's assignment index range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Expression = Pelrifen.Expressions.Expression;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    ///  includes the location vector and clock values
    /// </summary>
    public sealed partial class CompiledState
    {
        /// <summary>
        /// Reads stateFieldInfos at call time, so it reflects whichever entries that dictionary
        /// holds when called.
        /// </summary>
        public StateVariableInfo[] StateVariables => this.stateFieldInfos.Values;

        /// <summary>
        /// These four code strings have private setters, so only members of this class can assign
        /// them.
        /// </summary>
        public string CodeForHashCode { get; private set; }

        public string CodeForAlternativeHashCode { get; private set; }

        public string CodeForProjectionHashCode { get; private set; }

        public string CodeForAlternativeProjectionHashCode { get; private set; }

        /// <summary>
        /// Starts as true.
        /// </summary>
        bool isFixedSize = true;
        public const string LocationVariableName = "location"; //this is not the location variable of the automata, but the state location vector
        readonly ExplorationConfiguration config;
        readonly CompiledAutomata compiledAutomata;
        /// <summary>
        /// Both tables share the same key type, pairing an automaton with one of its variable
        /// symbols.
        /// </summary>
        readonly IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, CompiledStateVariableInfo> stateFieldInfos = new IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, CompiledStateVariableInfo>();
        readonly IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo> transientFieldInfos = new IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo>();
        /// <summary>
        /// Keyed by the field itself rather than by symbol, with two optional long values and an
        /// int per field.
        /// </summary>
        readonly Dictionary<FieldInfo, Triple<long?, long?, int>> boundedFields = new Dictionary<FieldInfo, Triple<long?, long?, int>>();
        readonly Dictionary<VariableSymbol, Expression> clockBounds;
        readonly Dictionary<VariableSymbol, int> clockBoundValues;
        readonly Dictionary<VariableSymbol, TransientVariableInfo> transientVariableInfos = new Dictionary<VariableSymbol, TransientVariableInfo>();
        readonly Dictionary<UserDefinedFunctionSymbol, Pair<MethodInfo, Type[]>> userDefinedFunctionInfos = new Dictionary<UserDefinedFunctionSymbol, Pair<MethodInfo, Type[]>>();
        readonly Dictionary<ConstantSymbol, int> constantIndices = new Dictionary<ConstantSymbol, int>();
        readonly Dictionary<VariableSymbol, int> clockVariableIndices = new Dictionary<VariableSymbol, int>();
        readonly Dictionary<VariableSymbol, int> continuousVariableIndices = new Dictionary<VariableSymbol, int>();
        readonly Dictionary<Type, MethodInfo> copyMethods = new Dictionary<Type, MethodInfo>();
        readonly Dictionary<Datatype, CompiledDatatype> customTypes = new Dictionary<Datatype, CompiledDatatype>();
        AutomataNetwork network;
        bool isCompiled;
        Type compiledStateType, compiledTransientType;
        FieldInfo regionField, maximumClockValuesField;
        ConstantSymbol[] constants;
        VariableSymbol[] clockVariables, continuousVariables;
        readonly int minAssignmentIndex, maxAssignmentIndex;
        readonly StateProjection[] projections;

        /// <summary>
        /// Every argument is checked for null before any field is assigned, so a null input raises
        /// ArgumentNullException and no instance is produced.
        /// </summary>
        internal CompiledState(CompiledAutomata compiledAutomata, AutomataNetwork network, ExplorationConfiguration config, Dictionary<VariableSymbol, Expression> clockBounds, StateProjection[] projections)
        {
            ArgumentNullException.ThrowIfNull(compiledAutomata, nameof(compiledAutomata));
            ArgumentNullException.ThrowIfNull(network, nameof(network));
            ArgumentNullException.ThrowIfNull(config, nameof(config));
            ArgumentNullException.ThrowIfNull(clockBounds, nameof(clockBounds));
            ArgumentNullException.ThrowIfNull(projections, nameof(projections));

            this.compiledAutomata = compiledAutomata;
            this.network = network;
            this.config = config;
            // Stored by reference, so later changes to the caller's dictionary are visible here.
            this.clockBounds = clockBounds;
            // Created empty, with capacity set to the number of clock bounds.
            this.clockBoundValues = new Dictionary<VariableSymbol, int>(clockBounds.Count);
            this.projections = projections;

            // The minimum and maximum assignment indices come from the network passed in and are
            // fixed here, because both fields are readonly while the network field is not.
            this.minAssignmentIndex = network.GetMinimumAssignmentIndex();
            this.maxAssignmentIndex = network.GetMaximumAssignmentIndex();
        }
    }
}

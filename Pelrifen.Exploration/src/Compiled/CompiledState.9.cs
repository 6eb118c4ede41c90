/*
 * Holds the fields and constructor of the compiled-state part of the exploration code. The
 * constructor rejects null required arguments and projection arrays that are not both present or
 * both absent. It then stores its inputs, creates an empty clock-bound value table and reads the
 * assignment-index range from the network. The remaining dictionaries and reflection fields start
 * empty or unset in this part of the class.
 */
using Pelrifen.Automaton;
using Pelrifen.Compilation;
using Pelrifen.Conversion;
using Pelrifen.Exploration.Utils;
using Pelrifen.Expressions;
using MathNet.Numerics.Random;
using MathNet.Numerics.Statistics;
using Pelrifen.Intrinsics;
using Pelrifen.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CompilerException = Pelrifen.Compilation.CompilerException;

namespace Pelrifen.Exploration.Compiled {	
	public sealed partial class CompiledState {
		const string LocationVariableName = "location";

		readonly ExplorationConfiguration config;
		readonly CompiledAutomata compiledAutomata;
		/// <summary>
		/// Clock bounds as expressions, keyed by clock variable; supplied by the caller and never
		/// null once constructed.
		/// </summary>
		readonly Dictionary<VariableSymbol, Expression> clockBounds;
		/// <summary>
		/// Integer counterpart of clockBounds; created empty with clockBounds.Count as its initial
		/// capacity.
		/// </summary>
		readonly Dictionary<VariableSymbol, int> clockBoundValues;

		AutomataNetwork network;

		bool isCompiled;
		Type compiledStateType;
		Type compiledTransientType;

		FieldInfo regionField;
		FieldInfo maximumClockValuesField;

		VariableSymbol[] clockVariables;
		VariableSymbol[] continuousVariables;

		readonly int minAssignmentIndex;
		readonly int maxAssignmentIndex;

		/// <summary>
		/// Either both projection arrays are null or both are non-null, as enforced in the
		/// constructor.
		/// </summary>
		readonly ICollection<Automaton.Automaton>[] automataProjections;
                readonly ICollection<VariableSymbol>[] variableProjections;
                internal CompiledAutomata CompiledAutomata { get { return compiledAutomata; } }
/// <summary>
/// Starts as true for every new instance.
/// </summary>
private bool isFixedSize = true;

		/// <summary>
		/// State fields keyed by an (automaton, variable) pair; transientFieldInfos below uses the
		/// same key shape.
		/// </summary>
		readonly IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo> stateFieldInfos = new IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo>();
		readonly IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo> transientFieldInfos = new IndexedDictionary<Pair<Automaton.Automaton, VariableSymbol>, FieldInfo>();
		/// <summary>
		/// Each field maps to two optional long values and an int.
		/// </summary>
		readonly Dictionary<FieldInfo, Triple<long?, long?, int>> boundedFields = new Dictionary<FieldInfo, Triple<long?, long?, int>>();
		readonly Dictionary<VariableSymbol, Pair<Expression, Automaton.Automaton>> transientVariableInfos = new Dictionary<VariableSymbol, Pair<Expression, Automaton.Automaton>>();
		readonly Dictionary<UserDefinedFunctionSymbol, Pair<MethodInfo, Type[]>> userDefinedFunctionInfos = new Dictionary<UserDefinedFunctionSymbol, Pair<MethodInfo, Type[]>>();

		readonly Dictionary<VariableSymbol, int> clockVariableIndices = new Dictionary<VariableSymbol, int>();
		readonly Dictionary<VariableSymbol, int> continuousVariableIndices = new Dictionary<VariableSymbol, int>();

		readonly Dictionary<Type, MethodInfo> copyMethods = new Dictionary<Type, MethodInfo>();
		readonly Dictionary<Datatype, CompiledDatatype> customTypes = new Dictionary<Datatype, CompiledDatatype>();

		internal CompiledState(CompiledAutomata compiledAutomata, AutomataNetwork network, ExplorationConfiguration config,
                                       Dictionary<VariableSymbol, Expression> clockBounds,
                                       ICollection<Automaton.Automaton>[] automataProjections,
                                       ICollection<VariableSymbol>[] variableProjections) {
			if(compiledAutomata == null) {
				throw new ArgumentNullException(nameof(compiledAutomata));
			}
			if(network == null) {
				throw new ArgumentNullException(nameof(network));
			}
			if(config == null) {
				throw new ArgumentNullException(nameof(config));
			}
			if(clockBounds == null) {
				throw new ArgumentNullException(nameof(clockBounds));
			}
			// The XOR throws only when exactly one projection array is null: (null, null) and
			// (non-null, non-null) pass, while (null, non-null) throws.
			if(automataProjections == null ^ variableProjections == null) {
				throw new ArgumentException();
			}

			this.compiledAutomata = compiledAutomata;
			this.network = network;
			this.config = config;
			this.clockBounds = clockBounds;
			// Sized for one entry per clock bound, but holds no entries yet.
			this.clockBoundValues = new Dictionary<VariableSymbol, int>(clockBounds.Count);
			this.automataProjections = automataProjections;
			this.variableProjections = variableProjections;
			// The assignment-index range is read from the network once here and kept in readonly
			// fields.
			this.minAssignmentIndex = this.network.GetMinimumAssignmentIndex();
			this.maxAssignmentIndex = this.network.GetMaximumAssignmentIndex();
		}
	}
}

using Pelrifen.Exploration;
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Pelrifen.Simulation {
	/// <summary>
	/// An object able to evaluation simulation runs.
	/// </summary>
	/// <typeparam name="T">The state type on which to operate.</typeparam>
	[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Internal interface.")]
	internal abstract class PropertyRunEvaluator<T> where T : struct, IState<T> {

		/// <summary>
		/// The network describing the current state.
		/// </summary>
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Internal field.")]
		protected readonly Network<T> network;

		/// <summary>
		/// A learner receiving feedback.
		/// </summary>
		protected readonly Learner<T> learner;

		/// <summary>
		/// Prepares this run evaluator for a new run.
		/// </summary>
		/// <param name="initialState">The initial state of the run.</param>
		/// <param name="statePredicates">The satisfaction values of the state predicates in the initial state.</param>
		public abstract void OnStart(ref T initialState, StatePredicates statePredicates);

		/// <summary>
		/// Prepares this run evaluator for a new run.
		/// </summary>
		/// <param name="initialState">The initial state of the run.</param>
		/// <param name="initialContinuousState">The initial continuous state of the run.</param>
		/// <param name="statePredicates">The satisfaction values of the state predicates in the initial state.</param>
		public abstract void OnStart(ref T initialState, double[] initialContinuousState, StatePredicates statePredicates);

		/// <summary>
		/// Prepares this run evaluator for a new run.
		/// </summary>
		/// <param name="initialState">The initial state of the run.</param>
		/// <param name="initialZone">The initial zone of the run.</param>
		/// <param name="statePredicates">The satisfaction values of the state predicates in the initial state.</param>
		public abstract void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator of immediately before a delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		/// <param name="delay">The chosen delay (only used for record keeping).</param>
		public abstract void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay);

		/// <summary>
		/// Notifies the run evaluator of immediately before a delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="continuousState">The current continuous parts of the run state.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		/// <param name="delay">The chosen delay (only used for record keeping).</param>
		public abstract void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay);

		/// <summary>
		/// Notifies the run evaluator of immediately after a delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnAfterDelay(ref T state, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator of immediately after a delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="continuousState">The current continuous parts of the run state.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnAfterDelay(ref T state, double[] continuousState, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator of immediately after a potential delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="zone">The current zone.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator of immediately after an actual delay.
		/// </summary>
		/// <param name="state">The current run state.</param>
		/// <param name="zone">The current zone.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator of a discrete jump without continuous state.
		/// </summary>
		/// <param name="nextState">The run state after the jump.</param>
		/// <param name="nextStatePredicates">Information on which predicates about the state are satisfied after the jump.</param>
		/// <param name="expressionValues">The values of the jump expressions in the current state.</param>
		public abstract void OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues);

		/// <summary>
		/// Notifies the run evaluator of a discrete jump without continuous state.
		/// </summary>
		/// <param name="nextState">The run state after the jump.</param>
		/// <param name="nextContinuousState">The continuous parts of the run state after the jump.</param>
		/// <param name="nextStatePredicates">Information on which predicates about the state are satisfied after the jump.</param>
		/// <param name="expressionValues">The values of the jump expressions in the current state.</param>
		public abstract void OnJump(ref T nextState, double[] nextContinuousState, StatePredicates nextStatePredicates, double[] expressionValues);

		/// <summary>
		/// Notifies the run evaluator of a discrete jump with observed continuous state.
		/// </summary>
		/// <param name="nextState">The run state after the jump.</param>
		/// <param name="nextZone">The zone state after the jump.</param>
		/// <param name="nextStatePredicates">Information on which predicates about the state are satisfied after the jump.</param>
		public abstract void OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates);

		/// <summary>
		/// Notifies the run evaluator that a run has ended because of deadlock in the state space.
		/// </summary>
		/// <param name="state">The final state of the run.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnEnd(ref T state, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator that a run has ended because of deadlock in the state space.
		/// </summary>
		/// <param name="state">The final state of the run.</param>
		/// <param name="continuousState">The final continuous part of the run state.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates);

		/// <summary>
		/// Notifies the run evaluator that a run has ended because of deadlock in the state space.
		/// </summary>
		/// <param name="state">The final state of the run.</param>
		/// <param name="zone">The final zone of the run.</param>
		/// <param name="statePredicates">Information on which predicates about the state are satisfied.</param>
		public abstract void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates);

		/// <summary>
		/// Gets a value indicating whether this run is done and its value can be determined.
		/// </summary>
		public abstract bool IsDone { get; }

		/// <summary>
		/// Gets the current value this property has.
		/// </summary>
		public abstract double CurrentValue { get; }

		/// <summary>
		/// Captures the current state of this instance.
		/// </summary>
		/// <returns>The captured state.</returns>
		public abstract PropertyRunEvaluatorState ConstructState();

		/// <summary>
		/// Gets or sets the current evaluator state (without the network).
		/// </summary>
		public abstract PropertyRunEvaluatorState CurrentState { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="PropertyRunEvaluator{T}"/> class.
		/// </summary>
		/// <param name="network">The network being run.</param>
		/// <param name="learner">A learner receiving feedback.</param>
		protected PropertyRunEvaluator(Network<T> network, Learner<T> learner) {
			// Only the network is required. The learner is stored without a null check, so it may
			// be null.
			this.network = network ?? throw new ArgumentNullException(nameof(network));
			this.learner = learner;
		}
	}

	/// <summary>
	/// Contains the data associated with a simulation property.
	/// </summary>
	[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Internal type.")]
	internal sealed class PropertyRunEvaluatorData {

		/// <summary>
		/// The unique ID of the type of simulation property.
		/// </summary>
		private readonly Guid simulationPropertyTypeId;

		/// <summary>
		/// The expressions to evaluate during a run.
		/// </summary>
		private readonly int[] stateExpressionRefs;

		/// <summary>
		/// The jump-expressions to evaluate from the last state in a run.
		/// </summary>
		private readonly int[] jumpExpressionRefs;

		/// <summary>
		/// The references to the global time constraints.
		/// </summary>
		private readonly int[] timeConstraints;

		/// <summary>
		/// Property-specific data.
		/// </summary>
		private readonly object data;

		/// <summary>
		/// Additional settings.
		/// </summary>
		private readonly object settings;

		/// <summary>
		/// Initializes a new instance of the <see cref="PropertyRunEvaluatorData"/> class.
		/// </summary>
		/// <param name="simulationPropertyTypeId">The ID of the type of simulation property described.</param>
		/// <param name="stateExpressionRefs">The globally stored state-based expressions.</param>
		/// <param name="jumpExpressionRefs">The globally stored jump-based expressions.</param>
		/// <param name="timeConstraints">The globally stored time constraints.</param>
		/// <param name="data">The data associated with the simulation property.</param>
		/// <param name="settings">The myriad of associated additional settings.</param>
		public PropertyRunEvaluatorData(Guid simulationPropertyTypeId, int[] stateExpressionRefs, int[] jumpExpressionRefs, int[] timeConstraints, object data, object settings) {
			// The three reference arrays must be non-null. Data and settings may be null; they are
			// handed to the property type unchanged.
			if (stateExpressionRefs is null)
				throw new ArgumentNullException(nameof(stateExpressionRefs));
			if (jumpExpressionRefs is null)
				throw new ArgumentNullException(nameof(jumpExpressionRefs));
			if (timeConstraints is null)
				throw new ArgumentNullException(nameof(timeConstraints));
			// The arrays are stored by reference, not copied, so later changes by the caller show
			// through here.
			this.simulationPropertyTypeId = simulationPropertyTypeId;
			this.stateExpressionRefs = stateExpressionRefs;
			this.jumpExpressionRefs = jumpExpressionRefs;
			this.timeConstraints = timeConstraints;
			this.data = data;
			this.settings = settings;
		}

		/// <summary>
		/// Loads an instance of the <see cref="PropertyRunEvaluatorData"/> class from a binary stream.
		/// </summary>
		/// <param name="reader">The input stream to read from.</param>
		public PropertyRunEvaluatorData(BinaryReader reader) {
			// Fields are read in exactly the order Serialize writes them: the 16-byte ID, three
			// int arrays, then data and settings. The ID comes first because it selects the
			// property type that decodes the last two.
			this.simulationPropertyTypeId = new Guid(reader.ReadBytes(16));
			this.stateExpressionRefs = BinarySerializable.DeserializeInt32Array(reader);
			this.jumpExpressionRefs = BinarySerializable.DeserializeInt32Array(reader);
			this.timeConstraints = BinarySerializable.DeserializeInt32Array(reader);
			// Data is read before settings, matching Serialize. Swapping either side alone breaks
			// round-tripping.
			this.data = SimulationProperty.GetPropertyType(this.simulationPropertyTypeId).DeserializeData(reader);
			this.settings = SimulationProperty.GetPropertyType(this.simulationPropertyTypeId).DeserializeSettings(reader);
		}

		/// <summary>
		/// Writes this instance to a binary stream.
		/// </summary>
		/// <param name="writer">The output stream to write to.</param>
		public void Serialize(BinaryWriter writer) {
			// ToByteArray always yields 16 bytes, which matches the ReadBytes(16) in the loading
			// constructor.
			writer.Write(this.simulationPropertyTypeId.ToByteArray());
			BinarySerializable.Serialize(writer, this.stateExpressionRefs);
			BinarySerializable.Serialize(writer, this.jumpExpressionRefs);
			BinarySerializable.Serialize(writer, this.timeConstraints);
			// The property type is looked up again by ID and owns the binary format of data and
			// settings.
			SimulationProperty.GetPropertyType(this.simulationPropertyTypeId).SerializeData(writer, this.data);
			SimulationProperty.GetPropertyType(this.simulationPropertyTypeId).SerializeSettings(writer, this.settings);
		}

		/// <summary>
		/// Creates a property run evaluator for this property.
		/// </summary>
		/// <typeparam name="T">The state type on which to operate.</typeparam>
		/// <param name="network">The network being run.</param>
		/// <param name="learner">A learner receiving feedback.</param>
		/// <param name="overrideJumpExpressionRefs">Replacement jump expressions (for optimization).</param>
		/// <returns>An appropriate run evaluator.</returns>
		public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, Learner<T> learner, int[] overrideJumpExpressionRefs = null)
			where T : struct, IState<T> {
			// The override replaces the stored jump expressions only when it is null-free. An
			// empty override array is used as given, not treated as absent.
			return SimulationProperty.GetPropertyType(this.simulationPropertyTypeId).CreateRunEvaluator<T>(network, this.settings, this.stateExpressionRefs, overrideJumpExpressionRefs ?? this.jumpExpressionRefs, this.data, learner);
		}

		/// <summary>
		/// Gets a list of references to state-less expressions to be evaluated from the last state in each simulation run.
		/// </summary>
		public int[] JumpExpressionRefs => this.jumpExpressionRefs;

		/// <summary>
		/// Gets a list of references to global time constraints.
		/// </summary>
		public int[] TimeConstraints => this.timeConstraints;
	}

	/// <summary>
	/// Contains some arbitrary captured run state.
	/// </summary>
	internal class PropertyRunEvaluatorState {

		/// <summary>
		/// Produces a mutable copy of this instance.
		/// </summary>
		/// <returns>The mutable copy.</returns>
		public virtual PropertyRunEvaluatorState Clone() {
			// The base returns this same instance. A caller gets a distinct copy only from
			// subclasses that override Clone.
			return this;
		}
	}

	/// <summary>
	/// Contains data of a simulation property.
	/// </summary>
	[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Internal type.")]
	internal sealed class SimulationPropertyInfo {

		/// <summary>
		/// Performs equality comparisons for deterministic versions of properties.
		/// </summary>
		private class SimulationPropertyInfoDeterministicEquality : IEqualityComparer<SimulationPropertyInfo> {

			/// <summary>
			/// Determines whether the specified objects are equal.
			/// </summary>
			/// <param name="x">The first object of type <see cref="SimulationPropertyInfo"/> to compare.</param>
			/// <param name="y">The second object of type <see cref="SimulationPropertyInfo"/> to compare.</param>
			/// <returns>true if the specified objects are equal; otherwise, false.</returns>
			public virtual bool Equals(SimulationPropertyInfo x, SimulationPropertyInfo y) {
				// Reference equality also covers both being null. Property, SimulationProperty,
				// Settings and NondeterminismResolution are not compared. The arrays are compared
				// element by element in order, and Data is compared with object.Equals, so two
				// null Data values count as equal.
				if (x == y)
					return true;
				else if (x is null || y is null)
					return false;
				else
					return x.Kind == y.Kind && x.ComparisonBound == y.ComparisonBound && x.ComparisonOperator == y.ComparisonOperator && x.StateExpressions.SequenceEqual(y.StateExpressions) && x.JumpExpressions.SequenceEqual(y.JumpExpressions) && x.TimeBounds.SequenceEqual(y.TimeBounds) && Equals(x.Data, y.Data);
			}

			/// <summary>
			/// Returns a hash code for the specified objects.
			/// </summary>
			/// <param name="obj">The <see cref="SimulationPropertyInfo"/> for which a hash code is to be returned.</param>
			/// <returns>A hash code.</returns>
			public virtual int GetHashCode(SimulationPropertyInfo obj) {
				// Combines the same fields Equals compares, so equal instances hash equally. The
				// result depends on element order, and overflow wraps in an unchecked context.
				// obj and its three arrays are dereferenced, so all must be non-null here.
				int hash = -343560045;
				foreach (Expression expr in obj.StateExpressions)
					hash = hash * 31 + expr.GetHashCode();
				foreach (Expression expr in obj.JumpExpressions)
					hash = hash * 31 + expr.GetHashCode();
				foreach (Expression expr in obj.TimeBounds)
					hash = hash * 31 + expr.GetHashCode();
				hash = hash * 31 + obj.Kind.GetHashCode();
				hash = hash * 31 + obj.ComparisonBound.GetHashCode();
				hash = hash * 31 + obj.ComparisonOperator.GetHashCode();
				hash = hash * 31 + (obj.Data?.GetHashCode() ?? 0);
				return hash;
			}
		}

		/// <summary>
		/// Performs comparisons for non-deterministic versions of properties.
		/// </summary>
		private class SimulationPropertyInfoEquality : SimulationPropertyInfoDeterministicEquality {
			/// <summary>
			/// Determines whether the specified objects are equal.
			/// </summary>
			/// <param name="x">The first object of type <see cref="SimulationPropertyInfo"/> to compare.</param>
			/// <param name="y">The second object of type <see cref="SimulationPropertyInfo"/> to compare.</param>
			/// <returns>true if the specified objects are equal; otherwise, false.</returns>
			public override bool Equals(SimulationPropertyInfo x, SimulationPropertyInfo y) {
				// Adds NondeterminismResolution to the deterministic comparison. Two properties
				// that differ only in it are distinct here but equal under DeterministicEquality.
				return base.Equals(x, y) && x.NondeterminismResolution == y.NondeterminismResolution;
			}

			/// <summary>
			/// Returns a hash code for the specified objects.
			/// </summary>
			/// <param name="obj">The <see cref="SimulationPropertyInfo"/> for which a hash code is to be returned.</param>
			/// <returns>A hash code.</returns>
			public override int GetHashCode(SimulationPropertyInfo obj) {
				// Extends the base hash with the same multiplier, so equal instances under this
				// comparer still hash equally.
				return base.GetHashCode(obj) * 31 + obj.NondeterminismResolution.GetHashCode();
			}
		}

		/// <summary>
		/// The original upper-level property information.
		/// </summary>
		public Property Property;

		/// <summary>
		/// A list of state-based expressions to evaluate in each simulation run.
		/// </summary>
		public Expression[] StateExpressions;

		/// <summary>
		/// A list of state-less expressions to evaluate from the last state in each simulation run.
		/// </summary>
		public Expression[] JumpExpressions;

		/// <summary>
		/// A list of expressions that represent global time bounds.
		/// </summary>
		public Expression[] TimeBounds;

		/// <summary>
		/// The kind of simulation property (NP or WP).
		/// </summary>
		public SimulationPropertyKinds Kind;

		/// <summary>
		/// The probability bound or threshold associated with the property.
		/// </summary>
		public Rational ComparisonBound;

		/// <summary>
		/// The comparison operator associated with the property.
		/// </summary>
		public ComparisonOperator ComparisonOperator;

		/// <summary>
		/// A handle to the underlying property.
		/// </summary>
		public ISimulationProperty SimulationProperty;

		/// <summary>
		/// If the network contains nondeterminism, what to do when encountered?
		/// </summary>
		public NondeterminismResolution NondeterminismResolution;

		/// <summary>
		/// Property-specific data.
		/// </summary>
		public object Data;

		/// <summary>
		/// Non-unique additional settings.
		/// </summary>
		public object Settings;

		/// <summary>
		/// Gets a singleton which can compare <see cref="SimulationPropertyInfo"/> instances for value equality.
		/// </summary>
		public static readonly IEqualityComparer<SimulationPropertyInfo> DeterministicEquality = new SimulationPropertyInfoDeterministicEquality();

		/// <summary>
		/// Gets a singleton which can compare <see cref="SimulationPropertyInfo"/> instances for value equality.
		/// </summary>
		public static readonly IEqualityComparer<SimulationPropertyInfo> NondeterministicEquality = new SimulationPropertyInfoEquality();
	}

	/// <summary>
	/// Serves as exception subclass for cases in which a simulation run reaches a higher level than it was expected to.
	/// </summary>
	internal sealed class RunLengthExceededException : Exception {

		/// <summary>
		/// Initializes an instance of the <see cref="RunLengthExceededException"/> class.
		/// </summary>
		public RunLengthExceededException() : base() {}
	}
}

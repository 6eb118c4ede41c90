/*
 * Defines how a property is evaluated during a simulation run, and how that evaluation is stored
 * and compared. A run calls a PropertyRunEvaluator's hooks at start, around delays, on jumps and
 * at the end, each in a concrete-state variant and a zone variant. Each hook answers with a
 * PropertyRunStatus giving whether evaluation is finished and any result. PropertyRunEvaluatorData
 * keeps a property type id with expression references and opaque data and settings, serializes
 * them, and builds evaluators through the property type looked up by that id.
 * SimulationPropertyInfo supplies two equality comparers that differ only in whether
 * NondeterminismResolution counts.
 */
using System;
using System.Linq;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Answer of one evaluator hook; a NaN result means no result is available.
    /// </summary>
    internal struct PropertyRunStatus
    {
        private readonly bool isDone;
        private readonly double result;

        /// <summary>
        /// Omitting result gives NaN, so HasResult is false; e.g. new PropertyRunStatus(true)
        /// reports done without a result.
        /// </summary>
        public PropertyRunStatus(bool isDone, double result = Double.NaN)
        {
            this.isDone = isDone;
            this.result = result;
        }

        public bool IsDone => isDone;

        public bool HasResult => !Double.IsNaN(result);

        public double Result => result;
    }


    /// <summary>
    /// Base for per-property evaluators; each hook has a concrete-state overload and an overload
    /// taking a DifferenceBoundMatrix zone.
    /// </summary>
    internal abstract class PropertyRunEvaluator<T> where T : struct, Exploration.IState<T>
    {
        protected readonly Exploration.Network<T> network;
        /// <summary>
        /// Set by derived classes and exposed through IsDone, which FixedEffortRun's end handler
        /// checks before counting an ended run.
        /// </summary>
        protected bool isDone;


        public abstract PropertyRunStatus OnStart(ref T initialState, StatePredicates statePredicates);

        public abstract PropertyRunStatus OnStart(ref T initialState, ref Exploration.DifferenceBoundMatrix initialZone, StatePredicates statePredicates);

        public abstract PropertyRunStatus OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay);

        public abstract PropertyRunStatus OnAfterDelay(ref T state, StatePredicates statePredicates);

        public abstract PropertyRunStatus OnPotentialZoneDelay(ref T state, ref Exploration.DifferenceBoundMatrix zone, StatePredicates statePredicates);

        public abstract PropertyRunStatus OnActualZoneDelay(ref T state, ref Exploration.DifferenceBoundMatrix zone, StatePredicates statePredicates);

        /// <summary>
        /// The concrete-state jump overload also receives the jump expression values.
        /// </summary>
        public abstract PropertyRunStatus OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues);

        public abstract PropertyRunStatus OnJump(ref T nextState, ref Exploration.DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates);

        public abstract PropertyRunStatus OnEnd(ref T state, StatePredicates statePredicates);

        public abstract PropertyRunStatus OnEnd(ref T state, ref Exploration.DifferenceBoundMatrix zone, StatePredicates statePredicates);


        /// <summary>
        /// A null network throws; passing isDone lets an evaluator start out already finished.
        /// </summary>
        protected PropertyRunEvaluator(Exploration.Network<T> network, bool isDone = false)
        {
            if (network == null) throw new ArgumentNullException("network");

            this.network = network;
            this.isDone = isDone;
        }


        public bool IsDone => isDone;

        internal Exploration.Network<T> Network => network;
    }




    /// <summary>
    /// Serializable description of an evaluator; the property type id selects the
    /// SimulationProperty type that handles data, settings and evaluator creation.
    /// </summary>
    internal sealed class PropertyRunEvaluatorData
    {
        private readonly Guid simulationPropertyTypeId;
        private readonly int[] stateExpressionRefs;
        private readonly int[] jumpExpressionRefs;
        private readonly int[] timeConstraints;
        private readonly object data;
        private readonly object settings;


        public PropertyRunEvaluatorData(Guid simulationPropertyTypeId, int[] stateExpressionRefs, int[] jumpExpressionRefs, int[] timeConstraints, object data, object settings)
        {
            if (stateExpressionRefs == null) throw new ArgumentNullException("stateExpressionRefs");
            if (jumpExpressionRefs == null) throw new ArgumentNullException("jumpExpressionRefs");
            if (timeConstraints == null) throw new ArgumentNullException("timeConstraints");

            this.simulationPropertyTypeId = simulationPropertyTypeId;
            this.stateExpressionRefs = stateExpressionRefs;
            this.jumpExpressionRefs = jumpExpressionRefs;
            this.timeConstraints = timeConstraints;
            this.data = data;
            this.settings = settings;
        }

        /// <summary>
        /// Reads fields in the order Serialize writes them: 16 id bytes, three Int32 arrays, then
        /// data and settings through the property type; reading in any other order would misalign
        /// the stream.
        /// </summary>
        public PropertyRunEvaluatorData(System.IO.BinaryReader reader)
        {
            simulationPropertyTypeId = new Guid(reader.ReadBytes(16));
            stateExpressionRefs = Exploration.BinarySerializable.DeserializeInt32Array(reader);
            jumpExpressionRefs = Exploration.BinarySerializable.DeserializeInt32Array(reader);
            timeConstraints = Exploration.BinarySerializable.DeserializeInt32Array(reader);
            // The id must already be read, since it selects the type that deserializes data and
            // settings.
            data = SimulationProperty.GetPropertyType(simulationPropertyTypeId).DeserializeData(reader);
            settings = SimulationProperty.GetPropertyType(simulationPropertyTypeId).DeserializeSettings(reader);
        }

        public void Serialize(System.IO.BinaryWriter writer)
        {
            writer.Write(simulationPropertyTypeId.ToByteArray());
            Exploration.BinarySerializable.Serialize(writer, stateExpressionRefs);
            Exploration.BinarySerializable.Serialize(writer, jumpExpressionRefs);
            Exploration.BinarySerializable.Serialize(writer, timeConstraints);
            SimulationProperty.GetPropertyType(simulationPropertyTypeId).SerializeData(writer, data);
            SimulationProperty.GetPropertyType(simulationPropertyTypeId).SerializeSettings(writer, settings);
        }


        /// <summary>
        /// A non-null overrideJumpExpressionRefs replaces the stored jump references for the
        /// created evaluator only; the stored array is left as is.
        /// </summary>
        public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Exploration.Network<T> network, int[] overrideJumpExpressionRefs = null) where T : struct, Exploration.IState<T>
        {
            return SimulationProperty.GetPropertyType(simulationPropertyTypeId).CreateRunEvaluator<T>(network, settings, stateExpressionRefs, overrideJumpExpressionRefs ?? jumpExpressionRefs, data);
        }

        public int[] JumpExpressionRefs => jumpExpressionRefs;

        public int[] TimeConstraints => timeConstraints;
    }




    /// <summary>
    /// Mutable holder of a property's parts; the two static comparers compare instances by content
    /// rather than by reference.
    /// </summary>
    internal sealed class SimulationPropertyInfo
    {
        public Expressions.Property Property;
        public Expressions.Expression[] StateExpressions;
        public Expressions.Expression[] JumpExpressions;
        public Expressions.Expression[] TimeBounds;
        public SimulationPropertyKinds Kind;
        public Rational ComparisonBound;
        public Expressions.ComparisonOperator ComparisonOperator;
        public ISimulationProperty SimulationProperty;
        public Expressions.NondeterminismResolution NondeterminismResolution;
        public object Data;
        public object Settings;

        static public readonly System.Collections.Generic.IEqualityComparer<SimulationPropertyInfo> DeterministicEquality = new SimulationPropertyInfoDeterministicEquality();
        static public readonly System.Collections.Generic.IEqualityComparer<SimulationPropertyInfo> NondeterministicEquality = new SimulationPropertyInfoEquality();

        /// <summary>
        /// Compares Kind, ComparisonBound, ComparisonOperator, the three expression arrays element
        /// by element in order, and Data; Property, Settings and SimulationProperty are also
        /// ignored.
        /// </summary>
        private class SimulationPropertyInfoDeterministicEquality : System.Collections.Generic.IEqualityComparer<SimulationPropertyInfo>
        {
            public virtual bool Equals(SimulationPropertyInfo x, SimulationPropertyInfo y)
            {
                if (Object.ReferenceEquals(x, y)) return true;

                if (x == null || y == null) return false;

                //NondeterminismResolution is not part of equality
                return x.Kind == y.Kind && x.ComparisonBound == y.ComparisonBound && x.ComparisonOperator == y.ComparisonOperator && x.StateExpressions.SequenceEqual(y.StateExpressions) &&
                    x.JumpExpressions.SequenceEqual(y.JumpExpressions) && x.TimeBounds.SequenceEqual(y.TimeBounds) && Object.Equals(x.Data, y.Data);
            }

            /// <summary>
            /// Folds the same fields as Equals with a multiply-by-31 accumulation, so equal objects
            /// hash equally and reordering expressions changes the hash; a null Data contributes 0.
            /// </summary>
            public virtual int GetHashCode(SimulationPropertyInfo obj)
            {
                // The unchecked cast lets this constant, which is above int.MaxValue, wrap to a
                // negative int instead of being a compile error.
                int hash = unchecked((int)3951407251);

                foreach (var e in obj.StateExpressions) unchecked { hash = hash * 31 + e.GetHashCode(); }
                foreach (var e in obj.JumpExpressions) unchecked { hash = hash * 31 + e.GetHashCode(); }
                foreach (var e in obj.TimeBounds) unchecked { hash = hash * 31 + e.GetHashCode(); }

                //NondeterminismResolution is not part of hash code
                unchecked { hash = hash * 31 + obj.Kind.GetHashCode(); }
                unchecked { hash = hash * 31 + obj.ComparisonBound.GetHashCode(); }
                unchecked { hash = hash * 31 + obj.ComparisonOperator.GetHashCode(); }
                unchecked { hash = hash * 31 + (obj.Data?.GetHashCode() ?? 0); }

                return hash;
            }
        }

        /// <summary>
        /// Adds NondeterminismResolution to both equality and hash, so properties differing only in
        /// resolution are treated as distinct.
        /// </summary>
        private class SimulationPropertyInfoEquality : SimulationPropertyInfoDeterministicEquality
        {
            public override bool Equals(SimulationPropertyInfo x, SimulationPropertyInfo y)
            {
                return base.Equals(x, y) && x.NondeterminismResolution == y.NondeterminismResolution;
            }

            public override int GetHashCode(SimulationPropertyInfo obj)
            {
                return unchecked(base.GetHashCode(obj) * 31 + obj.NondeterminismResolution.GetHashCode());
            }
        }
    }




    /// <summary>
    /// Exception that carries no message or data of its own.
    /// </summary>
    internal sealed class RunLengthExceededException : Exception
    {
        public RunLengthExceededException()
        {
        }
    }


}

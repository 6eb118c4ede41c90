/*
 * Settings for one simulation job, held in public fields and written to or read from a binary
 * stream. Serialize and the reader constructor must handle the fields in the same order and with
 * the same encodings: enums as one byte by member position, optional items behind a boolean
 * presence flag, and null strings written as empty. Importance functions are rebuilt through
 * reflection, because their generic state type is known only from the compiled model passed to the
 * constructor.
 */
using Pelrifen.Exploration;
using System;
using System.IO;

namespace Pelrifen.Simulation {
    internal class WorkerJob {
        /// <summary>
        /// Set only by a constructor; exposed through Id and written first by Serialize.
        /// </summary>
        private readonly int id;

        public int BatchSize;
        public int MaxNeededRunCount;
        public string ExperimentString;
        public RNGType RNGType;
        public int Seed;
        public int MaxRunLength;
        public int MaxCycleLength;
        public NonlinearIntegrationMethod Integrator;
        public string IntegrationSpec;
        public RootFindingMethod RootFinding;
        public string RootFindingSpec;
        public bool CollectImportanceBounds;
        public bool GetLevelUpProbabilities;
        public PropertyRunEvaluatorData[] RunEvaluatorData;
        public Resolver Resolver;
        public Scheduler Scheduler;
        public int? SchedulerId;
        public STASchedulerClass STASchedulerClass;
        public bool UseDistributedSchedulers;
        public bool UsePartiallyObservingSchedulers;
        public string SchedulerTracingFolder;
        public LearningMethod LearningMethod;
        public LearningConfiguration LearningConfiguration;
        /// <summary>
        /// Typed as object and never serialized, so a deserialized job always has it null.
        /// </summary>
        public object LearnerFactory;
        public RareEventSimulationMethod RareEventSimulationMethod;
        public int RareEventSimulationMethodParameter;
        public int RareEventSimulationEffort;
        public ImportanceFunction IncompleteImportanceFunction;
        public ImportanceFunction FinalImportanceFunction;
        public int SequentialMonteCarloN;
        public int SequentialMonteCarloK;
        public int ImportanceFunctionMaxValue;        
        
        public void Serialize(BinaryWriter writer) {
            // LearnerFactory is not sent: a local MultiThreadedWorker may have attached its own to
            // this shared job, and the receiving worker builds one for itself.
            writer.Write(id);
            writer.Write(BatchSize);
            writer.Write(MaxNeededRunCount);
            // Null strings become empty here, so ExperimentString, IntegrationSpec and
            // RootFindingSpec come back as "" rather than null.
            writer.Write(ExperimentString ?? string.Empty);
            // Enums are cast to byte, so each enum written here must keep its values below 256;
            // the reader casts the byte straight back.
            writer.Write((byte) RNGType);
            writer.Write(Seed);
            writer.Write(MaxRunLength);
            writer.Write(MaxCycleLength);
            writer.Write((byte) Integrator);
            writer.Write(IntegrationSpec ?? string.Empty);
            writer.Write((byte) RootFinding);
            writer.Write(RootFindingSpec ?? string.Empty);
            writer.Write(CollectImportanceBounds);
            writer.Write(GetLevelUpProbabilities);
            // RunEvaluatorData must not be null. Its count is written first so the reader can size
            // the array, and an empty array writes only 0.
            writer.Write(RunEvaluatorData.Length);
            foreach (var d in RunEvaluatorData) d.Serialize(writer);
            writer.Write((byte) Resolver);
            writer.Write((byte) Scheduler);
            // A presence flag comes before each optional item: SchedulerId 7 writes true and then
            // 7, while null writes only false.
            writer.Write(SchedulerId.HasValue);
            if (SchedulerId.HasValue) writer.Write(SchedulerId.Value);
            writer.Write(STASchedulerClass != null);
            STASchedulerClass?.Serialize(writer);
            writer.Write(UseDistributedSchedulers);
            writer.Write(UsePartiallyObservingSchedulers);
            writer.Write(SchedulerTracingFolder != null);
            if (SchedulerTracingFolder != null) writer.Write(SchedulerTracingFolder);
            writer.Write((byte)LearningMethod);
            writer.Write(LearningConfiguration != null);
            // The learning configuration travels as its string form and is rebuilt with
            // LearningConfiguration.FromString when read.
            if (LearningConfiguration != null) writer.Write(LearningConfiguration.ToString());
            writer.Write((byte) RareEventSimulationMethod);
            writer.Write(RareEventSimulationMethodParameter);
            writer.Write(RareEventSimulationEffort);
            writer.Write(IncompleteImportanceFunction != null);
            IncompleteImportanceFunction?.Serialize(writer);
            writer.Write(FinalImportanceFunction != null);
            FinalImportanceFunction?.Serialize(writer);
            writer.Write(SequentialMonteCarloN);
            writer.Write(SequentialMonteCarloK);
            writer.Write(ImportanceFunctionMaxValue);
        }

        /// <summary>
        /// Reads the fields in exactly the order Serialize writes them; modelConfig is used only to
        /// rebuild the two importance functions.
        /// </summary>
        public WorkerJob(BinaryReader reader, CompiledModelConfiguration modelConfig) {
            this.id = reader.ReadInt32();
            BatchSize = reader.ReadInt32();
            MaxNeededRunCount = reader.ReadInt32();
            ExperimentString = reader.ReadString();
            RNGType = (RNGType) reader.ReadByte();
            Seed = reader.ReadInt32();
            MaxRunLength = reader.ReadInt32();
            MaxCycleLength = reader.ReadInt32();
            Integrator = (NonlinearIntegrationMethod) reader.ReadByte();
            IntegrationSpec = reader.ReadString();
            RootFinding = (RootFindingMethod) reader.ReadByte();
            RootFindingSpec = reader.ReadString();
            CollectImportanceBounds = reader.ReadBoolean();
            GetLevelUpProbabilities = reader.ReadBoolean();
            RunEvaluatorData = new PropertyRunEvaluatorData[reader.ReadInt32()];
            for (int i = 0; i < RunEvaluatorData.Length; ++i) RunEvaluatorData[i] = new PropertyRunEvaluatorData(reader);
            Resolver = (Resolver) reader.ReadByte();
            Scheduler = (Scheduler) reader.ReadByte();
            if (reader.ReadBoolean()) SchedulerId = reader.ReadInt32();
            if (reader.ReadBoolean()) STASchedulerClass = STASchedulerClass.Deserialize(reader);
            UseDistributedSchedulers = reader.ReadBoolean();
            UsePartiallyObservingSchedulers = reader.ReadBoolean();
            SchedulerTracingFolder = reader.ReadBoolean() ? reader.ReadString() : null;
            LearningMethod = (LearningMethod) reader.ReadByte();
            LearningConfiguration = reader.ReadBoolean() ? Pelrifen.Simulation.LearningConfiguration.FromString(reader.ReadString(), null) : null;
            RareEventSimulationMethod = (RareEventSimulationMethod) reader.ReadByte();
            RareEventSimulationMethodParameter = reader.ReadInt32();
            RareEventSimulationEffort = reader.ReadInt32();
            // Reads the ComponentStates field of CompiledModelConfiguration<S>, where S is the
            // network's runtime state type, because the importance function deserializer needs
            // those states; this runs even when no importance function follows.
            var componentStates = typeof(CompiledModelConfiguration<>).MakeGenericType(modelConfig.CompiledNetwork.StateType).GetField("ComponentStates").GetValue(modelConfig);
            // Calls the public static ImportanceFunction<S>.Deserialize(reader, componentStates)
            // by reflection and stores the result as an ImportanceFunction.
            if (reader.ReadBoolean()) IncompleteImportanceFunction = (ImportanceFunction) typeof(ImportanceFunction<>).MakeGenericType(modelConfig.CompiledNetwork.StateType).GetMethod("Deserialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Invoke(null, new object[] { reader, componentStates });
            if (reader.ReadBoolean()) FinalImportanceFunction = (ImportanceFunction) typeof(ImportanceFunction<>).MakeGenericType(modelConfig.CompiledNetwork.StateType).GetMethod("Deserialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Invoke(null, new object[] { reader, componentStates });
            // These three values follow the importance functions in the stream, so they are read
            // last, as Serialize wrote them.
            SequentialMonteCarloN = reader.ReadInt32();
            SequentialMonteCarloK = reader.ReadInt32();
            ImportanceFunctionMaxValue = reader.ReadInt32();
        }

        public int Id => id;
        
        /// <summary>
        /// Lets subclasses create a job with a chosen id and then fill the public fields directly.
        /// </summary>
        protected WorkerJob(int id) {
            this.id = id;
        }
    }
}

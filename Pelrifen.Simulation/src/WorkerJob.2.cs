/*
 * Holds the settings of one simulation job and converts them to and from a binary form: Serialize
 * writes every field in a fixed order, and the reader constructor reads them back in that same
 * order. Optional values are written as a presence flag followed by the value, enums as single
 * bytes, and the evaluator data as a count followed by each entry. Importance functions depend on
 * the compiled network's state type, so the reader constructor uses reflection to call the
 * matching generic deserializer.
 */
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.Reflection;

namespace Pelrifen.Simulation
{
    enum BatchResultType : byte
    {
        RunBatchResult = 0,
        ImportanceBoundsBatchResult = 1,
        ImportanceLevelsBatchResult = 2,
        LevelUpProbabilitiesBatchResult = 3
    }

    internal class WorkerJob
    {
        /// <summary>
        /// Set at construction and written first, so it is also the first value read back.
        /// </summary>
        private readonly int id;

        public int BatchSize;

        public string ExperimentString;
        
        public RNGType RNGType;
        
        public int Seed;
        
        public int MaxRunLength;
        public int MaxCycleLength;
        public bool CollectImportanceBounds;
        public bool GetLevelUpProbabilities;
        public PropertyRunEvaluatorData[] RunEvaluatorData;
        public Resolver Resolver;
        public Scheduler Scheduler;
        public int? SchedulerId;
        public STASchedulerClass STASchedulerClass;
        public bool UseDistributedSchedulers;
        public RareEventSimulationMethod RareEventSimulationMethod;
        public int RareEventSimulationMethodParameter;
        public ImportanceFunction IncompleteImportanceFunction;
        public ImportanceFunction FinalImportanceFunction;
        public int SequentialMonteCarloN;
        public int SequentialMonteCarloK;
        public int ImportanceFunctionMaxValue;


        /// <summary>
        /// Lets derived classes create a job with a given id before its public fields are filled
        /// in.
        /// </summary>
        protected WorkerJob(int id)
        {
            this.id = id;
        }

        /// <summary>
        /// Any change to the field order here must be mirrored in the reader constructor, because
        /// the format carries no field names.
        /// </summary>
        public void Serialize(System.IO.BinaryWriter writer)
        {
            writer.Write(id);

            writer.Write(BatchSize);

            // BinaryWriter writes a string with a length prefix and throws on null, so
            // ExperimentString must be set before serializing.
            writer.Write(ExperimentString);
            writer.Write((byte)RNGType);
            writer.Write(Seed);

            writer.Write(MaxRunLength);
            writer.Write(MaxCycleLength);
            writer.Write(CollectImportanceBounds);
            writer.Write(GetLevelUpProbabilities);
            // RunEvaluatorData must be non-null; its count comes before the entries so the reader
            // can size the array.
            writer.Write(RunEvaluatorData.Length);
            foreach (var propRun in RunEvaluatorData)
                propRun.Serialize(writer);
            writer.Write((byte)Resolver);
            writer.Write((byte)Scheduler);
            // A SchedulerId of 7 is written as true followed by the four bytes of 7, and null as a
            // single false byte.
            writer.Write(SchedulerId.HasValue);
            if (SchedulerId.HasValue)
                writer.Write(SchedulerId.Value);
            writer.Write(STASchedulerClass != null);
            if (STASchedulerClass != null)
                STASchedulerClass.Serialize(writer);
            writer.Write(UseDistributedSchedulers);
            writer.Write((byte)RareEventSimulationMethod);
            writer.Write(RareEventSimulationMethodParameter);
            writer.Write(IncompleteImportanceFunction != null);
            if (IncompleteImportanceFunction != null)
                IncompleteImportanceFunction.Serialize(writer);
            writer.Write(FinalImportanceFunction != null);
            if (FinalImportanceFunction != null)
                FinalImportanceFunction.Serialize(writer);
            writer.Write(SequentialMonteCarloN);
            writer.Write(SequentialMonteCarloK);
            writer.Write(ImportanceFunctionMaxValue);
        }

        /// <summary>
        /// Uses the model configuration only to find the network's state type and component states,
        /// which are needed for the importance functions.
        /// </summary>
        public WorkerJob(System.IO.BinaryReader reader, CompiledModelConfiguration modelConfig)
        {
            this.id = reader.ReadInt32();
            
            BatchSize = reader.ReadInt32();

            ExperimentString = reader.ReadString();
            RNGType = (RNGType)reader.ReadByte();
            Seed = reader.ReadInt32();

            MaxRunLength = reader.ReadInt32();
            MaxCycleLength = reader.ReadInt32();
            CollectImportanceBounds = reader.ReadBoolean();
            GetLevelUpProbabilities = reader.ReadBoolean();
            // The count read here sizes the array before each entry reads itself from the same
            // reader.
            RunEvaluatorData = new PropertyRunEvaluatorData[reader.ReadInt32()];
            for (int i = 0; i < RunEvaluatorData.Length; i++)
                RunEvaluatorData[i] = new PropertyRunEvaluatorData(reader);
            Resolver = (Resolver)reader.ReadByte();
            Scheduler = (Scheduler)reader.ReadByte();
            if (reader.ReadBoolean())
                SchedulerId = reader.ReadInt32();
            if (reader.ReadBoolean())
                STASchedulerClass = STASchedulerClass.Deserialize(reader);
            UseDistributedSchedulers = reader.ReadBoolean();
            RareEventSimulationMethod = (RareEventSimulationMethod)reader.ReadByte();
            RareEventSimulationMethodParameter = reader.ReadInt32();

            // Reads the ComponentStates field of CompiledModelConfiguration<T> for the network's
            // state type. This consumes no bytes, and reflection throws if modelConfig is not of
            // that constructed type.
            object componentStates = typeof(CompiledModelConfiguration<>)
                .MakeGenericType(modelConfig.CompiledNetwork.StateType)
                .GetField("ComponentStates").GetValue(modelConfig);

            // Invokes the public static Deserialize of ImportanceFunction<T> with the reader and
            // the component states, so deserialization continues from the current stream position.
            if (reader.ReadBoolean())
                IncompleteImportanceFunction
                    = (ImportanceFunction)typeof(ImportanceFunction<>)
                    .MakeGenericType(modelConfig.CompiledNetwork.StateType)
                    .GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static)
                    .Invoke(null, new object[] { reader, componentStates });
            if (reader.ReadBoolean())
                FinalImportanceFunction
                    = (ImportanceFunction)typeof(ImportanceFunction<>)
                    .MakeGenericType(modelConfig.CompiledNetwork.StateType)
                    .GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static)
                    .Invoke(null, new object[] { reader, componentStates });
            // These three values come last, after both optional importance functions, matching the
            // write order.
            SequentialMonteCarloN = reader.ReadInt32();
            SequentialMonteCarloK = reader.ReadInt32();
            ImportanceFunctionMaxValue = reader.ReadInt32();
        }

        public int Id { get { return id; } }
    }
}

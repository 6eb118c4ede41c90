/*
 * Holds the per-job results that simulation batches send back, in four kinds: plain run
 * observations, observations together with level-up probabilities, importance bounds, and
 * importance levels with splits. Every kind writes a one-byte type tag and the job number before
 * its own fields. The static Deserialize reads that tag and passes the rest of the stream to the
 * matching reader constructor, and each constructor reads the base fields first and then its own
 * in the order they were written. LevelUpProbabilitiesBatchResult derives from RunBatchResult, so
 * its stream holds the observation arrays before the probability arrays.
 */
using System;
using System.IO;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal abstract class BatchResult
    {
		private readonly int job;
		
		/// <summary>
		/// A negative job number is rejected here, but the reader constructor accepts whatever
		/// value the stream holds.
		/// </summary>
		protected BatchResult(int job) : base()
		{
			if (job < 0) throw new ArgumentOutOfRangeException(nameof(job));
			this.job = job;
		}
		
		public virtual void Serialize(BinaryWriter writer)
        {
            // The tag comes from the overridden BatchResultType, so a subclass's Serialize gets
            // the right tag just by calling down to this method first.
            writer.Write((byte)this.BatchResultType);
			writer.Write(job);
        }
        
        protected BatchResult(BinaryReader reader)
        {
			// The type tag was already read by Deserialize, so the job number comes first here.
			job = reader.ReadInt32();
        }
        
        public static BatchResult Deserialize(BinaryReader reader)
        {
            // Each case must match a subclass's BatchResultType value, or its results cannot be
            // read back; an unknown tag throws NotImplementedException.
            switch ((BatchResultType)reader.ReadByte())
            {
                case BatchResultType.RunBatchResult:
                    return new RunBatchResult(reader);
                case BatchResultType.ImportanceBoundsBatchResult:
                    return new ImportanceBoundsBatchResult(reader);
                case BatchResultType.ImportanceLevelsBatchResult:
                    return new ImportanceLevelsBatchResult(reader);
                case BatchResultType.LevelUpProbabilitiesBatchResult:
                    return new LevelUpProbabilitiesBatchResult(reader);
                default:
                    throw new NotImplementedException();
            }
        }
        
        protected abstract BatchResultType BatchResultType { get; }

		public int Job => job;
    }
    
    internal class RunBatchResult : BatchResult
    {
        /// <summary>
        /// One array per entry, each written with its own length, so the inner arrays may differ in
        /// size.
        /// </summary>
        private readonly double[][] observations;
        
        public RunBatchResult(int job, double[][] observations) : base(job)
        {
            if (observations is null)
                throw new ArgumentNullException(nameof(observations));

            this.observations = observations;
        }
        
        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            
            // The outer count is written before the inner arrays so the reader can size the outer
            // array first.
            writer.Write(this.observations.Length);
            foreach (var a in this.observations)
                BinarySerializable.Serialize(writer, a);
        }
        
        public RunBatchResult(BinaryReader reader) : base(reader)
        {
            this.observations = new double[reader.ReadInt32()][];
            for (int i = 0; i < this.observations.Length;  ++i)
                this.observations[i] = BinarySerializable.DeserializeDoubleArray(reader);
        }

        protected override BatchResultType BatchResultType => BatchResultType.RunBatchResult;
        public double[][] Observations => this.observations;
    }
    
    internal sealed class ImportanceBoundsBatchResult : BatchResult
    {
        /// <summary>
        /// Null means the importance is unknown, and each value is written as a presence flag
        /// followed by the integer only when present.
        /// </summary>
        private readonly int? initialStateImportance, targetSetImportance;
        
        public ImportanceBoundsBatchResult(int job, int? initialStateImportance, int? targetSetImportance) : base(job)
        {
            this.initialStateImportance = initialStateImportance;
            this.targetSetImportance = targetSetImportance;
        }
        
        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            
            writer.Write(this.initialStateImportance.HasValue);
            if (this.initialStateImportance.HasValue)
                writer.Write(this.initialStateImportance.Value);
            
            writer.Write(this.targetSetImportance.HasValue);
            if (this.targetSetImportance.HasValue)
                writer.Write(this.targetSetImportance.Value);
        }
        
        public ImportanceBoundsBatchResult(BinaryReader reader) : base(reader)
        {
            // Reading mirrors Serialize: the value is read only when its flag is true, so an
            // absent value stays null.
            if (reader.ReadBoolean())
                this.initialStateImportance = reader.ReadInt32();
            
            if (reader.ReadBoolean())
                this.targetSetImportance = reader.ReadInt32();
        }

        protected override BatchResultType BatchResultType => BatchResultType.ImportanceBoundsBatchResult;
        public int? InitialStateImportance => this.initialStateImportance;
        public int? TargetSetImportance => this.targetSetImportance;
    }
    
    internal sealed class ImportanceLevelsBatchResult : BatchResult
    {
        /// <summary>
        /// Levels and splits are either both null or both set, which lets one presence flag in the
        /// stream cover the pair.
        /// </summary>
        private readonly int[]? levels, splits;
        private readonly int runCount;
        
        public ImportanceLevelsBatchResult(int job, int[]? levels, int[]? splits, int runCount) : base(job)
        {
            // Rejects a pair where exactly one of levels and splits is null, the case that would
            // break the shared presence flag.
            if ((levels is null) != (splits is null))
                throw new ArgumentException();
            
            if (runCount < 0)
                throw new ArgumentOutOfRangeException(nameof(runCount));

            this.levels = levels;
            this.splits = splits;
            this.runCount = runCount;
        }
        
        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);
            
            writer.Write(this.levels is not null);
            if (this.levels is not null)
            {
                BinarySerializable.Serialize(writer, this.levels);
                // Splits is non-null whenever levels is, as the constructor checks.
                BinarySerializable.Serialize(writer, this.splits!);
            }
            
            writer.Write(this.runCount);
        }
        
        public ImportanceLevelsBatchResult(BinaryReader reader) : base(reader)
        {
            if (reader.ReadBoolean())
            {
                this.levels = BinarySerializable.DeserializeInt32Array(reader);
                this.splits = BinarySerializable.DeserializeInt32Array(reader);
            }
            
            // The run count is written whether or not levels are present, so it is always the last
            // field.
            this.runCount = reader.ReadInt32();
        }

        protected override BatchResultType BatchResultType => BatchResultType.ImportanceLevelsBatchResult;
        public int[]? Levels => levels;
        public int[]? Splits => splits;
        public int RunCount => runCount;
    }
    
    internal sealed class LevelUpProbabilitiesBatchResult : RunBatchResult
    {
        private readonly double[][] levelUpProbabilities;
		
		public LevelUpProbabilitiesBatchResult(int job, double[][] observations, double[][] levelUpProbabilities) : base(job, observations)
		{
			if (levelUpProbabilities is null)
                throw new ArgumentNullException(nameof(levelUpProbabilities));
			
			this.levelUpProbabilities = levelUpProbabilities;
		}
		
		public override void Serialize(BinaryWriter writer)
        {
            // The base call writes the tag, job and observations, so the probability arrays follow
            // the observations in the stream.
            base.Serialize(writer);
            
            writer.Write(this.levelUpProbabilities.Length);
            foreach (var a in this.levelUpProbabilities)
                BinarySerializable.Serialize(writer, a);
        }
        
        /// <summary>
        /// The base reader constructor consumes the job and observations before the probability
        /// arrays are read here.
        /// </summary>
        public LevelUpProbabilitiesBatchResult(BinaryReader reader) : base(reader)
        {
            this.levelUpProbabilities = new double[reader.ReadInt32()][];
            for (int i = 0; i < this.levelUpProbabilities.Length;  ++i)
                this.levelUpProbabilities[i] = BinarySerializable.DeserializeDoubleArray(reader);
        }

        protected override BatchResultType BatchResultType => BatchResultType.LevelUpProbabilitiesBatchResult;
        public double[][] LevelUpProbabilities => this.levelUpProbabilities;
    }
}

/*
 * Defines the job results passed around in batches and their binary format. Every record starts
 * with a one-byte kind tag and the job number, both written by the base Serialize. Each subclass
 * calls base and then appends its own payload. The static Deserialize reads the tag and hands the
 * stream to the matching reader constructor. That constructor's base(reader) call reads the job,
 * and the subclass then reads its payload in the order it was written.
 * LevelUpProbabilitiesBatchResult extends RunBatchResult, so its payload is the observation arrays
 * followed by its own arrays, and any change to a write sequence needs the mirror change in its
 * reader constructor.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal abstract class BatchResult
    {
        /// <summary>
        /// Checked to be non-negative only when built in code; the reader constructor takes
        /// whatever value the stream holds.
        /// </summary>
        private readonly int job;

        protected BatchResult(int job)
        {
            if (job < 0)
                throw new ArgumentOutOfRangeException(nameof(job));

            this.job = job;
        }

        /// <summary>
        /// The tag comes from the virtual BatchResultType, so a subclass instance writes its own
        /// kind here although this method sits in the base.
        /// </summary>
        public virtual void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)this.BatchResultType);
            writer.Write(job);
        }

        /// <summary>
        /// Expects Deserialize to have consumed the kind byte already; it reads only the job.
        /// </summary>
        protected BatchResult(BinaryReader reader)
        {
            job = reader.ReadInt32();
        }

        /// <summary>
        /// An unknown kind byte throws NotImplementedException before any payload is read.
        /// </summary>
        public static BatchResult Deserialize(BinaryReader reader)
        {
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

        /// <summary>
        /// Each concrete result overrides this, and the value must be one that Deserialize maps
        /// back to the same class.
        /// </summary>
        protected virtual BatchResultType BatchResultType { get; }
        public int Job => job;
    }

    internal class RunBatchResult : BatchResult
    {
        /// <summary>
        /// Kept by reference as passed in, not copied.
        /// </summary>
        private readonly double[][] observations;

        public RunBatchResult(int job, double[][] observations)
            : base(job)
        {
            if (observations == null)
                throw new ArgumentNullException(nameof(observations));

            this.observations = observations;
        }

        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);

            // The outer length goes first, so the reader constructor can size the jagged array
            // before reading each inner array in turn.
            writer.Write(observations.Length);
            foreach (var a in observations)
                BinarySerializable.Serialize(writer, a);
        }

        public RunBatchResult(BinaryReader reader)
            : base(reader)
        {
            observations = new double[reader.ReadInt32()][];
            for (int i = 0; i < observations.Length; i++)
                observations[i] = BinarySerializable.DeserializeDoubleArray(reader);
        }

        protected override BatchResultType BatchResultType => BatchResultType.RunBatchResult;

        public double[][] Observations => observations;
    }

    internal sealed class ImportanceBoundsBatchResult : BatchResult
    {
        private readonly int? initialStateImportance;
        private readonly int? targetSetImportance;

        public ImportanceBoundsBatchResult(int job, int? initialStateImportance, int? targetSetImportance)
            : base(job)
        {
            this.initialStateImportance = initialStateImportance;
            this.targetSetImportance = targetSetImportance;
        }

        public override void Serialize(BinaryWriter writer)
        {
            base.Serialize(writer);

            // Each nullable is a bool presence flag followed by the int only when present; initial
            // 5 and target null give header, true, 5, false.
            writer.Write(initialStateImportance.HasValue);
            if (initialStateImportance.HasValue)
                writer.Write(initialStateImportance.Value);

            writer.Write(targetSetImportance.HasValue);
            if (targetSetImportance.HasValue)
                writer.Write(targetSetImportance.Value);
        }

        public ImportanceBoundsBatchResult(BinaryReader reader)
            : base(reader)
        {
            if (reader.ReadBoolean())
                initialStateImportance = reader.ReadInt32();
            if (reader.ReadBoolean())
                targetSetImportance = reader.ReadInt32();
        }

        protected override BatchResultType BatchResultType => BatchResultType.ImportanceBoundsBatchResult;

        public int? InitialStateImportance => initialStateImportance;
        public int? TargetSetImportance => targetSetImportance;
    }

    internal sealed class ImportanceLevelsBatchResult : BatchResult
    {
        private readonly int[] levels;
        private readonly int[] splits;
        private readonly int runCount;

        /// <summary>
        /// levels and splits must be both null or both set, since one flag in the format covers the
        /// pair; runCount must be non-negative.
        /// </summary>
        public ImportanceLevelsBatchResult(int job, int[] levels, int[] splits, int runCount)
            : base(job)
        {
            if ((levels == null) != (splits == null))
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

            // When the flag is false neither array is written, and the reader leaves both fields
            // null.
            writer.Write(levels != null);
            if (levels != null)
            {
                BinarySerializable.Serialize(writer, levels);
                BinarySerializable.Serialize(writer, splits);
            }

            // Written after the optional arrays whatever the flag, so the reader reads it last.
            writer.Write(runCount);
        }

        public ImportanceLevelsBatchResult(BinaryReader reader)
            : base(reader)
        {
            if (reader.ReadBoolean())
            {
                levels = BinarySerializable.DeserializeInt32Array(reader);
                splits = BinarySerializable.DeserializeInt32Array(reader);
            }

            runCount = reader.ReadInt32();
        }

        protected override BatchResultType BatchResultType => BatchResultType.ImportanceLevelsBatchResult;

        public int[] Levels => levels;
        public int[] Splits => splits;

        public int RunCount => runCount;
    }

    internal sealed class LevelUpProbabilitiesBatchResult : RunBatchResult
    {
        private readonly double[][] levelUpProbabilities;

        public LevelUpProbabilitiesBatchResult(int job, double[][] observations, double[][] levelUpProbabilities)
            : base(job, observations)
        {
            if (levelUpProbabilities == null)
                throw new ArgumentNullException(nameof(levelUpProbabilities));

            // Copies each inner array, so later changes to the caller's arrays don't reach this
            // result; every inner array must be non-null.
            this.levelUpProbabilities = new double[levelUpProbabilities.Length][];
            for (int i = 0; i < this.levelUpProbabilities.Length; i++)
            {
                this.levelUpProbabilities[i] = new double[levelUpProbabilities[i].Length];
                Array.Copy(levelUpProbabilities[i], this.levelUpProbabilities[i], levelUpProbabilities[i].Length);
            }
        }

        public override void Serialize(BinaryWriter writer)
        {
            // RunBatchResult writes the header and observations, then these arrays follow in the
            // same length-then-arrays layout.
            base.Serialize(writer);

            writer.Write(levelUpProbabilities.Length);
            foreach (var a in levelUpProbabilities)
                BinarySerializable.Serialize(writer, a);
        }

        /// <summary>
        /// base(reader) reads the job and observations first, leaving the stream positioned at this
        /// class's arrays.
        /// </summary>
        public LevelUpProbabilitiesBatchResult(BinaryReader reader)
            : base(reader)
        {
            levelUpProbabilities = new double[reader.ReadInt32()][];
            for (int i = 0; i < levelUpProbabilities.Length; i++)
                levelUpProbabilities[i] = BinarySerializable.DeserializeDoubleArray(reader);
        }

        protected override BatchResultType BatchResultType => BatchResultType.LevelUpProbabilitiesBatchResult;

        public double[][] LevelUpProbabilities => levelUpProbabilities;
    }
}

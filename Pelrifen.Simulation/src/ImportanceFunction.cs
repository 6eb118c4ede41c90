/*
 * Base for the functions that guide importance splitting. The non-generic class holds the level
 * array, which maps an importance value to a level, and the split array, which gives one splitting
 * factor per level. It also handles their serialization and diagnostics. The generic subclass adds
 * the state-to-value mapping that implementations supply, and it combines that with the level
 * array to give a state's level. Deserialize reads the type tag written first by each concrete
 * Serialize and builds the matching implementation.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.IO;

namespace Pelrifen.Simulation
{
    internal abstract class ImportanceFunction
    {
        /// <summary>
        /// Indexed by importance value; entries are levels.
        /// </summary>
        protected readonly int[] levels;
        private readonly int[] splits;

        public abstract ImportanceFunction SetLevelsAndSplits(int[] levels, int[] splits);
        
        /// <summary>
        /// Shared with subclasses so that Prepare can serialize concurrent binding of a network.
        /// </summary>
        protected readonly object lockObj = new ();

        protected ImportanceFunction(int[] levels, int[] splits)
        {
            this.levels = levels;
            this.splits = splits;
        }
        
        public virtual void Serialize(BinaryWriter writer)
		{
			if (writer is null)
				throw new ArgumentNullException(nameof(writer));

			// Each array is preceded by a presence flag, so a null array round-trips as null.
			writer.Write(this.levels is not null);
			if (this.levels is not null)
				BinarySerializable.Serialize(writer, this.levels);

			writer.Write(this.splits is not null);
			if (this.splits is not null)
				BinarySerializable.Serialize(writer, this.splits);
		}

		protected ImportanceFunction(BinaryReader reader)
		{
			if (reader is null)
				throw new ArgumentNullException(nameof(reader));

			if (reader.ReadBoolean())
				this.levels = BinarySerializable.DeserializeInt32Array(reader);

			if (reader.ReadBoolean())
				this.splits = BinarySerializable.DeserializeInt32Array(reader);
		}
		
		/// <summary>
		/// Splits are indexed by level, not by importance value.
		/// </summary>
		public int GetSplittingFactor(int level) => this.splits[level];
		
		public void GetDiagnostics(AnalysisDataSet data)
		{
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            
            // Lists "0" and then every importance value whose level differs from the previous
            // value's level. Levels [0, 0, 1, 1, 2] give "(0, 2, 4)".
            data.AddResult(new AnalysisResult("Thresholds", new[]{ "0" }.Concat(this.levels.Select((level, i) => i != 0 && this.levels[i - 1] != level ? i.ToString(CultureInfo.InvariantCulture) : null).WhereNotNull()).Implode(", ", "(", ")")));
			data.AddResult(new AnalysisResult("Splitting", this.splits.Select(factor => factor.ToString(CultureInfo.InvariantCulture)).Implode(", ", "(", ")")));
		}
		
		/// <summary>
		/// The level of the highest importance value, read from the last entry; an empty level
		/// array throws here.
		/// </summary>
		public int TargetLevel => this.levels[this.levels.Length - 1];
		
		public int[] Levels => this.levels; // NB: returning a copy for the sake of integrity is too expensive
		
		public int[] Splits => this.splits; // s. a.
    }
    
    internal abstract class ImportanceFunction<T> : ImportanceFunction where T : struct, IState<T>
    {
		public abstract int GetImportanceValue(ref T state);
		
		public abstract void Prepare(Network<T> network);

		protected ImportanceFunction(int[] levels, int[] splits) : base(levels, splits)
		{
		}

		protected ImportanceFunction(BinaryReader reader) : base(reader)
		{
		}
        
        /// <summary>
        /// The component state sets are passed on only to the compositional implementation.
        /// </summary>
        public static ImportanceFunction<T> Deserialize(BinaryReader reader, SmallStateSet<T>[] componentStates)
        {
            switch ((ImportanceFunctionType)reader.ReadByte())
            {
                case ImportanceFunctionType.AdHoc:
                    return new AdHocImportanceFunction<T>(reader);
                case ImportanceFunctionType.Compositional:
                    return new CompositionalImportanceFunction<T>(reader, componentStates);
                default:
                    throw new NotImplementedException();
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetImportanceLevel(ref T state)
        {
            // The importance value is used directly as an index, so it must lie between 0 and
            // levels.Length - 1.
            return this.levels[this.GetImportanceValue(ref state)];
        }
    }
}

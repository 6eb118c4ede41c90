/*
 * Holds the importance-to-level mapping and the per-level splitting factors shared by all
 * importance functions, and serializes them after a type byte. The generic subclass dispatches
 * deserialization on that byte and maps a state's importance value through levels to a level.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	internal abstract class ImportanceFunction {
		protected readonly object lockObj = new object();
		/// <summary>
		/// Indexed by importance value, giving that value's level. The last entry is the target
		/// level.
		/// </summary>
		protected readonly int[] levels;
		/// <summary>
		/// Indexed by level, giving that level's splitting factor.
		/// </summary>
		private readonly int[] splits;

		protected ImportanceFunction(int[] levels, int[] splits) {
			this.levels = levels;
			this.splits = splits;
		}

		public virtual void Serialize(BinaryWriter writer) {
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			// Either array may be null, so each is preceded by a presence flag that the reader
			// constructor checks.
			writer.Write(levels != null);
			if (levels != null)
				BinarySerializable.Serialize(writer, levels);

			writer.Write(splits != null);
			if (splits != null)
				BinarySerializable.Serialize(writer, splits);
		}

		protected ImportanceFunction(BinaryReader reader) {
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			if (reader.ReadBoolean())
				levels = BinarySerializable.DeserializeInt32Array(reader);

			if (reader.ReadBoolean())
				splits = BinarySerializable.DeserializeInt32Array(reader);
		}

		public int GetSplittingFactor(int level) {
			return splits[level];
		}

		public abstract ImportanceFunction SetLevelsAndSplits(int[] levels, int[] splits);

		public void GetDiagnostics(AnalysisDataSet data) {
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// Lists as thresholds every importance value whose level differs from the previous
			// value's level, always starting with 0. For example, levels {0, 0, 1, 1, 2} give 0, 2
			// and 4.
			data.AddResult(new AnalysisResult("Thresholds", levels.Select((level, i) => i != 0 && levels[i - 1] != level ? i.ToString(CultureInfo.InvariantCulture) : null)
															 .WhereNotNull().Prepend("0").Implode(", ", "(", ")")));
			data.AddResult(new AnalysisResult("Splitting", splits.Select(factor => factor.ToString(CultureInfo.InvariantCulture)).Implode(", ", "(", ")")));
		}

		public int TargetLevel => levels[levels.Length - 1];
		public int[] Levels => levels;
		public int[] Splits => splits;
	}

	internal abstract class ImportanceFunction<T> : ImportanceFunction where T : struct, IState<T> {
		protected ImportanceFunction(int[] levels, int[] splits) : base(levels, splits) { }
		protected ImportanceFunction(BinaryReader reader) : base(reader) { }

		public static ImportanceFunction<T> Deserialize(BinaryReader reader, SmallStateSet<T>[] componentStates) {
			// Each subclass's Serialize writes this type byte first. Any other value throws
			// NotImplementedException.
			switch ((ImportanceFunctionType)reader.ReadByte()) {
				case ImportanceFunctionType.AdHoc:
					return new AdHocImportanceFunction<T>(reader);
				case ImportanceFunctionType.Compositional:
					return new CompositionalImportanceFunction<T>(reader, componentStates);
				default:
					throw new NotImplementedException();
			}
		}

		public abstract int GetImportanceValue(ref T state);

		/// <summary>
		/// The importance value must be a valid index into levels, so a clamped ad hoc function
		/// needs maxValue - minValue + 1 entries in levels.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetImportanceLevel(ref T state) => levels[GetImportanceValue(ref state)];

		public abstract void Prepare(Network<T> network);
	}
}

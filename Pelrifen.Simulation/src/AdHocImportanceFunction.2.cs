/*
 * Computes a state's importance by evaluating one integer expression of a network, optionally
 * clamping it into a range and shifting it to start at zero. Prepare must bind the network before
 * GetImportanceValue is called. The fields round-trip through Serialize and the reader constructor
 * in the same order.
 */
using System;
using System.IO;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation {
	internal sealed class AdHocImportanceFunction<T> : ImportanceFunction<T> where T : struct, IState<T> {
		private Network<T> network;
		private readonly int importanceExpressionIndex;
		/// <summary>
		/// int.MinValue marks that no range was given, and GetImportanceValue then returns the raw
		/// expression value. This also happens when the second constructor is passed int.MinValue,
		/// in which case maxValue is ignored.
		/// </summary>
		private readonly int minValue = int.MinValue;
		private readonly int maxValue = int.MaxValue;

		public AdHocImportanceFunction(int importanceExpressionIndex, int[] levels, int[] splits) : base(levels, splits) {
			if (importanceExpressionIndex < 0)
				throw new ArgumentOutOfRangeException(nameof(importanceExpressionIndex));

			this.importanceExpressionIndex = importanceExpressionIndex;
		}

		public AdHocImportanceFunction(int importanceExpressionIndex, int minValue, int maxValue, int[] levels, int[] splits) : this(importanceExpressionIndex, levels, splits) {
			if (minValue > maxValue)
				throw new ArgumentException();

			this.minValue = minValue;
			this.maxValue = maxValue;
		}

		public override void Serialize(BinaryWriter writer) {
			writer.Write((byte)ImportanceFunctionType.AdHoc);

			base.Serialize(writer);

			writer.Write(importanceExpressionIndex);
			writer.Write(minValue);
			writer.Write(maxValue);
		}

		/// <summary>
		/// Expects ImportanceFunction&lt;T&gt;.Deserialize to have already consumed the type byte.
		/// The base constructor reads levels and splits first, matching the write order in
		/// Serialize.
		/// </summary>
		public AdHocImportanceFunction(BinaryReader reader) : base(reader) {
			importanceExpressionIndex = reader.ReadInt32();
			minValue = reader.ReadInt32();
			maxValue = reader.ReadInt32();
		}

		public override ImportanceFunction SetLevelsAndSplits(int[] levels, int[] splits) {
			return new AdHocImportanceFunction<T>(importanceExpressionIndex, minValue, maxValue, levels, splits);
		}

		public override void Prepare(Network<T> network) {
			if (network == null)
				throw new ArgumentNullException(nameof(network));

			lock(lockObj) {
				// A function may be bound to only one network, though binding the same network
				// again is allowed.
				if (this.network != null && this.network != network)
					throw new InvalidOperationException();

				this.network = network;
			}
		}

		public override int GetImportanceValue(ref T state) {
			int importance = network.GetIntegerExpressionValue(ref state, importanceExpressionIndex);

			if (minValue == int.MinValue)
				return importance;

			if (importance < minValue)
				importance = minValue;
			else if (importance > maxValue)
				importance = maxValue;

			// Shifts the result so the range starts at 0: with minValue 2 and maxValue 5, an
			// expression value of 7 clamps to 5 and returns 3.
			return importance - minValue;
		}

		public int ImportanceExpressionIndex => importanceExpressionIndex;
	}
}

/*
 * Maps a model state to an importance value by evaluating one integer expression of the network,
 * optionally clamped into a range and shifted so the result starts at zero. The constructors set
 * the expression index and range, Prepare binds the network once, and GetImportanceValue then
 * reads the expression for each state. Serialize writes a type tag, the base levels and splits,
 * and the three integers, which the reader constructor reads back in the same order once the tag
 * has been consumed.
 */
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.IO;

namespace Pelrifen.Simulation
{
    internal sealed class AdHocImportanceFunction<T> : ImportanceFunction<T> where T : struct, IState<T>
	{
		private Network<T> network;
        /// <summary>
        /// Both bounds default to the full Int32 range, and a minValue of Int32.MinValue is what
        /// GetImportanceValue takes to mean that no clamping applies.
        /// </summary>
        private readonly int importanceExpressionIndex, minValue = Int32.MinValue, maxValue = Int32.MaxValue;
		
		public AdHocImportanceFunction(int importanceExpressionIndex, int[] levels, int[] splits) : base(levels, splits)
		{
			if (importanceExpressionIndex < 0)
				throw new ArgumentOutOfRangeException(nameof(importanceExpressionIndex));
			
			this.importanceExpressionIndex = importanceExpressionIndex;
		}
		
		public AdHocImportanceFunction(int importanceExpressionIndex, int minValue, int maxValue, int[] levels, int[] splits) : this(importanceExpressionIndex, levels, splits)
        {
            // An equal minValue and maxValue is accepted and makes every importance value zero.
            if (minValue > maxValue)
                throw new ArgumentException();

            this.minValue = minValue;
            this.maxValue = maxValue;
        }
        
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)ImportanceFunctionType.AdHoc);
            base.Serialize(writer);
            
            writer.Write(this.importanceExpressionIndex);
            writer.Write(this.minValue);
            writer.Write(this.maxValue);
        }
        
        /// <summary>
        /// The type tag written first by Serialize is read by
        /// ImportanceFunction&lt;T&gt;.Deserialize before this constructor runs, so the stream here
        /// begins with the base levels and splits; the values read are not range-checked.
        /// </summary>
        public AdHocImportanceFunction(BinaryReader reader) : base(reader)
        {
            this.importanceExpressionIndex = reader.ReadInt32();
            this.minValue = reader.ReadInt32();
            this.maxValue = reader.ReadInt32();
        }
		
		/// <summary>
		/// The function is not modified: a new instance with the same expression and range but the
		/// given levels and splits is returned.
		/// </summary>
		public override ImportanceFunction SetLevelsAndSplits(int[] levels, int[] splits)
		{
			return new AdHocImportanceFunction<T>(this.importanceExpressionIndex, this.minValue, this.maxValue, levels, splits);
		}
		
		public override void Prepare(Network<T> network)
		{
			if (network is null)
				throw new ArgumentNullException(nameof(network));

			// The lock on the shared base lock object keeps concurrent Prepare calls from binding
			// two different networks.
			lock (this.lockObj)
			{
				// Preparing again with the same network is allowed, but any other network throws,
				// so one instance serves one network.
				if (this.network is not null && !ReferenceEquals(this.network, network))
					throw new InvalidOperationException();
				
				this.network = network;
			}
		}
		
		public override int GetImportanceValue(ref T state)
		{
			// The null-forgiving operator assumes Prepare has already been called.
			var x = this.network!.GetIntegerExpressionValue(ref state, this.importanceExpressionIndex);

            // Without a lower bound the raw expression value is returned unshifted, even if a
            // maxValue was given.
            if (this.minValue == Int32.MinValue)
                return x;
            
            if (x < this.minValue)
                x = this.minValue;
            else if (x > this.maxValue)
                x = this.maxValue;
			
			// The shift makes the result run from 0 to maxValue - minValue so it can index the
			// levels array. With range 2..5, a raw 7 is clamped to 5 and gives 3, and a raw 1 is
			// raised to 2 and gives 0.
			return x - this.minValue;
		}
		
		public int ImportanceExpressionIndex => this.importanceExpressionIndex;
    }
}

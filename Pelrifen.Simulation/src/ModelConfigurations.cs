/*
 * Holds a model and its analysis settings, and turns a compiled configuration into bytes and back.
 * Serialize writes the base fields in a fixed order, then either the model's source or the
 * compiled network, and the generic subclass adds the per-component state sets. Deserialize reads
 * in the same order, then uses reflection to build the generic subclass for the network's state
 * type, whose constructor keeps reading the same stream. CompositionalStateSpaceData is not part
 * of the stream, so a read-back configuration has it null.
 */
using System;
using System.IO;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation {
	internal sealed class ModelConfiguration {
		public ModelConfiguration(AutomataNetwork model) {
			Model = model;
		}

		public AutomataNetwork Model { get; }
		public ModelType ModelType { get; set; }
	}

	internal class CompiledModelConfiguration {
		public CompiledModelConfiguration(CompiledNetwork compiledNetwork) {
			CompiledNetwork = compiledNetwork;
		}

		public CompiledNetwork CompiledNetwork { get; }
		public ModelType ModelType { get; set; }
		/// <summary>
		/// -1 means no global projection; ComponentProjections is written and read only when this
		/// is set.
		/// </summary>
		public int GlobalProjection = -1;
		public int[]? ComponentProjections = null;
		public int ObservableProjection = -1;
		public AnalysisDataSet? CompositionalStateSpaceData = null;
		public CompiledModelSource? Source = null;

		public virtual void Serialize(BinaryWriter writer) {
			writer.Write((byte)this.ModelType);
			writer.Write(this.GlobalProjection);
			// The reader checks the same condition, so both sides agree on whether the projection
			// array follows.
			if (this.GlobalProjection != -1) {
				BinarySerializable.Serialize(writer, this.ComponentProjections);
			}
			writer.Write(this.ObservableProjection);
			// A compiled network cannot be saved, so the worker gets what it needs to compile it.
			writer.Write(this.Source != null);
			if (this.Source != null)
				this.Source.Serialize(writer);
			else
				this.CompiledNetwork.Serialize(writer);
		}

		/// <summary>
		/// The read order must match Serialize exactly, because each value is read from where the
		/// previous one ended.
		/// </summary>
		public static CompiledModelConfiguration Deserialize(BinaryReader reader) {
			var modelType = (ModelType)reader.ReadByte();
			int globalProjection = reader.ReadInt32();
			int[]? componentProjections = null;
			if (globalProjection != -1) {
				componentProjections = BinarySerializable.DeserializeInt32Array(reader);
			}

			int observableProjection = reader.ReadInt32();
			// The flag written by Serialize decides whether a source follows, which is compiled
			// here, or a serialized network.
			var compiledNetwork = reader.ReadBoolean() ? CompiledModelSource.Compile(reader) : CompiledNetwork.Deserialize(reader);
			var config = new CompiledModelConfiguration(compiledNetwork) {
				ModelType = modelType,
				GlobalProjection = globalProjection,
				ComponentProjections = componentProjections,
				ObservableProjection = observableProjection
			};

			// The subclass must be closed over the network's own state type, which is only known
			// at run time.
			var type = typeof(CompiledModelConfiguration<>).MakeGenericType(compiledNetwork.StateType);
			return (CompiledModelConfiguration)type.GetConstructor([typeof(CompiledModelConfiguration), typeof(BinaryReader)])!.Invoke([config, reader]);
		}
	}

	internal sealed class CompiledModelConfiguration<T> : CompiledModelConfiguration where T : struct, IState<T> {
		/// <summary>
		/// One state set per component, each with its own equality comparer.
		/// </summary>
		public SmallStateSet<T>[]? ComponentStates;

		/// <summary>
		/// Copies every base field so the generic instance can replace the base one.
		/// </summary>
		public CompiledModelConfiguration(CompiledModelConfiguration baseConfig)
			: base(baseConfig.CompiledNetwork) {
			this.ModelType = baseConfig.ModelType;
			this.GlobalProjection = baseConfig.GlobalProjection;
			this.ComponentProjections = baseConfig.ComponentProjections;
			this.ObservableProjection = baseConfig.ObservableProjection;
			this.CompositionalStateSpaceData = baseConfig.CompositionalStateSpaceData;
			this.Source = baseConfig.Source;
		}

		/// <summary>
		/// Appends to the base layout: a presence flag, the count, then for each set its comparer
		/// code followed by its states.
		/// </summary>
		public override void Serialize(BinaryWriter writer) {
			base.Serialize(writer);
			writer.Write(this.ComponentStates is not null);
			if (this.ComponentStates is not null) {
				writer.Write(this.ComponentStates.Length);
				foreach (var componentStates in this.ComponentStates) {
					// Comparers are coded as projection + 1, with 0 for the default comparer; for
					// example projection 2 is written as 3, and the reader rebuilds a projection
					// comparer for 2. Any other comparer type cannot be coded and throws.
					if (componentStates.StateEquality is ProjectionEqualityComparer<T> projectionEqualityComparer) {
						writer.Write(projectionEqualityComparer.Projection + 1);
					} else if (componentStates.StateEquality is DefaultStateEqualityComparer<T>) {
						writer.Write(0);
					} else {
						throw new NotSupportedException();
					}

					componentStates.Serialize(writer);
				}
			}
		}

		/// <summary>
		/// Runs after the base fields have been read, so the reader is positioned at the presence
		/// flag written by Serialize.
		/// </summary>
		public CompiledModelConfiguration(CompiledModelConfiguration baseConfig, BinaryReader reader)
			: this(baseConfig) {
			if (reader.ReadBoolean()) {
				this.ComponentStates = new SmallStateSet<T>[reader.ReadInt32()];
				for (int i = 0; i < this.ComponentStates.Length; i++) {
					int projection = reader.ReadInt32();
					IRefEqualityComparer<T> equality = projection != 0
						? new ProjectionEqualityComparer<T>(projection - 1)
						: DefaultStateEqualityComparer<T>.Instance;
					this.ComponentStates[i] = new SmallStateSet<T>(equality);
					this.ComponentStates[i].Deserialize(reader);
				}
			}
		}
	}
}

/*
 * Holds a compiled network together with model-level settings, and writes and reads them as one
 * binary record. The non-generic class writes four things in order: the model type as a byte, the
 * global projection, the component projections (only when the global projection is not -1), and
 * then the network. The generic subclass is bound to the network's state type and appends the
 * optional per-component state sets. Deserialize reads the base part and then builds the generic
 * subclass by reflection from the network's StateType. The read order must therefore mirror
 * Serialize exactly.
 */
using System;
using System.IO;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;
using Pelrifen.Modularity;
using Pelrifen.StateSpace.ComponentExploration;

namespace Pelrifen.Simulation
{
  internal class CompiledModelConfiguration
  {
    private readonly CompiledNetwork compiledNetwork;
    public ModelType ModelType;
    /// <summary>
    /// -1 means no global projection; both Serialize and Deserialize use it to decide whether
    /// ComponentProjections is present in the stream.
    /// </summary>
    public int GlobalProjection = -1;
    public int[] ComponentProjections;
    /// <summary>
    /// Not written by Serialize, so a deserialized configuration leaves this null.
    /// </summary>
    public AnalysisDataSet CompositionalStateSpaceData;

    public CompiledModelConfiguration(CompiledNetwork compiledNetwork)
    {
      if (compiledNetwork == null)
        throw new ArgumentNullException(nameof(compiledNetwork));

      this.compiledNetwork = compiledNetwork;
    }

    public virtual void Serialize(BinaryWriter writer)
    {
      writer.Write((byte)ModelType);
      writer.Write(GlobalProjection);
      if (GlobalProjection != -1)
      {
        BinarySerializable.Serialize(writer, ComponentProjections);
      }
      compiledNetwork.Serialize(writer);
    }

    public static CompiledModelConfiguration Deserialize(BinaryReader reader)
    {
      var modelType = (ModelType)reader.ReadByte();
      var globalProjection = reader.ReadInt32();
      int[] componentProjections = null;
      if (globalProjection != -1)
      {
        componentProjections = BinarySerializable.DeserializeInt32Array(reader);
      }
      var compiledNetwork = CompiledNetwork.Deserialize(reader);
      var baseConfig = new CompiledModelConfiguration(compiledNetwork);
      baseConfig.ModelType = modelType;
      baseConfig.GlobalProjection = globalProjection;
      baseConfig.ComponentProjections = componentProjections;

      // The type argument comes from the just-read network, and the constructor is looked up by
      // its exact (CompiledModelConfiguration, BinaryReader) signature; if that constructor's
      // parameters change, GetConstructor returns null and this call fails.
      Type configType = typeof(CompiledModelConfiguration<>).MakeGenericType(compiledNetwork.StateType);
      var constructor = configType.GetConstructor(
        new Type[] { typeof(CompiledModelConfiguration), typeof(BinaryReader) }
      );
      return (CompiledModelConfiguration)constructor.Invoke(
        new object[] { baseConfig, reader }
      );
    }

    public CompiledNetwork CompiledNetwork { get { return compiledNetwork; } }
  }


  internal sealed class CompiledModelConfiguration<T> : CompiledModelConfiguration
    where T : struct, IState<T>
  {
    public SmallStateSet<T>[] ComponentStates;


    public CompiledModelConfiguration(CompiledModelConfiguration baseConfig)
      : base(baseConfig.CompiledNetwork)
    {
      ModelType = baseConfig.ModelType;
      GlobalProjection = baseConfig.GlobalProjection;
      ComponentProjections = baseConfig.ComponentProjections;
      CompositionalStateSpaceData = baseConfig.CompositionalStateSpaceData;
    }

    public override void Serialize(BinaryWriter writer)
    {
      base.Serialize(writer);
      // A flag comes before the sets so that a null ComponentStates reads back as null rather than
      // as an empty array.
      writer.Write(ComponentStates != null);
      if (ComponentStates != null)
      {
        writer.Write(ComponentStates.Length);
        foreach (var component in ComponentStates)
        {
          if (component.StateEquality is ProjectionEqualityComparer<T> eq)
          {
            // The comparer is encoded as one int: 0 for the default comparer and projection + 1
            // otherwise, so projection 2 is written as 3; any other comparer type cannot be
            // written and throws.
            writer.Write(eq.Projection + 1);
          }
          else if (component.StateEquality is DefaultStateEqualityComparer<T>)
          {
            writer.Write(0);
          }
          else
          {
            throw new NotSupportedException();
          }
          component.Serialize(writer);
        }
      }
    }

    public CompiledModelConfiguration(CompiledModelConfiguration baseConfig, BinaryReader reader)
      : this(baseConfig)
    {
      var hasComponentsState = reader.ReadBoolean();
      if (hasComponentsState)
      {
        ComponentStates = new SmallStateSet<T>[reader.ReadInt32()];
        for (int i = 0; i < ComponentStates.Length; i++)
        {
          var projection = reader.ReadInt32();
          IRefEqualityComparer<T> stateEquality;
          // Reverses the encoding from Serialize: 0 selects the shared default comparer, and any
          // other value n maps back to projection n - 1.
          if (projection == 0)
          {
            stateEquality = DefaultStateEqualityComparer<T>.Instance;
          }
          else
          {
            IRefEqualityComparer<T> tmp = new ProjectionEqualityComparer<T>(projection - 1);
            stateEquality = tmp;
          }
          // The comparer is chosen before Deserialize fills the set, so it matches the comparer
          // the set had when it was written.
          ComponentStates[i] = new SmallStateSet<T>(stateEquality);
          ComponentStates[i].Deserialize(reader);
        }
      }
    }
  }
}

/*
 * Reads a benchmark script through a deserializer: the constructor pulls the output folder,
 * timeout, repetition count and three arrays by key, and the nested ResultSpecification reads its
 * own keys the same way. Writing back is not supported.
 */
using System;
using Pelrifen.Serialization;

namespace Pelrifen.Executable
{
  internal sealed class BenchmarkScript : ISerializable
  {
    public string OutputFolder { get; }

    public int Timeout { get; }

    public int Repetitions { get; }

    public ResultSpecification[] ResultSpecifications { get; }

    public BenchmarkTool[] Tools { get; }

    public BenchmarkInstance[] Instances { get; }

    /// <summary>
    /// The keys output, timeout, reps, results, tools and instances are read without a HasValue
    /// check, unlike the optional keys of ResultSpecification.
    /// </summary>
    public BenchmarkScript(IDeserializer deserializer, Location location)
    {
      OutputFolder = deserializer.GetString("output");
      Timeout = deserializer.GetInt32("timeout");
      Repetitions = deserializer.GetInt32("reps");
      ResultSpecifications = deserializer.GetValue<ResultSpecification[]>("results");
      Tools = deserializer.GetValue<BenchmarkTool[]>("tools");
      Instances = deserializer.GetValue<BenchmarkInstance[]>("instances");
    }

    /// <summary>
    /// Both serialization paths throw, so an instance can only be built from input. The public
    /// overload throws NotSupportedException, and the explicit interface overload throws
    /// InvalidOperationException.
    /// </summary>
    public void GetObjectData(ISerializer serializer) => throw new NotSupportedException();
    Type ISerializable.SerializationType => null;
    object ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

    public sealed class ResultSpecification : ISerializable
    {
      public string Name { get; }

      public bool IsChecked { get; }

      public double Epsilon { get; }

      public bool IsRelativeEpsilon { get; }

      public bool IsAveraged { get; }

      public ResultSpecification(IDeserializer deserializer, Location location)
      {
        Name = deserializer.GetString("name");
        // Absent optional keys fall back to defaults: check and average become false, and epsilon
        // becomes NaN rather than zero, so a spec with no epsilon key can be told apart.
        IsChecked = deserializer.HasValue("check") && deserializer.GetBoolean("check");
        Epsilon = deserializer.HasValue("epsilon") ? deserializer.GetDouble("epsilon") : double.NaN;
        // When relative is absent, IsRelativeEpsilon keeps the default false.
        if (deserializer.HasValue("relative"))
        {
          IsRelativeEpsilon = deserializer.GetBoolean("relative");
        }
        IsAveraged = deserializer.HasValue("average") && deserializer.GetBoolean("average");
      }

      public void GetObjectData(ISerializer serializer) => throw new NotSupportedException();
      Type ISerializable.SerializationType => null;
      object ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();
    }
  }
}

/*
 * Describes a benchmark run (output folder, timeout, repetition count, result specifications,
 * tools and instances) and converts it to and from keyed values through the Pelrifen.Serialization
 * interfaces. GetObjectData writes each value under the same key the deserializing constructor
 * reads it from. The nested ResultSpecification leaves out false flags and a null epsilon, and its
 * reader maps missing keys back to those same defaults.
 */
using System;
using Pelrifen.Serialization;

namespace Pelrifen.Executable;

internal sealed class BenchmarkScript : ISerializable
{
    /// <summary>
    /// A timeout of zero passes the check, but repetitions must be at least one. Omitted arrays
    /// become empty, so the three array properties are non-null after this constructor.
    /// </summary>
    public BenchmarkScript(string outputFolder, int timeout, int repetitions, ResultSpecification[]? resultSpecifications = null, BenchmarkTool[]? tools = null, BenchmarkInstance[]? instances = null)
    {
        if (outputFolder is null)
        {
            throw new ArgumentNullException(nameof(outputFolder));
        }

        if (timeout < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        if (repetitions < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(repetitions));
        }

        OutputFolder = outputFolder;
        Timeout = timeout;
        Repetitions = repetitions;
        ResultSpecifications = resultSpecifications ?? [];
        Tools = tools ?? [];
        Instances = instances ?? [];
    }

    /// <summary>
    /// Reads the keys that GetObjectData writes, without the null and range checks of the other
    /// constructor. The location argument is ignored.
    /// </summary>
    public BenchmarkScript(IDeserializer deserializer, Location _)
    {
        OutputFolder = deserializer.GetString("output");
        Timeout = deserializer.GetInt32("timeout");
        Repetitions = deserializer.GetInt32("reps");
        ResultSpecifications = deserializer.GetValue<ResultSpecification[]>("results");
        Tools = deserializer.GetValue<BenchmarkTool[]>("tools");
        Instances = deserializer.GetValue<BenchmarkInstance[]>("instances");
    }

    public string OutputFolder
    {
        get;
    }

    public int Timeout
    {
        get;
    }

    public int Repetitions
    {
        get;
    }

    public ResultSpecification[] ResultSpecifications
    {
        get;
    }

    public BenchmarkTool[] Tools
    {
        get;
    }

    public BenchmarkInstance[] Instances
    {
        get;
    }

    public void GetObjectData(ISerializer serializer)
    {
        serializer.AddValue("output", OutputFolder);
        serializer.AddValue("timeout", Timeout);
        serializer.AddValue("reps", Repetitions);
        serializer.AddValue("results", ResultSpecifications);
        serializer.AddValue("tools", Tools);
        serializer.AddValue("instances", Instances);
    }

    /// <summary>
    /// Returns null, and the ContextHandler overload below throws InvalidOperationException. Output
    /// for this type therefore comes only from the ISerializer overload of GetObjectData.
    /// </summary>
    Type ISerializable.SerializationType
    {
        get
        {
            return null;
        }
    }

    object ISerializable.GetObjectData(ContextHandler handler)
    {
        throw new InvalidOperationException();
    }

    public sealed class ResultSpecification : ISerializable
    {
        /// <summary>
        /// Only the name is required; every flag defaults to false and the epsilon to null.
        /// </summary>
        public ResultSpecification(string name, bool isChecked = default, double? epsilon = default, bool isRelativeEpsilon = default, bool isAveraged = default, bool isInterval = default)
        {
            if (name is null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
            IsChecked = isChecked;
            Epsilon = epsilon;
            IsRelativeEpsilon = isRelativeEpsilon;
            IsAveraged = isAveraged;
            IsInterval = isInterval;
        }

        /// <summary>
        /// Each key other than name is optional: a missing flag reads as false and a missing
        /// epsilon as null, matching what GetObjectData leaves out. The relative flag is read even
        /// when no epsilon is present.
        /// </summary>
        public ResultSpecification(IDeserializer deserializer, Location _)
        {
            Name = deserializer.GetString("name");
            IsInterval = deserializer.HasValue("interval") && deserializer.GetBoolean("interval");
            IsChecked = deserializer.HasValue("check") && deserializer.GetBoolean("check");
            Epsilon = deserializer.HasValue("epsilon") ? deserializer.GetDouble("epsilon") : null;
            if (deserializer.HasValue("relative"))
            {
                IsRelativeEpsilon = deserializer.GetBoolean("relative");
            }

            IsAveraged = deserializer.HasValue("average") && deserializer.GetBoolean("average");
        }

        public string Name
        {
            get;
        }

        public bool IsInterval
        {
            get;
        }

        public bool IsChecked
        {
            get;
        }

        public double? Epsilon
        {
            get;
        }
        
        public bool IsRelativeEpsilon
        {
            get;
        }

        public bool IsAveraged
        {
            get;
        }

        /// <summary>
        /// Writes only values that differ from the reader's defaults, except that the relative flag
        /// always goes out alongside an epsilon, even when false. For example, Epsilon 0.05 with
        /// IsRelativeEpsilon false writes epsilon 0.05 and relative false. A null epsilon writes
        /// neither key, so a relative flag without an epsilon is not written.
        /// </summary>
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", Name);
            if (IsInterval)
            {
                serializer.AddValue("interval", IsInterval);
            }

            if (IsChecked)
            {
                serializer.AddValue("check", IsChecked);
            }

            if (Epsilon is not null)
            {
                serializer.AddValue("epsilon", Epsilon);
                serializer.AddValue("relative", IsRelativeEpsilon);
            }

            if (IsAveraged)
            {
                serializer.AddValue("average", IsAveraged);
            }
        }

        /// <summary>
        /// As in the outer class, this returns null, and the ContextHandler overload below throws.
        /// </summary>
        Type ISerializable.SerializationType
        {
            get
            {
                return null;
            }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }
}

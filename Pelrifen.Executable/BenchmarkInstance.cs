using System;
using System.Collections.Generic;
using Pelrifen.Serialization;

namespace Pelrifen.Executable;

/// <summary>
/// One model instance of a benchmark script: its category and name (the first two CSV columns),
/// the model file, the arguments given to the tools and the expected values keyed by result name.
/// </summary>
internal sealed class BenchmarkInstance : ISerializable
{
    public BenchmarkInstance(IDeserializer deserializer, Location _)
    {
        Category = deserializer.HasValue("category") ? deserializer.GetString("category") : string.Empty;
        Name = deserializer.GetString("name");
        Model = deserializer.GetString("model");
        Arguments = deserializer.HasValue("args") ? deserializer.GetValue<string[]>("args") : [];
        ExpectedResults = deserializer.HasValue("expected") ? deserializer.GetValue<IDictionary<string, object>>("expected") : new Dictionary<string, object>();
    }

    public string Category
    {
        get;
    }

    public string Name
    {
        get;
    }

    public string Model
    {
        get;
    }

    public string[] Arguments
    {
        get;
    }

    public IDictionary<string, object> ExpectedResults
    {
        get;
    }

    public void GetObjectData(ISerializer serializer)
    {
        serializer.AddValue("category", Category);
        serializer.AddValue("name", Name);
        serializer.AddValue("model", Model);
        serializer.AddValue("args", Arguments);
        serializer.AddValue("expected", ExpectedResults);
    }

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

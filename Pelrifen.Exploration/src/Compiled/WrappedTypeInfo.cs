/*
 * Pairs a state value with a sharing flag and formats that pair through the element's type info.
 * Serialization writes only the wrapped object, so the flag does not survive a round trip. Parsing
 * is not supported.
 */
using System;
using System.IO;

using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
  public struct StateObjectWrapper<T> : IBinarySerializable
  {
    public T Object;
    public bool IsShared;

    public StateObjectWrapper(T obj, bool isShared)
    {
      Object = obj;
      IsShared = isShared;
    }

    public void Serialize(BinaryWriter writer)
    {
      BinarySerializable.Serialize(writer, Object);
    }

    public void Deserialize(BinaryReader reader)
    {
      // Every value read back is marked as not shared, whatever flag it had when it was written.
      IsShared = false;
      Object = (T)BinarySerializable.Deserialize(reader, typeof(T));
    }
  }

  public sealed class WrappedTypeInfo<T> : TypeInfo<StateObjectWrapper<T>>
  {
    private readonly ITypeInfo elementTypeInfo;

    public WrappedTypeInfo(ITypeInfo elementTypeInfo)
    {
      if (elementTypeInfo == null)
        throw new ArgumentNullException("elementTypeInfo");
      this.elementTypeInfo = elementTypeInfo;
    }

    protected override bool TryParseValueImplementation(string value, IFormatProvider provider,
      out StateObjectWrapper<T> result)
    {
      throw new NotImplementedException();
    }

    protected override string FormatValueImplementation(StateObjectWrapper<T> value, 
      IFormatProvider provider)
    {
      // Formatting ignores IsShared and shows only the wrapped object.
      return elementTypeInfo.FormatValue(value.Object, provider);
    }
  }
}

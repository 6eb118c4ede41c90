/*
 * Represents a named constant whose type must be atomic and not dependent, and converts it to and
 * from a serialized form. Its value expression may be given at construction or set once later.
 * Writing goes through GetObjectData(ISerializer), which takes the output name from a
 * "constant-names" provider in the serializer context rather than from the symbol. Reading goes
 * through the static Deserialize, which checks name, type, value and comment in that order. It
 * then builds the symbol and hands it to an "add-constant" callback from the deserializer context
 * before returning it.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using SerializationHelpers = Pelrifen.Modularity.SerializationHelpers;

namespace Pelrifen.Expressions
{
  public sealed class ConstantSymbol : ValueSymbol, ISerializable
  {
    public ConstantSymbol(string name, ValueSymbolType type, Expression val, ILocation location, string comment = null)
      : base(name, type, location, comment)
    {
      // A deserialized type that fails this test passes the checks in Deserialize and surfaces
      // here as an ArgumentException, not as an ErrorException with a location.
      if(!(type is AtomicType) || type.IsDependent)
        throw new ArgumentException();
      // A null val is allowed and leaves the constant open for one later SetValue call.
      this.val = val;
    }

    public void SetValue(Expression val)
    {
      if(val == null)
        throw new ArgumentNullException("val");
      // The value can be set at most once: after construction with a value, or after one SetValue,
      // any further call throws.
      if(this.val != null)
        throw new InvalidOperationException();
      this.val = val;
    }

    //Serialization
    public System.Type SerializationType => null;

    public object GetObjectData(ContextHandler handler)
    {
      // Only the ISerializer overload below is supported for this type.
      throw new InvalidOperationException();
    }

    public void GetObjectData(ISerializer serializer)
    {
      // The written name is whatever the context provider returns for this symbol, not Name
      // itself.
      var nameProvider = (Func<ConstantSymbol, string>)serializer.GetContextValue("constant-names");
      serializer.AddValue("name", nameProvider(this));

      serializer.AddValue("type", Type);
      // Value and comment are written only when present, matching the optional checks in
      // Deserialize.
      if(val != null)
        serializer.AddValue("value", val);
      if(Comment != null)
        serializer.AddValue("comment", Comment);
    }

    public static ConstantSymbol Deserialize(IDeserializer deserializer, Location location)
    {
      var doc = (IDocumentPart)deserializer.GetContextValue("document-part");
      var loc = new SerializationLocation(doc, location);

      // Each check below throws an ErrorException whose location points at the offending attribute
      // through PushOnPath, or at the constant itself when the attribute is absent.
      if(!deserializer.HasValue("name")) //check "name"
        throw new ErrorException(string.Empty, "A constant must have a \"name\" attribute.", new SerializationLocation(doc, location));
      if(!deserializer.TryGetString("name", out string name))
        throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a constant.", new SerializationLocation(doc, location.PushOnPath("name")));
      if(!SerializationHelpers.IsIdentifier(name))
        throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(doc, location.PushOnPath("name")));

      if(!deserializer.HasValue("type")) //check "type"
        throw new ErrorException(string.Empty, "A constant must have a \"type\" attribute.", new SerializationLocation(doc, location));
      ValueSymbolType type;
      if(!deserializer.TryGetValue("type", out type))
        throw new ErrorException(string.Empty, "Error reading \"type\" attribute of a constant.", new SerializationLocation(doc, location.PushOnPath("type")));
      if(type == null)
        throw new ErrorException(string.Empty, "The \"type\" attribute of a constant must not be null.", new SerializationLocation(doc, location.PushOnPath("type")));

      Expression val = null;
      if(deserializer.HasValue("value")) //check "value"
      {
        if(!deserializer.TryGetValue("value", out val))
          throw new ErrorException(string.Empty, "Error reading the \"value\" attribute of a constant.", new SerializationLocation(doc, location.PushOnPath("value")));
        if(val == null)
          throw new ErrorException(string.Empty, "The \"value\" attribute of a constant must not be null.", new SerializationLocation(doc, location.PushOnPath("value")));
        // A present value must be a constant expression; an absent value yields a constant with a
        // null Value that SetValue can fill later.
        if(!val.IsConstant)
          throw new ErrorException(string.Empty, "The value of a constant must be a constant expression.", new SerializationLocation(doc, location.PushOnPath("value")));
      }

      string comment = null;
      if(deserializer.HasValue("comment"))
      {
        if(!deserializer.TryGetString("comment", out comment))
          throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of a constant.", new SerializationLocation(doc, location.PushOnPath("comment")));
        if(comment == null)
          throw new ErrorException(string.Empty, "The \"comment\" attribute of a constant must not be null.", new SerializationLocation(doc, location.PushOnPath("comment")));
      }

      //add symbol
      var cName = new ConstantSymbol(name, type, val, loc, comment);
      // The new symbol is registered through this context callback, so the deserializer context
      // must provide "add-constant" before constants are read.
      var addConstant = (Action<ConstantSymbol>)deserializer.GetContextValue("add-constant");
      addConstant(cName);

      return cName;
    }

    //Properties
    public Expression Value => val;

    //Fields
    private Expression val;
  }
}

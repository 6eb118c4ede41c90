/*
 * Represents a named property whose value is an expression. It can be built directly with argument
 * checks or read from a deserializer, which reports errors with a location. While the expression
 * is read, the deserializer context carries an "is-property-expression" flag that is removed when
 * the using block ends. Serialization writes the name supplied by a "property-names" context
 * provider, the expression and an optional comment. Through IProperty the property reports Boolean
 * when its expression type is assignable to boolean, and Double otherwise.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using SerializationHelpers = Pelrifen.Modularity.SerializationHelpers;

namespace Pelrifen.Expressions
{
  [DebuggerDisplay("{DebuggerDisplay, nq}")]
  public sealed class Property : IProperty, ISourceElement, ISerializable
  {
    public Property(string name, Expression expression, ILocation location, string comment = null)
    {
      if(name == null)
        throw new ArgumentNullException("name");
      if(expression == null)
        throw new ArgumentNullException("expression");
      if(location == null)
        throw new ArgumentNullException("location");

      // A name that is not an identifier throws ArgumentException without a message, unlike the
      // ErrorException raised for the same case during deserialization.
      if(!SerializationHelpers.IsIdentifier(name))
        throw new ArgumentException();

      this.name = name;
      this.expression = expression;
      this.location = location;
      this.comment = comment;
    }

    public Property(IDeserializer deserializer, Location location)
    {
      var doc = (IDocumentPart)deserializer.GetContextValue("document-part");

      // The location is set first so that errors about a missing attribute can point at the
      // property itself.
      this.location = new SerializationLocation(doc, location);

      if(!deserializer.HasValue("name")) //check "name"
        throw new ErrorException(string.Empty, "A property must have an \"name\" attribute.", this.location);
      if(!deserializer.TryGetString("name", out name))
        throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a property.", new SerializationLocation(doc, location.PushOnPath("name")));
      if(!SerializationHelpers.IsIdentifier(name))
        throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(doc, location.PushOnPath("name")));

      // Disposing the pushed context value ends the flag before the comment is read, so it applies
      // only while the expression is read.
      using(deserializer.PushContextValue("is-property-expression", true))
      {
        if(!deserializer.HasValue("expression")) //check "expression"
          throw new ErrorException(string.Empty, "A property must have an \"expression\" attribute.", this.location);
        if(!deserializer.TryGetValue("expression", out expression))
          throw new ErrorException(string.Empty, "Error reading the \"expression\" attribute of a property.", new SerializationLocation(doc, location.PushOnPath("expression")));
        if(expression == null)
          throw new ErrorException(string.Empty, "The \"expression\" attribute of a property must not be null.", new SerializationLocation(doc, location.PushOnPath("expression")));
      }

      if(deserializer.HasValue("comment"))
      {
        // An absent comment leaves the field null; a present comment that reads as null is
        // rejected.
        if(!deserializer.TryGetString("comment", out comment))
          throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of a property.", new SerializationLocation(doc, location.PushOnPath("comment")));
        if(comment == null)
          throw new ErrorException(string.Empty, "The \"comment\" attribute of a property must not be null.", new SerializationLocation(doc, location.PushOnPath("comment")));
      }
    }

    //Serialization
    public Type SerializationType => null;

    public object GetObjectData(ContextHandler handler)
    {
      // Only the ISerializer overload is supported for this type.
      throw new InvalidOperationException();
    }

    public void GetObjectData(ISerializer serializer)
    {
      var nameProvider = (Func<Property, string>)serializer.GetContextValue("property-names");
      serializer.AddValue("name", nameProvider(this));

      serializer.AddValue("expression", expression);

      if(comment != null)
        serializer.AddValue("comment", comment);
    }

    //Properties
    public Expression Expression => expression;

    public string Name => name;
    public ILocation Location => location;
    public string Comment => comment;

    /// <summary>
    /// Used by the DebuggerDisplay attribute: it shows the name and the formatted expression, and
    /// adds the comment after // only when the comment is non-empty.
    /// </summary>
    private string DebuggerDisplay => "property \"" + name + "\" = " + expression.Format() + (string.IsNullOrEmpty(comment) ? string.Empty : " // " + comment);
    //Fields
    private readonly string name;
    private readonly Expression expression;
    private readonly ILocation location;
    private readonly string comment;

    public override string ToString()
    {
      return name;
    }

    /// <summary>
    /// Any expression type that BooleanType cannot accept is reported as Double.
    /// </summary>
    ITypeInfo IProperty.Type => BooleanType.Instance.IsAssignableFrom(expression.Type) ? TypeInfo.Boolean : TypeInfo.Double;
  }
}

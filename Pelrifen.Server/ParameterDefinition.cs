/*
 * Describes a configurable parameter for the protocol and maps parameters onto a settings object
 * by reflection. FromParameterObject turns each browsable public property into a definition. The
 * property's component-model attributes supply the display name, description, category and
 * default, and the id takes the form prefix + "__param__" + property name. Apply works in the
 * opposite direction: it takes incoming values, extracts the property name after the separator,
 * converts each value to the property's type and assigns it.
 */
namespace Pelrifen.Server
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using Pelrifen.Modularity;
    using Pelrifen.Serialization;

    /// <summary>
    /// Is raised by Apply when an incoming value cannot be converted to, or is not allowed for, the
    /// target property's type.
    /// </summary>
    internal sealed class InvalidParameterValueException : Exception
    {
        public InvalidParameterValueException()
        {
        }

        public InvalidParameterValueException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Holds one parameter description as sent to clients. Id, name and type are required.
    /// Description, category and default value are optional.
    /// </summary>
    internal sealed class ParameterDefinition : ISerializable
    {
         private readonly string id;
        private readonly string name;
        private readonly string description;
        private readonly string category;
        private readonly bool isGlobal;
        private readonly ParameterType type;
        private readonly object defaultValue;

        public ParameterDefinition(string id, string name, string description, string category, bool isGlobal,
            ParameterType type, object defaultValue)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (name == null)
                throw new ArgumentNullException("name");
            if (type == null)
                throw new ArgumentNullException("type");

            this.id = id;
            this.name = name;
            this.description = description;
            this.category = category;
            this.isGlobal = isGlobal;
            this.type = type;
            this.defaultValue = defaultValue;
        }

        /// <summary>
        /// Description and category are read only when present and otherwise stay null. A missing
        /// "default-value" reads as null.
        /// </summary>
        public ParameterDefinition(IDeserializer deserializer, Location location)
        {
            this.id = deserializer.GetString("id");
            this.name = deserializer.GetString("name");
            if (deserializer.HasValue("description"))
                this.description = deserializer.GetString("description");
            if (deserializer.HasValue("category"))
                this.category = deserializer.GetString("category");
            this.isGlobal = deserializer.GetBoolean("is-global");
            this.type = deserializer.GetValue<ParameterType>("type");
            this.defaultValue = deserializer.GetValue("default-value", null);
        }

        public Type SerializationType
        {
            get { return null; }
        }

        public object GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The optional strings are written only when non-empty. "default-value" is always written,
        /// even when it is null.
        /// </summary>
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("id", this.id);
            serializer.AddValue("name", this.name);
            if (!string.IsNullOrEmpty(this.description))
                serializer.AddValue("description", this.description);
            if (!string.IsNullOrEmpty(this.category))
                serializer.AddValue("category", this.category);
            serializer.AddValue("is-global", this.isGlobal);
            serializer.AddValue("type", this.type);
            serializer.AddValue("default-value", this.defaultValue);
        }

        public string Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string Description
        {
            get { return this.description; }
        }

        public string Category
        {
            get { return this.category; }
        }

        public bool IsGlobal
        {
            get { return this.isGlobal; }
        }

        public ParameterType Type
        {
            get { return this.type; }
        }

        public object DefaultValue
        {
            get { return this.defaultValue; }
        }

        /// <summary>
        /// Separates the id prefix from the property name in a parameter id, so prefix "engine" and
        /// property "Depth" give "engine__param__Depth".
        /// </summary>
        const string ParameterIdSeparator = "__param__";

        /// <summary>
        /// Reads every public property of the runtime type. Properties marked Browsable(false)
        /// yield null and are filtered out by WhereNotNull.
        /// </summary>
        public static ParameterDefinition[] FromParameterObject(IParameterObject obj, string idPrefix, bool isGlobal = false)
        {
            return obj.GetType().GetProperties()
                .Select(prop => FromParameterObjectProperty(obj, prop, idPrefix, isGlobal))
                .WhereNotNull().ToArray();
        }

        private static ParameterDefinition FromParameterObjectProperty(IParameterObject obj, PropertyInfo prop,
            string idPrefix, bool isGlobal)
        {
            // Description and category start as "", which GetObjectData omits, so a property with
            // neither attribute produces neither key.
            string displayName = null;
            var description = "";
            var category = "";
            object defaultValue = null;
            foreach (Attribute attr in prop.GetCustomAttributes(false))
            {
                var browsable = attr as BrowsableAttribute;
                // A non-browsable property is excluded as soon as its BrowsableAttribute is seen,
                // whatever attributes follow it.
                if (browsable != null && !browsable.Browsable)
                    return null;

                var displayNameAttr = attr as DisplayNameAttribute;
                if (displayNameAttr != null)
                {
                    displayName = displayNameAttr.DisplayName;
                    continue;
                }

                var descriptionAttr = attr as DescriptionAttribute;
                if (descriptionAttr != null)
                {
                    description = descriptionAttr.Description;
                    continue;
                }

                var categoryAttr = attr as CategoryAttribute;
                if (categoryAttr != null)
                {
                    category = categoryAttr.Category;
                    continue;
                }

                var defaultValueAttr = attr as DefaultValueAttribute;
                if (defaultValueAttr != null)
                {
                    defaultValue = defaultValueAttr.Value;
                    continue;
                }
            }

            // The default is passed by ref, so ParameterType.FromType may replace it with a value
            // suited to the resulting parameter type.
            var type = ParameterType.FromType(prop.PropertyType, ref defaultValue);

            // Without a DisplayNameAttribute, the raw property name doubles as the display name.
            return new ParameterDefinition(idPrefix + ParameterIdSeparator + prop.Name, displayName ?? prop.Name, 
                description, category, isGlobal, type, defaultValue);
        }

        /// <summary>
        /// Applies the values in sequence order. A later value for the same property overwrites an
        /// earlier one. If a conversion fails, InvalidParameterValueException is thrown and
        /// properties already set keep their new values.
        /// </summary>
        public static void Apply(IEnumerable<ParameterValue> values, IParameterObject obj)
        {
            var type = obj.GetType();
            foreach (ParameterValue value in values)
            {
                // Ids without the separator are skipped. The prefix before it is not compared with
                // anything, so "x__param__Depth" and "y__param__Depth" both target Depth.
                if(value.Identifier.IndexOf(ParameterIdSeparator) == -1)
                    continue;

                // The text after the first separator is the property name, so
                // "engine__param__Depth" gives "Depth".
                var propertyName = value.Identifier
                    .Substring(value.Identifier.IndexOf(ParameterIdSeparator) + ParameterIdSeparator.Length);
                // An unknown name or a property without a public setter is skipped silently
                // instead of reported.
                var property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                    continue;
				
				MethodInfo setProperty = property.GetSetMethod();
				if (setProperty == null)
				{
					continue;
				}

                object convertedValue;
                // Null is accepted for a value-type property only when that type is Nullable<T>.
                // For example, null into an int? property sets null, but null into an int property
                // throws.
                if (value.Value == null && property.PropertyType.IsValueType)
                {
                    if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        convertedValue = null;
                    else
                        throw new InvalidParameterValueException("Invalid value for parameter " + propertyName + ".");
                }
                else
                {
                    if (property.PropertyType.IsEnum)
                    {
                        try
                        {
                            // The value must be a string. Matching ignores case, so "fast" sets a
                            // member named Fast. A non-string value or an unknown name ends in
                            // InvalidParameterValueException.
                            convertedValue = Enum.Parse(property.PropertyType, (string)value.Value, true);
                        }
                        catch
                        {
                            throw new InvalidParameterValueException("Invalid value for parameter " + propertyName + ".");
                        }
                    }
                    else if (typeof(FileInfo).Equals(property.PropertyType))
                    {
                        var v = (string)value.Value;
                        // For file and directory properties, a null or empty path clears the
                        // property instead of creating an object.
                        if (string.IsNullOrEmpty(v))
                            convertedValue = null;
                        else
                        {
                            try
                            {
                                convertedValue = new FileInfo(v);
                            }
                            catch
                            {
                                throw new InvalidParameterValueException("Invalid value for parameter " + propertyName + ".");
                            }
                        }
                    }
                    else if (typeof(DirectoryInfo).Equals(property.PropertyType))
                    {
                        var v = (string)value.Value;
                        if (string.IsNullOrEmpty(v))
                            convertedValue = null;
                        else
                        {
                            try
                            {
                                convertedValue = new DirectoryInfo(v);
                            }
                            catch
                            {
                                throw new InvalidParameterValueException("Invalid value for parameter " + propertyName + ".");
                            }
                        }
                    }
                    else if (value.Value == null)
                    {
                        convertedValue = null;
                    }
                    else
                    {
                        try
                        {
                            // Builds and compiles a lambda that converts the value's runtime type
                            // to the property type and then boxes the result. For example, a long
                            // 5 set on an int property becomes int 5. A pair with no defined
                            // conversion throws while the expression is built, and the catch turns
                            // that into InvalidParameterValueException.
                            ParameterExpression left = Expression.Parameter(value.Value.GetType());
                            convertedValue = Expression.Lambda(typeof(Func<,>)
                                .MakeGenericType(value.Value.GetType(), typeof(object)),
                                Expression.Convert(Expression.Convert(left, property.PropertyType), typeof(object)), left)
                                .Compile().DynamicInvoke(value.Value);
                        }
                        catch
                        {
                            throw new InvalidParameterValueException("Invalid value for parameter " + propertyName + ".");
                        }
                    }
                }

                // Assigns through the public setter found above.
                setProperty.Invoke(obj, new[] { convertedValue });
            }
        }
    }
}

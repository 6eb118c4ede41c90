/*
 * Base for the parameter kinds and the bridge between them and their serialized and CLR forms.
 * Deserialize turns a serialized name or string array back into a kind, mirroring what the
 * subclasses' GetObjectData overloads emit, while FromType maps a CLR type to a kind and rewrites
 * a default value into that kind's representation. Subclasses override whichever GetObjectData
 * overload matches their SerializationType; the base versions throw.
 */
using Pelrifen.Serialization;
using System;
using System.IO;

namespace Pelrifen.Server
{
    internal abstract class ParameterType : ISerializable
    {
        public abstract bool IsValidValue(object value);
        public abstract object DefaultValue { get; }

        protected ParameterType()
        { }

        public static ParameterType Deserialize(string value, ContextHandler handler, Location location)
        {
            switch (value)
            {
                case "bool"   : return BooleanParameterType.Instance;
                case "int"    : return IntegerParameterType.Instance;
                case "real"   : return RealParameterType.Instance;
                case "string" : return StringParameterType.Instance;

                default       : throw new SerializationException();
            }
        }

        /// <summary>
        /// Any string array becomes an enumeration; an empty one fails in the
        /// EnumerationParameterType constructor.
        /// </summary>
        public static ParameterType Deserialize(string[] value, ContextHandler handler, Location location)
        {
            return new EnumerationParameterType(value);
        }

        public virtual Type SerializationType
        {
            get { return typeof(string); }
        }

        public virtual void GetObjectData(ISerializer serializer)
        {
            throw new InvalidOperationException();
        }

        public virtual object GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Both int and long map to the integer kind, whose default is a long zero, and FileInfo
        /// and DirectoryInfo become strings holding the full path. A null defaultValue is replaced
        /// with the kind's default at the end, and unsupported types throw NotImplementedException.
        /// </summary>
        public static ParameterType FromType(Type type, ref object defaultValue)
        {
            ParameterType pt;
            if (typeof(bool).Equals(type))
            {
                pt = BooleanParameterType.Instance;
            }
            else if (typeof(int).Equals(type) || typeof(long).Equals(type))
            {
                pt = IntegerParameterType.Instance;
            }
            else if (typeof(double).Equals(type))
            {
                pt = RealParameterType.Instance;
            }
            else if (typeof(string).Equals(type))
            {
                pt = StringParameterType.Instance;
            }
            else if (typeof(FileInfo).Equals(type))
            {
                pt = StringParameterType.Instance;
                defaultValue = (defaultValue == null ? null : ((FileInfo)defaultValue).FullName);
            }
            else if (typeof(DirectoryInfo).Equals(type))
            {
                pt = StringParameterType.Instance;
                defaultValue = (defaultValue == null ? null : ((DirectoryInfo)defaultValue).FullName);
            }
            else if (type.IsEnum)
            {
                pt = new EnumerationParameterType(Enum.GetNames(type));
                // The default is stored as the member's name, e.g. DayOfWeek.Monday becomes
                // "Monday"; with a null default, the first name from Enum.GetNames is used.
                defaultValue = (defaultValue == null ? null : Enum.GetName(type, defaultValue));
            }
            else if (type.IsGenericType &&
                     type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // The recursive call would replace a null default with the inner kind's default
                // (0L for int?), so the null is restored here. The option's own DefaultValue is
                // null, so the final check keeps it null. A non-null default, e.g. 5 for int?,
                // passes through unchanged.
                bool defaultWasNull = defaultValue == null;
                pt = new OptionParameterType(FromType(type.GetGenericArguments()[0], ref defaultValue));
                if (defaultWasNull)
                {
                    defaultValue = null;
                }
            }
            else
            {
                throw new NotImplementedException();
            }
            if (defaultValue == null)
            {
                defaultValue = pt.DefaultValue;
            }
            return pt;
        }
    }
}

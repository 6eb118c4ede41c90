/*
 * Formats any object as a brace-enclosed list of named members, reading each member by reflection
 * and formatting it with the type info at the same index. Accessors are looked up on the first
 * format call and reused afterwards. Parsing is not overridden, so it goes through the base
 * ChangeType path.
 */
using Pelrifen.Serialization;
using System;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Pelrifen.Modularity
{
    public sealed class ReflectiveTypeInfo : TypeInfo<Object>
    {
        private readonly Type objectType;
        private readonly String[] memberNames;
        private readonly ITypeInfo[] memberTypeInfos;
        private readonly Lazy<Func<Object, Object>[]> memberAccessors;

        public ReflectiveTypeInfo(Type objectType, String[] memberNames, ITypeInfo[] memberTypeInfos)
        {
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));
            if (memberNames == null)
                throw new ArgumentNullException(nameof(memberNames));
            if (memberTypeInfos == null)
                throw new ArgumentNullException(nameof(memberTypeInfos));
            // Names and type infos are paired by index, so their lengths must match.
            if (memberNames.Length != memberTypeInfos.Length)
                throw new ArgumentException();

            this.objectType = objectType;
            this.memberNames = memberNames;
            this.memberTypeInfos = memberTypeInfos;
            // PublicationOnly lets concurrent first calls each build an array and keeps the first
            // one published; the lambda captures the constructor arguments, which are the same
            // arrays as the fields.
            this.memberAccessors = new Lazy<Func<Object, Object>[]>(() =>
            {
                var memberAccessors = new Func<Object, Object>[memberNames.Length];
                for (var i = 0; i < memberNames.Length; ++i)
                {
                    FieldInfo fieldInfo;
                    // A field is tried before a property, so it wins over a property of the same
                    // name; both public and non-public instance members are found.
                    fieldInfo = objectType.GetField(memberNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fieldInfo != null)
                    {
                        memberAccessors[i] = obj => fieldInfo.GetValue(obj);
                    }
                    else
                    {
                        var propertyInfo = objectType.GetProperty(memberNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // GetGetMethod(true) also returns a non-public getter, so only a
                        // missing name or a property without a getter leaves its accessor slot null.
                        if (propertyInfo != null && propertyInfo.GetGetMethod(true) != null)
                        {
                            memberAccessors[i] = obj => propertyInfo.GetGetMethod(true).Invoke(obj, Array.Empty<Object>());
                        }
                    }
                }

                return memberAccessors;
            }, LazyThreadSafetyMode.PublicationOnly);
        }

        protected override String FormatValueImplementation(Object value, IFormatProvider provider)
        {
            // An exception from an accessor, such as reading an instance member of a null value,
            // escapes here and is caught by TypeInfo<T>.FormatValue, which then returns an empty
            // string for the whole object.
            var accessors = this.memberAccessors.Value;

            var sb = new StringBuilder();
            sb.Append("{");
            for (var i = 0; i < this.memberTypeInfos.Length; ++i)
            {
                sb.Append(' ');
                sb.Append(this.memberNames[i]);
                sb.Append(": ");
                // A null type info or a missing accessor prints "???" and the member is not read.
                sb.Append(this.memberTypeInfos[i] is null || accessors[i] is null ? "???" : this.memberTypeInfos[i].FormatValue(accessors[i](value), provider));
                sb.Append(',');
            }
            // Replaces the trailing comma with a space: names a and b with values 1 and 2 give "{
            // a: 1, b: 2 }", and no members give "{}".
            if (this.memberTypeInfos.Length != 0)
                sb[sb.Length - 1] = ' ';
            sb.Append("}");

            return sb.ToString();
        }
    }
}

using System;
using System.Reflection;
using System.Text;
using System.Threading;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Reflective implementation of the <see cref="TypeInfo{T}"/> methods.
    /// </summary>
    public sealed class ReflectiveTypeInfo : TypeInfo<object>
    {
        private readonly Type objectType;
        private readonly string[] memberNames;
        private readonly ITypeInfo[] memberTypeInfos;
        private readonly Lazy<Func<object, object>[]> memberAccessors;
        
        /// <summary>
        /// Creates a <see cref="ReflectiveTypeInfo"/> for the specified type, member names, and member type informations.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="memberNames">The member names.</param>
        /// <param name="memberTypeInfos">The member type informations.</param>
        /// <exception cref="ArgumentNullException"><italic>objectType</italic>, <italic>memberNames</italic>, or <italic>memberTypeInfos</italic> is null.</exception>
        /// <exception cref="ArgumentException"><italic>memberNames</italic> and <italic>memberTypeInfos</italic> have different lengths.</exception>
        public ReflectiveTypeInfo(Type objectType, string[] memberNames, ITypeInfo[] memberTypeInfos)
        {
            if (objectType == null)
                throw new ArgumentNullException(nameof(objectType));

            if (memberNames == null)
                throw new ArgumentNullException(nameof(memberNames));

            if (memberTypeInfos == null)
                throw new ArgumentNullException(nameof(memberTypeInfos));

            if (memberNames.Length != memberTypeInfos.Length)
                throw new ArgumentException();

            this.objectType = objectType;
            this.memberNames = memberNames;
            this.memberTypeInfos = memberTypeInfos;

            // Accessors are resolved on first use, not at construction. PublicationOnly lets
            // racing threads each build an array, but all of them see the one that was published
            // first.
            memberAccessors = new Lazy<Func<object, object>[]>(() =>
                {
                    Func<object, object>[] memberAccessors = new Func<object, object>[memberNames.Length];
                    for (int i = 0; i < memberNames.Length; i++)
                    {
                        // A field takes precedence over a property of the same name. Both lookups
                        // include non-public instance members.
                        FieldInfo fieldInfo = objectType.GetField(memberNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fieldInfo != null)
                        {
                            memberAccessors[i] = obj =>
                                {
                                    return fieldInfo.GetValue(obj);
                                };
                        }
                        else
                        {
                            PropertyInfo propertyInfo = objectType.GetProperty(memberNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            // A name that matches neither a field nor a readable property leaves
                            // its slot null. Formatting that member then prints "???".
                            if ((propertyInfo != null) && (propertyInfo.GetGetMethod(true) != null))
                            {
                                memberAccessors[i] = obj =>
                                    {
                                        return propertyInfo.GetGetMethod(true).Invoke(obj, null);
                                    };
                            }
                        }
                    }

                    return memberAccessors;
                }, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Due to the potentially large size of the output produced by this method on complex types, it should only be invoked for relatively simple types.
        /// </summary>
        protected override string FormatValueImplementation(object value, IFormatProvider provider)
        {
            // The first call pays for the reflection lookups. Later calls reuse the cached
            // accessors.
            Func<object, object>[] memberAccessors = this.memberAccessors.Value;
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            for (int i = 0; i < memberTypeInfos.Length; i++)
            {
                sb.Append(' ');
                sb.Append(memberNames[i]);
                sb.Append(": ");
                // A null type info or a missing accessor prints "???" and never reads the member.
                sb.Append((memberTypeInfos[i] == null || memberAccessors[i] == null) ? "???" : memberTypeInfos[i].FormatValue(memberAccessors[i].Invoke(value), provider));
                sb.Append(',');
            }
            // This overwrites the trailing comma with a space, so two members give "{ a: 1, b: 2
            // }". With no members the output is "{ }".
            if (memberTypeInfos.Length > 0)
                sb[sb.Length - 1] = ' ';
            sb.Append("}");
            return sb.ToString();
        }
    }
}

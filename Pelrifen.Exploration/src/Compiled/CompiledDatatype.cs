/*
 * Pairs a source datatype with its emitted .NET type and the reflected methods for comparing,
 * equality testing, cloning and marking as shared, plus a name-to-field lookup.
 */
using System.Collections.Generic;
using System.Reflection;
using Pelrifen.Expressions;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    ///  Represents a datatype compiled to IL code.
    /// </summary>
    /// <remarks>
    ///  This class should never be used to actually store variable values.
    /// </remarks>
    internal sealed class CompiledDatatype
    {
        public Datatype Datatype { get; }

        /// <summary>
        /// The only property with a setter, so code in this assembly can replace the emitted type
        /// after construction.
        /// </summary>
        public System.Type CompiledType { get; internal set; }

        public MethodInfo CompareToMethod { get; }

        public MethodInfo EqualsMethod { get; }

        public MethodInfo CloneMethod { get; }

        public MethodInfo MarkAsSharedMethod { get; }

        /// <summary>
        /// Starts empty and the constructor never fills it, so callers must add each field by name
        /// afterwards.
        /// </summary>
        public Dictionary<string, FieldInfo> FieldInfos { get; } = new();

        public CompiledDatatype(
            Datatype datatype, System.Type compiledType,
            MethodInfo compareToMethod, MethodInfo equalsMethod,
            MethodInfo cloneMethod, MethodInfo markAsSharedMethod)
        {
            this.Datatype = datatype;
            this.CompiledType = compiledType;
            this.CompareToMethod = compareToMethod;
            this.EqualsMethod = equalsMethod;
            this.CloneMethod = cloneMethod;
            this.MarkAsSharedMethod = markAsSharedMethod;
        }
    }
}

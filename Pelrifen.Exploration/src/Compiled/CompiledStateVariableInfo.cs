using System.Reflection;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    ///  Represents a mapping between the index of a state variable used in
    ///  the compiler, and the corresponding .NET field relative to some root type.
    /// </summary>
    public sealed class CompiledStateVariableInfo : StateVariableInfo
    {
        /// <summary>
        ///  Gets the field corresponding to the variable relative to the root type.
        /// </summary>
        /// <value>
        ///  The field corresponding to the variable relative to the root type.
        /// </value>
        public FieldInfo Field { get; }

        /// <summary>
        ///  Initialises a new instance of the <see cref="CompiledStateVariableInfo" /> class.
        /// </summary>
        /// <param name="field">
        ///  The field relative to the root type.
        /// </param>
        /// <param name="index">
        ///  The index of the variable.
        /// </param>
        /// <param name="name">
        ///  The name of the variable.
        /// </param>
        /// <param name="type">
        ///  The type of the variable.
        /// </param>
        /// <param name="isObservable">
        ///  Indicates whether the variable has observable behaviour.
        /// </param>
        /// <param name="locationNames">
        ///  The name of each location (if applicable).
        /// </param>
        public CompiledStateVariableInfo(FieldInfo field, int index, string name, StateVariableType type, bool isObservable, string[] locationNames = null)
            : base(index, name, type, isObservable, locationNames)
        {
            // Field is the only state added to the base class; index, name, type, observability
            // and location names all go to StateVariableInfo. Nothing here checks that the field
            // matches the index or type, so callers must keep them consistent.
            this.Field = field;
        }
    }
}

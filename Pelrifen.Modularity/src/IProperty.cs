namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a property in the sense of \refi{property specification language}.  Note that instances of this interface do not represent a property, but rather identify a specific instance of the concept of a 'property'.
    /// </summary>
    public interface IProperty
    {
        /// <summary>
        /// Gets the name of this property.  This name does not have to comply to any specific pattern such as being a C# identifier.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the <see cref="ITypeInfo"/> that specifies the result type of this <see cref="IProperty"/>.
        /// </summary>
        ITypeInfo Type { get; }
    }
}

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Provides an interface to the parameters of an <see cref="IInputToolchain"/>, <see cref="IModelConversion"/>, <see cref="IOutputToolchain"/>, or <see cref="IExportConversion"/>; parameters are typically serialized in a user interface.
    /// </summary>
    public interface IParameterObject
    {
        /// <summary>
        /// Denotes whether this <see cref="IParameterObject"/> instance is properly set up.  Some simple parameter constraints are checked automatically by the user interface or facade API.  This method checks all additional constraints which cannot be modelled that way.
        /// </summary>
        bool IsValid(LocationErrorHandler leh);
    }
}

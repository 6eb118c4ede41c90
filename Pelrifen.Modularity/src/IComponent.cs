using System;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Identifies a Pelrifen component, which is usually a <see cref="IInputFormalism"/>, <see cref="IModellingFormalism"/>, <see cref="IModelConversion"/>, <see cref="IInputToolchain"/>, <see cref="IOutputToolchain"/>, <see cref="IExportConversion"/>, or an <see cref="IAnalysisEngine"/>.
    /// </summary>
    public interface IComponent
    {
        /// <summary>
        /// Gets the 128 bit ID of this <see cref="IComponent"/>.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the name of this <see cref="IComponent"/> as it will be listed within the menus of the GUI.
        /// </summary>
        string Name { get; }
    }
}

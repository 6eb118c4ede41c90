using System;
using System.Collections.Generic;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents a set of <see cref="T:IComponent"/> implementors.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// A unique id.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// An enumeration of the components provided by this plugin.
        /// </summary>
        IEnumerable<IComponent> Components { get; }
    }
}

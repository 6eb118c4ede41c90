using System;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// Exception symbol.
    /// </summary>
    public sealed class ExceptionSymbol : PelrifenEdgeLabel
    {
        /// <summary>
        /// Initialises the symbol.
        /// </summary>
        /// <param name="name">The symbol's name.</param>
        public ExceptionSymbol(string name, ILocation location)
            : base(name, SyncMode.None, location)
        {
            // Unlike the special actions, which have a null location, an exception symbol must
            // always have a source location.
            if (location == null) throw new ArgumentNullException(nameof(location));
        }
    }
}

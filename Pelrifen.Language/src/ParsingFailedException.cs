/*
 * An exception that carries a source location with its message; DummySymbolDictionary throws it
 * when an unbound dummy is queried.
 */
using System;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    internal class ParsingFailedException : Exception
    {
        private readonly ILocation location;

        /// <summary>
        /// Gives an empty message and no location, so Location is null.
        /// </summary>
        public ParsingFailedException()
            : base(string.Empty)
        {
        }

        public ParsingFailedException(ILocation location)
            : this("Parsing failed.", location)
        {
        }

        public ParsingFailedException(string message, ILocation location)
            : base(message)
        {
            this.location = location;
        }

        public ILocation Location => location;
    }
}

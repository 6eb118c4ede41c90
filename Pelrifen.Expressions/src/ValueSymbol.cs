namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;
    using System;

    /// <summary>
    /// Represents a variable or a value of model parameter.
    /// </summary>
    public abstract class ValueSymbol : Symbol {
        /// <summary>
        /// Must never be null; the constructor enforces this.
        /// </summary>
        private ValueSymbolType type;
        private readonly string comment;

        /// <summary>
        /// The comment is optional and may be null, but the type is required.
        /// </summary>
        protected ValueSymbol(string name, ValueSymbolType type, ILocation location, string comment = null)
            : base(name, location) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            this.type = type;
            this.comment = comment;
        }

        /// <summary>
        /// Gets the model-specific type of the symbol.
        /// </summary>
        public ValueSymbolType Type {
            get { return type; }
        }

        /// <summary>
        /// Gets the comment of the symbol.
        /// </summary>
        public string Comment {
            get { return comment; }
        }
    }
}
